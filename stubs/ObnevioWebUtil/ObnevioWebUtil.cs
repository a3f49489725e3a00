// Stands in for Obnevio.Web.Util of the shared web library (not shipped). Inside the parts'
// Obnevio.* namespaces a written "Web.Util.X" binds here, so Lock, LockWrapper and
// Cloud.ClaimsReader are the Web.Util ones under this name (no second implementation).
using System;

namespace Obnevio.Web.Util
{
    public class Lock : global::Web.Util.Lock
    {
        protected Lock()
        {
        }
    }

    public class LockWrapper : global::Web.Util.LockWrapper
    {
        public LockWrapper(object lockObject) : base(lockObject)
        {
        }
    }
}

namespace Obnevio.Web.Util.Cloud
{
    public class ClaimsReader : global::Web.Util.Cloud.ClaimsReader
    {
        protected ClaimsReader()
        {
        }
    }
}

namespace Obnevio.Web.Util
{
    // A "using Web.Util;" inside an Obnevio.* namespace (005 StringTable.cs) binds here.
    public static class Utils
    {
        public static string ConvertBytesToString(double size, int decimals)
        {
            return global::Web.Util.Utils.ConvertBytesToString(size, decimals);
        }
    }
}
