using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ZenleZa
{
    public static class Common
    {
        public static bool Confirm(string title)
        {
            if (string.IsNullOrEmpty(title))
            {
                title = "Press [Y] to continue or any key to skip: ";
            }

            Console.Write(title);
            var ch = Console.ReadKey(true).Key;
            Console.WriteLine();
            return ch == ConsoleKey.Y;
        }

        public static async Task<List<string>> GetOnlineIPv4(List<string> ipCollection)
        {
            if (ipCollection == null || ipCollection.Count == 0)
            {
                Console.WriteLine("Failed. No valid IPv4 addresses.");
                return new List<string>();
            }

            string pattern = @"(\d+\.\d+\.\d+)\.(\d+)\Z";
            Match m = Regex.Match(ipCollection[0], pattern);
            string subnet = m.Groups[1].Value;
            string start_ip = m.Groups[2].Value;
            string end_ip = Regex.Match(ipCollection.Last(), pattern).Groups[2].Value;
            string range = ipCollection.Count == 1 ? ipCollection[0] : ipCollection.Count == 255 ? subnet + "./24" : $"{subnet}.{start_ip}-{end_ip}";
            Console.WriteLine("Scanning  " + range + " (up to 30 seconds) ...");
            PingReply[] rs = null;

            List<Task<PingReply>> tasks = new();
            List<Ping> pings = new();
            foreach (var ip in ipCollection)
            {
                pings.Add(new Ping());
                tasks.Add(pings.Last().SendPingAsync(ip, 8000));
                await Task.Delay(50);
            }

            try
            {
                rs = await Task.WhenAll(tasks);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                rs = tasks.Where(t => t.IsCompletedSuccessfully).Select(t => t.Result).ToArray();
            }
            pings.ForEach(p => p.Dispose());
            
            return (from r in rs
                    where r.Status == IPStatus.Success
                    select r into o
                    select o.Address.ToString()).ToList();
        }

        static public void ConfigureServicePointManager()
        {
            ServicePointManager.MaxServicePointIdleTime = 1000;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            ServicePointManager.UseNagleAlgorithm = false;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.CheckCertificateRevocationList = true;
            ServicePointManager.EnableDnsRoundRobin = true;
            ServicePointManager.ReusePort = true;
            ServicePointManager.DefaultConnectionLimit = 256;
            ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
        }

        static public bool IsZeroConfAllowed()
        {
            var nics = NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                foreach (NetworkInterface netInterface in nics)
                {
                    if (netInterface.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        IPv4InterfaceProperties ipProps = netInterface.GetIPProperties().GetIPv4Properties();
                        if (ipProps != null)
                            if (ipProps.IsAutomaticPrivateAddressingActive && ipProps.IsAutomaticPrivateAddressingEnabled)
                                return true;
                    }
                }
            }
            else
                return true;

            return false;
        }

        public static void OutputIPData()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Console.WriteLine("No network connection available");
                return;
            }

            List<NetworkInterface> networkInterfaces = (from r in NetworkInterface.GetAllNetworkInterfaces()
                                                        where r.OperationalStatus == OperationalStatus.Up &&
                                                        r.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                                        select r).ToList();

            if (networkInterfaces.Count == 0)
            {
                Console.WriteLine("No network interface active");
                return;
            }

            Console.WriteLine("Your IPv4 addresses:");

            networkInterfaces
                .Select(ni => new { ip4 = ni.GetIPProperties().UnicastAddresses.FirstOrDefault(p => p.Address.AddressFamily == AddressFamily.InterNetwork)?.Address, name = ni.Name })
                .ToList()
                .ForEach(x => Console.WriteLine($"{x.ip4,-15} ({x.name})"));

            Console.WriteLine("-".PadRight(70, '-'));
        }

        public static List<string> GetIP4Range()
        {
            string matchSingleIP = @"\b(22[0-3]|2[01][0-9]|[1]+[0-9][0-9]?|[1-9]+\d{0,1})\.((?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?))\.((?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?))\.((?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?))\Z";
            string matchIPSubnet = @"\A(22[0-3]|2[01][0-9]|[1]+[0-9][0-9]?|[1-9]+\d{0,1})\.((?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?))\.((?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?))\.{0,1}\Z";
            string matchIPRangePattern = @"\A(22[0-3]|2[01][0-9]|[1]+[0-9][0-9]?|[1-9]+\d{0,1})\.((?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?))\.((?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?))\.((?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?))-((?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?))\Z";
            List<string> addresses = new();

            while (addresses.Count == 0)
            {
                Console.Write("Enter IP/subnet/range: ");
                string input = Console.ReadLine() ?? "";

                Match singleMatch = Regex.Match(input, matchSingleIP);
                if (singleMatch.Success)
                {
                    addresses.Add(singleMatch.Value);
                    break;
                }

                Match subnetMatch = Regex.Match(input, matchIPSubnet);
                if (subnetMatch.Success)
                {
                    Enumerable.Range(0, 255).ToList().ForEach(num => {
                        string ip_next = $"{subnetMatch.Groups[1].Value}.{subnetMatch.Groups[2].Value}.{subnetMatch.Groups[3].Value}.{num}";
                        addresses.Add(ip_next);
                    });
                    break;
                }

                Match rangeMatch = Regex.Match(input, matchIPRangePattern);
                if (rangeMatch.Success)
                {
                    int n1 = int.Parse(rangeMatch.Groups[4].Value);
                    int n2 = int.Parse(rangeMatch.Groups[5].Value);
                    Enumerable.Range(Math.Min(n1, n2), Math.Abs(n2 - n1) + 1).ToList().ForEach(num =>
                    {
                        string ip_next = $"{rangeMatch.Groups[1].Value}.{rangeMatch.Groups[2].Value}.{rangeMatch.Groups[3].Value}.{num}";
                        addresses.Add(ip_next);
                    });
                    break;
                }

                Console.ForegroundColor = ConsoleColor.DarkRed;
                Console.WriteLine("Invalid IP. Try again or press CTRL+C for break");
                Console.ResetColor();
            }

            if (!IsZeroConfAllowed() && addresses[0].StartsWith("169.254."))
            {
                Console.WriteLine("Scan cancelled [NetworkAdapter must be in DHCP/APIPA mode]");
                return new List<string>();
            }

            return addresses;
        }

        public static readonly string Description = "\n----------------------------------------------------------------------" +
            $"\n| TALVIRIO Downloader [{Assembly.GetExecutingAssembly().GetName().Version}]" +
            "\n| - Scan single IPv4 or subnet for TALVIRIO devices\n| - Download basic files (configuration)\n| - Open in Webbrowser\n| How to use:"
            + "\n| - Enter single IPv4 (e.g. 192.168.1.70) to scan single IP\n| - Enter IPv4 subnet (e.g. 192.168.1) to scan subnet 192.168.1/24" +
            "\n| - Enter IPv4 range (e.g. 192.168.1.11-13) to scan 192.168.1.11-13\n----------------------------------------------------------------------";

        public static async Task DownloadFileTaskAsync(this HttpClient hc, Uri uri, string filepath)
        {
            using Stream s = await hc.GetStreamAsync(uri);
            using FileStream fs = new FileStream(filepath, FileMode.CreateNew);
            await s.CopyToAsync(fs);
        }
    }
}
