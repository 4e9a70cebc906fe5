/*
 * Talks to one networked module over HTTP at its IP. Process reads the module's module.xml and,
 * only when the reply names TALVIRIO as manufacturer, fills in type, name, hardware id, software
 * version, base and slot, and sets IsTALVIRIO. DownloadFilesAsync depends on those fields: it
 * builds a per-device folder name from them, recreates that folder empty, picks a file list by
 * DeviceType and copies each file from the module into it. If Process has not filled the fields,
 * they stay null, DeviceType falls to the default list and the folder name has empty parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;


namespace ZenleZa
{
    public class Device
    {
        public string IP { get; set; }
        public string DeviceType { get; set; }
        public string Name { get; set; }
        public string HWID { get; set; }
        public string SW { get; set; }
        public string Base { get; set; }
        public string Slot { get; set; }
        public string Position { get;  set; }
        /// <summary>
        /// Only Process sets this, and only to true, so a later failing call leaves an earlier true
        /// in place.
        /// </summary>
        public bool IsTALVIRIO { get;  set; }
        /// <summary>
        /// Fills this device's fields from its module.xml and returns the same instance. On a
        /// failed request, a non-success status or a non-TALVIRIO reply, it returns with IsTALVIRIO
        /// left false, so callers can filter on that flag.
        /// </summary>
        public async Task<Device> Process(HttpClient hc)
        {
            string uri = "http://" + IP + "/module.xml";
            string res = "";
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Add("Accept", "text/xml");
            try
            {

                // The response is disposed when this block ends, so the body has to be read inside
                // it.
                using (var response = await hc.SendAsync(request))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return this;
                    }
                    res = await response.Content.ReadAsStringAsync();
                }

            }catch(Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // Only transport failures and timeouts end up here, since HttpClient reports a
                // timeout as TaskCanceledException. Any other exception reaches the caller.
                return this;
            }


            // This is a plain substring test on the raw text, so extra whitespace or attributes
            // inside that element make it fail. A malformed document makes XDocument.Parse throw,
            // and that exception is not caught here.
            if (res.Contains("<manufacturer>TALVIRIO</manufacturer>"))
            {
                XElement doc = XDocument.Parse(res)?.Root ?? new XElement("");
                // These absolute paths match only when the root element is module. A missing name
                // gives "", and a missing display-name falls back to that type.
                DeviceType = doc.XPathSelectElement("/module/name")?.Value ?? "";
                Name = doc.XPathSelectElement("/module/display-name")?.Value ?? DeviceType;
                // HWID, SW, Base and Slot stay null when their element is absent.
                HWID = doc.XPathSelectElement("/module/hwid")?.Value;
                SW = doc.XPathSelectElement("/module/swversion")?.Value;
                Base = doc.XPathSelectElement("/module/base")?.Value;
                Slot = doc.XPathSelectElement("/module/slot")?.Value;

                // With base 2 and slot 5 this gives "B2_S5". Missing elements concatenate as
                // empty, giving "B_S".
                Position = "B" + Base + "_S" + Slot;
                IsTALVIRIO = true;
            }

            return this;


        }

        public async Task DownloadFilesAsync(HttpClient hc, string basefolder)
        {
            string foldername;
            List<string> filelist = new();
            if(string.IsNullOrEmpty(basefolder))
            {
                // The timestamp stops at minutes, so two runs within the same minute share one
                // folder.
                string date = DateTime.Now.ToString("yyyy.MM.dd_HHmm");
                string applicationpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                basefolder = Path.Combine(applicationpath, "TALVIRIO_files_" + date);
            }

            //Folder name
            if (Name == "QAMBOX")
            {
                foldername = $"{Name}__{IP}__{HWID}";
            }
            else
            {
                foldername = $"{Position}__{Name}__{IP}__{HWID}";
            }
            string folderpath = Path.Combine(basefolder, ToFolderName(foldername));
            try
            {
                // An existing folder is deleted with everything in it and then recreated, so
                // earlier downloads for this device are lost. Any failure here logs the error and
                // skips the whole download.
                if (!Directory.Exists(folderpath))
                {
                    Directory.CreateDirectory(folderpath);
                }
                else
                {
                    Directory.Delete(folderpath, true);
                    Directory.CreateDirectory(folderpath);
                }
            }catch (Exception u)
            {
                Console.WriteLine("ERR: \n" + u.Message);
                return;
            }

            // Types not listed here, including a null DeviceType, get only the three basic files.
            switch (DeviceType)
            {
                case "QAMBOX":
                    filelist = new List<string>()
                    { "module.xml", "status.xml", "settings.xml", "log.csv", "box_configuration.xml",
                        "qam_box_printinfo.html" , "tv_program_printinfo.html" , "lcn_table_printinfo.html",
                        "radio_program_printinfo.html" , "fm_program_printinfo.html"};
                    break;
                case "U100-C":
                    filelist = new List<string>()
                    { "module.xml", "status.xml", "settings.xml" , "module_status.xml", "module_settings.xml" };
                    break;
                case "U159-X":
                case "U159-T":
                case "U159-S":
                case "U159-D":
                case "U159":
                    filelist = new List<string>()
                    { "module.xml",
                        "status.xml",
                        "settings.xml",
                        "network.xml",
                        "modules.xml",
                        "freqgrids.xml",
                        "lcn.xml",
                        "log.csv"
                    };
                    break;
                case "U114":
                case "U115":
                case "U116":
                case "U118":
                case "U208":
                case "U124":
                case "U125":
                    filelist = new List<string>()
                        { "module.xml",
                        "status.xml",
                        "settings.xml",
                        "log.csv"
                        };
                    break;
                case "U144":
                case "U148":
                case "U149":
                case "U164":
                case "U168":
                    filelist = new List<string>()
                    { "module.xml",
                    "status.xml",
                    "settings.xml",
                    "services.xml",
                    "log.csv"
                    }; break;
                case "U154":
                case "U158":
                case "U174":
                case "U194":
                    filelist = new List<string>()
                        {"module.xml",
                        "status.xml",
                        "settings.xml",
                        "log.csv"
                        };break;
                default:
                    filelist = new List<string>()
                        {"module.xml",
                        "status.xml",
                        "settings.xml",
                        };
                    break;
            }

            

            // Each file fails on its own: the error is printed and the loop moves on, so a partial
            // set of files can remain.
            foreach (string f in filelist)
            {
                try
                {
                    string uri = "http://" + IP + "/" + f;
                    string destination = Path.Combine(folderpath, f);
                    Uri httpuri = new(uri);

                    using (Stream s = await hc.GetStreamAsync(httpuri))
                    {
                        // OpenOrCreate does not truncate an existing file. This relies on the
                        // folder having just been emptied above; otherwise a shorter download
                        // would keep old trailing bytes.
                        using (FileStream fs = new(destination, FileMode.OpenOrCreate))
                        {
                            await s.CopyToAsync(fs);
                        }

                    }
                }catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    continue;
                }
            }
        }

        /// <summary>
        /// Replaces every character that is invalid in a file name, plus both slash kinds, with
        /// '_'. For example, "U159/X" becomes "U159_X". A name of exactly "." or ".." becomes "_"
        /// or "__", so the combined path cannot resolve to the base folder or its parent.
        /// </summary>
        private static string ToFolderName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            char[] chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == '/' || chars[i] == '\\')
                {
                    chars[i] = '_';
                }
            }
            string result = new string(chars);
            if (result == "." || result == "..")
            {
                result = result.Replace('.', '_');
            }
            return result;
        }

    }
}
