/*
 * Reads and writes per-trustee lockdown lists that are stored as Everyone attributes, each value
 * shaped "sid = prop, prop". Both readers parse every such attribute into a case-insensitive
 * sid-to-list map. One then picks the lists for the caller's user and groups, and the other picks
 * the list for the Everyone SID. The writer either rewrites one trustee's entry in place or adds a
 * new one. SplitAndParse turns a stored list into LockdownProp values for all three.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.WebAccessMobileCommon.UserSettings
{
    public class Lockdown
    {
        public static IEnumerable<LockdownProp> GetLockedDownProps(Obnevio.RepositoryAccess.Session sess, WAMUserSettings settings)
        {
            // Holders of any of these privileges are never locked down, so the settings are not
            // read at all.
            if (sess.HasAnyPrivileges(Obnevio.RepositoryAccess.Privileges.AdvancedConfigurationPrivilege | Obnevio.RepositoryAccess.Privileges.UserGroupManagerPrivilege | Obnevio.RepositoryAccess.Privileges.Administrator))
                return new LockdownProp[0];

            Dictionary<string, string> locked = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            foreach (KeyValuePair<string, string> pair in settings.GetEveryoneAttributes("Lockdown"))
            {
                // Exactly one '=' is required. "sid = A, B" gives two tokens, while a value with
                // no '=' or with two of them is skipped. A later entry for the same sid overwrites
                // an earlier one.
                List<string> tokens = pair.Value.Split('=').Select(str => str.Trim()).ToList();
                if (tokens.Count == 2)
                {
                    string key = tokens[0];
                    string value = tokens[1];
                    locked[key] = value;
                }
            }

            if (locked.Count == 0)
                return new LockdownProp[0]; // no need to look any further

            string lockDown;
            if (!locked.TryGetValue(sess.UserIdentity.ToString(), out lockDown))
                lockDown = ""; // no user lockdown

            // The result is the user's own list followed by each matching group's list. Nothing is
            // de-duplicated, so a prop locked for both the user and a group appears twice.
            IEnumerable<LockdownProp> props = SplitAndParse(lockDown);
            foreach (string sid in sess.GetGroupIdentities().Select(sid => sid.ToString()))
            {
                string g;
                if (locked.TryGetValue(sid, out g))
                {
                    props = props.Concat(SplitAndParse(g));
                }
            }

            return props;
        }

        public static IEnumerable<LockdownProp> GetEveryoneLockedDownProps(WAMUserSettings settings)
        {
            Dictionary<string, string> locked = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            foreach (KeyValuePair<string, string> pair in settings.GetEveryoneAttributes("Lockdown"))
            {
                List<string> tokens = pair.Value.Split('=').Select(str => str.Trim()).ToList();
                if (tokens.Count == 2)
                {
                    string key = tokens[0];
                    string value = tokens[1];
                    locked[key] = value;
                }
            }

            string lockDown;
            // S-1-1-0 is the well-known Everyone SID, so only entries keyed to Everyone apply
            // here.
            if (!locked.TryGetValue(new System.Security.Principal.SecurityIdentifier("S-1-1-0").ToString(), out lockDown))
                lockDown = ""; // no lockdown

            return SplitAndParse(lockDown);
        }

        public void SetLockdownProps(string trusteeSid, WAMUserSettings settings, IEnumerable<LockdownProp> toAdd, IEnumerable<LockdownProp> toRemove)
        {
            foreach (KeyValuePair<string, string> pair in settings.GetEveryoneAttributes("Lockdown"))
            {
                List<string> tokens = pair.Value.Split('=').Select(str => str.Trim()).ToList();
                if (tokens.Count == 2)
                {
                    string key = tokens[0];
                    string value = tokens[1];
                    // This match is case-sensitive, unlike the case-insensitive lookup in the
                    // readers.
                    if (key == trusteeSid)
                    {
                        // remove props we are removing and add in new props
                        LockdownProp[] combined = toAdd.Concat(toRemove).ToArray();
                        value = string.Join(",", SplitAndParse(value).Where(p => !combined.Contains(p)));
                        string newProps = string.Join(",", toAdd);
                        if (newProps.Length > 0)
                        {
                            if (value.Length > 0)
                                value += ",";
                            value += newProps;
                        }
                        // Only the first matching entry is rewritten, under its original attribute
                        // key.
                        settings.SetEveryoneAttribute(pair.Key, key + "=" + value);
                        return;
                    }
                }
            }

            // no lockdown for the trustee exists, let's add it
            settings.SetEveryoneAttribute("[Lockdown]" + trusteeSid, trusteeSid + "=" + string.Join(",", toAdd));
        }

        private static IEnumerable<LockdownProp> SplitAndParse(string value)
        {
            // Splits on commas and spaces, matches names case-insensitively and drops tokens that
            // are not LockdownProp names. An empty string yields nothing.
            foreach (string token in value.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                LockdownProp p;
                if (Enum.TryParse<LockdownProp>(token, true, out p))
                    yield return p;
            }
        }
    }
}
