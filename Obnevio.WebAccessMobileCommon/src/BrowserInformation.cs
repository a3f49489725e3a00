using System;
using System.Web;
using System.Collections.Generic;

using System.Text.RegularExpressions;
using Obnevio.WebAccessMobileResources;

namespace Obnevio.WebAccessMobileCommon
{
    /// <summary>
    /// This class is used to determine the platform that the broswer is running on.  It determines the
    /// browser, the OS, and .NET runtimes.
    /// </summary>
    public class BrowserInformation
    {
        /// <summary>
        /// Determine which OS the browser is running on
        /// </summary>
        [Flags()]
        public enum OS : int
        {
            /// <summary>
            /// unknown platform
            /// </summary>
            Unknown = 0,
            /// <summary>
            /// any windows
            /// </summary>
            Windows = 1,
            /// <summary>
            /// non-windows OS is running
            /// </summary>
            NotWindows = 2,
            /// <summary>
            /// windows 95, windows 98, win NT , etc...
            /// </summary>
            Windows4_X = 0x010000,

            /// <summary>
            /// win 2000, win XP, etc..
            /// </summary>
            Windows5_X = 0x020000,
            /// <summary>
            /// vista
            /// </summary>
            Windows6_X = 0x040000,
            /// <summary>
            /// win 7
            /// </summary>
            Windows7_XOrHigher = 0x080000,

            /// <summary>
            /// x86_64 architecture
            /// </summary>
            X64 = 0x10000000,
            /// <summary>
            /// x86 architecture
            /// </summary>
            X86 = 0x20000000,
        }

        /// <summary>
        /// the DotNet versions that the client supports, as reported by the browser
        /// </summary>
        [Flags()]
        public enum DotNet : int { 
            CLR_Unknown = 0,
            CLR_1_0 = 0x0001,
            CLR_1_1 = 0x0002,
            CLR_2_0 = 0x0004,
            CLR_3_0 = 0x0008,
            CLR_3_5 = 0x0010
        }

        /// <summary>
        /// The browsers we have decided to support
        /// </summary>
        public enum Browsers : int
        {
            /// <summary>
            /// unknown browser
            /// </summary>
            Unknown = 0,
            /// <summary>
            /// Firefox
            /// </summary>
            Firefox = 0x0001,
            /// <summary>
            /// Internet Explorer
            /// </summary>
            IE = 0x0002,
        }

        OS operatingSystem; 
        DotNet dotNet;
        float ieVersion;
        Browsers browsers;
        string metaTag;
        string doctypeTag;

        /// <summary>
        /// Gets the operating system that the client machine is using
        /// </summary>
        public OS OperatingSystem { get { return operatingSystem; } }
        /// <summary>
        /// gets the .NET framework version the client machine supports
        /// </summary>
        public DotNet DotNetVersion { get { return dotNet; } }
        /// <summary>
        /// gets the client browser type
        /// </summary>
        public Browsers Browser { get { return browsers; } }
        /// <summary>
        /// gets the client meta tag
        /// </summary>
        public string MetaTag { get { return metaTag; } }

        /// <summary>
        /// Gets the doctype tag
        /// </summary>
        public string DoctypeTag { get { return doctypeTag; } }

        /// <summary>
        /// BrowserInformation constructor
        /// </summary>
        public BrowserInformation(HttpRequest request)
        {
            // ieVersion must be set before SetDocTypeTag runs, because the doctype choice reads
            // that field rather than the capabilities.
            HttpBrowserCapabilities caps = (HttpBrowserCapabilities)request.Browser;
            string userAgentString = request.UserAgent;


            //fill in OS and .NET information
            browsers = ParseBrowser(caps);
            dotNet = ParseDotNet(caps);
            operatingSystem = ParseOS(caps);
            // Holds -1 for any browser that ASP.NET does not report as "IE", so the doctype
            // version ranges never match it.
            ieVersion = getInternetExplorerVersion(caps);

            // The doctype is picked from the IE version and, for IE7, from the user agent string.
            SetDocTypeTag(caps, userAgentString);

            SetMetaTag(caps, userAgentString);
        }

        /// <summary>
        /// Every result has exactly one of Windows or NotWindows and exactly one of X64 or X86.
        /// Windows5_X is the only version bit ever set, and only when the platform string contains
        /// "WinXP".
        /// </summary>
        OS ParseOS(HttpBrowserCapabilities caps)
        {
            string platform = caps.Platform;

            OS localOS = OS.Unknown;

            // these policies can change and be more lienient depending on browser capabilities
            // i.e. on the server Window XP (Windows Client OS) the ASP.net reports the OS as Windows2000 (Windows server OS)
            if (Regex.IsMatch(platform, "Win") || Regex.IsMatch(platform, "WinNT"))
            {
                localOS |= OS.Windows;
            }
            else
            {
                localOS |= OS.NotWindows;
            }

            // Any platform without "x64" counts as X86, including non-Windows ones.
            if (Regex.IsMatch(platform, "x64"))
            {
                localOS |= OS.X64;
            }
            else
            {
                localOS |= OS.X86;
            }

            if ((localOS & OS.Windows) == OS.Windows)
            {
                if (Regex.IsMatch(platform, "WinXP"))
                {
                    localOS |= OS.Windows5_X;
                }
            }

            return localOS;
        }

        /// <summary>
        /// Builds a flag set from the CLR versions the browser reports. A null list gives
        /// CLR_Unknown, and versions outside 1.0 to 3.5 (4.0, for example) add no flag.
        /// </summary>
        DotNet ParseDotNet(HttpBrowserCapabilities caps)
        {
            DotNet localDotNet = DotNet.CLR_Unknown;

            Version[] version = caps.GetClrVersions();
            if (version == null)
            {
                return localDotNet;
            }
            foreach (Version t2 in version)
            {
                if (t2.Major == 1 && t2.Minor == 0) localDotNet |= DotNet.CLR_1_0;
                else if (t2.Major == 1 && t2.Minor == 1) localDotNet |= DotNet.CLR_1_1;
                else if (t2.Major == 2) localDotNet |= DotNet.CLR_2_0;
                else if (t2.Major == 3 && t2.Minor == 0) localDotNet |= DotNet.CLR_2_0 | DotNet.CLR_3_0;
                else if (t2.Major == 3 && t2.Minor == 5) localDotNet |= DotNet.CLR_2_0 | DotNet.CLR_3_0 | DotNet.CLR_3_5;
            }

            return localDotNet;
        }

        /// <summary>
        /// Returns -1 for non-IE browsers. For IE, MajorVersion plus the fractional MinorVersion
        /// gives, for example, 5 + 0.5 = 5.5.
        /// </summary>
        float getInternetExplorerVersion(HttpBrowserCapabilities caps)
        {
            float returnVal = -1;
            if (caps.Browser == "IE")
            {
                returnVal = (float)(caps.MajorVersion + caps.MinorVersion);
            }

            return returnVal;
        }

        /// <summary>
        /// The tags are fixed for every browser; caps and the user agent are not read here.
        /// </summary>
        void SetMetaTag(HttpBrowserCapabilities caps, string userAgentString)
        {
            metaTag = @"<meta http-equiv=""X-UA-Compatible"" content=""IE=11"" />"

                        + "\r\n                        " + @"<meta name=""application-name"" content=""" + StringTable.GetString("OBNEVIO_MOBILE") + @""" />"
                        + "\r\n                        " + @"<meta name=""msapplication-tooltip"" content=""" + StringTable.GetString("OBNEVIO_MOBILE") + @""" />"
                        + "\r\n                        " + @"<meta name=""msapplication-TileImage"" content=""assets/images/LFTile144.png"" />"
                        + "\r\n                        " + @"<meta name=""msapplication-TileColor"" content=""#b45026""/>"
                        + "\r\n                        " + @"<meta name=""msapplication-navbutton-color"" content=""#0883c2"" />";
        }

        void SetDocTypeTag(HttpBrowserCapabilities caps, string userAgentString)
        {
            // HTML5 is the default; only IE below 7, IE8, and IE7 without a Trident 5 to 7 token
            // fall back to XHTML 1.0 Transitional.
            bool html5Doctype = true;

            //selectively test compatibility mode by version
            if (ieVersion > -1 && ieVersion < 7) //<ie7
            {
                html5Doctype = false;
            }
            else if (ieVersion >= 7 && ieVersion < 8) //ie7
            {
                //in compatibility mode?
                if (!userAgentString.Contains("Trident/5.0") && !userAgentString.Contains("Trident/6.0") && !userAgentString.Contains("Trident/7.0"))
                {
                    html5Doctype = false;
                }
            }
            else if (ieVersion >= 8 && ieVersion < 9) //ie8
            {
                html5Doctype = false;
            }
            
            if (html5Doctype)
            {
                doctypeTag = @"<!DOCTYPE html>";
            }
            else
            {
                doctypeTag = @"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">";
            }
        }

        /// <summary>
        /// caps.Browser is checked first, then each entry of caps.Browsers, and the first entry
        /// that matches wins. Within an entry, the Firefox-family pattern is tried before the
        /// case-sensitive "IE" match.
        /// </summary>
        Browsers ParseBrowser(HttpBrowserCapabilities caps)
        {
            //below is a bunch of hacks to get our browser detection more reliable:
            List<string> browserTypes = new List<string>();
            browserTypes.Add(caps.Browser);
            foreach (object s in caps.Browsers)
            {
                browserTypes.Add(s.ToString());
            }

            foreach (string browser in browserTypes)
            {
                if (Regex.IsMatch(browser, @"phoenix|firebird|Firefox|Spacebug|BonEcho|Minefield|GranParadiso|Thunderbird", RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase))
                {
                    return Browsers.Firefox;
                }
                else
                {
                    if (Regex.IsMatch(browser, "IE"))
                    {
                        return Browsers.IE;
                    }
                }

            }

            // in theory we will never get here, above we check the browser type as well as the entire broswers array
            return Browsers.Unknown;
        }
    }
}
