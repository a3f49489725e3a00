// Stands in for the repository client library's entry-security helper (Obnevio.RepositoryAccess.EntrySecurity).
using System;
using System.Collections.Generic;

namespace Obnevio.RepositoryAccess
{
    public static class EntrySecurity
    {
        /// <summary>The rights as a comma-separated list of their names (one name for each bit).</summary>
        public static string EntryRightsToString(EntryRights rights)
        {
            if (rights == EntryRights.None) return EntryRights.None.ToString();
            if (rights == EntryRights.All) return EntryRights.All.ToString();
            var names = new List<string>();
            foreach (EntryRights r in Enum.GetValues(typeof(EntryRights)))
            {
                long bit = (long)r;
                if (bit == 0 || (bit & (bit - 1)) != 0) continue; // single bits only
                string name = Enum.GetName(typeof(EntryRights), r);
                if ((rights & r) == r && !names.Contains(name)) names.Add(name);
            }
            return string.Join(", ", names);
        }
    }
}
