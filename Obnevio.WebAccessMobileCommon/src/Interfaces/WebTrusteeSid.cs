/*
 * Holds two fixed trustee SIDs in two forms: SecurityIdentifier objects built from the world and
 * creator-owner well-known types, and string constants that callers compare against SID values.
 */
using System;
using System.Security.Principal;

namespace Obnevio.WebAccessMobileCommon.Interfaces
{
    [Serializable]
    public class WebTrusteeSid
    {
        public readonly static SecurityIdentifier Everyone = new SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null);
        public readonly static SecurityIdentifier CreateOwner = new SecurityIdentifier(System.Security.Principal.WellKnownSidType.CreatorOwnerSid, null);


        public const string EVERYONE_SID = "S-1-1-0";
        public const string CREATOR_SID = "S-1-3-0";
    }
}
