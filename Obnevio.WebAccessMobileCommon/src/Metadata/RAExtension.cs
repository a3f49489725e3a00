/*
 * Extension methods that turn repository accounts and SIDs into the client-facing trustee type and
 * display name, plus small session and reader helpers. Both GetTrusteeType overloads end in
 * FormatTrusteeType, which checks the special SID strings before looking at the repository trustee
 * type. GetRealName picks a name by trustee type and falls back to the raw SID string when any
 * lookup step throws. IsGroup applies a separate rule for group-ness, and GetAllItems copies a
 * reader into an array and then disposes it.
 */
using Obnevio.WebAccessMobileCommon.Interfaces;
using System;
using System.Linq;
using System.Security.Principal;
using Obnevio.RepositoryAccess;

namespace Obnevio.WebAccessMobileCommon.Metadata
{
    public static class RAExtension
    {
        /// <summary>
        /// Appended to directory-service names in GetRealName unless the name already ends with it,
        /// compared case-insensitively.
        /// </summary>
        private const string LfdsSuffix = "@lfds";
        /// <summary>
        /// Get the trustee type from an account.
        /// </summary>
        /// <param name="account"></param>
        /// <returns></returns>
        public static WebTrusteeType GetTrusteeType(this AccountReference account)
        {
            // The SID string lets the special SIDs win over the account's own trustee type in
            // FormatTrusteeType.
            return FormatTrusteeType(account.ToSecurityIdentifier().Value, account.TrusteeType, account.IsUser);
        }
        
        /// <summary>
        /// Get the trustee type from a sid
        /// </summary>
        /// <param name="sid"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public static WebTrusteeType GetTrusteeType(this SecurityIdentifier sid, Session session)
        {
            // Wraps the SID in an AccountReference so the SID overload and the account overload
            // share one mapping.
            return new AccountReference(sid, session).GetTrusteeType();
        }

        private static WebTrusteeType FormatTrusteeType(string sid, TrusteeType type, bool isUser)
        {
            // The special SIDs are matched case-insensitively and take precedence: a SID equal to
            // EVERYONE_SID maps to Everyone whatever trustee type its account reports.
            if (string.Equals(sid, WebTrusteeSid.EVERYONE_SID, StringComparison.InvariantCultureIgnoreCase))
                return WebTrusteeType.Everyone;
            else if (string.Equals(sid, WebTrusteeSid.CREATOR_SID, StringComparison.InvariantCultureIgnoreCase))
                return WebTrusteeType.Creator;

            // For User and Group, isUser is ignored; for Ldap, Windows and Lfds it chooses the
            // user or group variant, e.g. Windows with isUser false gives WindowsGroup. Any other
            // type value gives Unknown.
            switch (type)
            {
                case TrusteeType.User:
                    return WebTrusteeType.ObnevioUser;
                case TrusteeType.Group:
                    return WebTrusteeType.ObnevioGroup;
                case TrusteeType.Ldap:
                    return isUser ? WebTrusteeType.LdapUser : WebTrusteeType.LdapGroup;
                case TrusteeType.Windows:
                    return isUser ? WebTrusteeType.WindowsUser : WebTrusteeType.WindowsGroup;
                case TrusteeType.Lfds:
                    return isUser ? WebTrusteeType.LfdsUser : WebTrusteeType.LfdsGroup;
                default:
                    return WebTrusteeType.Unknown;
            }
        }

        /// <summary>
        /// Get the real name of a sid.
        /// If the sid not found, the sid itself is returned.
        /// </summary>
        /// <param name="sid"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public static string GetRealName(this SecurityIdentifier sid, Session session)
        {
            // Any exception in the lookup or the naming, including a null name on the info, is
            // caught, and the SID string is returned instead.
            try
            {
                var trusteeInfo = Trustee.GetInfo(sid, session);

                switch (trusteeInfo.TrusteeType)
                {
                    case TrusteeType.Ldap:
                        return trusteeInfo.LdapFriendlyName;
                    case TrusteeType.Lfds:
                        // Makes the suffix appear exactly once: "sales" becomes "sales@lfds",
                        // while "sales@LFDS" is returned unchanged.
                        return trusteeInfo.LfdsName.EndsWith(LfdsSuffix, StringComparison.OrdinalIgnoreCase) ? trusteeInfo.LfdsName : trusteeInfo.LfdsName + LfdsSuffix;
                    default:
                        // Windows, user and group trustees take the account name from a fresh
                        // AccountReference.
                        return new AccountReference(sid, session).AccountName;
                }
            }
            catch
            {
                return sid.Value;
            }
        }

        /// <summary>
        /// Builds a new Repository on each call; nothing is cached on the session.
        /// </summary>
        public static Repository GetCurrentRepository(this Session session)
        {
            return new Repository(session);
        }

        /// <summary>
        /// This extension method gets enumerates the ObnevioObjectReader<T> and copies the objects in its current window into an array
        /// </summary>
        public static T[] GetAllItems<T>(this Obnevio.RepositoryAccess.ObnevioObjectReader<T> reader)
        {
            // The using block disposes the reader after ToArray has drained it, so the caller must
            // not use the reader after this call.
            using (reader)
            {
                return reader.ToArray();
            }
        }
        /// <summary>
        /// True for non-user Windows, LDAP and Lfds trustees, for repository groups, and for the
        /// EVERYONE_SID string; User trustees and the creator SID give false unless their trustee
        /// type says group.
        /// </summary>
        public static bool IsGroup(this AccountReference account)
        {
            var sid =  account.ToSecurityIdentifier().Value;
            return (account.TrusteeType == TrusteeType.Windows && !account.IsUser)
                        || (account.TrusteeType == TrusteeType.Ldap && !account.IsUser)
                        || (account.TrusteeType == TrusteeType.Lfds && !account.IsUser)
                        || account.TrusteeType == TrusteeType.Group
                        || sid.Equals(WebTrusteeSid.EVERYONE_SID, StringComparison.InvariantCultureIgnoreCase)
                        ;
        }
    }
}
