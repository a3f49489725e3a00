/*
 * Exposes a fixed minimum server version of 9.0.0 as a read-only Version.
 */
using System;

namespace Obnevio.WebAccessMobileCommon.Util
{
    public static class ServerRequirements
    {
        public static readonly Version MinimumVersion = new Version(9, 0, 0);
    }
}
