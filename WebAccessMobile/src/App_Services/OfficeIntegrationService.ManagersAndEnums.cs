using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.SessionState;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Audit;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Audit = Obnevio.RepositoryAccess.Audit;

namespace Obnevio.WebAccessMobile.App_Services
{
    public partial class OfficeIntegrationService : WebService
    {
        #region Classes
        public partial class OPEntryListing
        {
            /// <summary>
            /// Empty array kept for reuse so callers can be handed no column values without
            /// allocating a new array each time.
            /// </summary>
            private static OPColumnValue[] NoColumnValue = new OPColumnValue[0];

            /// <summary>
            /// Maps short column codes to repository system columns; each code must stay unique,
            /// since a duplicate key makes the static initializer throw and the whole class
            /// unusable.
            /// </summary>
            private static readonly Dictionary<string, SystemColumn> ColumnCodes = new Dictionary<string, SystemColumn>
            {
                { "N", SystemColumn.SerializedName },
                { "U", SystemColumn.UniqueId },
                { "XR", SystemColumn.CheckinReason },
                { "I", SystemColumn.DocumentType },
                { "Y", SystemColumn.WriterCompressed },
                { "P", SystemColumn.ParentId },
                { "O", SystemColumn.MajorVersion },
                { "D", SystemColumn.FullPath },
                { "X", SystemColumn.MimeType },
                { "M", SystemColumn.ElectronicDocumentType },
                { "Z", SystemColumn.ReaderCompressed },
                { "XS", SystemColumn.GeneratedName },
                { "C", SystemColumn.ModificationTime },
                { "L", SystemColumn.CreationTime },
                { "B", SystemColumn.ReaderCytoid },
                { "XF", SystemColumn.LinkOption },
                { "V", SystemColumn.Creator},
                { "T", SystemColumn.Modifier},
                { "S", SystemColumn.VolumeId},
                { "XW", SystemColumn.Size},
                { "R", SystemColumn.Template},
                { "H", SystemColumn.MinorVersion},
                { "K", SystemColumn.RetentionTime},
                { "G", SystemColumn.RetentionStatus},
                { "E", SystemColumn.PageCount},
                { "Q", SystemColumn.TemplateId},
                { "RP", SystemColumn.ApproverUserId},
                { "RD", SystemColumn.ApprovedTime},
                { "RL", SystemColumn.ApproverName},
                { "RG", SystemColumn.ApprovedStatus},
                { "RR", SystemColumn.ScheduledTime},
                { "RN", SystemColumn.SchedulerName},
                { "RV", SystemColumn.ScheduledStatus},
                { "RC", SystemColumn.ScheduledVersion},
                { "RF", SystemColumn.ScheduledResult},
                { "RA", SystemColumn.ApprovalActionStatus},
                { "RS", SystemColumn.ProcessStatus},
                { "RT", SystemColumn.ProcessId},
                { "XV", SystemColumn.VerificationTime},
                { "XK", SystemColumn.Tags},
                { "XL", SystemColumn.GeneratedNameId},
                { "XC", SystemColumn.VersionId},
                { "XE", SystemColumn.EntryNumber},
                { "DS", SystemColumn.ClassificationLevel},
                { "HS", SystemColumn.TranscribedByName},
                { "HI", SystemColumn.TranscribedByUserId},
                { "HT", SystemColumn.TranscribedAt},                                                                      
            };
        }

        public class OPVolume
        {
            // Private constructors 
            OPVolume()
            { }
            OPVolume(int id, string name)
            {
                this.id = id;
                this.name = name;
            }


            /// <summary>
            /// Lists only mounted volumes; every volume that is returned is converted with
            /// CreateVolume, so the result is empty when nothing is mounted.
            /// </summary>
            public static List<OPVolume> CreateVolumeCollection( Session session)
            {
                return Volume.EnumAll(VolumeReaderOptions.IsMounted, session).Select(volume => CreateVolume(volume,session)).ToList();
            }

            /// <summary>
            /// Copies id and name, and fills SourceLogicId only for volumes without the Logical
            /// flag; logical volumes keep the default of -1.
            /// </summary>
            public static OPVolume CreateVolume(VolumeInfo volume, Session session)
            {
                OPVolume opVolume = new OPVolume();
                opVolume.Id = volume.Id;
                opVolume.Name = volume.Name;
                // The mask test works when VolumeType carries other bits as well, so a volume
                // counts as logical as long as the Logical bit is set.
                if ((volume.VolumeType & VolumeType.Logical) != VolumeType.Logical)
                {
                    //for non-logical volumes, set its source logical volume id
                    opVolume.SourceLogicId = volume.SourceVolumeId;
                }

                return opVolume;
            }

            /// <summary>
            /// A null or empty name gives a volume with id 0, a null name and SourceLogicId -1
            /// instead of a repository lookup.
            /// </summary>
            public static OPVolume CreateVolume(string volumeName, Session session)
            {
                OPVolume opVolume = new OPVolume();
                if (!string.IsNullOrEmpty(volumeName))
                {
                    VolumeInfo volume = Volume.GetInfo(volumeName, session);

                    return CreateVolume(volume,session);
                }

                return opVolume;
            }

            string name;

            public string Name
            {
                get { return this.name; }
                set { this.name = value; }
            }
            int id;
            public int Id
            {
                get { return this.id; }
                set { this.id = value; }
            }

            /// <summary>
            /// -1 means no source logical volume, which is the case for logical volumes and for the
            /// empty volume returned for a blank name.
            /// </summary>
            int sourceLogicalId = -1;

            public int SourceLogicId
            {
                get { return this.sourceLogicalId; }
                set { this.sourceLogicalId = value; }
            }
        }

        public class OPAuditReason
        {
            int id;
            public int Id
            {
                get { return this.id; }
                set { this.id = value; }
            }

            string comment = string.Empty;
            public string Comment
            {
                get { return this.comment; }
                set { this.comment = value; }
            }

            string reasonText = string.Empty;
            public string ReasonText
            {
                get { return this.reasonText; }
                set { this.reasonText = value; }
            }

            /// <summary>
            /// Loads every audit reason, groups them by event type, and returns only the
            /// export-entry reasons; the result is empty when none are defined for export.
            /// </summary>
            public static List<OPAuditReason> CreateExportReasons(WAMRepository repo)
            {
                Dictionary<Audit.AuditEventType, List<AuditReason>> reasons = new Dictionary<Audit.AuditEventType, List<AuditReason>>();
                List<Tuple<int, Audit.AuditEventType>> auditReasons = repo.Session.GetAuditReasons();
                foreach (Tuple<int, Audit.AuditEventType> reason in auditReasons)
                {
                    AuditReason auditReason = new AuditReason(reason.Item1, repo.Session);
                    // The refresh completes before returning, so ReasonText is loaded when it is
                    // read.
                    auditReason.Refresh(isSynchronous: true);
                    // Creates the group list on the first reason of each event type, so later
                    // reasons of the same type are appended to it.
                    if (!reasons.ContainsKey(reason.Item2))
                    {
                        reasons[reason.Item2] = new List<AuditReason>();
                    }
                    reasons[reason.Item2].Add(auditReason);
                }
                if (reasons.ContainsKey(Audit.AuditEventType.ExportEntry))
                {
                    return reasons[Audit.AuditEventType.ExportEntry].Select(r => CreateAuditReason(r)).ToList();
                }
                return new List<OPAuditReason>();
            }

            public static OPAuditReason CreateAuditReason(AuditReason reason)
            {
                // Comment always starts empty here; the repository reason does not supply it.
                return new OPAuditReason() { Id = reason.Id, ReasonText = reason.ReasonText, Comment = string.Empty };
            }

        }

        public class OPClassificationLevel
        {
            // Private constructors 
            OPClassificationLevel()
            { }

            OPClassificationLevel(int level, string name)
            {
                this.level = level;
                this.name = name;
            }


            public static List<OPClassificationLevel> CreateClassificationCollection(Session session)
            {
                return ClassificationLevel.Enum(session).Select(level => CreateClassification(level)).ToList();
            }

            /// <summary>
            /// A null level gives a placeholder with level 0 and a null name instead of throwing.
            /// </summary>
            public static OPClassificationLevel CreateClassification(ClassificationLevelInfo level)
            {
                if (level == null)
                {
                    return new OPClassificationLevel();
                }

                return new OPClassificationLevel(level.LevelNumber, level.Name);
            }

            string name;

            public string Name
            {
                get { return this.name; }
                set { this.name = value; }
            }
            int level;
            public int Level
            {
                get { return this.level; }
                set { this.level = value; }
            }
        }

        /// <summary>
        /// A class that is used to generate an electronic document.
        /// </summary>
        public class OPElectFile
        {
            string textData = string.Empty;
            public string TextData
            {
                set { this.textData = value; }
                get { return this.textData; }
            }

            string efileExt = string.Empty;
            public string ElectFileExt
            {
                set { this.efileExt = value; }
                get { return this.efileExt; }
            }

            /// <summary>
            /// Starts as an empty array so that ElectFileData is not null until a value is
            /// assigned.
            /// </summary>
            byte[] efileData = new byte[] { };
            public byte[] ElectFileData
            {
                set { this.efileData = value; }
                get { return this.efileData; }
            }

            bool hasText = true;
            public bool HasText
            {
                set { this.hasText = value; }
                get { return this.hasText; }
            }
        }


        [Serializable()]
        public class OfficeIntegrationDocumentManager : IDisposable
        {
            internal string m_sessionId = "";

            Dictionary<string, DocumentInfo> m_caches = new Dictionary<string, DocumentInfo>();
            internal OfficeIntegrationDocumentManager(string _sessionId)
            {
                m_sessionId = _sessionId;
            }
            /// <summary>
            /// Writes this instance back to the session's web storage; once the session id has been
            /// cleared by Dispose, this does nothing.
            /// </summary>
            public void Save()
            {
                if (string.IsNullOrEmpty(m_sessionId))
                {
                    return;
                }

                IStateServer webStorage = WebStorageUtil.GetWebStorage(m_sessionId);
                IStorageCell<OfficeIntegrationDocumentManager> manager = webStorage.GetStorage<OfficeIntegrationDocumentManager>("OfficeIntegrationDocumentManager");
                
                manager.Write(this);
            }

            /// <summary>
            /// Saves before clearing the session id, because Save does nothing once the id is
            /// empty.
            /// </summary>
            public void Dispose()
            {
                this.Save();

                m_sessionId = "";
            }

            /// <summary>
            /// Returns the stored manager or a new empty one; the new instance is not stored until
            /// Save is called.
            /// </summary>
            public static OfficeIntegrationDocumentManager GetDocumentManager()
            {
                string sessionId = HttpContext.Current.Session.SessionID;
                OfficeIntegrationDocumentManager manager;
                IStateServer webStorage = WebStorageUtil.GetWebStorage(sessionId);
                IStorageCell<OfficeIntegrationDocumentManager> storage = webStorage.GetStorage<OfficeIntegrationDocumentManager>("OfficeIntegrationDocumentManager");
                manager = storage.Read();
                if (manager == null)
                {
                    manager = new OfficeIntegrationDocumentManager(sessionId);
                }
                return manager;
            }

            /// <summary>
            /// Returns null when the document is not cached; repository names match without regard
            /// to case.
            /// </summary>
            public DocumentInfo GetDocument(string repository, int id)
            {
                string identifier = GetDocIdentifier(repository, id);
                DocumentInfo doc = null;
                if (!m_caches.TryGetValue(identifier, out doc))
                {
                    return null;
                }

                return doc;
            }

            public int Count
            {
                get { return m_caches.Count; }
            }
            /// <summary>
            /// Replacing a cached document first unlocks the old one, so no earlier lock stays held
            /// without a cache entry.
            /// </summary>
            public void AddDocument(Session session, DocumentInfo document)
            {
                string identifier = GetDocIdentifier(session.Repository.Name,document.Id);
                DocumentInfo existDoc = null;
                if (m_caches.TryGetValue(identifier, out existDoc) &&
                    existDoc != null)
                {
                    //unlock the previously cached document
                    Unlock(existDoc);
                }
                m_caches[GetDocIdentifier(session.Repository.Name, document.Id)] = document;
            }
            /// <summary>
            /// Unlocks the cached document before removing its entry; an id that is not cached is
            /// ignored.
            /// </summary>
            public void ClearDocument(string repository,int entryId)
            {
                string identifier = GetDocIdentifier(repository, entryId);
                DocumentInfo doc = null;
                if (m_caches.TryGetValue(identifier, out doc))
                {
                    if (doc != null)
                    {
                        Unlock(doc);
                    }
                    m_caches.Remove(identifier);
                }
            }

            /// <summary>
            /// Ids are collected first because ClearDocument removes entries, and removing while
            /// enumerating the dictionary would throw.
            /// </summary>
            public  void ClearDocument(string repository)
            {
                List<int> ids = GetDocumentIds(repository);
                foreach (int id in ids)
                {
                    ClearDocument(repository, id);
                }
            }

            /// <summary>
            /// Unlocks every cached document but leaves the entries in the cache.
            /// </summary>
            public void ClearAll()
            {
                foreach (KeyValuePair<string, DocumentInfo> entry in m_caches)
                {
                    Unlock(entry.Value);
                }
            }

            /// <summary>
            /// Prefix matching can also pick up keys of another repository whose name begins with
            /// this one, for example "REPO" matching "REPO2"+"5"; the remaining text then parses as
            /// a different id.
            /// </summary>
            public List<int> GetDocumentIds(string repository)
            {
                List<int> ids = new List<int>();
                foreach (KeyValuePair<string, DocumentInfo> entry in m_caches)
                {
                    if (entry.Key.StartsWith(repository, StringComparison.InvariantCultureIgnoreCase))
                    {
                        int id = 0;
                        int.TryParse(entry.Key.Substring(repository.Length), out id);
                        // Keys whose remainder does not parse to a positive id are skipped.
                        if (id > 0)
                        {
                            ids.Add(id);
                        }
                    }
                }
                return ids;
            }

            private void Unlock(DocumentInfo entry)
            {
                WAMEntryHelper.UnlockEntryHelper(entry);
            }

            /// <summary>
            /// Example: repository "Repo" and entry 42 give "REPO42"; case is folded so that
            /// lookups ignore case.
            /// </summary>
            private string GetDocIdentifier(string repository, int entryId)
            {
                return repository.ToUpperInvariant() + Convert.ToString(entryId);
            }

            /// <summary>
            /// On a cache miss the document is loaded from the database and cached; a null result
            /// is not cached.
            /// </summary>
            public DocumentInfo GetDocument(Session session, int entryId)
            {
                DocumentInfo doc = GetDocument(session.Repository.Name, entryId);
                if (doc == null)
                {
                    doc = OfficeIntegrationService.GetDocFromDatabase(session, entryId);
                    if (doc != null)
                    {
                        AddDocument(session, doc);
                    }
                }
                return doc;
            }
        }

        public static class OfficeIntegrationManager
        {
            /// <summary>
            /// Rule caches are held per ASP.NET session id and kept across requests until
            /// ClearCachedFormLogicRule removes them.
            /// </summary>
            private static System.Collections.Concurrent.ConcurrentDictionary<string, OfficeIntegrationFormLogicRuleCache> s_FormLogicRuleCache
                = new System.Collections.Concurrent.ConcurrentDictionary<string, OfficeIntegrationFormLogicRuleCache>();
            public static OfficeIntegrationTemplateFormLogicRule GetTemplateFormLogicRule(TemplateInfo template)
            {
                OfficeIntegrationFormLogicRuleCache sessionRuleCache;
                if (!s_FormLogicRuleCache.TryGetValue(HttpContext.Current.Session.SessionID,out sessionRuleCache))
                {
                    sessionRuleCache= new OfficeIntegrationFormLogicRuleCache();
                    s_FormLogicRuleCache[HttpContext.Current.Session.SessionID] = sessionRuleCache;
                }
                OfficeIntegrationTemplateFormLogicRule templateFormLogicRule = sessionRuleCache.GetTemplateFormLogicRule(template);
                return templateFormLogicRule;
            }

            public static void ClearCachedFormLogicRule()
            {
                ClearCachedFormLogicRule(HttpContext.Current.Session);
            }
            /// <summary>
            /// The key is taken from the current context session, not from the session passed in.
            /// </summary>
            public static void ClearCachedFormLogicRule(HttpSessionState session)
            {
                OfficeIntegrationFormLogicRuleCache sessionRuleCache;

                s_FormLogicRuleCache.TryRemove(HttpContext.Current.Session.SessionID, out sessionRuleCache);
            }
            private class OfficeIntegrationFormLogicRuleCache
            {
                private Dictionary<int, OfficeIntegrationTemplateFormLogicRule> templateRulesMap
                    = new Dictionary<int, OfficeIntegrationTemplateFormLogicRule>();
                /// <summary>
                /// Rules are loaded from the template once per template id and then reused for the
                /// rest of the session.
                /// </summary>
                public OfficeIntegrationTemplateFormLogicRule GetTemplateFormLogicRule(TemplateInfo template)
                {
                    if (!templateRulesMap.ContainsKey(template.Id))
                    {
                        IFormLogicRuleInfo[] templateRules = template.GetFormLogicRules();
                        // The cast throws if GetFormLogicRules returns an array whose runtime type
                        // is not FormLogicRuleInfo[].
                        templateRulesMap[template.Id] = new OfficeIntegrationTemplateFormLogicRule((FormLogicRuleInfo[])templateRules);
                    }

                    return templateRulesMap[template.Id];
                }
            }
            
            /// <summary>
            /// Read-only dictionary view of a template's rules keyed by field id; every mutating
            /// member throws NotSupportedException.
            /// </summary>
            public class OfficeIntegrationTemplateFormLogicRule :
                IDictionary<int, FormLogicRuleInfo>,
                IEnumerable<KeyValuePair<int, FormLogicRuleInfo>>,
                IDisposable
            {
                public OfficeIntegrationTemplateFormLogicRule(FormLogicRuleInfo[] templateRules)
                {
                    this.templateRules = templateRules;
                    foreach (FormLogicRuleInfo templateRuleInfo in this.templateRules)
                    {
                        // Add throws if two rules share a field id, so each field may have at most
                        // one rule.
                        fieldRuleMap.Add(templateRuleInfo.FieldId, templateRuleInfo);
                        foreach (int parentFieldId in templateRuleInfo.ParentFields)
                        {
                            if (!parentFieldIds.Contains(parentFieldId))
                            {
                                parentFieldIds.Add(parentFieldId);
                            }
                        }
                    }
                }
                FormLogicRuleInfo[] templateRules;
                Dictionary<int, FormLogicRuleInfo> fieldRuleMap = new Dictionary<int, FormLogicRuleInfo>();
                List<int> parentFieldIds = new List<int>();

                private bool FieldIdInArray(int fieldId, Array fieldIds)
                {
                    foreach (int currentFieldId in fieldIds)
                    {
                        if (currentFieldId == fieldId)
                        {
                            return true;
                        }
                    }

                    return false;
                }

                /// <summary>
                /// A field with a rule becomes a restricted-by-requirement list field; a field that
                /// other rules depend on is marked as a parent.
                /// </summary>
                public void SetFormField(ref OPField field)
                {
                    if (fieldRuleMap.ContainsKey(field.Id))
                    {
                        field.IsRestricted = fieldRuleMap[field.Id].IsValueRequired;
                        field.Type = OPFieldType.List;
                        field.IsFormField = true;
                    }
                    if (parentFieldIds.Contains(field.Id))
                    {
                        field.IsParentFormField = true;
                    }
                }

                /// <summary>
                /// Returns the rules to re-evaluate after a field changes: single-parent rules on
                /// that field, and multi-parent rules unless another of their parents is itself
                /// driven by that field.
                /// </summary>
                public IEnumerable<FormLogicRuleInfo> GetEffectiveRules(int updatedFieldId)
                {
                    List<FormLogicRuleInfo> effectiveRules = new List<FormLogicRuleInfo>();
                    foreach (KeyValuePair<int, FormLogicRuleInfo> fieldRule in fieldRuleMap)
                    {
                        FormLogicRuleInfo templateRuleInfo = fieldRule.Value;
                        if (templateRuleInfo.ParentFields.Length > 0)
                        {
                            if (templateRuleInfo.ParentFields.Length == 1)
                            {
                                if ((int)templateRuleInfo.ParentFields.GetValue(0) == updatedFieldId)
                                {
                                    effectiveRules.Add(templateRuleInfo);
                                }
                            }
                            else if (FieldIdInArray(updatedFieldId, templateRuleInfo.ParentFields))
                            {
                                bool included = true;
                                foreach (int relatedRuleParentField in templateRuleInfo.ParentFields)
                                {
                                    // If a sibling parent's rule also depends on the updated
                                    // field, that sibling's value will change first, so this rule
                                    // is left out here.
                                    if ((relatedRuleParentField != updatedFieldId) && (fieldRuleMap.ContainsKey(relatedRuleParentField)))
                                    {
                                        if (FieldIdInArray(updatedFieldId, fieldRuleMap[relatedRuleParentField].ParentFields))
                                        {
                                            included = false;
                                        }
                                    }
                                }
                                if (included)
                                {
                                    effectiveRules.Add(templateRuleInfo);
                                }
                            }
                        }
                    }
                    return effectiveRules;
                }

                #region IDictionary<int,FormLogicRuleInfo> Members

                public void Add(int key, FormLogicRuleInfo value)
                {
                    throw new NotSupportedException();
                }

                public bool ContainsKey(int key)
                {
                    return fieldRuleMap.ContainsKey(key);
                }

                public ICollection<int> Keys
                {
                    get { return fieldRuleMap.Keys; }
                }

                public bool Remove(int key)
                {
                    throw new NotSupportedException();
                }

                public bool TryGetValue(int key, out FormLogicRuleInfo value)
                {
                    return fieldRuleMap.TryGetValue(key, out value);
                }

                public ICollection<FormLogicRuleInfo> Values
                {
                    get { return fieldRuleMap.Values; }
                }

                /// <summary>
                /// Unlike Dictionary, a missing key returns null here instead of throwing.
                /// </summary>
                public FormLogicRuleInfo this[int key]
                {
                    get
                    {
                        if (fieldRuleMap.ContainsKey(key))
                        {
                            return fieldRuleMap[key];
                        }
                        else
                        {
                            return null;
                        }
                    }
                    set
                    {
                        throw new NotSupportedException();
                    }
                }

                #endregion

                #region ICollection<KeyValuePair<int,FormLogicRuleInfo>> Members

                public void Add(KeyValuePair<int, FormLogicRuleInfo> item)
                {
                    throw new NotSupportedException();
                }

                public void Clear()
                {
                    throw new NotSupportedException();
                }

                public bool Contains(KeyValuePair<int, FormLogicRuleInfo> item)
                {
                    return fieldRuleMap.Contains(item);
                }

                public void CopyTo(KeyValuePair<int, FormLogicRuleInfo>[] array, int arrayIndex)
                {
                    throw new NotSupportedException();
                }

                public int Count
                {
                    get { return fieldRuleMap.Count; }
                }

                public bool IsReadOnly
                {
                    get { return true; }
                }

                public bool Remove(KeyValuePair<int, FormLogicRuleInfo> item)
                {
                    throw new NotSupportedException();
                }

                #endregion
                #region IEnumerable<KeyValuePair<int,FormLogicRuleInfo>> Members

                public IEnumerator<KeyValuePair<int, FormLogicRuleInfo>> GetEnumerator()
                {
                    return fieldRuleMap.GetEnumerator();
                }

                #endregion

                #region IEnumerable Members

                System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
                {
                    return fieldRuleMap.GetEnumerator();
                }

                #endregion

                #region IDisposable Members

                /// <summary>
                /// Releases the rule references; the instance is empty afterwards.
                /// </summary>
                public void Dispose()
                {
                    templateRules = null;
                    fieldRuleMap.Clear();
                    parentFieldIds.Clear();
                }

                #endregion
            }
        }

        /// <summary>
        /// Read and Write combine base bits: 131073 = 131072 + 1 and 14 = 2 + 4 + 8; FullControl
        /// 983055 = 983040 + 15.
        /// </summary>
        [Flags]
        public enum OPVolumeRights
        {
            //
            // Summary:
            //     Allows opening a file and enumerating volume contents.
            ReadData = 1,
            //
            // Summary:
            //     Allows file creation.
            CreateDocument = 8,
            //
            // Summary:
            //     Allows overwriting a file.
            WriteData = 2,
            //
            // Summary:
            //     Allows appending data to a file.
            AppendData = 4,
            //
            // Summary:
            //     The right to grant delete access.
            Delete = 65536,
            //
            // Summary:
            //     The right to read the information in an access control list (ACL).
            ReadPermissions = 131072,
            //
            // Summary:
            //     The right to change the permissions in an ACL.
            ChangePermissions = 262144,
            //
            // Summary:
            //     The right to change the owner in an OPSecurityDescriptor securable object.
            TakeOwnership = 524288,
            //
            // Summary:
            //     Combines OPVolumeRights.ReadData and OPVolumeRights.ReadPermissions for read
            //     access.
            Read = 131073,
            //
            // Summary:
            //     Combines OPVolumeRights.WriteData, OPVolumeRights.AppendData, and OPVolumeRights.CreateDocument
            //     for write access.
            Write = 14,
            //
            // Summary:
            //     Allows full control.
            FullControl = 983055
        }

        [Flags]
        public enum OPMetadataOptions
        {
            //
            // Summary:
            //     Does not request properties.
            None = 0,
            //
            // Summary:
            //     Requests entry-specific properties.
            Fields = 1,
            //
            // Summary:
            //     Requests template-specific properties. You must have permission to access entry-specific
            //     properties.
            Template = 2,
            //
            // Summary:
            //     Requests tags. You must have permission to access entry-specific properties.
            Tags = 4
        }

        [Flags]
        public enum OPCreateEntryOptions
        {
            //
            // Summary:
            //     Does not specify options.
            None = 0,
            //
            // Summary:
            //     Allows the system to rename the entry, if necessary, to avoid collision with
            //     an existing name.
            AutoRename = 1,
            //
            // Summary:
            //     Skips copying electronic documents with the entries.
            NoElecFile = 2,
            //
            // Summary:
            //     Copies only the sub-folders in the source folder and ignores the source documents
            //     that are not folders.
            Recursive = 4
        }

        public enum OPVerificationStatus
        {
            //
            // Summary:
            //     The default value when these is an error in mapping from enumeration members
            //     in the repository to the corresponding one in OPVerificationStatus.
            Unknown = 0,
            //
            // Summary:
            //     The counter signature status of the data set is not trusted according
            //     to the trust settings in Windows Crypto.
            UntrustedCounterSignature = 1,
            //
            // Summary:
            //     The signature status of the data set is invalid.
            InvalidSignature = 2,
            //
            // Summary:
            //     The signature status of the data set is not trusted according to
            //     the trust settings in Windows Crypto.
            UnTrustedSignature = 3,
            //
            // Summary:
            //     The data set was not signed or the certificate chain for the verification
            //     could not be built.
            UnTrustedCertifcateChain = 4,
            //
            // Summary:
            //     The data set meets all of the verification requirements.
            Success = 5
        }

        /// <summary>
        /// None is 1 rather than 0, so an "is none" flag check needs the bit test, not a comparison
        /// with zero.
        /// </summary>
        [Serializable]
        [Flags]
        public enum OPEntryFlags
        {
            //
            // Summary:
            //     Folder, document, record folder, and record series.
            None = 1,
            //
            // Summary:
            //     The document is versioned. If OPEntrySecurityFlags::IsVersioned is set, the
            //     password bits are masked in the versions.
            IsVersioned = 2,
            //
            // Summary:
            //     The document, record, or record series is checked out by the current user (the
            //     current OPVolume). If OPEntrySecurityFlags::IsVersioned is set, the value reflects
            //     whether the entry is checked out by the current user.
            IsCheckedOutByMe = 4,
            //
            // Summary:
            //     Folder, record folder, record series.
            IsFolder = 8,
            //
            // Summary:
            //     Document.
            IsDocument = 16,
            //
            // Summary:
            //     Record series/ record folder.
            IsRecordSeries = 32,
            //
            // Summary:
            //     The root folder.
            IsRoot = 64,
            //
            // Summary:
            //     Record folder.
            IsRecordFolder = 128,
            //
            // Summary:
            //     Shortcut.
            IsShortcut = 256,
            //
            // Summary:
            //     The document has an electronic format file.
            IsElectDocument = 512,
            //
            // Summary:
            //     The document, record, or record series is checked out by anyone. If OPEntrySecurityFlags::IsVersioned
            //     is set, the value reflects whether the entry is checked out by anyone.
            IsCheckedOut = 1024
        }

        /// <summary>
        /// None is 1 rather than 0, like OPEntryFlags.
        /// </summary>
        [Serializable]
        [Flags]
        public enum OPEntrySecurityFlags
        {
            //
            // Summary:
            //     The document is not versioned and not pessimistically lock by anyone.
            None = 1,
            //
            // Summary:
            //     If this bit is not set, the other security bits are residual information from
            //     previous versions.
            IsVersioned = 2,
            //
            // Summary:
            //     Whether the document is checked out by the current user.
            IsCheckedOutByMe = 4,
            //
            // Summary:
            //     Whether the document is pessimistically locked.
            IsPlocked = 8,
            //
            // Summary:
            //     Whether the document is pessimistically locked by the current user.
            IsPlockedByMe = 16,
            //
            // Summary:
            //     The user is the creator of the document.
            IsCreator = 32,
            //
            // Summary:
            //     The document is in a link group.
            IsInLinkGroup = 64,
            //
            // Summary:
            //     The document has an electronic file format file.
            IsElectDocument = 128,
            //
            // Summary:
            //     Whether the document is checked out.
            IsCheckedOut = 256,
            //
            // Summary:
            //     Whether the document is temporarily locked.
            IsTempLocked = 512,
            //
            // Summary:
            //     Whether the document is temporarily locked by the current user.
            IsTempLockedByMe = 1024
        }

        public enum OPEntryType
        {
            //
            // Summary:
            //     The current entry type is Document.
            Document,
            //
            // Summary:
            //     The current entry type is Folder.
            Folder,
            //
            // Summary:
            //     The current entry type is other.
            Other
        }

        public enum OPFieldFormat
        {
            //
            // Summary:
            //     No field format defined.
            None,
            //
            // Summary:
            //     Custom field format.
            Custom,
            //
            // Summary:
            //     Short date field format.
            ShortDate,
            //
            // Summary:
            //     Long date field format.
            LongDate,
            //
            // Summary:
            //     Short datetime field format.
            ShortDateTime,
            //
            // Summary:
            //     Long datetime field format.
            LongDateTime,
            //
            // Summary:
            //     Short time field format.
            ShortTime,
            //
            // Summary:
            //     Long time field format.
            LongTime,
            //
            // Summary:
            //     General numeric field format.
            GeneralNumeric,
            //
            // Summary:
            //     Currency field format.
            Currency,
            //
            // Summary:
            //     Percent numeric field format.
            Percent,
            //
            // Summary:
            //     Scientific numeric field format.
            Scientific
        }

        [Flags]
        public enum OPFieldSecurities
        {
            None = 0,
            Read = 1,
            Create = 2,
            Edit = 4
        }

        public enum OPFieldType
        {
            //
            // Summary:
            //     Field type not specified are not input as a parameter to the function.
            Unknown,
            //
            // Summary:
            //     String — Up to 255 bytes of alphanumeric data.
            String,
            //
            // Summary:
            //     Date — Date using date format DD-MMM-YYYY.
            Date,
            //
            // Summary:
            //     Time — Time in format HH:MM AM / PM.
            Time,
            //
            // Summary:
            //     DateTime — Date and time.
            DateTime,
            //
            // Summary:
            //     List — Field value restricted to an internal list, editable by administrators.
            List,
            //
            // Summary:
            //     Large numeric fields e.g. typical accounting fields.
            Numeric,
            //
            // Summary:
            //     Binary reserved for future use.
            Binary,
            //
            // Summary:
            //     Short number — signed 16 bit integer.
            Short,
            //
            // Summary:
            //     Long number, signed 32 bit integer.
            Long
        }

        [Flags]
        public enum OPVersionChanges
        {
            //
            // Summary:
            //     The version changes nothing.
            None = 0,
            //
            // Summary:
            //     The version changes template, field, and tags.
            Fields = 1,
            //
            // Summary:
            //     The version changes template information.
            Templates = 2,
            //
            // Summary:
            //     The version changes electronic document file.
            ElectFile = 4,
            //
            // Summary:
            //     The version changes at least one rendition page (image, text, or annotation).
            Page = 8,
            //
            // Summary:
            //     The version changes OCR text.
            Text = 16,
            //
            // Summary:
            //     The version changes page image.
            Image = 32,
            //
            // Summary:
            //     The version changes annotation.
            Annotation = 64
        }

        [Serializable]
        public enum OPDocumentExportFormat
        {
            //
            // Summary:
            //     The electronic document file.
            ElectFile = 1,
            //
            // Summary:
            //     The shortcut as an *.lnk file.
            Shortcut = 100
        }

        #endregion

    }

    [Serializable]
    public class OfficePluginEvent
    {
        public string eventName {get;set;}
        public int[] docIds{get;set;}
        public string repository {get;set;}
    }
    
}
