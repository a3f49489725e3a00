/*
 * Sends two dialog keys with their dialog names to UserSettingsService.YesNoCancelDialog_Callback.
 * It then reads the logged-in user's settings for the current session. The check is that each
 * dialog name is stored under "[HIDDENDIALOGS]".
 */
using Obnevio.WebAccessMobile;
using Obnevio.WebAccessMobileCommon.Util;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // "do not show again" in the Yes/No dialog is kept in the user's settings.
    [Collection("Repository")]
    public class UserSettingsServiceTests
    {
        [Fact]
        public void YesNoCancelCallback_HidesTheDialogInTheUsersSettings()
        {
            using (var login = new LoggedInSession())
            {
                var service = new UserSettingsService();
                Assert.True(service.YesNoCancelDialog_Callback(LoggedInSession.RepositoryName, "CONFIRM_WARN_VERSION_NO_SAVE", "WarnVersion"));
                Assert.True(service.YesNoCancelDialog_Callback(LoggedInSession.RepositoryName, "CONFIRM_DELETE", "WarnDelete"));

                // The settings are read back through the connection manager for the current
                // session object, not from the service.
                var settings = login.ConnectionManager.GetLoggedInUserSettings(WebAccessMobileSession.GetSessionObject());
                // The stored value differs per dialog key: "1" for the version warning, "6" for
                // the delete one.
                Assert.Equal("1", settings["[HIDDENDIALOGS]WarnVersion"]);
                Assert.Equal("6", settings["[HIDDENDIALOGS]WarnDelete"]);
            }
        }
    }
}
