using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace Obnevio.WebAccessMobileConfig.Util
{
    /// <summary>
    /// Reads the yes/no and number texts of the settings, and makes names safe for files, zip
    /// entries and download headers.
    /// </summary>
    public static class StringUtil
    {
        // The characters a Windows file name may not hold, whatever the host system allows.
        private static readonly char[] IllegalFileNameChars =
            "\\/:*?\"<>|".ToCharArray().Concat(Enumerable.Range(0, 32).Select(c => (char)c)).ToArray();

        /// <summary>"yes", "true", "on" or a non-zero number, ignoring case and spaces.</summary>
        public static bool IsYesTrueOrOne(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            value = value.Trim();
            int number;
            if (int.TryParse(value, out number))
                return number != 0;
            return value.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("on", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>"no", "false", "off" or zero, ignoring case and spaces.</summary>
        public static bool IsNoFalseOrZero(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            value = value.Trim();
            int number;
            if (int.TryParse(value, out number))
                return number == 0;
            return value.Equals("no", StringComparison.OrdinalIgnoreCase)
                || value.Equals("false", StringComparison.OrdinalIgnoreCase)
                || value.Equals("off", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The yes/no meaning of <paramref name="value"/>, or the default when it has none.</summary>
        public static bool GetBooleanValue(string value, bool defaultValue)
        {
            if (IsYesTrueOrOne(value))
                return true;
            if (IsNoFalseOrZero(value))
                return false;
            return defaultValue;
        }

        public static int GetIntValue(string value, int defaultValue)
        {
            int result;
            return int.TryParse(value?.Trim(), out result) ? result : defaultValue;
        }

        public static string RemoveIllegalFileNameChar(string fileName)
        {
            if (fileName == null)
                return null;
            return new string(fileName.Where(c => Array.IndexOf(IllegalFileNameChars, c) < 0).ToArray());
        }

        /// <summary>
        /// A zip entry name without illegal characters. A name left with nothing before its
        /// extension takes the number <paramref name="id"/>, which then moves on, so such entries
        /// stay apart.
        /// </summary>
        public static string GetSanitizedZipName(string name, ref int id)
        {
            name = RemoveIllegalFileNameChar(name ?? string.Empty).Trim();
            if (Path.GetFileNameWithoutExtension(name).Trim().Length == 0)
            {
                name = id.ToString() + Path.GetExtension(name);
                id++;
            }
            return name;
        }

        /// <summary>Replaces every occurrence of <paramref name="oldValue"/>, compared as <paramref name="comparison"/> says.</summary>
        public static string Replace(string originalValue, string oldValue, string newValue, StringComparison comparison)
        {
            if (string.IsNullOrEmpty(originalValue) || string.IsNullOrEmpty(oldValue))
                return originalValue;
            var result = new StringBuilder();
            int start = 0;
            int index;
            while ((index = originalValue.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(originalValue, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return result.Append(originalValue, start, originalValue.Length - start).ToString();
        }

        /// <summary>
        /// The Content-Disposition header of a download named <paramref name="fileName"/>: the name
        /// in UTF-8 (RFC 5987) with a plain fallback; Internet Explorer before 9 reads only a
        /// URL-encoded name.
        /// </summary>
        public static string GetContentDispositionString(string fileName, HttpBrowserCapabilities browser)
        {
            fileName = RemoveIllegalFileNameChar(fileName);
            if (browser != null && browser.Browser == "IE" && browser.MajorVersion < 9)
                return "attachment; filename=" + HttpUtility.UrlPathEncode(fileName);

            string plain = new string(fileName.Select(c => c < 128 ? c : '_').ToArray());
            return "attachment; filename=\"" + plain + "\"; filename*=UTF-8''" + Uri.EscapeDataString(fileName);
        }
    }
}
