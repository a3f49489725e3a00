/*
 * Builds and reads the signature lookup tables of one document. GetDocCounterSigLists fills three
 * tables owned by the caller from the repository's signature cache: subjects by id, plus two
 * tables that map an id to a list of ids. TransposeTable inverts such a table. The remaining
 * methods turn the list stored for one signature id into HTML links, ids or encoded names, taking
 * subjects from the subject table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Obnevio.RepositoryAccess;
using NLog.Fluent;
using Obnevio.WebAccessMobileCommon.Connection;
using WebAccessMobileCommon.Util;

namespace Obnevio.WebAccessMobileCommon.Util
{
    public class SignatureUtil
    {
        public static void GetDocCounterSigLists(WAMRepository repo, DocumentInfo doc, IEnumerable<DocumentSignatureInfo> coll,
                                                    Dictionary<int, string> idSubject_Table,
                                                    Dictionary<int, List<int>> countersigned_Table,
                                                    Dictionary<int, List<int>> whosigned_Table)
        {
            // The tables are cleared first so they hold only this document's entries; the lists
            // put in them are the same list objects held by the cache object, not copies.
            idSubject_Table.Clear();
            countersigned_Table.Clear();
            whosigned_Table.Clear();

            SignatureTargetCacheObj tgtCacheObj = repo.SignatureCache.GetSignatureTargetCache(doc, coll);

            foreach(KeyValuePair<int,string> kvp in tgtCacheObj.idSubject_Table)
            {
                idSubject_Table[kvp.Key] = kvp.Value;
            }
            foreach (KeyValuePair<int, List<int>> kvp in tgtCacheObj.countersigned_Table)
            {
                countersigned_Table[kvp.Key] = kvp.Value;
            }
            foreach (KeyValuePair<int, List<int>> kvp in tgtCacheObj.whosigned_Table)
            {
                whosigned_Table[kvp.Key] = kvp.Value;
            }
        }
        
        public static Dictionary<int, List<int>> TransposeTable(Dictionary<int, List<int>> inTable, Dictionary<int, List<int>> outTable)
        {
            // The inverted table is built in a separate dictionary before outTable is cleared, so
            // inTable and outTable may be the same dictionary.
            Dictionary<int, List<int>> idSignatures_Table = new Dictionary<int, List<int>>();
            foreach (KeyValuePair<int, List<int>> tgtKvp in inTable)
            {
                int target_ID = tgtKvp.Key;
                List<int> idSigs = tgtKvp.Value;
                foreach (int sigId in idSigs)
                {
                    if (!idSignatures_Table.ContainsKey(sigId))
                    {
                        idSignatures_Table[sigId] = new List<int>();
                    }
                    // Example: {5:[1,2], 6:[2]} becomes {1:[5], 2:[5,6]} here, and {1:[5],
                    // 2:[6,5]} after the sort below.
                    idSignatures_Table[sigId].Add(target_ID);
                }
            }

            outTable.Clear();
            foreach (KeyValuePair<int, List<int>> tgtKvp in idSignatures_Table)
            {
                tgtKvp.Value.Sort((x, y) => y.CompareTo(x)); // descending
                List<int> sigIdArray = tgtKvp.Value;
                outTable[tgtKvp.Key] = sigIdArray;
            }

            return outTable;
        }

        public static string GetWhoSignedHTML(DocumentSignatureInfo sig, int sigID, Dictionary<int, List<int>> whoSignedTable, Dictionary<int, string> idSubject_Table)
        {
            // Returns an empty string, not an empty row, when there is no signature, the id is not
            // positive or no target is listed for it.
            if ((sig == null) || (sigID <= 0))
                return "";

            if ((!whoSignedTable.ContainsKey(sigID)) || (whoSignedTable[sigID] == null) || (whoSignedTable[sigID].Count == 0))
                return "";

            List<string> arraySigTgtSubjects = new List<string>();
            List<string> arraySigTgtIDs = new List<string>();
            foreach (int tgtID in whoSignedTable[sigID])
            {
                arraySigTgtIDs.Add(tgtID.ToString());
                // Every target id must be a key of idSubject_Table, or the indexer throws
                // KeyNotFoundException.
                arraySigTgtSubjects.Add(idSubject_Table[tgtID]);
            }
            // Targets 7 and 9 give "7_9", which goes into the hidden input of the row.
            string sigID_list = string.Join("_", arraySigTgtIDs.ToArray());
            string[] SignerID = arraySigTgtIDs.ToArray();
            string[] SignerName = arraySigTgtSubjects.ToArray();

            string[] linkStr = new string[SignerID.Count()];
            for (int i = 0; i < SignerID.Count(); i++)
            {
                // Each link id has the form whoSignedLink_<entry id>_<sigID>_<target id>; only the
                // subject text is HTML-encoded, and the numbers are written as they are.
                string linkStrFormat = @"<a href=""#"" class=""ViewWhoSignedSigLink"" id=""whoSignedLink_{1}_{2}_{3}"">{0}</a>";
                linkStr[i] = String.Format(linkStrFormat, HttpUtility.HtmlEncode(SignerName[i]), sig.EntryId, sigID, SignerID[i]);
            }
            string whoSignedStr = String.Join(" , ", linkStr);

            string htmlFormat = @"<tr><td class=""PromptColumn"" VALIGN=""top"">{0} : <input type=hidden value=""{2}"" id=""WhoSignedList_{3}_{4}""></td><td>{1}</td></tr>";
            // Returns one table row: the localized WHO_SIGNED label with the hidden id list, then
            // the links joined by " , ".
            return String.Format(htmlFormat, Obnevio.WebAccessMobileResources.StringTable.GetString("WHO_SIGNED"), whoSignedStr, sigID_list, sig.EntryId, sigID);
        }

        public static List<string> GetSignatureIds(DocumentSignatureInfo sig, int sigID, Dictionary<int, List<int>> signatureTable, Dictionary<int, string> idSubject_Table)
        {
            List<string> ids = new List<string>();
            if ((sig == null) || (sigID <= 0))
                return ids;

            // Same guards as GetWhoSignedHTML, except that an empty list is returned instead of an
            // empty string.
            if ((!signatureTable.ContainsKey(sigID)) || (signatureTable[sigID] == null) || (signatureTable[sigID].Count == 0))
                return ids;

            foreach (int tgtID in signatureTable[sigID])
            {
                ids.Add(tgtID.ToString());
            }
            return ids;
        }
        
        public static List<string> GetSignatureNames(DocumentSignatureInfo sig, int sigID, Dictionary<int, List<int>> signatureTable, Dictionary<int, string> idSubject_Table)
        {
            List<string> names = new List<string>();
            if ((sig == null) || (sigID <= 0))
                return names;

            if ((!signatureTable.ContainsKey(sigID)) || (signatureTable[sigID] == null) || (signatureTable[sigID].Count == 0))
                return names;

            foreach (int tgtID in signatureTable[sigID])
            {
                // Subjects are HTML-encoded, and every target id must be a key of idSubject_Table,
                // or the indexer throws.
                names.Add(HttpUtility.HtmlEncode(idSubject_Table[tgtID]));
            }
               
            return names; 
        }
    }
}
