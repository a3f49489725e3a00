/*
 * Exposes a fixed minimum license version of 9.1 as a read-only Version.
 */
using System;

namespace Obnevio.WebAccessMobileCommon.Util
{
    public static class LicenseRequirements
    {
        public static readonly Version MinimumVersion = new Version(9, 1);
    }
}
