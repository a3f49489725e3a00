using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobileCommon.Util;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // The mobile app uploads its logs, signed with the hash of the first log's id and
    // device id and the shared secret; no log-in.
    [Collection("Repository")]
    public class AppLogUploadTests
    {
        private const string Secret = "SHARED_SECRET_PLACEHOLDER";

        private static string Hash(string text) =>
            string.Concat(SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("X2")));

        // The folder is the fixed Windows path; on Mono "C:\..." is no rooted path, so it is one
        // folder of that name under the working folder.
        private static string LogFile(AppLog log) =>
            Path.Combine(Path.GetFullPath(@"C:\ProgramData\Obnevio\Mobile\AppLog\"), log.DeviceId, log.DeviceId + "_" + log.LogDateTime.ToString("yyyy-MM-dd") + ".log");

        private static AppLog NewLog(int id) =>
            new AppLog { Id = id, DeviceId = "dev-" + Guid.NewGuid().ToString("N"), LogContent = "line " + Guid.NewGuid(), LogDateTime = DateTime.Today };

        [Fact]
        public void UploadAppLogs_SignedLogsAreSavedUnderTheirDevice()
        {
            AppLog first = NewLog(7), second = NewLog(8);
            try
            {
                List<int> received = new AppLogHandler().UploadAppLogs(new List<AppLog> { first, second }, Hash(first.Id + first.DeviceId + Secret));

                Assert.Equal(new[] { first.Id, second.Id }, received);
                Assert.Equal(first.LogContent, File.ReadAllText(LogFile(first)).TrimEnd());
                Assert.Equal(second.LogContent, File.ReadAllText(LogFile(second)).TrimEnd());
            }
            finally
            {
                foreach (AppLog log in new[] { first, second })
                    if (Directory.Exists(Path.GetDirectoryName(LogFile(log)))) Directory.Delete(Path.GetDirectoryName(LogFile(log)), true);
            }
        }

        [Fact]
        public void UploadAppLogs_AHashOfOtherTextIsRefused_AndNothingIsSaved()
        {
            AppLog log = NewLog(9);
            // the hash of another log's id: the client is not trusted
            List<int> received = new AppLogHandler().UploadAppLogs(new List<AppLog> { log }, Hash((log.Id + 1) + log.DeviceId + Secret));

            Assert.Empty(received);
            Assert.False(File.Exists(LogFile(log)));
        }

        [Fact]
        public void UploadAppLogs_ADeviceIdThatLeavesTheLogFolderIsNotSaved()
        {
            string outside = "escaped-" + Guid.NewGuid().ToString("N");
            var log = new AppLog { Id = 3, DeviceId = "../" + outside, LogContent = "x", LogDateTime = DateTime.Today };

            List<int> received = new AppLogHandler().UploadAppLogs(new List<AppLog> { log }, Hash(log.Id + log.DeviceId + Secret));

            Assert.Empty(received);
            // where the log folder's parent would have been written to
            Assert.False(Directory.Exists(Path.GetFullPath(outside)));
        }
    }
}
