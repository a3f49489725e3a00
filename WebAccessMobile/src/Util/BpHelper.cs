using Obnevio.WebAccessMobileCommon.Util;

namespace Obnevio.WebAccessMobile.Util
{
    /// <summary>
    /// Reads the state flags of a business process.
    /// </summary>
    public static class BpHelper
    {
        public static bool IsDisabled(BpFlags flags)
        {
            return (flags & BpFlags.Disabled) == BpFlags.Disabled;
        }

        public static bool IsRetired(BpFlags flags)
        {
            return (flags & BpFlags.Retired) == BpFlags.Retired;
        }
    }
}
