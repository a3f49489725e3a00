// Stands in for Obnevio.WebAccess.WebStorage.WebServerUtil (shared web library, not shipped): integer
// settings of the web server, from web.config appSettings or from the registry, with a default.
using System;
using System.Configuration;
using Microsoft.Win32;

namespace Obnevio.WebAccess.WebStorage
{
    public static class WebServerUtil
    {
        /// <summary>The registry key (under HKLM) of the web server's settings.</summary>
        public const string RegistryKey = @"Software\Obnevio\WebAccess";

        /// <summary>
        /// appSettings <paramref name="name"/> as an integer held within [minValue, maxValue];
        /// <paramref name="defaultValue"/> when it is absent or not an integer.
        /// </summary>
        public static int GetWebConfigInt(string name, int defaultValue, int minValue, int maxValue = int.MaxValue)
        {
            int value;
            if (!int.TryParse(ConfigurationManager.AppSettings[name], out value))
                value = defaultValue;
            return Math.Min(Math.Max(value, minValue), maxValue);
        }

        /// <summary>The integer value <paramref name="name"/> of HKLM\<see cref="RegistryKey"/>, or <paramref name="defaultValue"/>.</summary>
        public static int GetRegistryInt(string name, int defaultValue)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKey))
            {
                object value = key?.GetValue(name);
                int result;
                if (value is int)
                    return (int)value;
                return value != null && int.TryParse(value.ToString(), out result) ? result : defaultValue;
            }
        }
    }
}
