using System.Linq;

namespace Obnevio.WebAccessMobile.App_Services
{
    /// <summary>
    /// Event names exchanged between the service and the office add-in; the strings must match on
    /// both sides.
    /// </summary>
    public static class OfficePluginMessage
    {
        /// <summary>
        /// Disconnect office plugin from the office document.
        /// Event source: WAM
        /// </summary>
        public const string OfficePluginDisconnect = "OfficePluginDisconnect";

        /// <summary>
        /// CheckedOut a document from repository.
        /// Event source: Office Plugin
        /// </summary>
        public const string CheckedOut = "CheckedOut";

        /// <summary>
        /// Event source: Office Plugin
        /// </summary>
        public const string CheckedIn = "CheckedIn";
    }
}
