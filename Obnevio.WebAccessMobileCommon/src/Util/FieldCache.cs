/*
 * Caches field and template metadata read from one repository so repeated lookups skip the server.
 * Fields and templates are stored under both "ID:<id>" and "Name:<name>" keys, so a lookup by
 * either key fills both. A field lookup or a template lookup by id that finds nothing is cached as
 * null until Reset. Full field definitions and basic definitions are each loaded once, under their
 * own lock and behind a loaded flag that is checked twice. CacheAllFields also seeds per-field
 * rights from the access rights table. CheckCacheExpiration compares the template and field counts
 * on the server with the loaded caches and calls Reset on any difference, which swaps in new empty
 * collections.
 */
using Obnevio.RepositoryAccess;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Obnevio.WebAccessMobileCommon.Connection;
using System.Web;
using Web.Util;
using Obnevio.WebAccessMobileResources;
using Obnevio.RepositoryAccess.Data;
using Obnevio.WebAccessMobileConfig.Configurations;
using WebAccessMobileCommon.Metadata;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// One instance holds all the caches; nothing expires on its own, and only Reset empties them,
    /// which CheckCacheExpiration calls when the counts differ.
    /// </summary>
    public class FieldCache
    {
        #region Caches
		
        // templates
        private ConcurrentDictionary<string, TemplateInfo> m_templateCache; // primary template cache
        /// <summary>
        /// Field infos keyed by "ID:&lt;id&gt;" and "Name:&lt;name&gt;", both pointing at the same
        /// FieldInfo; filled by CacheAllFields and RetrieveTemplateField, with keys matched
        /// ignoring case.
        /// </summary>
        private ConcurrentDictionary<string, FieldInfo> m_templateFieldCache;
        /// <summary>
        /// Item values by field id; a field that is not a list field maps to an empty list.
        /// </summary>
        private ConcurrentDictionary<int, List<string>> m_templateListValueCache;

        /// <summary>
        /// This cache is mapped from field ID to FieldDefinition
        /// </summary>
        private ConcurrentDictionary<int, WAMFieldDefinition> m_fieldDefinitionCache;
        /// <summary>
        /// The same definitions as the id map, sorted by name once CacheAllFields has filled it; it
        /// stays empty before that.
        /// </summary>
        private List<WAMFieldDefinition> m_fieldDefinitionCacheSorted;
        /// <summary>
        /// Rights by field id, seeded from the access rights table by CacheAllFields or computed
        /// one field at a time by GetFieldRights.
        /// </summary>
        private ConcurrentDictionary<int, FieldRights> m_fieldRightsCache;
        private readonly object m_fieldDefinitionCacheLock = new object();
        /// <summary>
        /// Set only after CacheAllFields has filled the id map and sorted the list; it is read
        /// outside the lock as the fast path.
        /// </summary>
        private bool m_fieldDefinitionCacheLoaded;

        /// <summary>
        /// This cache is stored using information about all fields in the repository
        /// </summary>
        private List<BasicFieldDefinition> m_basicFieldDefinitionCache;
        private readonly object m_BasicFieldDefinitionLock = new object();
        /// <summary>
        /// Set once GetAllBasicFieldDefinitions has read every field; until then the list is empty
        /// and is not used for count checks.
        /// </summary>
        private bool m_basicFieldDefinitionCacheLoaded;

        /// <summary>
        /// Keyed "ID:&lt;templateId&gt;"; a cached false counts as a hit just like true.
        /// </summary>
        private ConcurrentDictionary<string, bool> m_templateHasDynamicRule;
        /// <summary>
        /// Keyed "&lt;templateId&gt;:&lt;fieldName&gt;" and compared ignoring case, which matches
        /// the case-insensitive name match in IsTemplateField.
        /// </summary>
        private ConcurrentDictionary<string, bool> m_templateHasFieldByName;
        /// <summary>
        /// Null means not loaded yet; GetAllTemplates fills it under m_AllTemplatesCacheLock, and
        /// CheckCacheExpiration compares its count with the server's template count.
        /// </summary>
        private List<WAMTemplateInfo> m_allTemplates;
        private readonly object m_AllTemplatesCacheLock = new object();
        #endregion

        public FieldCache()
        {
            // Reset creates every collection here, so all caches except the template list exist
            // from the start.
            Reset();
        }

        /// <summary>
        /// Initialize Field Cache.
        /// </summary>
        public void Reset()
        {
            // The collections are replaced, not cleared, so a map or list returned earlier, e.g.
            // by GetFieldDefinitionMap, keeps its old contents after a reset.
            m_templateCache = new ConcurrentDictionary<string, TemplateInfo>(StringComparer.OrdinalIgnoreCase);
            m_templateFieldCache = new ConcurrentDictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);
            m_templateListValueCache = new ConcurrentDictionary<int, List<string>>();
            m_fieldDefinitionCache = new ConcurrentDictionary<int, WAMFieldDefinition>();
            m_fieldDefinitionCacheSorted = new List<WAMFieldDefinition>();
            m_fieldRightsCache = new ConcurrentDictionary<int, FieldRights>();
            // Clearing the flags makes the next CacheAllFields or GetAllBasicFieldDefinitions call
            // reload from the repository.
            m_fieldDefinitionCacheLoaded = false;
            m_basicFieldDefinitionCache = new List<BasicFieldDefinition>();
            m_basicFieldDefinitionCacheLoaded = false;
            m_templateHasDynamicRule = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            m_templateHasFieldByName = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            m_allTemplates = null;
        }
        
        public WAMFieldDefinition GetFieldDefinition(WAMRepository repo, int id)
        {
            int[] idArray = { id };
            Dictionary<int, WAMFieldDefinition> definitions = GetFieldDefinitions(repo, idArray);
            // Null when the lookup yields no definition for the id.
            if (definitions != null && definitions.TryGetValue(id, out WAMFieldDefinition definition))
            {
                return definition;
            }
            return null;
        }

        public ConcurrentDictionary<int, WAMFieldDefinition> GetFieldDefinitionMap(WAMRepository repo)
        {
            // Loads only on the first call; the map returned is the live cache itself, so it also
            // shows ids added later by GetFieldDefinitions.
            CacheAllFields(repo);
            return m_fieldDefinitionCache;
        }

        public List<WAMFieldDefinition> GetFieldDefinitionList(WAMRepository repo)
        {
            CacheAllFields(repo);
            return m_fieldDefinitionCacheSorted;
        }

        /// <summary>
        /// Cache all fields. 
        /// </summary>
        /// <param name="repo"></param>
        public void CacheAllFields(WAMRepository repo)
        {
            // Double-checked: the flag is read once without the lock and again inside it, so
            // callers that arrive together for the first load do it only once.
            if (!m_fieldDefinitionCacheLoaded)
            {
                using (var wrapper = new LockWrapper(m_fieldDefinitionCacheLock))
                {
                    if (m_fieldDefinitionCacheLoaded) { return; }
                    // A failure while reading the rights table is only logged; field definitions
                    // still load, and GetFieldRights later computes rights for fields that have no
                    // entry.
                    try
                    {
                        using (var conn = new LfConnection(repo.Session))
                        {
                            conn.Open();
                            using (LfCommand cmd = new LfCommand(@"SELECT prop_id,read_prop,create_prop,edit_prop FROM LF.Prop_access_rights", conn))
                            {
                                using (LfDataReader results = cmd.ExecuteReader())
                                {
                                    while (results.Read())
                                    {
                                        // Column positions follow the SELECT list: field id, then
                                        // the read, create and edit flags.
                                        int fieldId = (int)results[0];
                                        int readProp = (int)results[1];
                                        int createProp = (int)results[2];
                                        int editProp = (int)results[3];
                                        // Each nonzero flag adds rights: read_prop=1,
                                        // create_prop=0, edit_prop=1 gives
                                        // ReadReal|ViewFormula|Modify without FillIn.
                                        FieldRights fieldRights = 0;
                                        if (readProp != 0) fieldRights |= (FieldRights.ReadReal | FieldRights.ViewFormula);
                                        if (createProp != 0) fieldRights |= FieldRights.FillIn;
                                        if (editProp != 0) fieldRights |= FieldRights.Modify;
                                        CacheFieldRights(fieldId, fieldRights);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical);
                    }

                    // Each field of the repository goes into the id map, the list to be sorted and
                    // both keys of the field info cache, so later RetrieveTemplateField calls hit
                    // the cache.
                    using (FieldInfoReader fieldInfoReader = Field.EnumAll(repo.Session))
                    {
                        while (fieldInfoReader.Read())
                        {
                            var fieldInfo = (FieldInfo)fieldInfoReader.Item;
                            var fieldDef = new WAMFieldDefinition(fieldInfo, repo);
                            m_fieldDefinitionCache[fieldInfo.Id] = fieldDef;
                            m_fieldDefinitionCacheSorted.Add(fieldDef);
                            m_templateFieldCache[("ID:" + fieldInfo.Id.ToString())] = fieldInfo;
                            m_templateFieldCache[("Name:" + fieldInfo.Name)] = fieldInfo;
                        }
                    }
                    // sort by field name
                    m_fieldDefinitionCacheSorted.Sort((f1, f2) => f1.name.CompareTo(f2.name));
                    // Set only after loading and sorting finish, so the unlocked check skips the
                    // load only once the data is complete.
                    m_fieldDefinitionCacheLoaded = true;
                }
            }

        }

        /// <summary>
        /// Determine if Field Cache should be reset by checking if Templates Count or Fields Count changed.
        /// </summary>
        /// <param name="repo"></param>
        public void CheckCacheExpiration(WAMRepository repo)
        {
            // With nothing loaded there is nothing to compare, so the count queries are skipped.
            if (m_allTemplates == null && !m_basicFieldDefinitionCacheLoaded && !m_fieldDefinitionCacheLoaded)
                return;

            // If a count query fails, its count stays 0, so any loaded cache with entries compares
            // as changed and the caches reset.
            int templateCount = 0;
            int propCount = 0;
            try
            {
                using (var conn = new LfConnection(repo.Session))
                {
                    conn.Open();

                    // get the templates
                    using (LfCommand cmd = new LfCommand(@"SELECT count(*) from lf.pset", conn))
                    {
                        using (LfDataReader results = cmd.ExecuteReader())
                        {
                            if (results.Read())
                            {
                                // The number of rows in lf.pset is compared with the number of
                                // loaded templates.
                                templateCount = (int)results[0];
                            }
                        }
                    }

                    using (LfCommand cmd = new LfCommand(@"SELECT count(*) from lf.prop_def", conn))
                    {
                        using (LfDataReader results = cmd.ExecuteReader())
                        {
                            if (results.Read())
                            {
                                // The number of rows in lf.prop_def is compared with both field
                                // caches.
                                propCount = (int)results[0];
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical);
            }

            bool bReset = false;
            using (var wrapper = new LockWrapper(m_AllTemplatesCacheLock))
            {
                // For example, 12 templates loaded against 13 on the server triggers a reset; this
                // is read under the same lock that GetAllTemplates fills the list under.
                if ((m_allTemplates != null) && (m_allTemplates.Count != templateCount))
                {
                    bReset = true;
                }
            }

            // Each field cache is compared only when its flag is set, because the count of an
            // unloaded cache means nothing.
            if (m_basicFieldDefinitionCacheLoaded && (m_basicFieldDefinitionCache.Count != propCount))
            {
                bReset = true;
            }

            if (m_fieldDefinitionCacheLoaded && (m_fieldDefinitionCache.Count != propCount))
            {
                bReset = true;
            }

            if (bReset)
            {
                // A single difference resets every cache, including the template, list-value and
                // rights caches that the counts do not cover.
                Reset();
            }
        }

        /// <summary>
        /// Load all fields including from inactive templates
        /// </summary>
        /// <returns>a list of all fields/fields</returns>
        public List<BasicFieldDefinition> GetAllBasicFieldDefinitions(WAMRepository repo)
        {
            // Same double-checked pattern as CacheAllFields, with its own lock and flag; the list
            // returned is the cached instance.
            if (m_basicFieldDefinitionCacheLoaded)
                return m_basicFieldDefinitionCache;

            using (var wrapper = new LockWrapper(m_BasicFieldDefinitionLock))
            {
                if (m_basicFieldDefinitionCacheLoaded)
                    return m_basicFieldDefinitionCache;

                // Enumerates every field separately from CacheAllFields; the two field caches are
                // filled independently of each other.
                using (FieldInfoReader fieldInfoReader = Field.EnumAll(repo.Session))
                {
                    while (fieldInfoReader.Read())
                    {
                        var fieldInfo = (FieldInfo)fieldInfoReader.Item;
                        m_basicFieldDefinitionCache.Add(new BasicFieldDefinition(fieldInfo));
                    }
                }
                m_basicFieldDefinitionCacheLoaded = true;

                return m_basicFieldDefinitionCache;
            }
        }


        /// <summary>
        /// Get list of field definitions by list of field Ids.
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public Dictionary<int, WAMFieldDefinition> GetFieldDefinitions(WAMRepository repo, IEnumerable<int> ids)
        {
            // The result has an entry for every distinct requested id: cached definitions first,
            // then the ones fetched for the misses.
            Dictionary<int, WAMFieldDefinition> definitions = new Dictionary<int, WAMFieldDefinition>();

            List<int> missingFieldIds = new List<int>();
            foreach (int id in ids)
            {
                if (m_fieldDefinitionCache.TryGetValue(id, out WAMFieldDefinition definition))
                {
                    definitions[id] = definition;
                }
                else
                {
                    missingFieldIds.Add(id);
                }
            }

            if (missingFieldIds.Count > 0)
            {
                // Each miss is fetched with its own Field.GetInfo call and stored in the shared id
                // map, but not in the sorted list or the field info cache.
                foreach (int missingFieldId in missingFieldIds)
                {
                    var fieldDef = new WAMFieldDefinition(Obnevio.RepositoryAccess.Field.GetInfo(missingFieldId, repo.Session), repo);
                    m_fieldDefinitionCache[missingFieldId] = fieldDef;
                }
            }

            foreach (int missingFieldId in missingFieldIds)
            {
                if (m_fieldDefinitionCache.TryGetValue(missingFieldId, out WAMFieldDefinition definition))
                {
                    definitions[missingFieldId] = definition;
                }
                else
                {
                    definitions[missingFieldId] = null;
                }
            }
            return definitions;
        }

        /// <summary>
        /// Returns true if the field is a template field
        /// </summary>
        /// <param name="session"></param>
        /// <param name="templateID"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public bool RetreiveTemplateHasFieldByName(Session session, int templateID, string fieldName)
        {
            bool result = false;
            // The key joins id and name, e.g. "42:Amount"; a cached false returns just like a
            // cached true, so each pair reads the template at most once until Reset.
            if (!m_templateHasFieldByName.TryGetValue(templateID.ToString() + ":" + fieldName, out result))
            {
                TemplateInfo template = this.RetrieveTemplate(session, templateID);
                result = IsTemplateField(template, fieldName);
                m_templateHasFieldByName.TryAdd(templateID.ToString() + ":" + fieldName, result);
            }
            return result;
        }

        /// <summary>
        /// Check if a given template contains a given field name.
        /// </summary>
        /// <param name="template">The template to check</param>
        /// <param name="fieldName">The field name to check for</param>
        /// <returns>True if the field is found, false e.g. if template is null or not found</returns>
        private static bool IsTemplateField(TemplateInfo template, string fieldName)
        {
            // A missing template counts as having no fields, not as an error.
            if (template == null)
                return false;

            return template.Fields.Any(field => string.Equals(field.Name, fieldName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Determines if a template has a dynamic rule attached to it in the repository
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="templateID"></param>
        /// <param name="templateName"></param>
        /// <returns></returns>
        public bool RetreiveTemplateHasDynamicRule(WAMRepository repo, int templateID, string templateName)
        {
            return RetreiveTemplateHasDynamicRule(repo.Session, templateID, templateName);
        }
        /// <summary>
        /// Determines if a template has a dynamic rule attached to it in the repository by checking the cache.
        /// If not found in the cache, checks the template. Requires a connected Session object.
        /// </summary>
        /// <param name="sess"></param>
        /// <param name="templateID"></param>
        /// <param name="templateName"></param>
        /// <returns></returns>
        public bool RetreiveTemplateHasDynamicRule(Session sess, int templateID, string templateName)
        {
            bool bRes = false;

            try
            {
                // An id of 0 means only the name was given, and the lookup by name supplies the
                // id.
                if (templateID == 0) // not provided
                {
                    templateID = this.RetrieveTemplate(sess, templateName).Id;
                }
                // Both places build the same key, because concatenating an int formats it the same
                // way as ToString.
                if (!m_templateHasDynamicRule.TryGetValue(("ID:" + templateID), out bRes))
                {
                    TemplateInfo rTemplate = this.RetrieveTemplate(sess, templateID);
                    bRes = rTemplate.HasFormLogicRules();
                    m_templateHasDynamicRule.TryAdd(("ID:" + templateID.ToString()), bRes);

                }
            }
            catch (Exception e)
            {
                // Any failure, e.g. an unknown template name, goes to ErrorHandler.Standardize; if
                // that returns, the result is false.
                ErrorHandler.Standardize(e, WAMLoggingOptions.LogLevel.Critical);
            }
            return bRes;
        }

        /// <summary>
        /// Get template info from template name. 
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="templateName"></param>
        /// <returns></returns>
        public TemplateInfo RetrieveTemplate(WAMRepository repo, string templateName)
        {
            return RetrieveTemplate(repo.Session, templateName);
        }
        /// <summary>
        /// Get template info from template name. Requires a connected Session object.
        /// </summary>
        /// <param name="sess"></param>
        /// <param name="templateName"></param>
        /// <returns></returns>
        public TemplateInfo RetrieveTemplate(Session sess, string templateName)
        {
            TemplateInfo ret = null;
            string retKey = "Name:" + templateName;
            // A cached template whose IsConnected is false is read again; a read entry is offered
            // under both the id key and the name key.
            if (!m_templateCache.TryGetValue(retKey, out ret) || (ret != null && !ret.IsConnected))
            {
                ret = Template.GetInfo(templateName, true, sess);
                m_templateCache.TryAdd("ID:" + ret.Id.ToString(), ret);
                m_templateCache.TryAdd("Name:" + ret.Name, ret);
            }
            return ret;
        }

        /// <summary>
        /// Get template info from template id.
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="templateID"></param>
        /// <returns></returns>
        public TemplateInfo RetrieveTemplate(WAMRepository repo, int templateID)
        {
            return RetrieveTemplate(repo.Session, templateID);
        }
        /// <summary>
        /// Get template info from template id. Requires a connected Session object.
        /// </summary>
        /// <param name="sess"></param>
        /// <param name="templateID"></param>
        /// <returns></returns>
        public TemplateInfo RetrieveTemplate(Session sess, int templateID)
        {
            TemplateInfo ret = null;
            string retKey = "ID:" + templateID.ToString();
            // A cached null means the id was not found before, and it is returned without a new
            // read.
            if (!m_templateCache.TryGetValue(retKey, out ret) || (ret != null && !ret.IsConnected))
            {
                ret = Template.GetInfo(templateID, true, sess);
                if (ret != null)
                {
                    // The indexer replaces stale entries, so a disconnected template that is read
                    // again is swapped out under both keys.
                    m_templateCache["ID:" + ret.Id.ToString()] = ret;
                    m_templateCache["Name:" + ret.Name] = ret;
                }
                else
                {
                    // The miss is cached under the requested id key only, because a null template
                    // has no name to key it by.
                    m_templateCache.TryAdd(retKey, ret);
                }
            }
            return ret;
        }

        /// <summary>
        /// Get field info from field name. Requires a connected Session object.
        /// </summary>
        /// <param name="sess"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public FieldInfo RetrieveTemplateField(Session sess, string fieldName)
        {
            FieldInfo ret = null;
            string retKey = "Name:" + fieldName;
            // A cached field that is no longer connected is read again, the same way as for
            // templates.
            if (!m_templateFieldCache.TryGetValue(retKey, out ret) || (ret != null && !ret.IsConnected))
            {
                // A lookup that throws is logged and then treated as not found.
                try
                {
                    ret = Field.GetInfo(fieldName, sess);
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical);
                }
                if (ret != null)
                {
                    m_templateFieldCache["ID:" + ret.Id.ToString()] = ret;
                    m_templateFieldCache["Name:" + ret.Name] = ret;
                }
                else
                {
                    // A miss is cached as null under the requested key, so repeated misses for the
                    // same name or id skip the server until Reset.
                    m_templateFieldCache[retKey] = ret;
                }
            }
            return ret;
        }

        /// <summary>
        /// Get field info from field id.
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="ID"></param>
        /// <returns></returns>
        public FieldInfo RetrieveTemplateField(WAMRepository repo, int ID)
        {
            return RetrieveTemplateField(repo.Session, ID);
        }
        /// <summary>
        /// Get field info from field id. Requires a connected Session object.
        /// </summary>
        /// <param name="sess"></param>
        /// <param name="ID"></param>
        /// <returns></returns>
        public FieldInfo RetrieveTemplateField(Session sess, int ID)
        {
            FieldInfo ret = null;
            string retKey = "ID:" + ID.ToString();
            if (!m_templateFieldCache.TryGetValue(retKey, out ret) || (ret != null && !ret.IsConnected))
            {
                try
                {
                    ret = Field.GetInfo(ID, sess);
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical);
                }
                if (ret != null)
                {
                    m_templateFieldCache["ID:" + ret.Id.ToString()] = ret;
                    m_templateFieldCache["Name:" + ret.Name] = ret;
                }
                else
                {
                    m_templateFieldCache[retKey] = ret;
                }
            }
            return ret;
        }

        /// <summary>
        /// Get field id from field name. Requires a connected Session object.
        /// </summary>
        /// <param name="sess"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public int GetFieldId(Session sess, string fieldName)
        {
            try
            {
                FieldInfo fi = RetrieveTemplateField(sess, fieldName);
                // Returns 0 when the field is unknown.
                return fi?.Id ?? 0; // default to 0
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical);
            }
            return 0;
        }

        /// <summary>
        /// Get field name from field id. Requires a connected Session object.
        /// </summary>
        /// <param name="sess"></param>
        /// <param name="fieldId"></param>
        /// <returns></returns>
        public string GetFieldName(Session sess, int fieldId)
        {
            try
            {
                FieldInfo fi = RetrieveTemplateField(sess, fieldId);                
                return fi.Name;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical);
            }
            // Returned when the lookup or the read of the name throws.
            return "";
        }

        /// <summary>
        /// Get field list value.
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public List<string> RetrieveListValues(FieldInfo field)
        {
            List<string> retList = null;
            // Cached per field id; the cached list itself is returned, so every caller shares it.
            if (!m_templateListValueCache.TryGetValue(field.Id, out retList)) // not in cache, build it
            {
                retList = new List<string>();

                // Only list fields have items; any other field type caches an empty list.
                if (field.FieldType == FieldType.List)
                {
                    retList = field.GetItemList();
                }

                m_templateListValueCache[field.Id] = retList; // add it in any case, even if it's empty
            }
            return retList;
        }

        /// <summary>
        /// Determine if a field is numeric.
        /// </summary>
        /// <param name="sess"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public bool IsFieldNumeric(Session sess, string fieldName)
        {
            FieldInfo fldInfo = RetrieveTemplateField(sess, fieldName);
            // Numeric means Integer, Number or LongInteger.
            return (fldInfo.FieldType == FieldType.Integer || fldInfo.FieldType == FieldType.Number || fldInfo.FieldType == FieldType.LongInteger);
        }

        public List<WAMTemplateInfo> GetAllTemplates(Session session)
        {
            // The lock covers the whole load, so callers that arrive during the first load wait
            // and then share one list.
            using (var wrapper = new LockWrapper(m_AllTemplatesCacheLock))
            {
                if (m_allTemplates == null)
                {
                    m_allTemplates = new List<WAMTemplateInfo>();

                    // get the templates
                    using (var conn = new LfConnection(session))
                    {
                        conn.Open();

                        string itemQuery = String.Format(@"select pset_id,pset_name,pset_color from lf.pset");
                        using (LfCommand cmd = new LfCommand(itemQuery, conn))
                        {
                            using (LfDataReader results = cmd.ExecuteReader())
                            {
                                if (results.HasRows)
                                {
                                    while (results.Read())
                                    {
                                        // Null columns become -1 for the id and empty strings for
                                        // the name and the color.
                                        int id = results.IsDBNull(0) ? -1 : results.GetInt32(0);
                                        string name = results.IsDBNull(1) ? "" : results.GetString(1);
                                        string color = results.IsDBNull(2) ? "" : results.GetString(2);

                                        m_allTemplates.Add(new WAMTemplateInfo(id, name, color));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Returned outside the lock as the cached instance, not a copy.
            return m_allTemplates;
        }
        
        /// <summary>
        /// Get field rights. If the field id's rights haven't been cached yet, the field's effective rights
        /// are retrieved and cached.
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public FieldRights GetFieldRights(FieldInfo field)
        {
            // Rights seeded by CacheAllFields take precedence; GetEffectiveRights runs only for
            // field ids that have no cached entry.
            if (!m_fieldRightsCache.ContainsKey(field.Id))
            {
                m_fieldRightsCache[field.Id] = field.GetEffectiveRights();
            }
            return m_fieldRightsCache[field.Id];
        }

        public void CacheFieldRights(int fieldId, FieldRights fieldRights)
        {
            // Overwrites any earlier entry for the id.
            m_fieldRightsCache[fieldId] = fieldRights;
        }

    }
}
