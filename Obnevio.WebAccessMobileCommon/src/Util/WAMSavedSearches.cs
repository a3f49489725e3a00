using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;
using System.Xml.Serialization;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Search;
using Obnevio.WebAccessMobileCommon.UserSettings;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// The saved searches of a repository, kept in the trustee settings: a search saved for the
    /// user, for groups or for everyone is the attribute "[SAVEDSEARCH]name" of that owner, holding
    /// the search (a WAMSearchDefinition as XML), its GUID and the column profile it is shown
    /// with. The user's own list of saved searches, in order, is "[WEBACCESS]SavedSearches".
    /// </summary>
    public static class WAMSavedSearches
    {
        private const string SavedSearchPrefix = "[SAVEDSEARCH]";
        private const string OrderKey = "[WEBACCESS]SavedSearches";

        /// <summary>
        /// Saves a search for its owner (the user, each of the groups, or everyone). An existing
        /// search of that name is replaced only with overwrite; otherwise nothing is saved and
        /// false is returned.
        /// </summary>
        public static bool SaveSearchXML(WAMRepository repo, WebAccessMobileSession sessionObj, string searchName, string searchXml, Guid searchGuid, bool overwrite,
            ObjectOwnerType type, string[] groupSids, string profileName, ObjectOwnerType profileType, string[] profileGroupSids)
        {
            if (string.IsNullOrEmpty(searchName))
            {
                return false;
            }
            WAMUserSettings settings = repo.SettingsCache.GetUserSettings(repo);
            string key = SavedSearchPrefix + searchName;
            string profileGroupSid = profileGroupSids != null && profileGroupSids.Length > 0 ? profileGroupSids[0] : "";
            string value = new XElement("SavedSearch",
                new XAttribute("guid", searchGuid),
                new XAttribute("profileName", profileName ?? ""),
                new XAttribute("profileType", (int)profileType),
                new XAttribute("profileGroupSid", profileGroupSid),
                searchXml ?? "").ToString(SaveOptions.DisableFormatting);
            string[] sids = groupSids ?? new string[0];

            switch (type)
            {
                case ObjectOwnerType.GROUP:
                    if (!overwrite && sids.Any(sid => settings.GetGroupAttribute(key, sid) != null))
                    {
                        return false;
                    }
                    foreach (string sid in sids)
                    {
                        settings.SetGroupAttribute(key, value, sid);
                    }
                    break;
                case ObjectOwnerType.EVERYONE:
                    if (!overwrite && settings.GetEveryoneAttribute(key) != null)
                    {
                        return false;
                    }
                    settings.SetEveryoneAttribute(key, value);
                    break;
                default:
                    if (!overwrite && settings.GetUserAttribute(key, true) != null)
                    {
                        return false;
                    }
                    settings.SetUserAttribute(key, value);
                    break;
            }

            List<WAMSearchOrderItem> order = ReadOrder(settings);
            order.RemoveAll(item => item.Name == searchName && item.Type == type);
            order.Add(new WAMSearchOrderItem(searchName, type, groupSids, searchGuid.ToString()));
            settings.SetUserAttribute(OrderKey, WriteOrder(order));
            settings.Update();
            return true;
        }

        /// <summary>
        /// The saved search of the owner (the user, the group of groupSid, or everyone); null when
        /// there is none.
        /// </summary>
        public static WAMSavedSearchContent GetSavedSearch(WAMRepository repo, WebAccessMobileSession sessionObj, string repository, string searchname, Guid searchGuid,
            ObjectOwnerType type, string groupSid)
        {
            XElement stored = Parse(Read(repo.SettingsCache.GetUserSettings(repo), searchname, type, groupSid));
            if (stored == null)
            {
                return null;
            }
            return new WAMSavedSearchContent(
                stored.Value,
                (string)stored.Attribute("profileName"),
                (ObjectOwnerType)(int)stored.Attribute("profileType"),
                (string)stored.Attribute("profileGroupSid"));
        }

        /// <summary>
        /// The definition of a saved search. Without an owner type the user's own search is taken
        /// first, then the one shared with everyone (a global search is the one shared with
        /// everyone). Null when there is none or it is not a search definition.
        /// </summary>
        public static WAMSearchDefinition GetSavedSearchDefinition(WebAccessMobileSession sessionObj, string repository, string searchName, Guid searchGuid,
            ObjectOwnerType? ownerType, string groupSid, bool isGlobal)
        {
            WAMRepository repo = sessionObj.ConnectionManager.GetRepositoryByName(repository);
            WAMUserSettings settings = repo.SettingsCache.GetUserSettings(repo);
            string stored;
            if (isGlobal)
            {
                stored = Read(settings, searchName, ObjectOwnerType.EVERYONE, null);
            }
            else if (ownerType.HasValue)
            {
                stored = Read(settings, searchName, ownerType.Value, groupSid);
            }
            else
            {
                stored = Read(settings, searchName, ObjectOwnerType.CURRENT_USER, null)
                    ?? Read(settings, searchName, ObjectOwnerType.EVERYONE, null);
            }

            XElement element = Parse(stored);
            if (element == null || string.IsNullOrEmpty(element.Value))
            {
                return null;
            }
            try
            {
                using (StringReader reader = new StringReader(element.Value))
                {
                    return (WAMSearchDefinition)new XmlSerializer(typeof(WAMSearchDefinition)).Deserialize(reader);
                }
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// The saved searches the user sees: the user's list in its order, then the searches shared
        /// with everyone that the list does not hold.
        /// </summary>
        public static WAMSavedSearchItem[] GetSavedSearches(HttpContext context, string repository)
        {
            WAMRepository repo = WebAccessMobileSession.GetSessionObject(context.Session).ConnectionManager.GetRepositoryByName(repository);
            WAMUserSettings settings = repo.SettingsCache.GetUserSettings(repo);
            List<WAMSavedSearchItem> items = new List<WAMSavedSearchItem>();

            foreach (WAMSearchOrderItem item in ReadOrder(settings))
            {
                string groupSid = item.GroupSids != null && item.GroupSids.Length > 0 ? item.GroupSids[0] : null;
                XElement stored = Parse(Read(settings, item.Name, item.Type, groupSid));
                if (stored != null)
                {
                    items.Add(ToItem(item.Name, stored, item.Type, item.GroupSids));
                }
            }
            foreach (KeyValuePair<string, string> shared in settings.GetEveryoneAttributes(SavedSearchPrefix))
            {
                string name = shared.Key.Substring(SavedSearchPrefix.Length);
                XElement stored = Parse(shared.Value);
                if (stored != null && !items.Any(item => item.Name == name && item.Type == ObjectOwnerType.EVERYONE))
                {
                    items.Add(ToItem(name, stored, ObjectOwnerType.EVERYONE, null));
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// The repository query of a search definition: its basic search (the text, in the places
        /// the definition names, partially matched unless the user turned that off). A definition
        /// with search attributes has no query here, and the result is empty.
        /// </summary>
        public static string GetQueryStringFromSearch(WebAccessMobileSession mobilesession, string repoName, WAMSearchDefinition def)
        {
            if (def == null || (def.Attributes != null && def.Attributes.Length > 0) || string.IsNullOrEmpty(def.BasicString))
            {
                return string.Empty;
            }

            StringBuilder options = new StringBuilder();
            if (def.SearchText == "1") options.Append("D");
            if (def.SearchFields == "1") options.Append("F");
            if (def.SearchAnnotations == "1") options.Append("A");
            if (def.SearchNames == "1") options.Append("N");
            if (options.Length == 0)
            {
                return string.Empty;
            }

            WAMRepository repo = mobilesession.ConnectionManager.GetRepositoryByName(repoName);
            if (!string.Equals(repo.SettingsCache.GetUserSettings(repo)["[SETTINGS]SearchPartialMatches"], "No"))
            {
                options.Append("LT");
            }

            // A quoted text keeps its quotes as single quotes, since the value is itself quoted.
            string keyword = def.BasicString;
            if (keyword.Length >= 2 && keyword.StartsWith("\"") && keyword.EndsWith("\""))
            {
                keyword = "'" + keyword.Substring(1, keyword.Length - 2) + "'";
            }
            return string.Format("({{LF:Basic~=\"{0}\", option=\"{1}\"}})", keyword, options);
        }

        private static string Read(WAMUserSettings settings, string searchName, ObjectOwnerType type, string groupSid)
        {
            string key = SavedSearchPrefix + searchName;
            switch (type)
            {
                case ObjectOwnerType.GROUP:
                    return string.IsNullOrEmpty(groupSid) ? null : settings.GetGroupAttribute(key, groupSid);
                case ObjectOwnerType.EVERYONE:
                    return settings.GetEveryoneAttribute(key);
                default:
                    return settings.GetUserAttribute(key, true);
            }
        }

        private static XElement Parse(string stored)
        {
            return string.IsNullOrEmpty(stored) ? null : XElement.Parse(stored);
        }

        private static WAMSavedSearchItem ToItem(string name, XElement stored, ObjectOwnerType type, string[] groupSids)
        {
            Guid guid;
            Guid.TryParse((string)stored.Attribute("guid"), out guid);
            return new WAMSavedSearchItem(name, stored.Value, type, null, groupSids,
                (string)stored.Attribute("profileName"), (ObjectOwnerType)(int)stored.Attribute("profileType"), (string)stored.Attribute("profileGroupSid"),
                type == ObjectOwnerType.EVERYONE, false, true, guid);
        }

        private static List<WAMSearchOrderItem> ReadOrder(WAMUserSettings settings)
        {
            string stored = settings.GetUserAttribute(OrderKey, true);
            if (string.IsNullOrEmpty(stored))
            {
                return new List<WAMSearchOrderItem>();
            }
            using (StringReader reader = new StringReader(stored))
            {
                return (List<WAMSearchOrderItem>)new XmlSerializer(typeof(List<WAMSearchOrderItem>)).Deserialize(reader);
            }
        }

        private static string WriteOrder(List<WAMSearchOrderItem> order)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(typeof(List<WAMSearchOrderItem>)).Serialize(writer, order);
                return writer.ToString();
            }
        }
    }
}
