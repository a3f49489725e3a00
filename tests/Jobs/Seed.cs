using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Obnevio.RepositoryAccess;

namespace Obnevio.Tests.Jobs
{
    // The seed of the repository stand-in (Seed.xml, embedded in the stand-ins' assembly): what
    // the job tests expect is read from it, not written into them.
    internal static class Seed
    {
        private static readonly XElement s_repository = Load();

        private static XElement Load()
        {
            using (var stream = typeof(Session).Assembly.GetManifestResourceStream("Obnevio.RepositoryAccess.Seed.xml"))
            {
                return XDocument.Load(stream).Root.Elements("repository").Single(r => (string)r.Attribute("name") == LoggedInSession.RepositoryName);
            }
        }

        /// <summary>The folder, document or shortcut element with the id.</summary>
        public static XElement Entry(int id) =>
            s_repository.Descendants().Single(e => IsEntry(e) && (int)e.Attribute("id") == id);

        private static bool IsEntry(XElement e) => e.Name == "folder" || e.Name == "document" || e.Name == "shortcut";

        /// <summary>The names of the entries the folder holds.</summary>
        public static IEnumerable<string> Children(int folderId) =>
            Entry(folderId).Elements().Where(IsEntry).Select(e => (string)e.Attribute("name"));

        /// <summary>The texts of the document's pages.</summary>
        public static string[] Pages(int documentId) => Entry(documentId).Elements("page").Select(p => p.Value).ToArray();

        /// <summary>The names of the documents whose name, field values or page texts hold the word.</summary>
        public static IEnumerable<string> DocumentsHolding(string word) =>
            s_repository.Descendants("document")
                .Where(d => ((string)d.Attribute("name") + " " + string.Join(" ", d.Elements().Select(e => e.Value))).IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(d => (string)d.Attribute("name"));

        /// <summary>The names of the repository's volumes.</summary>
        public static IEnumerable<string> Volumes => s_repository.Elements("volume").Select(v => (string)v.Attribute("name"));

        /// <summary>The id of the field with the name.</summary>
        public static int FieldId(string name) => (int)s_repository.Elements("field").Single(f => (string)f.Attribute("name") == name).Attribute("id");

        /// <summary>The id of the template with the name.</summary>
        public static int TemplateId(string name) => (int)s_repository.Elements("template").Single(t => (string)t.Attribute("name") == name).Attribute("id");

        /// <summary>The choices the template's form-logic rule gives for the value of its (one) parent field.</summary>
        public static string[] FormLogicChoices(string template, string parentValue) =>
            s_repository.Elements("formLogic").Single(r => (string)r.Attribute("template") == template).Elements("row")
                .Select(r => r.Value.Split('|')).Where(row => row[0] == parentValue).Select(row => row[1]).ToArray();

        /// <summary>The number of notes on each page of the document.</summary>
        public static int[] NotesByPage(int documentId)
        {
            XElement document = Entry(documentId);
            return Enumerable.Range(1, document.Elements("page").Count())
                .Select(page => document.Elements("note").Count(n => (int)n.Attribute("page") == page)).ToArray();
        }
    }
}
