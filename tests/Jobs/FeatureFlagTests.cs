/*
 * Sets the shared file-share setting in memory to each value in turn and posts a JSON feature-flag
 * query with no session. The handler's whole JSON answer is compared with the expected toggle
 * value. The previous setting is restored in finally, because the configuration instance is shared
 * by every test in the collection.
 */
using Obnevio.WebAccessMobile.HttpHandlers;
using Settings = Obnevio.WebAccessMobileConfig.Configuration;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // The client asks whether a feature is on for its account; no log-in.
    [Collection("Repository")]
    public class FeatureFlagTests
    {
        [Fact]
        public void FeatureFlag_FileShareFollowsTheAccountsFileShareSetting()
        {
            var settings = Settings.Instance.GetConfiguration().FileShareSettings;
            bool was = settings.Enabled;
            try
            {
                // Both values are tried, so the answer is shown to follow the setting rather than
                // being fixed.
                foreach (bool enabled in new[] { true, false })
                {
                    settings.Enabled = enabled;
                    var context = PostedRequest.Start(null, "HttpHandlers/FeatureFlagHandler.ashx", "accountid=a1", "POST", "application/json",
                        PostedRequest.Json("{\"args\":{\"ApplicationName\":\"FileShare\",\"ToggleName\":\"Enabled\"}}"));
                    new FeatureFlagHandler().ProcessRequest(context);

                    Assert.Equal("{\"d\":{\"ToggleName\":\"Enabled\",\"ToggleValue\":" + (enabled ? "true" : "false") + "}}", PostedRequest.Output(context));
                }
            }
            finally
            {
                settings.Enabled = was;
            }
        }
    }
}
