using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ZenleZa.Tests
{
    // One class, so that no two tests share the redirected console at the same time.
    public class ProgramTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own client and captured
        /// output.
        /// </summary>
        readonly HttpClient hc = new();
        readonly StringWriter output = new();

        public ProgramTests()
        {
            Console.SetOut(output);
        }

        [Fact]
        public async Task Start_PrintsHeaderAndReportsTheAddressesThatAnswered()
        {
            Console.SetIn(new StringReader("127.0.0.1\n"));
            // Main is static and takes no arguments, so both the target and the argument list are
            // null.
            await Task.Run(() => typeof(Device).Assembly.EntryPoint.Invoke(null, null));

            string text = output.ToString();
            Assert.Contains($"Downloader [{typeof(Device).Assembly.GetName().Version}]", text);
            Assert.Contains("Enter IPv4 range (e.g. 192.168.1.11-13)", text);
            Assert.Contains("1 address(es) answered: 127.0.0.1", text);
            Assert.EndsWith("No device found." + Environment.NewLine, text);
            // The callback left behind by the run must still reject a certificate chain error.
            Assert.False(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
        }

        [Fact]
        public void OutputIPData_PrintsEachActiveInterfaceWithItsName()
        {
            Common.OutputIPData();

            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                // First throws if an active interface has no IPv4 address.
                IPAddress ip4 = ni.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address;
                Assert.Contains($"{ip4,-15} ({ni.Name})", output.ToString());
            }
        }

        [Fact]
        public void GetIP4Range_ReadsAddressSubnetAndRange()
        {
            // 256 is out of range, so the line is rejected and read again. A reversed range such
            // as 3-1 still gives .1 to .3 in ascending order.
            Console.SetIn(new StringReader("192.168.1.256\n127.0.0.3-1\n"));
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2", "127.0.0.3" }, Common.GetIP4Range());
            Assert.Contains("Invalid IP", output.ToString());

            Console.SetIn(new StringReader("10.1.2\n"));
            List<string> subnet = Common.GetIP4Range();
            // A three-part prefix expands to .0 through .254, which is 255 addresses; .255 is left
            // out.
            Assert.Equal(255, subnet.Count);
            Assert.Equal(("10.1.2.0", "10.1.2.254"), (subnet[0], subnet[254]));

            Console.SetIn(new StringReader("10.1.2.3\n"));
            Assert.Equal(new[] { "10.1.2.3" }, Common.GetIP4Range());
        }

        [Fact]
        public async Task GetOnlineIPv4_KeepsTheAddressesThatAnswer()
        {
            Assert.Empty(await Common.GetOnlineIPv4(new List<string>()));
            Assert.Contains("Failed. No valid IPv4 addresses.", output.ToString());

            // Answering addresses keep their input order.
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, await Common.GetOnlineIPv4(new List<string> { "127.0.0.1", "127.0.0.2" }));
            // The loopback broadcast address cannot be pinged: the others still count.
            Assert.Equal(new[] { "127.255.255.254" }, await Common.GetOnlineIPv4(new List<string> { "127.255.255.254", "127.255.255.255" }));
        }

        [Fact]
        public async Task Process_FillsTheFieldsFromModuleXml()
        {
            using HttpListener device = Serve(ModuleXml("TALVIRIO", "U159", "Hall/2"), out string ip);
            Device d = await new Device { IP = ip }.Process(hc);

            Assert.True(d.IsTALVIRIO);
            // Position joins base and slot: base 2, slot 5 gives "B2_S5".
            Assert.Equal(("U159", "Hall/2", "HW-1", "1.2", "2", "5", "B2_S5"), (d.DeviceType, d.Name, d.HWID, d.SW, d.Base, d.Slot, d.Position));

            using HttpListener unnamed = Serve(ModuleXml("TALVIRIO", "QAMBOX", null), out string unnamedIp);
            // Without a display-name, Name falls back to the model.
            Assert.Equal("QAMBOX", (await new Device { IP = unnamedIp }.Process(hc)).Name);
        }

        [Fact]
        public async Task Process_LeavesOutOtherReplies()
        {
            using HttpListener other = Serve(ModuleXml("Other", "U159", "Hall"), out string otherIp);
            using HttpListener empty = Serve("", out string emptyIp, "module.xml");

            Assert.False((await new Device { IP = otherIp }.Process(hc)).IsTALVIRIO);
            Assert.False((await new Device { IP = emptyIp }.Process(hc)).IsTALVIRIO);
            // A closed port must give a non-device, not an exception.
            Assert.False((await new Device { IP = "127.0.0.1:" + FreePort() }.Process(hc)).IsTALVIRIO);

            // This listener accepts connections but never replies, so only the 500 ms client
            // timeout ends the request.
            TcpListener silent = new(IPAddress.Loopback, 0);
            silent.Start();
            using HttpClient impatient = new() { Timeout = TimeSpan.FromMilliseconds(500) };
            Assert.False((await new Device { IP = silent.LocalEndpoint.ToString() }.Process(impatient)).IsTALVIRIO);
            silent.Stop();
        }

        [Fact]
        public async Task DownloadFilesAsync_FetchesEachFileIntoANewDeviceFolder()
        {
            using HttpListener device = Serve(ModuleXml("TALVIRIO", "U159", "Hall/2"), out string ip, "lcn.xml");
            Device d = await new Device { IP = ip }.Process(hc);
            string basefolder = Directory.CreateTempSubdirectory().FullName;
            // The folder name joins position, display name with '/' turned into '_', address and
            // HWID with double underscores.
            string folder = Path.Combine(basefolder, $"B2_S5__Hall_2__{ip}__HW-1");

            await d.DownloadFilesAsync(hc, basefolder);
            File.WriteAllText(Path.Combine(folder, "stray.txt"), "older run");
            // The second run replaces the device folder, so the stray file must be gone
            // afterwards.
            await d.DownloadFilesAsync(hc, basefolder);

            Assert.Equal(new[] { "freqgrids.xml", "log.csv", "module.xml", "modules.xml", "network.xml", "settings.xml", "status.xml" },
                Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
            // Each file holds its own name, which shows it came from the matching URL.
            Assert.Equal("status.xml", File.ReadAllText(Path.Combine(folder, "status.xml")));
            Assert.Contains("404", output.ToString());
        }

        [Theory]
        [InlineData("QAMBOX", "QAMBOX__{0}__HW-1", 10)]
        [InlineData("U999", "B2_S5__U999__{0}__HW-1", 3)]
        public async Task DownloadFilesAsync_NamesTheFolderAndChoosesTheFilesByModel(string model, string foldername, int files)
        {
            using HttpListener device = Serve(ModuleXml("TALVIRIO", model, null), out string ip);
            await (await new Device { IP = ip }.Process(hc)).DownloadFilesAsync(hc, null);

            // Exactly one time-stamped folder may hold this device's folder; the port in the
            // address keeps runs apart.
            string folder = Directory.GetDirectories(AppContext.BaseDirectory, "TALVIRIO_files_*")
                .Select(b => Path.Combine(b, string.Format(foldername, ip))).Single(Directory.Exists);
            Assert.Equal(files, Directory.GetFiles(folder).Length);
            // This removes the whole time-stamped folder, not just the device folder.
            Directory.Delete(Path.GetDirectoryName(folder), true);
        }

        [Fact]
        public async Task DownloadFileTaskAsync_NeverWritesOverAnExistingFile()
        {
            using HttpListener device = Serve("", out string ip);
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "status.xml");

            await hc.DownloadFileTaskAsync(new Uri($"http://{ip}/status.xml"), path);
            // An existing file must raise IOException and keep its content.
            await Assert.ThrowsAsync<IOException>(() => hc.DownloadFileTaskAsync(new Uri($"http://{ip}/log.csv"), path));
            Assert.Equal("status.xml", File.ReadAllText(path));
        }

        static string ModuleXml(string manufacturer, string model, string displayName) =>
            $"<module><manufacturer>{manufacturer}</manufacturer><name>{model}</name>"
            + (displayName == null ? "" : $"<display-name>{displayName}</display-name>")
            + "<hwid>HW-1</hwid><swversion>1.2</swversion><base>2</base><slot>5</slot></module>";

        // A device on a free loopback port: module.xml, and every other file with its own name as content.
        static HttpListener Serve(string moduleXml, out string ip, params string[] missing)
        {
            ip = "127.0.0.1:" + FreePort();
            HttpListener listener = new();
            listener.Prefixes.Add($"http://{ip}/");
            listener.Start();
            // The loop serves until the test's using disposes the listener.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c = await listener.GetContextAsync();
                    // Without the leading slash, the path matches the names in missing and doubles
                    // as the reply body.
                    string file = c.Request.Url.AbsolutePath.TrimStart('/');
                    if (missing.Contains(file))
                    {
                        c.Response.StatusCode = 404;
                    }
                    else
                    {
                        await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(file == "module.xml" ? moduleXml : file));
                    }
                    c.Response.Close();
                }
            });
            return listener;
        }

        static int FreePort()
        {
            TcpListener l = new(IPAddress.Loopback, 0);
            l.Start();
            // Port 0 lets the system pick a free port, which is read and then released.
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
