using System.Linq;
using Obnevio.RepositoryAccess;

namespace Obnevio.WebAccessMobileCommon.Security
{
    /// <summary>
    /// Whether the user of a session may export or print entries: the feature right of the user,
    /// and read access to every entry.
    /// </summary>
    public static class SecurityUtil
    {
        public static bool CalculateAllowExport(Session session, string[] ids)
        {
            return session.HasAllFeatureRights(FeatureRights.ExportDocument) && CanReadAll(session, ids);
        }

        public static bool CalculateAllowPrint(Session session, string[] ids)
        {
            return session.HasAllFeatureRights(FeatureRights.PrintDocument) && CanReadAll(session, ids);
        }

        private static bool CanReadAll(Session session, string[] ids)
        {
            return ids.All(id => (Entry.GetEntryInfo(int.Parse(id), session).GetEffectiveRights() & EntryRights.Read) == EntryRights.Read);
        }
    }
}
