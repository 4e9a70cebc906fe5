#!/usr/bin/env bash
# Stand-in devices: serves each folder of stubs/devices/ over HTTP on port 80 of the loopback
# address that names it, with Python's own http.server, in the background.
# "devices.sh stop" stops the servers it started.
cd "$(dirname "$0")/devices" || exit 1
pids=${TMPDIR:-/tmp}/zenleza-devices.pids
if [ "${1:-}" = stop ]; then
  [ -f "$pids" ] && kill $(cat "$pids") 2>/dev/null
  rm -f "$pids"
  exit 0
fi
for ip in */; do
  ip=${ip%/}
  python3 -m http.server 80 --bind "$ip" --directory "$ip" >/dev/null 2>&1 &
  echo $! >> "$pids"
  echo "stand-in device on http://$ip/"
done
