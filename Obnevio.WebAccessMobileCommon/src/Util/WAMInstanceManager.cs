using System;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// Identifies this run of the application. Records that several instances share (temporary
    /// files, for example) carry the id, so that an instance can tell its own records from the
    /// ones of another instance or of an earlier run.
    /// </summary>
    public static class WAMInstanceManager
    {
        private static Guid s_instanceGuid = Guid.NewGuid();

        /// <summary>
        /// Gives the application a new instance id; called once when the application starts.
        /// </summary>
        public static void Initialize()
        {
            s_instanceGuid = Guid.NewGuid();
            AppServerLogger.TraceMessage("Application instance " + s_instanceGuid);
        }

        /// <summary>
        /// The id of this run of the application.
        /// </summary>
        public static Guid GetApplicationInstanceGuid()
        {
            return s_instanceGuid;
        }
    }
}
