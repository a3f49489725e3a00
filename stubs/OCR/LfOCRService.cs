// Stands in for LfOCRLibNET, the OCR and image-processing service (not shipped): OCR goes to
// Debian's `tesseract` command (package tesseract-ocr); dewarp and enhance are done with
// System.Drawing. LfOCRServiceHost serves it over WCF on this machine at the address the
// application's settings give (LFOCRServiceAddress).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using LfOCRLib;
using Obnevio.Imaging;

[assembly: System.Web.PreApplicationStartMethod(typeof(LfOCRLibNET.LfOCRServiceHost), "Start")]

namespace LfOCRLibNET
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class LfOCRService : ILfOCRService
    {
        public void GetServiceInfo()
        {
            Tesseract("--version");
        }

        public LfOCRLanguagesResponse GetSupportedLanguages()
        {
            // The first line is a heading; "osd" is the orientation model, not a language.
            var lines = Tesseract("--list-langs").Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            return new LfOCRLanguagesResponse { Languages = lines.Skip(1).Select(l => l.Trim()).Where(l => l != "osd").ToList() };
        }

        /// <summary>Text per file, and as locations tesseract's TSV table of word boxes (UTF-8).</summary>
        public LfOCRResponseRaw doOCRRawEx(string[] files, Dictionary<string, object> options)
        {
            object language;
            options.TryGetValue("Language", out language);
            var response = new LfOCRResponseRaw();
            foreach (string file in files)
            {
                string outBase = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N"));
                try
                {
                    Tesseract(Quote(file) + " " + Quote(outBase) + (language == null ? "" : " -l " + Quote(language.ToString())) + " txt tsv");
                    response.Text.Add(File.ReadAllText(outBase + ".txt", Encoding.UTF8).Trim());
                    response.Locations.Add(File.ReadAllBytes(outBase + ".tsv"));
                }
                finally
                {
                    File.Delete(outBase + ".txt");
                    File.Delete(outBase + ".tsv");
                }
            }
            return response;
        }

        /// <summary>FLAT: the page cut to its content; BOOK: the left and right pages, each cut to its content.</summary>
        public LfOCRFilesResponse DewarpImage(string outputDirectoryPath, string inputImagePath, string cropType)
        {
            var response = new LfOCRFilesResponse();
            using (Bitmap page = GdiImagingAccess.Load(inputImagePath))
            {
                var parts = new List<Rectangle>();
                if (string.Equals(cropType, "BOOK", StringComparison.OrdinalIgnoreCase))
                {
                    parts.Add(new Rectangle(0, 0, page.Width / 2, page.Height));
                    parts.Add(new Rectangle(page.Width / 2, 0, page.Width - page.Width / 2, page.Height));
                }
                else
                {
                    parts.Add(new Rectangle(0, 0, page.Width, page.Height));
                }
                for (int i = 0; i < parts.Count; i++)
                {
                    Rectangle content = string.Equals(cropType, "None", StringComparison.OrdinalIgnoreCase) ? parts[i] : GdiImagingAccess.ContentBounds(page, parts[i]);
                    string path = Path.Combine(outputDirectoryPath, Path.GetFileNameWithoutExtension(inputImagePath) + "_dewarp" + i + ".png");
                    using (Bitmap cut = page.Clone(content, PixelFormat.Format32bppArgb))
                    {
                        cut.Save(path, ImageFormat.Png);
                    }
                    response.Files.Add(path);
                }
            }
            return response;
        }

        /// <summary>Cuts MARGIN_PERCENT from each edge, then makes the page grey (GRAYSCALE), stretches its contrast (TEXTENHANCE) or makes it black and white (THRESHOLD).</summary>
        public LfOCRFilesResponse EnhanceImage(string outputDirectoryPath, Dictionary<string, object> enhanceImageRequest)
        {
            string input = (string)enhanceImageRequest["path"];
            var options = (Dictionary<string, object>)enhanceImageRequest["options"];
            Func<string, bool> flag = key => options.ContainsKey(key) && Convert.ToBoolean(options[key]);
            int margin = options.ContainsKey("MARGIN_PERCENT") ? Convert.ToInt32(options["MARGIN_PERCENT"]) : 0;
            string path = Path.Combine(outputDirectoryPath, Path.GetFileNameWithoutExtension(input) + "_enhanced.png");
            using (Bitmap page = GdiImagingAccess.Load(input))
            {
                int dx = page.Width * margin / 100, dy = page.Height * margin / 100;
                using (Bitmap cut = page.Clone(new Rectangle(dx, dy, page.Width - 2 * dx, page.Height - 2 * dy), PixelFormat.Format32bppArgb))
                using (Bitmap result = GdiImagingAccess.Enhance(cut, flag("GRAYSCALE"), flag("TEXTENHANCE"), flag("THRESHOLD")))
                {
                    result.Save(path, ImageFormat.Png);
                }
            }
            return new LfOCRFilesResponse { Files = new List<string> { path } };
        }

        private static string Quote(string argument)
        {
            return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string Tesseract(string arguments)
        {
            var start = new ProcessStartInfo("tesseract", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            using (Process process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("tesseract failed: " + error.Result);
                }
                // Some versions print --version and --list-langs on standard error.
                return output.Length > 0 ? output : error.Result;
            }
        }
    }

    /// <summary>
    /// Serves LfOCRService over WCF (net.tcp) when the application's setting LFOCRServiceAddress
    /// points at this machine. ASP.NET calls Start before the application starts.
    /// </summary>
    public static class LfOCRServiceHost
    {
        private static ServiceHost s_host;

        public static void Start()
        {
            try
            {
                string address = SettingValue("LFOCRServiceAddress");
                if (address != null && IsThisMachine(new Uri(address)))
                {
                    Start(address);
                }
            }
            catch (Exception e)
            {
                // The application starts without the service; its callers then find no endpoint.
                Trace.TraceError("OCR service stand-in not started: " + e);
            }
        }

        public static void Start(string address)
        {
            lock (typeof(LfOCRServiceHost))
            {
                if (s_host != null)
                {
                    return;
                }
                var host = new ServiceHost(typeof(LfOCRService));
                host.AddServiceEndpoint(typeof(ILfOCRService), Binding(), address);
                host.Open();
                s_host = host;
            }
        }

        /// <summary>The binding the clients use ("netTcpBinding.LfOCRLib.ILfOCRService" in the configuration), else net.tcp without security.</summary>
        private static NetTcpBinding Binding()
        {
            try
            {
                return new NetTcpBinding("netTcpBinding.LfOCRLib.ILfOCRService");
            }
            catch (Exception)
            {
                return new NetTcpBinding(SecurityMode.None);
            }
        }

        private static bool IsThisMachine(Uri address)
        {
            return address.IsLoopback || string.Equals(address.Host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Reads a setting of the application's settings classes (configuration group applicationSettings).</summary>
        private static string SettingValue(string name)
        {
            var group = System.Web.Hosting.HostingEnvironment.IsHosted
                ? System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~").GetSectionGroup("applicationSettings")
                : ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).GetSectionGroup("applicationSettings");
            if (group == null)
            {
                return null;
            }
            foreach (ConfigurationSection section in group.Sections)
            {
                var setting = (section as ClientSettingsSection)?.Settings.Get(name);
                if (setting != null)
                {
                    return setting.Value.ValueXml.InnerText;
                }
            }
            return null;
        }
    }
}
