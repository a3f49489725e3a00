using System;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// Class to hold application log data.
    /// </summary>
    public class AppLog
    {
        /// <summary>
        /// unique ID of App log.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// URL of the Mobile Server this log is for.
        /// </summary>
        public string MobileServer { get; set; }

        /// <summary>
        /// Device ID of the application this log is uploaded from.
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// Log string content.
        /// </summary>
        public string LogContent { get; set; }

        /// <summary>
        /// Date/Time of the log upload.
        /// </summary>
        public DateTime LogDateTime { get; set; }
    }
}
