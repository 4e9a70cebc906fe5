using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZenleZa
{
    class Program
    {
        static async Task Main()
        {
            Common.ConfigureServicePointManager();
            Console.WriteLine(Common.Description);
            Common.OutputIPData();

            List<string> online = await Common.GetOnlineIPv4(Common.GetIP4Range());
            Console.WriteLine($"{online.Count} address(es) answered: " + string.Join(", ", online));

            using HttpClient hc = new();
            // Every answering address is probed at once with the one shared HttpClient, and only
            // replies flagged IsTALVIRIO are kept.
            List<Device> devices = (await Task.WhenAll(online.Select(ip => new Device { IP = ip }.Process(hc))))
                .Where(d => d.IsTALVIRIO).ToList();
            if (devices.Count == 0)
            {
                // Returning here skips both prompts, so a run without devices ends on this line.
                Console.WriteLine("No device found.");
                return;
            }

            Console.WriteLine($"Found {devices.Count} device(s):");
            devices.ForEach(d => Console.WriteLine($"{d.IP,-15} {d.Position,-8} {d.DeviceType,-10} {d.Name,-20} {d.HWID,-16} {d.SW}"));

            if (Common.Confirm("Press [Y] to download the basic files or any key to skip: "))
            {
                foreach (Device d in devices)
                {
                    // Devices are downloaded one after another. Null lets the method choose the
                    // time-stamped folder under the base directory that the next message names.
                    await d.DownloadFilesAsync(hc, null);
                }
                Console.WriteLine("The files are in the time-stamped folder in " + AppContext.BaseDirectory);
            }

            if (Common.Confirm("Press [Y] to open the devices in the web browser or any key to skip: "))
            {
                // UseShellExecute hands the URL to the default browser; without it, Process.Start
                // would try to run the URL as a program.
                devices.ForEach(d => Process.Start(new ProcessStartInfo("http://" + d.IP) { UseShellExecute = true }));
            }
        }
    }
}
