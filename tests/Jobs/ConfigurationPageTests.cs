using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Newtonsoft.Json.Linq;
using Obnevio.WebAccessMobile;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileConfig.DataContract;
using Microsoft.Win32;
using Xunit;
using Settings = Obnevio.WebAccessMobileConfig.Configuration;

namespace Obnevio.Tests.Jobs
{
    // The configuration page's service, on the tests' copy of the settings file (the
    // setters save it).
    [Collection("Repository")]
    public class ConfigurationPageTests
    {
        [Fact]
        public void ConfigurationService_ListsTheRepositories_AndASettingIsSavedAndReadBack()
        {
            var service = new ConfigurationPageService();
            var repositories = JArray.Parse(service.GetRepolist());
            var configured = (RepositoryConfiguration)Settings.Instance.GetConfiguration().GetRepositories().Single();
            Assert.Equal(configured.RepositoryName, (string)repositories.Single()["RepositoryName"]);
            Assert.Equal(configured.GUID, (string)repositories.Single()["GUID"]);

            bool was = service.GetEncryptEdoc() == "true";
            try
            {
                service.SetEncryptEdoc(!was); // saved, and read from the file again
                Assert.Equal((!was).ToString().ToLower(), service.GetEncryptEdoc());
            }
            finally
            {
                service.SetEncryptEdoc(was);
            }
        }

        // Set where the file has no DefaultMessage yet: the element is made with the message's text.
        [Fact]
        public void ConfigurationService_SavesADefaultMessageWithAnAmpersandAndBrackets_AndReadsItBack()
        {
            var service = new ConfigurationPageService();
            Settings.Instance.GetConfiguration().GetChildNodeRelativeToRoot("DefaultMessage", false)?.DeleteSelf();
            try
            {
                service.SaveDefaultMessage_Click("Q&A <team>");
                Assert.Equal("Q&A <team>", service.GetDefaultMessage());
            }
            finally
            {
                var configuration = Settings.Instance.GetConfiguration();
                configuration.GetChildNodeRelativeToRoot("DefaultMessage", false)?.DeleteSelf();
                configuration.Save();
            }
        }

        // The served settings file has no Security element: the first SetRemoteAccess writes it whole.
        [Fact]
        public void ConfigurationService_SetRemoteAccess_IsReadBackAfterItsFirstCall()
        {
            var service = new ConfigurationPageService();
            try
            {
                service.SetRemoteAccess(true, "MOBILE\\Admins");
                var read = JObject.Parse(service.GetRemoteAccess());
                Assert.True((bool)read["AllowRemoteAccess"]);
                Assert.Equal("MOBILE\\Admins", (string)read["AdminGroup"]);
            }
            finally
            {
                var configuration = Settings.Instance.GetConfiguration();
                configuration.SecuritySettings.Remove();
                configuration.Save();
            }
        }

        // The OneDrive and Google Drive settings go to the Cloud Import Services' own settings file,
        // found through the registry (the tests' own, Tests.runsettings) at their install: the output
        // folder's copy of their stand-in install.
        [Fact]
        public void ConfigurationService_SavesTheCloudImportSettingsInTheirServicesFile_AndReadsThemBack()
        {
            using (RegistryKey services = Registry.LocalMachine.CreateSubKey(@"Software\Obnevio\CloudImportServices"))
            using (RegistryKey version = services.CreateSubKey("10.0"))
            {
                services.SetValue("CurrentVersion", "10.0");
                version.SetValue("InstallPath", Path.GetFullPath("CloudImportServices"));
            }
            var service = new ConfigurationPageService();
            string url = (string)JObject.Parse(service.GetImportSetting())["Url"];
            string id = Guid.NewGuid().ToString("N");

            service.SetImportSetting(url, "true", "od-" + id, "od-key", "https://cis.example/od", "false", "gd-" + id, "gd-key");

            var read = JObject.Parse(service.GetImportSetting());
            Assert.True((bool)read["OneDriveEnabled"]);
            Assert.Equal("od-" + id, (string)read["OneDriveClientID"]);
            Assert.Equal("https://cis.example/od", (string)read["OneDriveRedirectURI"]);
            Assert.False((bool)read["GoogleDriveEnabled"]);
            Assert.Equal("gd-" + id, (string)read["GoogleDriveClientID"]);
            Assert.Equal("gd-key", (string)read["GoogleDriveAppKey"]);
        }

        // The device log as the page searches it: a user name with an apostrophe, a search with no
        // filter, and the count of pages that one search's entries fill.
        [Fact]
        public void ConfigurationService_SearchesTheDeviceLog()
        {
            var service = new ConfigurationPageService();
            string user = "o'neill-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int shown = int.Parse(service.getEntryshownumber());
            for (int i = 0; i <= shown; i++)
                Obnevio.WebAccessMobileCommon.WAMLogger.LogSqlite("tests", user, "dev1", "DEVICES_LOG_ACTION_LOGIN", LoggedInSession.RepositoryName, "");

            Assert.NotEmpty(JArray.Parse(service.GetSearchResult("", "", "", "", "DEVICES_SEARCH_TIME_ANYTIME", 1)));
            var found = JArray.Parse(service.GetSearchResult(user, "", "", "", "DEVICES_SEARCH_TIME_ANYTIME", 1));
            Assert.Equal(shown, found.Count);
            Assert.All(found, r => Assert.Equal(user, (string)r["username"]));
            Assert.Equal("2", service.GetIndexEX());
        }

        // At the debug trace level every level reaches the trace log, an error message with its
        // event and session ids.
        [Fact]
        public void TraceLog_AtTheDebugLevel_TakesEveryLevel_AndErrorsWithTheirIds()
        {
            PostedRequest.Start(null, "ConfigurationPageService.asmx/SetLogging", verb: "POST"); // where NLog's configuration is found
            var configuration = Settings.Instance.GetConfiguration();
            var traceLevel = configuration.WAMLoggingOptions.TraceLogLevel;
            var nlogConfiguration = NLog.LogManager.Configuration;
            var trace = new NLog.Targets.MemoryTarget { Layout = "${level}|${message}" };
            try
            {
                configuration.WAMLoggingOptions.TraceLogLevel = WAMLoggingOptions.LogLevel.Debug;
                NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(trace, NLog.LogLevel.Trace);

                AppServerLogger.LogError("Total {0} of {1}", AppServerLogger.ErrorType.Generic);
                AppServerLogger.LogDebugException(new InvalidOperationException("debug"));
                AppServerLogger.LogInformationalException(new InvalidOperationException("informational"));

                Assert.Contains(trace.Logs, l => l.StartsWith("Error|EventId = ") && l.EndsWith(", SessionId:Global, Message:Total {0} of {1}"));
                Assert.Contains(trace.Logs, l => l.StartsWith("Debug|EventId = "));
                Assert.Contains(trace.Logs, l => l.StartsWith("Info|EventId = "));
            }
            finally
            {
                NLog.LogManager.Configuration = nlogConfiguration;
                configuration.WAMLoggingOptions.TraceLogLevel = traceLevel;
                configuration.Save();
            }
        }

        // Logging, map settings and volumes as the page sends and reads them: the logging options
        // reload NLog's configuration, the maps come as the script service's serializer fills them.
        [Fact]
        public void ConfigurationService_SavesLoggingAndMaps_AndListsTheVolumes()
        {
            PostedRequest.Start(null, "ConfigurationPageService.asmx/SetLogging", verb: "POST"); // where NLog's configuration is found
            var service = new ConfigurationPageService();
            var logging = Settings.Instance.GetConfiguration().WAMLoggingOptions;
            var traceLevel = logging.TraceLogLevel;
            var maps = service.GetMapSetting();
            try
            {
                service.SetLogging(false, false, false, logging.EventLogLevel, WAMLoggingOptions.LogLevel.None, "", false);
                Assert.Equal(0, (int)JObject.Parse(service.GetLogging())["TraceLogLevel"]);

                var serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(maps).Replace("\"Maps\":[]", "\"Maps\":[{\"Name\":\"Streets\",\"Url\":\"http://maps.example/streets\"}]");
                service.SetMapSetting(serializer.Deserialize<MobileServiceKeySettingsDataContract>(json));
                Assert.Equal("Streets", service.GetMapSetting().Esri.Maps.Single().Name);
            }
            finally
            {
                service.SetMapSetting(maps);
                var configuration = Settings.Instance.GetConfiguration();
                configuration.WAMLoggingOptions.TraceLogLevel = traceLevel;
                configuration.Save();
            }

            var volumes = JArray.Parse(service.GetVolumes("localhost", LoggedInSession.RepositoryName, "0", "false", "admin", "adminpass"));
            Assert.Equal(Seed.Volumes.OrderBy(v => v), volumes.Select(v => (string)v["Value"]));
        }
    }
}
