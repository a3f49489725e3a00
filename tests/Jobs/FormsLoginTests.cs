/*
 * Sets up a POST request context with no session, calls LoginToFormServer directly, and checks
 * which refusal comes back. The second test adds a unique device name to the block list before
 * logging in and takes it out again in finally, so later tests see the list unchanged.
 */
using System.Linq;
using Obnevio.WebAccessMobile;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobile.Exceptions;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Logging in to a forms server goes through the licence first; it refuses here.
    [Collection("Repository")]
    public class FormsLoginTests
    {
        private const string FormServer = "https://forms.example/Forms/";

        private static void Login(string device) =>
            new WAMConnectionHandler().LoginToFormServer(0, FormServer, false, device, "admin", "adminpass");

        [Fact]
        public void LoginToFormServer_IsRefusedByTheLicence()
        {
            PostedRequest.Start(null, "HttpHandlers/WAMConnectionHandler.asmx/LoginToFormServer", verb: "POST");

            // With a device that is not blocked, the refusal is a LicenseException.
            Assert.Throws<LicenseException>(() => Login("dev1"));
        }

        [Fact]
        public void LoginToFormServer_FromABlockedDeviceIsRefusedAsBlocked()
        {
            PostedRequest.Start(null, "HttpHandlers/WAMConnectionHandler.asmx/LoginToFormServer", verb: "POST");
            var service = new ConfigurationPageService();
            string device = "lost-" + System.Guid.NewGuid().ToString("N");
            service.AddBlockList(device);
            try
            {
                var refusal = Assert.Throws<MobileException>(() => Login(device));
                // A blocked device is refused with a MobileException carrying the DeviceBlocked
                // code, not with the other test's licence exception.
                Assert.Equal((int)MobileErrorCode.DeviceBlocked, refusal.ErrorCode);
            }
            finally
            {
                // RemoveBlockList takes a position. The rows are read back as a JSON array of
                // names, and the device's index in that array is passed.
                service.RemoveBlockList(Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(service.PopulateBlockListRows()).ToList().IndexOf(device));
            }
        }
    }
}
