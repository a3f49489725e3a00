// Stands in for the cloud configuration store (ConfigurationStorage, not shipped: a table service that
// keeps one settings document per account). The stand-in keeps the table in this process. A document
// is stored in the settings-file form (root WebAccessConfiguration, the elements and attributes the
// file-based configuration reads), so a settings file and a stored document convert both ways.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using ConfigurationStorage.ConfigurationModel;

namespace ConfigurationStorage
{
    public static class CreateTableOperations
    {
        private static ConcurrentDictionary<string, string> s_table;

        /// <summary>Creates the configuration table when it does not exist yet.</summary>
        public static void Init()
        {
            if (s_table == null)
                System.Threading.Interlocked.CompareExchange(ref s_table, new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase), null);
        }

        internal static ConcurrentDictionary<string, string> Table
        {
            get
            {
                Init();
                return s_table;
            }
        }
    }

    /// <summary>Documents already read from the store, by account id.</summary>
    public class ConfigCache
    {
        private readonly ConcurrentDictionary<string, ConfigurationDataModel> m_configs = new ConcurrentDictionary<string, ConfigurationDataModel>(StringComparer.OrdinalIgnoreCase);

        public static ConfigCache Instance { get; } = new ConfigCache();

        public ConfigurationDataModel GetConfigByKey(string accountId)
        {
            ConfigurationDataModel config;
            return m_configs.TryGetValue(accountId ?? string.Empty, out config) ? config : null;
        }

        public void AddConfig(string accountId, ConfigurationDataModel config)
        {
            m_configs[accountId ?? string.Empty] = config;
        }
    }

    public static class StoreConfiguration
    {
        /// <summary>The key of the document that a null account id reads: the defaults for new accounts.</summary>
        private const string DefaultKey = "DEFAULT";
        private const string RootName = "WebAccessConfiguration";

        // Text settings: model property, then its place in the file ("Element" for the element's
        // text, "Element@Attribute" for an attribute).
        private static readonly string[][] TextSettings =
        {
            new[] { "DisableExports", "DisableExports" },
            new[] { "IPadTileSizeFactor", "IPadTileSizeFactor" },
            new[] { "DefaultMessage", "DefaultMessage" },
            new[] { "AppendLink", "AppendLink" },
            new[] { "KeepAwakeForLongOp", "KeepAwakeForLongOp" },
            new[] { "EncryptEdoc", "EncryptEdoc" },
            new[] { "EnforcePasscode", "EnforcePasscode" },
            new[] { "DocViewerSettings_Force8BitTiles", "DocViewerSettings@Force8BitTiles" },
        };

        // Sections: model property, element, and whether its values are attributes (else child elements).
        private static readonly Tuple<string, string, bool>[] Sections =
        {
            Tuple.Create("WatermarkSettings", "WatermarkSettings", true),
            Tuple.Create("ImageCache", "ImageCache", true),
            Tuple.Create("IdleTimeoutOptions", "IdleTimeoutOptions", false),
            Tuple.Create("EmailLinkOptions", "EmailLinkOptions", false),
        };

        public static ConfigurationDataModel getDocument(string accountId)
        {
            string stored;
            if (!CreateTableOperations.Table.TryGetValue(accountId ?? DefaultKey, out stored))
                return null;
            var doc = new XmlDocument();
            doc.LoadXml(stored);
            return FromXml(doc);
        }

        public static void storeDocument(object entry, string accountId)
        {
            CreateTableOperations.Table[accountId ?? DefaultKey] = (string)entry;
        }

        /// <summary>The stored form of a document.</summary>
        public static object EntrytoDB(ConfigurationDataModel entry)
        {
            return EntryToXml(entry).OuterXml;
        }

        public static ConfigurationDataModel XMLtoEntry(string path)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            return FromXml(doc);
        }

        public static XmlDocument EntryToXml(ConfigurationDataModel entry)
        {
            var doc = new XmlDocument();
            XmlElement root = doc.CreateElement(RootName);
            doc.AppendChild(root);
            if (entry.AccountID != null)
                root.SetAttribute("AccountID", entry.AccountID);

            foreach (string[] setting in TextSettings)
                Write(root, setting[1], (string)typeof(ConfigurationDataModel).GetProperty(setting[0]).GetValue(entry));
            if (entry.OCRLanguages != null)
                Write(root, "OCRLanguages", string.Join(",", entry.OCRLanguages));
            if (entry.ExportSettingsPageLimit != 0)
                Write(root, "ExportSettings@PageLimit", entry.ExportSettingsPageLimit.ToString());

            foreach (var section in Sections)
            {
                object value = typeof(ConfigurationDataModel).GetProperty(section.Item1).GetValue(entry);
                if (value != null)
                    WriteObject(Child(root, section.Item2), value, section.Item3);
            }

            XmlElement list = Child(root, "RepositoryList");
            foreach (Repository repository in entry.RepositoryList ?? new List<Repository>())
            {
                XmlElement element = (XmlElement)list.AppendChild(doc.CreateElement("Repository"));
                WriteObject(element, repository, true);
                if (repository.TrusteeListType == null && !repository.TrusteeList.Any())
                    continue;
                XmlElement trustees = (XmlElement)element.AppendChild(doc.CreateElement("TrusteeList"));
                if (repository.TrusteeListType != null)
                    trustees.SetAttribute("ListType", repository.TrusteeListType);
                foreach (RepositoryTrustee trustee in repository.TrusteeList)
                    WriteObject((XmlElement)trustees.AppendChild(doc.CreateElement("Trustee")), trustee, true);
            }
            return doc;
        }

        private static ConfigurationDataModel FromXml(XmlDocument doc)
        {
            XmlElement root = doc.DocumentElement;
            if (root == null || root.Name != RootName)
                throw new XmlException("The configuration document has no " + RootName + " root.");

            var entry = new ConfigurationDataModel { AccountID = root.HasAttribute("AccountID") ? root.GetAttribute("AccountID") : null };
            foreach (string[] setting in TextSettings)
                typeof(ConfigurationDataModel).GetProperty(setting[0]).SetValue(entry, Read(root, setting[1]));
            string languages = Read(root, "OCRLanguages");
            entry.OCRLanguages = string.IsNullOrEmpty(languages) ? new List<string>() : languages.Split(',').ToList();
            int pageLimit;
            if (int.TryParse(Read(root, "ExportSettings@PageLimit"), out pageLimit))
                entry.ExportSettingsPageLimit = pageLimit;

            foreach (var section in Sections)
            {
                XmlElement element = root[section.Item2];
                if (element != null)
                {
                    PropertyInfo property = typeof(ConfigurationDataModel).GetProperty(section.Item1);
                    property.SetValue(entry, ReadObject(element, property.PropertyType, section.Item3));
                }
            }

            foreach (XmlElement element in root.SelectNodes("RepositoryList/Repository"))
            {
                var repository = (Repository)ReadObject(element, typeof(Repository), true);
                XmlElement trustees = element["TrusteeList"];
                if (trustees != null)
                {
                    repository.TrusteeListType = Read(trustees, "@ListType");
                    foreach (XmlElement trustee in trustees.SelectNodes("Trustee"))
                        repository.TrusteeList.Add((RepositoryTrustee)ReadObject(trustee, typeof(RepositoryTrustee), true));
                }
                entry.RepositoryList.Add(repository);
            }
            return entry;
        }

        private static object ReadObject(XmlElement element, Type type, bool attributes)
        {
            object value = Activator.CreateInstance(type);
            foreach (PropertyInfo property in type.GetProperties().Where(p => p.PropertyType == typeof(string)))
                property.SetValue(value, Read(element, (attributes ? "@" : "") + property.Name));
            return value;
        }

        private static void WriteObject(XmlElement element, object value, bool attributes)
        {
            foreach (PropertyInfo property in value.GetType().GetProperties().Where(p => p.PropertyType == typeof(string)))
                Write(element, (attributes ? "@" : "") + property.Name, (string)property.GetValue(value));
        }

        /// <summary>
        /// Reads "Element", "Element@Attribute" or "@Attribute" below <paramref name="parent"/>.
        /// Attributes are stored name-encoded, as the settings file writes them. Flags come back as
        /// "True" or "False"; a missing value is null.
        /// </summary>
        private static string Read(XmlElement parent, string path)
        {
            string[] parts = path.Split('@');
            XmlElement element = parts[0].Length == 0 ? parent : parent[parts[0]];
            string value;
            if (element == null)
                value = null;
            else if (parts.Length == 1)
                value = element.InnerText;
            else
                value = element.HasAttribute(parts[1]) ? XmlConvert.DecodeName(element.GetAttribute(parts[1])) : null;

            bool flag;
            return value != null && bool.TryParse(value, out flag) ? flag.ToString() : value;
        }

        private static void Write(XmlElement parent, string path, string value)
        {
            if (value == null)
                return;
            bool flag;
            if (bool.TryParse(value, out flag))
                value = flag ? "true" : "false";

            string[] parts = path.Split('@');
            XmlElement element = parts[0].Length == 0 ? parent : Child(parent, parts[0]);
            if (parts.Length == 1)
                element.InnerText = value;
            else
                element.SetAttribute(parts[1], XmlConvert.EncodeName(value));
        }

        private static XmlElement Child(XmlElement parent, string name)
        {
            return parent[name] ?? (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
        }
    }
}
