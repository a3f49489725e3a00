/*
 * Keeps uploaded application logs as one file per device per day under a fixed base folder,
 * deletes aged ones, and checks a string against a SHA-512 hex digest. SaveAppLog builds the
 * folder and file paths, checks them with IsInsideFolder, then appends. DeleteOldAppLogs scans the
 * same base folder. FromTrustedClient compares a supplied hash with the output of GetHashString,
 * which formats GetHash.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Obnevio.WebAccessMobileConfig.Configurations;

namespace Obnevio.WebAccessMobileCommon.Util
{
    public class AppLogUtil
    {
        private const string APPLOG_BASE_PATH = "C:\\ProgramData\\Obnevio\\Mobile\\AppLog\\";

        /// <summary>
        /// Save one application log file to local disk.
        /// </summary>
        /// <param name="appLog"></param>
        /// <returns></returns>
        public static bool SaveAppLog(AppLog appLog)
        {
            // A blank DeviceId would give no device folder, so the log is refused before any path
            // is built.
            if (string.IsNullOrWhiteSpace(appLog.DeviceId))
            {
                return false;
            }
            string basePath = Path.GetFullPath(APPLOG_BASE_PATH);
            string path = Path.GetFullPath(Path.Combine(basePath, appLog.DeviceId));

            // Uploads with the same DeviceId and date share one file, e.g. DeviceId A1 gives A1_
            // followed by the date and .log.
            string fileName = appLog.DeviceId + @"_" + appLog.LogDateTime.ToString("yyyy-MM-dd") + @".log";
            string filePath = Path.GetFullPath(Path.Combine(path, fileName));

            // GetFullPath resolves segments such as .., so a DeviceId of .. resolves path to the
            // parent of the base folder, fails the first check and returns false before anything
            // is written.
            if (!IsInsideFolder(basePath, path) || !IsInsideFolder(path, filePath))
            {
                return false;
            }
            Directory.CreateDirectory(path);

            // AppendText creates the file if missing and otherwise writes at its end, so repeated
            // uploads on one day accumulate.
            using (StreamWriter sw = File.AppendText(filePath))
            {
                sw.WriteLine(appLog.LogContent);
            }

            return true;
        }

        private static bool IsInsideFolder(string folder, string fullPath)
        {
            // The added separator stops a sibling such as AppLog2 from matching AppLog, and the
            // length check rejects the folder itself; case is ignored.
            string prefix = folder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? folder : folder + Path.DirectorySeparatorChar;
            return fullPath.Length > prefix.Length && fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        public static void DeleteOldAppLogs()
        {
            int deleteOldLogsTimerPeriodDays = 29;
            // A missing or non-numeric setting falls back to 29 days.
            if (!int.TryParse(ConfigurationManager.AppSettings["DeleteOldAppLogsTimerPeriodDays"], out deleteOldLogsTimerPeriodDays))
                deleteOldLogsTimerPeriodDays = 29;

            if (!Directory.Exists(APPLOG_BASE_PATH))
            {
                return;
            }
            DirectoryInfo di = new DirectoryInfo(APPLOG_BASE_PATH);
            var fileSystemInfos = di.GetFileSystemInfos();
            // Plain files directly in the base folder are never deleted; only files one level
            // down, inside device folders, are considered.
            foreach (var fileSystemInfo in fileSystemInfos)
            {
                // The try covers a whole device folder, so an error is logged and ends that
                // folder's scan while the remaining folders are still processed.
                try
                {
                    var attributes = fileSystemInfo.Attributes;
                    if ((attributes & FileAttributes.System) == FileAttributes.System ||
                        (attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                    {
                        // is system or hidden file or directory
                        continue;
                    }
                    if ((attributes & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        // is directory
                        DirectoryInfo dirInfo = new DirectoryInfo(fileSystemInfo.FullName);
                        var fileInfos = dirInfo.GetFileSystemInfos();
                        foreach (var fileInfo in fileInfos)
                        {
                            var attr = fileInfo.Attributes;
                            if ((attr & FileAttributes.System) == FileAttributes.System ||
                                (attr & FileAttributes.Hidden) == FileAttributes.Hidden ||
                                (attr & FileAttributes.Directory) == FileAttributes.Directory)
                            {
                                // is system or hidden file or directory
                                continue;
                            }
                            // Matches .log anywhere in the name, ignoring case, not only as the
                            // extension.
                            if (!fileInfo.Name.ToLowerInvariant().Contains(".log"))
                            {
                                continue;
                            }
                            var timeStamp = DateTime.UtcNow.Subtract(fileInfo.LastWriteTimeUtc).TotalDays;
                            // The comparison is strict: with 29 days, a file last written 29.5
                            // days ago is deleted and one written exactly 29 days ago stays.
                            if (timeStamp > deleteOldLogsTimerPeriodDays)
                            {
                                AppServerLogger.TraceMessage($"DeleteOldLogs deleting old app log file {fileInfo.FullName}");
                                fileInfo.Delete();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Determines whether the string is from a trusted client using hash
        /// </summary>
        /// <param name="str">String that needs to be verified</param>
        /// <param name="hash">Hash to verify string</param>
        /// <returns>Boolean identifying whether string is from a trusted client</returns>
        public static bool FromTrustedClient(string str, string hash)
        {
            if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(hash))
                return false;

            string newHash = GetHashString(str);
            // GetHashString yields uppercase hex and this comparison is ordinal and
            // case-sensitive, so a lowercase rendering of the same digest returns false.
            if (hash.Equals(newHash))
                return true;

            return false;
        }

        private static byte[] GetHash(string inputString)
        {
            using (HashAlgorithm algorithm = SHA512.Create())
                return algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString));
        }

        private static string GetHashString(string inputString)
        {
            StringBuilder sb = new StringBuilder();
            // Each byte becomes two uppercase hex digits, giving 128 characters for the 64-byte
            // SHA-512 digest.
            foreach (byte b in GetHash(inputString))
                sb.Append(b.ToString("X2"));

            return sb.ToString();
        }
    }
}
