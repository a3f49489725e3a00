/*
 * Serves web methods that read and change entry metadata in a repository: field values, template
 * assignment, tags, links, version history, geometry, signatures and checkout state. It also lists
 * repository-wide tags, templates, fields and link types. Read methods build
 * SerializableDictionary responses from the repository API and pass template, field and tag names
 * through GetDisplayName, which picks a localized name using the request's Accept-Language header.
 * UpdateMetadata unpacks a client change dictionary and, for each kind of change present, reopens
 * the entry (following a shortcut to its target) and calls UpdateFields, UpdateLinks,
 * UpdateVersions or UpdateProperties in that order. UpdateFields first sorts field changes into
 * single-valued and multi-valued sets in ExtractFieldChanges, then applies values, template and
 * tags, saving the entry between stages.
 */
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using Obnevio.WebAccessMobile.Base;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile.Properties;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileCommon.Interfaces;
using Obnevio.WebAccessMobileResources;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.RepositoryAccess.Spatial;
using System.Runtime.InteropServices;
using System.Net.Http;
using WebAccessMobileCommon.Metadata;
using WebAccessMobileCommon.Util;
using WAMDateTimeUtil = Obnevio.WebAccessMobileCommon.Util.WAMDateTimeUtil;
using Obnevio.WebAccessMobileConfig.Configurations;
using static Obnevio.WebAccessMobileCommon.Util.AppServerLogger;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
    /// <summary>
    /// The public methods marked WAMWebMethod are the endpoints, and the private helpers below them
    /// do the reading and writing. Because the class implements IReadOnlySessionState, ASP.NET
    /// gives it read-only session access, so concurrent requests from one session are not
    /// serialized by a session write lock. The session is still needed to reach the per-user
    /// connection manager and repositories.
    /// </summary>
    public class MetadataHandler : BaseWAIHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        /// <summary>
        /// This enum mirrors the SDK's EntryRights but is used to specify which metadata to fetch.
        /// Used by the GetEntryMetadata Web method.
        /// </summary>
        [Flags]
        public enum MetadataFlags
        {
            /// <summary>
            /// A zero value asks for nothing, yet GetEntryMetadata still returns the six null part
            /// keys and the CanEdit flag.
            /// </summary>
            FETCH_NONE = 0,
            /// <summary>
            /// Each member is a distinct bit, so clients combine them: FETCH_FIELDS | FETCH_TAGS is
            /// 3, and FETCH_FIELDS | FETCH_LINKS | FETCH_PROPERTIES is 1 + 8 + 16 = 25.
            /// </summary>
            FETCH_FIELDS     = 1 << 0,
            FETCH_TAGS       = 1 << 1,
            FETCH_VERSIONS   = 1 << 2,
            FETCH_LINKS      = 1 << 3,
            FETCH_PROPERTIES = 1 << 4,
            FETCH_DIGITALSIGNATURE = 1 << 5,
            FETCH_CHECKOUTDETAIL = 1 << 6
        }

        /// <summary>
        /// Gets metadata for the entry or entry version.
        /// Clients should remove declined metadata from the cache.
        /// Note that all fields will always be fetched.
        /// </summary>
        /// <param name="repository">the repository name</param>
        /// <param name="entryID">the entry whose metadata should be retrieved</param>
        /// <param name="flags">the declined metadata (a flags enum succeeding EntryRights) to be excluded (set to null to decline nothing)</param>
        /// <param name="verbose">true if the caller wants extra metadata about each field</param>
        /// <param name="version">Document version number. 0 or negative numbers represent the current version of the document. </param>
        /// <returns>a serializable dictionary containing the metadata retrieved with the specified declined metadata nulled</returns>
        [WAMWebMethod]
        public SerializableDictionary<string, object> GetEntryMetadata(string repository, int entryID, int flags, bool verbose, int version = 0)
        {
            AppServerLogger.TraceMethod();

            // A bit set in flags means that part is fetched. Keys for parts that are not fetched
            // stay null. "DigitalSignatures" is the exception: it is added only when requested,
            // and only for documents.
            MetadataFlags fetchedMetadata = (MetadataFlags)flags;
            // The repository comes from the base handler's GetRepositoryByName, which resolves it
            // for the current session by name.
            WAMRepository repo = GetRepositoryByName(repository);

            // Every part key is placed in the response before anything is fetched, so the client
            // always finds the same key set whether or not a part was requested.
            SerializableDictionary<string, object> response = new SerializableDictionary<string, object>();
            response["Fields"] = null;
            response["Tags"] = null;
            response["Links"] = null;
            response["Versions"] = null;
            response["Properties"] = null;
            // A null CheckoutDetails is ambiguous even when FETCH_CHECKOUTDETAIL is set, because
            // GetEntryCheckOutDetail also returns null for folders and for documents that are
            // neither locked nor checked out.
            response["CheckoutDetails"] = null;

            //close the entry to ensure the latest version is retrieved.
            repo.OpenEntries.Close(entryID);
            // ReturnShortcut makes a shortcut come back as itself rather than its target, so the
            // metadata built below describes the shortcut entry.
            EntryInfo en = repo.OpenEntries.GetEntry(entryID, OpenOption.UseCached, ShortcutOption.ReturnShortcut);
            // A positive version number only counts for documents. Folders, shortcuts and version
            // values of 0 or less take the else branch and read the live entry. Example: flags 3
            // with version 2 on a document fills only Fields from version 2, while Tags stays null
            // even though its bit is set.
            if (en.EntryType == EntryType.Document && version > 0)
            {
                // The historical version is served through the repository's VersionHistoryCache.
                // UpdateMetadata clears that cache after version edits so this lookup does not
                // return stale data.
                var dv = repo.VersionHistoryCache.GetVersion(en as DocumentInfo, version) as DocumentVersion;
                if ((fetchedMetadata & MetadataFlags.FETCH_FIELDS) != 0)
                {
                    // The DocumentVersion overload of GetEntryFieldData is chosen here by the
                    // static type of dv. It reports AllowTemplateChange as false, because a past
                    // version's template cannot be changed.
                    response["Fields"] = GetEntryFieldData(dv, verbose);
                }
            }
            else
            {
                if ((fetchedMetadata & MetadataFlags.FETCH_FIELDS) != 0)
                {
                    // For the live entry, the EntryInfo overload is used. It computes
                    // AllowTemplateChange from template and field rights.
                    response["Fields"] = GetEntryFieldData(en, verbose);
                }
                if ((fetchedMetadata & MetadataFlags.FETCH_TAGS) != 0)
                {
                    response["Tags"] = GetEntryTagData(en, verbose);
                }
                if ((fetchedMetadata & MetadataFlags.FETCH_LINKS) != 0)
                {
                    response["Links"] = GetEntryLinkData(en, verbose);
                }
                // Versions are filled only for documents. The value is a count of non-expunged
                // versions, not the version list.
                if ((fetchedMetadata & MetadataFlags.FETCH_VERSIONS) != 0 && en.EntryType == EntryType.Document)
                {
                    response["Versions"] = GetEntryVersionData(en, verbose);
                }
                if ((fetchedMetadata & MetadataFlags.FETCH_PROPERTIES) != 0)
                {
                    response["Properties"] = GetEntryPropertyData(en, verbose);
                }
                // This is the only place the DigitalSignatures key is added, so for folders, or
                // when the bit is clear, the key is absent rather than null.
                if ((fetchedMetadata & MetadataFlags.FETCH_DIGITALSIGNATURE) != 0 && en.EntryType == EntryType.Document)
                {
                    response["DigitalSignatures"] = GetEntryDigitalData(en, verbose);
                }
                if ((fetchedMetadata & MetadataFlags.FETCH_CHECKOUTDETAIL) != 0)
                {
                    response["CheckoutDetails"] = GetEntryCheckOutDetail(en);
                }
            }
            // CanEdit is computed on every call, whatever the flags, from the entry's effective
            // rights, which must include Edit.
            response["CanEdit"] = en.GetEffectiveRights().HasAll(EntryRights.Edit);
            return response;
        }

        /// <summary>
        /// Returns all the tags in the repository for the Tag Manager
        /// </summary>
        /// <param name="repository"></param>
        /// <returns></returns>
        [WAMWebMethod]
        public SerializableDictionary<string, object>[] GetAllTagsList(string repository)
        {
            AppServerLogger.TraceMethod();

            WAMRepository repo = GetRepositoryByName(repository);
            List<SerializableDictionary<string, object>> tagArray = new List<SerializableDictionary<string, object>>();
            // Tags come from the session's EnumAuthorizedTags reader, and each one becomes one
            // dictionary in the returned array.
            TagInfoReader tags = repo.Session.EnumAuthorizedTags();
            foreach (TagInfo higherOrderTag in tags)
            {
                TagInfo curTag = higherOrderTag;

                SerializableDictionary<string, object> curTagInfo = new SerializableDictionary<string, object>();
                curTagInfo["ID"] = curTag.Id;
                // Name is the localized display name here, while CreateTag returns the raw tag
                // name. Clients comparing the two should expect them to differ when a translation
                // exists.
                curTagInfo["Name"] = GetDisplayName(curTag.Name, repo, PropertyType.TAG);
                curTagInfo["IsSecurity"] = curTag.IsSecure;
                curTagInfo["Description"] = curTag.Description;
                tagArray.Add(curTagInfo);
            }
            return tagArray.ToArray();
        }

        /// <summary>
        /// Deletes tags by id.
        /// </summary>
        /// <param name="repository">the repository that contains the tags</param>
        /// <param name="ids">the tag ids</param>
        [WAMWebMethod]
        public void DeleteTags(string repository, string[] ids)
        {
            AppServerLogger.TraceMethod();

            try
            {
                WebAccessMobileSession wamSession = WebAccessMobileSession.GetSessionObject(this.Context.Session);
                // The repository is looked up directly through the session's connection manager
                // instead of the base GetRepositoryByName helper.
                WAMRepository db = wamSession.ConnectionManager.GetRepositoryByName(repository, false, "", "");
                ITag tag = wamSession.ConnectionManager.GetTag(db);
                // The ids arrive as strings and are handed unchanged to the ITag implementation
                // from the connection manager.
                tag.DeleteTags(ids);
            }
            catch (Exception ex)
            {
                // Every failure is passed through ErrorHandler.Standardize before being rethrown,
                // so the client receives errors in the handler's standard form rather than raw
                // repository exceptions.
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Creates a tag.
        /// </summary>
        /// <param name="repository">the repository to create the tag in</param>
        /// <param name="webTag">the name, description and notes of the new tag</param>
        /// <returns>the tag id</returns>
        [WAMWebMethod]
        public SerializableDictionary<string, object> CreateTag(string repository, WebTag webTag)
        {
            AppServerLogger.TraceMethod();

            try
            {
                WebAccessMobileSession wamSession = WebAccessMobileSession.GetSessionObject(this.Context.Session);
                WAMRepository db = wamSession.ConnectionManager.GetRepositoryByName(repository, false, "", "");
                ITag tag = wamSession.ConnectionManager.GetTag(db);
                // Creation is delegated to the ITag implementation, which receives the whole
                // WebTag with name, description and notes.
                TagInfo tagI = tag.CreateTag(webTag);

                SerializableDictionary<string, object> tagResult = new SerializableDictionary<string, object>();
                tagResult["ID"] = tagI.Id;
                // The raw tag name is returned here, not a display name from GetDisplayName.
                tagResult["Name"] = tagI.Name;
                tagResult["IsSecurity"] = tagI.IsSecure;
                tagResult["Description"] = tagI.Description;
                return tagResult;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Updates the metadata for the entry. Clients should remove declined metadata from the cache.
        /// </summary>
        /// <param name="repository">the repository name</param>
        /// <param name="entryID">the id of the entry</param>
        /// <param name="metadataChanges">the template, field, tag, link, version and property changes to apply</param>
        /// <param name="autoUnlock">whether the session of the WAM client will be closed which will unlock all entries.</param>
        [WAMWebMethod]
        public bool UpdateMetadata(string repository, int entryID, SerializableDictionary<string, object> metadataChanges, bool autoUnlock)
        {
            AppServerLogger.TraceMethod();

            WAMRepository? db = null;
            // When the EnableHacks setting is on and the entry id is 0, the call logs at Debug
            // level and returns false before any repository access.
            if (Settings.Default.EnableHacks && entryID == 0)
            {
                ArgumentException ex = new ArgumentException("Given entryID is 0, but there are no entries with ID 0.  Returning true as if the call succeeded.");
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Debug);
                return false;
            }

            // Cannot use "using" here because of autoUnlock logic.  Dispose everything at end, unless it's autoUnlock.
            db = GetRepositoryByName(repository);
            // Each stage below runs inside this try, so a failure in any stage is standardized by
            // the catch at the end. Stages that already finished stay applied, because each one
            // saves on its own.
            try
            {
                bool doTemplateChanges = false;
                int newtemplateID = 0;
                bool removeTemplate = false;
                object[]? fieldChanges = null;
                object[]? tagChanges = null;
                object[]? linkChanges = null;
                object[]? versionChanges = null;
                Dictionary<string, object?>? propertyChanges = null;
                Dictionary<string, object?>? additionalTokens = null;

                // Any omitted values from metadataChanged will mean no changes.
                if (metadataChanges.ContainsKey("templateID"))
                {
                    // Unboxing requires the deserialized value to be a boxed int. Any other type
                    // throws InvalidCastException, which the catch below standardizes.
                    newtemplateID = (int)metadataChanges["templateID"];
                    // The mere presence of templateID turns on the template stage, even when its
                    // value is 0, and UpdateTemplate then leaves the template alone.
                    doTemplateChanges = true;
                }

                if (metadataChanges.ContainsKey("removeTemplate"))
                {
                    // The presence of removeTemplate also turns on the template stage, even with a
                    // value of false. In that case the stage runs and only assigns templateID if
                    // one was given.
                    removeTemplate = (bool)metadataChanges["removeTemplate"];
                    doTemplateChanges = true;
                }

                if (metadataChanges.ContainsKey("fieldChanges"))
                {
                    // The ?. operator means an explicit null under the key leaves fieldChanges
                    // null, which later counts as no field changes. The IEnumerable cast accepts
                    // any deserialized array.
                    fieldChanges = ((IEnumerable)metadataChanges["fieldChanges"])?.Cast<object>().ToArray();
                }

                if (metadataChanges.ContainsKey("linkChanges"))
                {
                    linkChanges = ((IEnumerable)metadataChanges["linkChanges"])?.Cast<object>().ToArray();
                }

                if (metadataChanges.ContainsKey("versionChanges"))
                {
                    versionChanges = ((IEnumerable)metadataChanges["versionChanges"])?.Cast<object>().ToArray();
                }

                if (metadataChanges.ContainsKey("tagChanges"))
                {
                    tagChanges = ((IEnumerable)metadataChanges["tagChanges"])?.Cast<object>().ToArray();
                }

                if (metadataChanges.ContainsKey("propertyChanges"))
                {
                    // propertyChanges must be deserialized as Dictionary<string, object?> exactly,
                    // or the cast throws.
                    propertyChanges = (Dictionary<string, object?>)metadataChanges["propertyChanges"];
                }

                if (metadataChanges.ContainsKey("additionalTokens"))
                {
                    additionalTokens = (Dictionary<string, object?>)metadataChanges["additionalTokens"];

                    // JSON Objects cannot be Date time objects; they are converted to strings.
                    // We need to convert those back.
                    foreach (string key in additionalTokens.Keys.ToList())
                    {
                        // The keys were copied with ToList above because this loop reassigns
                        // additionalTokens[key], and changing a dictionary while enumerating its
                        // live Keys would throw.
                        object? val = additionalTokens[key];
                        if (val is string)
                        {
                            var valString = val as string;
                            // The verbatim pattern matches the serialized date form with its
                            // literal backslashes and slashes, for example \/Date(0)\/ or a tick
                            // count followed by a +hhmm or -hhmm offset.
                            var valStringRegex = @"\\\/Date\(\d+([+-]\d+)?\)\\\/";
                            if (Regex.IsMatch(valString, valStringRegex))
                            {
                                // The matched text is wrapped in quotes so JavaScriptSerializer
                                // sees a JSON string literal, which it recognizes in this date
                                // form and turns into a DateTime that replaces the string token.
                                DateTime dt = new JavaScriptSerializer().Deserialize<System.DateTime>("\"" + valString + "\"");
                                additionalTokens[key] = dt;
                            }
                        }
                    }
                }

            // Template, field and tag changes share one stage because UpdateFields applies all
            // three. Example: a request carrying only tagChanges still goes through UpdateFields,
            // with an empty field change list.
            if (doTemplateChanges || (fieldChanges != null && fieldChanges.Length > 0) || (tagChanges != null && tagChanges.Length > 0))
                {
                    // A shortcut is closed and its target opened with DiscardCached, so this and
                    // every later stage edits the real entry using freshly read data. The same
                    // resolution is repeated before each stage.
                    EntryInfo EI = db.OpenEntries.OpenEntry(entryID);
                    if(EI != null &&  EI.EntryType == EntryType.Shortcut)
                    {
                        db.OpenEntries.Close(entryID);
                        EI = db.OpenEntries.OpenEntry(Entry.GetShortcutTarget(EI.Id, db.Session).Id, OpenOption.DiscardCached);
                    }
                    else if(EI == null)
                    {
                        // A missing entry raises a standardized ArgumentException. The outer catch
                        // then passes it through Standardize again.
                        ArgumentException exc = new ArgumentException("there are no such entries.  Returning true as if the call succeeded.");
                        throw ErrorHandler.Standardize(exc);
                    }
                    UpdateFields(db, EI, newtemplateID, removeTemplate, fieldChanges, tagChanges, additionalTokens, linkChanges);
                }

                // Link changes are applied after the field stage and against a newly opened entry,
                // so they see any template or tag changes that stage saved.
                if (linkChanges != null && linkChanges.Length > 0)
                {
                    EntryInfo EI = db.OpenEntries.OpenEntry(entryID);
                    if (EI != null && EI.EntryType == EntryType.Shortcut)
                    {
                        db.OpenEntries.Close(entryID);
                        EI = db.OpenEntries.OpenEntry(Entry.GetShortcutTarget(EI.Id, db.Session).Id, OpenOption.DiscardCached);
                    }
                    else if (EI == null)
                    {
                        ArgumentException exc = new ArgumentException("there are no such entries.  Returning true as if the call succeeded.");
                        throw ErrorHandler.Standardize(exc);
                    }
                    UpdateLinks(EI, linkChanges, db);
                }

                if (versionChanges != null && versionChanges.Length > 0)
                {
                    EntryInfo EI = db.OpenEntries.OpenEntry(entryID);
                    if (EI != null && EI.EntryType == EntryType.Shortcut)
                    {
                        db.OpenEntries.Close(entryID);
                        EI = db.OpenEntries.OpenEntry(Entry.GetShortcutTarget(EI.Id, db.Session).Id, OpenOption.DiscardCached);
                    }
                    else if (EI == null)
                    {
                        ArgumentException exc = new ArgumentException("there are no such entries.  Returning true as if the call succeeded.");
                        throw ErrorHandler.Standardize(exc);
                    }
                    UpdateVersions(EI, versionChanges, db);
                    // The version history cache for the entry is cleared so a later
                    // GetEntryMetadata with a version number reads the edited comments, labels and
                    // versions rather than cached ones.
                    db.VersionHistoryCache.ClearDocumentCache(EI.Id);
                }

                if (propertyChanges != null && propertyChanges.Count > 0)
                {
                    EntryInfo EI = db.OpenEntries.OpenEntry(entryID);
                    if (EI != null && EI.EntryType == EntryType.Shortcut)
                    {
                        db.OpenEntries.Close(entryID);
                        EI = db.OpenEntries.OpenEntry(Entry.GetShortcutTarget(EI.Id, db.Session).Id, OpenOption.DiscardCached);
                    }
                    else if (EI == null)
                    {
                        ArgumentException exc = new ArgumentException("there are no such entries.  Returning true as if the call succeeded.");
                        throw ErrorHandler.Standardize(exc);
                    }
                    // Property changes currently cover only geometry: removing it or setting a
                    // point.
                    UpdateProperties(EI, propertyChanges, db);
                }

                // If autoUnlock is enabled, unlock the entry.
                // If session timeout happens, it will still be unlocked anyways, but it is probably beter to unlock ASAP.
                if (autoUnlock)
                {
                    // This reopens by the original entryID without resolving shortcuts. It unlocks
                    // the entry, checks in a checked-out document under version control, and then
                    // closes the entry resolved by GetShortcutTarget.
                    EntryInfo EI = db.OpenEntries.OpenEntry(entryID);
                    EI.Unlock();
                    if (EI is DocumentInfo && (EI as DocumentInfo).IsUnderVersionControl && (EI as DocumentInfo).IsCheckedOut)
                    {
                        (EI as DocumentInfo).CheckIn();
                    }
                    db.OpenEntries.Close(Entry.GetShortcutTarget(EI.Id, db.Session).Id);
                }
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }

            // Success is always reported as true. Any failure reaches the client as a standardized
            // exception instead of a false result.
            return true;
        }

        /// <summary>
        /// Gets the list of definitions available for given fields.
        /// </summary>
        [WAMWebMethod]
        public SerializableDictionary<string, object>[] GetFieldDefinitions(string repository, int[] fieldIDs)
        {
            AppServerLogger.TraceMethod();

            WAMRepository repo = GetRepositoryByName(repository);

            List<SerializableDictionary<string, object>> results = new List<SerializableDictionary<string, object>>();
            foreach (int id in fieldIDs)
            {
                // Definitions come from the repository's FieldCache, so repeated calls for the
                // same ids do not reread them from the repository.
                WAMFieldDefinition def = repo.FieldCache.GetFieldDefinition(repo, id);

                SerializableDictionary<string, object> curField = new SerializableDictionary<string, object>();
                curField["Name"] = def.name;
                curField["DisplayName"] = GetDisplayName(def.name, repo, PropertyType.FIELD);
                curField["ID"] = def.id;
                // Field_Type members hold character codes, so Enum.GetName turns a numeric type
                // back into a member name. Example: def.type 68 (the code of 'D') gives
                // "FIELD_TYPE_DATE", and a value with no member gives null.
                curField["Type"] = Enum.GetName(typeof(Field_Type), def.type);
                curField["MultiValued"] = def.multiValue;
                curField["Width"] = def.size;
                //"DefaultValue" supports both single value and multivalue
                try
                {
                    // Date, DateTime and Time defaults are formatted with the server's current
                    // culture as long date, general, or long time text. Every other type uses the
                    // value's own ToString, and a null default becomes an empty string.
                    switch (def.type)
                    {
                        case (int)Field_Type.FIELD_TYPE_DATE:
                            curField["DefaultValue"] = (def.defaultValue != null) ? ((DateTime)def.defaultValue).ToLongDateString() : "";
                            break;
                        case (int)Field_Type.FIELD_TYPE_DATETIME:
                            curField["DefaultValue"] = (def.defaultValue != null) ? ((DateTime)def.defaultValue).ToString() : "";
                            break;
                        case (int)Field_Type.FIELD_TYPE_TIME:
                            curField["DefaultValue"] = (def.defaultValue != null) ? ((DateTime)def.defaultValue).ToLongTimeString() : "";
                            break;
                        default:
                            curField["DefaultValue"] = (def.defaultValue != null) ? def.defaultValue.ToString() : "";
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // This catch covers a default whose runtime type is not DateTime for a
                    // date-like field. The cast fails and the value falls back to plain ToString,
                    // or an empty string when null.
                    if (def.defaultValue == null)
                    {
                        curField["DefaultValue"] = "";
                    }
                    else
                    {
                        curField["DefaultValue"] = def.defaultValue.ToString();
                    }
                }
                curField["Required"] = def.required;
                curField["Constraint"] = def.regex;
                curField["ConstraintErrorMsg"] = def.regexErrorMsg;
                curField["Format"] = def.format;
                curField["FormatPattern"] = def.pattern;
                curField["CanReadField"] = def.canRead;
                curField["CanWriteField"] = def.canModify;
                curField["CanWriteOnceField"] = def.canModifyOnNew;
                // List items are read from a separate Field.GetInfo call because the cached
                // definition does not carry them. GetItemList's result must really be a
                // List<string> for the cast to succeed.
                FieldInfo curFieldInfo = Field.GetInfo(id, repo.Session);
                if (curFieldInfo.FieldType == FieldType.List)
                {
                    List<string> resultList = new List<string>();
                    List<string> fieldItems = (List<string>)curFieldInfo.GetItemList();
                    foreach (string item in fieldItems)
                    {
                        resultList.Add(item);
                    }
                    curField["ListValues"] = resultList.ToArray();
                }
                else
                {
                    // Non-list fields still get an empty ListValues array, so every result has the
                    // same keys.
                    curField["ListValues"] = new string[0];
                }
                results.Add(curField);
            }
            return results.ToArray();
        }

        /// <summary>
        /// Gets the list of definitions available for given template ids.
        /// </summary>
        [WAMWebMethod]
        public SerializableDictionary<string, object>[] GetTemplateDefinitions(string repository, int[] templateIDs)
        {
            AppServerLogger.TraceMethod();

            WAMRepository repo = GetRepositoryByName(repository);

            List<SerializableDictionary<string, object>> results = new List<SerializableDictionary<string, object>>();
            foreach (int id in templateIDs)
            {
                SerializableDictionary<string, object> curTemplate = new SerializableDictionary<string, object>();
                TemplateInfo curTemplateInfo = Template.GetInfo(id, repo.Session);

                curTemplate["Name"] = GetDisplayName(curTemplateInfo.Name, repo, PropertyType.TEMPLATE);
                curTemplate["ID"] = curTemplateInfo.Id;
                TemplateRights rightsForTemplate = curTemplateInfo.GetEffectiveRights();

                // CanReadTemplate is true only when the effective rights include both seeing the
                // definition and seeing the name. Either right alone gives false.
                curTemplate["CanReadTemplate"] = EnumHelper.HasAll(rightsForTemplate, TemplateRights.SeeTemplateDefinition | TemplateRights.SeeName);

                // Form logic rules: empty when it is not defined or it contains form logic variables
                curTemplate["Rules"] = "";
                curTemplate["Rules"] = DynamicFields.GetFormLogicRules(curTemplateInfo);
                try
                {
                    // A template without a color uses the default color value, converted to BGR.
                    // Any failure while converting stores 0.
                    curTemplate["Color"] = curTemplateInfo.Color.GetValueOrDefault().ToBgr();
                }
                catch (Exception e)
                {
                    curTemplate["Color"] = 0; //default color
                }
                List<int> fieldIDs = new List<int>();
                List<int> fieldIDsRequired = new List<int>();
                Dictionary<int, TemplateGroupEntry> groups = new Dictionary<int, TemplateGroupEntry>();

                // i is the 1-based position of the field in the template, which
                // IsFieldRequiredForTemplate and GetFieldGroupId expect. Example: the third field
                // of the template is queried with i = 3.
                int i = 1;
                foreach (FieldInfo field in curTemplateInfo.Fields)
                {
                    fieldIDs.Add(field.Id);
                    if (curTemplateInfo.IsFieldRequiredForTemplate(i))
                    {
                        fieldIDsRequired.Add(field.Id);
                    }
                    int groupId = curTemplateInfo.GetFieldGroupId(i);
                    // A group id of 0 or less means the field belongs to no group. Such fields
                    // still appear in FieldIDs but in no entry of Groups.
                    if (groupId > 0)
                    {
                        if (!groups.ContainsKey(groupId))
                        {
                            // A group entry is created the first time one of its fields is seen.
                            // Its FieldIds then follow the template's field order.
                            groups.Add(groupId, new TemplateGroupEntry() { GroupId = groupId, FieldIds = new List<int>() });
                        }
                        groups[groupId].FieldIds.Add(field.Id);
                    }
                    i++;
                }

                curTemplate["FieldIDs"] = fieldIDs.ToArray();
                curTemplate["FieldIDsRequiredForThisTemplate"] = fieldIDsRequired.ToArray();
                // Groups is sent as a list of TemplateGroupEntry objects, each carrying GroupId
                // and FieldIds.
                curTemplate["Groups"] = groups.Values.ToList();
                results.Add(curTemplate);
            }
            return results.ToArray();
        }

        /// <summary>
        /// Gets the Form Logic values for given fields, given template id, field changes, and repository name.
        /// </summary>
        [WAMWebMethod]
        public SerializableDictionary<string, object?> GetFormLogicValues(string repository, int entryId, int templateId, List<Dictionary<string, object?>> fieldChanges)
        {
            AppServerLogger.TraceMethod();

            //Get other fields' values using form logic rules
            DynamicFields dynamicFields = DynamicFields.For(repository, entryId, templateId, Session);
            // FieldChanges is assigned before Values is read, so the returned values come from the
            // form-logic rules evaluated with the client's pending field changes.
            dynamicFields.FieldChanges = fieldChanges;

            return dynamicFields.Values;
        }

        /// <summary>
        /// Returns all the templates in the repository for the Settings Manager
        /// </summary>
        [WAMWebMethod]
        public SerializableDictionary<string, object>[] GetAllTemplatesList(string repository)
        {
            AppServerLogger.TraceMethod();

            WAMRepository repo = GetRepositoryByName(repository);
            List<SerializableDictionary<string, object>> tempInfo = new List<SerializableDictionary<string, object>>();
            // The template list comes from FieldCache.GetAllTemplates, so it reflects whatever the
            // cache currently holds for the session.
            List<WAMTemplateInfo> allTemplates = repo.FieldCache.GetAllTemplates(repo.Session);
            for (int i = 0; i < allTemplates.Count; i++)
            {
                SerializableDictionary<string, object> curTempInfo = new SerializableDictionary<string, object>();
                WAMTemplateInfo tempI = allTemplates[i];
                curTempInfo["ID"] = tempI.id;
                // A missing color becomes the string "0". Otherwise the cached color value is
                // passed through as is, so clients should accept Color as text.
                curTempInfo["Color"] = tempI.color ?? "0";
                curTempInfo["Name"] = GetDisplayName(tempI.name, repo, PropertyType.TEMPLATE);
                tempInfo.Add(curTempInfo);
            }
            return tempInfo.ToArray();
        }

        /// <summary>
        /// Returns all the fields in the repository for the Settings Manager
        /// </summary>
        /// <remarks>
        /// The LT dropdown doesn't display more than 100 entries, so default to a limit of 100 for list values 
        /// returned in this method. Previous behavior was to return all list values, which could dramatically slow down
        /// repository connection in a repository with many list values.
        /// </remarks>
        [WAMWebMethod]
        public FieldDef[] GetAllFieldsList(string repository)
        {
            AppServerLogger.TraceMethod();

            // Pass 0 or a negative number to GetAllFieldsListEx to turn the list-value cap off.
            return GetAllFieldsListEx(repository, 100);
        }

        /// <summary>
        /// Helper method used on the LT. Returns all the fields in the repository for the Settings Manager
        /// </summary>
        public FieldDef[] GetAllFieldsListEx(string repository, int listValueCap)
        {
            WAMRepository repo = GetRepositoryByName(repository);

            List<FieldDef> wamFieldInfos = new List<FieldDef>();
            // The using block disposes the field reader even though the result is returned from
            // inside it.
            using (FieldInfoReader fieldCol = Field.EnumAll(repo.Session))
            {
                while (fieldCol.Read())
                {
                    FieldInfo field = (FieldInfo)fieldCol.Item;
                    // This definition is built directly from the enumerated FieldInfo rather than
                    // through FieldCache as GetFieldDefinitions does.
                    WAMFieldDefinition def = new WAMFieldDefinition(field, repo);
                    FieldDef curField = new FieldDef();
                    curField.ID = def.id;
                    curField.Name = def.name;
                    curField.DisplayName = GetDisplayName(def.name, repo, PropertyType.FIELD);
                    curField.Type = Enum.GetName(typeof(Field_Type), def.type);
                    curField.CanReadField = def.canRead;
                    curField.CanWriteField = def.canModify;
                    curField.CanWriteOnceField = def.canModifyOnNew;
                    curField.FieldInfo = new MetadataHandler.fieldInfo();
                    curField.FieldInfo.MultiValued = def.multiValue;
                    Object defaultValue = def.defaultValue;
                    curField.FieldInfo.DefaultValue = "";
                    switch (field.FieldType)
                    {
                        case FieldType.Date:
                            try
                            {
                                curField.FieldInfo.DefaultValue = defaultValue != null ? ((DateTime)defaultValue).ToLongDateString() : "";
                            }
                            catch { }
                            break;
                        case FieldType.DateTime:
                            try
                            {
                                curField.FieldInfo.DefaultValue = defaultValue != null ? ((DateTime)defaultValue).ToString() : "";
                            }
                            catch { }
                            break;
                        case FieldType.Time:
                            try
                            {
                                curField.FieldInfo.DefaultValue = defaultValue != null ? ((DateTime)defaultValue).ToLongTimeString() : "";
                            }
                            catch { }
                            break;
                    }
                    curField.FieldInfo.DefaultValue = defaultValue == null ? "" : defaultValue.ToString();

                    //Cannot query the Field list if you don't have rights to see definitions
                    if (field.FieldType == FieldType.List)
                    {
                        // List values come from FieldCache.RetrieveListValues and must be a
                        // FieldItemList for this cast. The comment above means a caller without
                        // rights to see definitions may get nothing here.
                        FieldItemList fil = (FieldItemList)repo.FieldCache.RetrieveListValues(field);
                        if (fil != null)
                        {
                            // For list fields, Width holds the number of list items, not a
                            // character width.
                            curField.FieldInfo.Width = fil.Count;

                            // Example: with listValueCap 100, a list of 250 items sets
                            // ListValuesCapped with an empty ListValues and Width 250, while a
                            // list of 80 items returns all 80. A cap of 0 or less always returns
                            // every item.
                            if (listValueCap > 0 && curField.FieldInfo.Width > listValueCap)
                            {
                                curField.FieldInfo.ListValuesCapped = true;
                                curField.FieldInfo.ListValues = new string[0];
                            }
                            else
                            {
                                curField.FieldInfo.ListValuesCapped = false;
                                curField.FieldInfo.ListValues = fil.ToArray<string>();
                            }
                        }
                        else
                        {
                            // If no list values could be retrieved, the field reports width 0 and
                            // no items. ListValuesCapped is left at its default.
                            curField.FieldInfo.Width = 0;
                            curField.FieldInfo.ListValues = new string[0];
                        }
                    }
                    else
                    {
                        if (field.FieldType == FieldType.String)
                        {
                            // Only String fields report their defined size as Width. Every other
                            // non-list type reports 0.
                            curField.FieldInfo.Width = def.size;
                        }
                        else
                        {
                            curField.FieldInfo.Width = 0;
                        }
                        curField.FieldInfo.ListValues = new string[0];
                    }
                    curField.FieldInfo.Required = def.required;
                    curField.FieldInfo.Constraint = def.regex;
                    curField.FieldInfo.ConstraintErrorMsg = def.regexErrorMsg;
                    curField.FieldInfo.Format = def.format;
                    curField.FieldInfo.FormatPattern = def.pattern;
                    wamFieldInfos.Add(curField);
                }
                return wamFieldInfos.ToArray();
            }
        }

        /// <summary>
        /// Gets the field list given the repository and field id
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        [WAMWebMethod]
        public string[] GetFieldList(string repository, int id)
        {
            try
            {
                AppServerLogger.TraceMethod();

                WAMRepository repo = GetRepositoryByName(repository);
                // The field is resolved through FieldCache.RetrieveTemplateField by id.
                FieldInfo field = repo.FieldCache.RetrieveTemplateField(repo.Session, id);
                if (field.FieldType != FieldType.List)
                {
                    // A non-list field yields null, not an empty array, so callers must handle a
                    // null result.
                    return null;
                }
                // RetrieveListValues must return a List<string> here, which ToArray copies into
                // the response.
                string[] results = ((List<string>)repo.FieldCache.RetrieveListValues(field)).ToArray();

                return results;
            }
            catch (Exception e)
            {
                throw ErrorHandler.Standardize(e);
            }
        }

        /// <summary>
        /// Updates the geometry of an entry.
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="entryId"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="m"></param>
        /// <param name="text"></param>
        [WAMWebMethod]
        public SerializableDictionary<string, object?> SetEntryGeometryPropertyAsGeoPoint(string repository, int entryId, double x, double y, double? z, double? m, String? text)
        {
            try
            {
                AppServerLogger.TraceMethod();

                //connect to repo
                WAMRepository repo = GetRepositoryByName(repository);

                //set the geometry property
                Geometry geometry = null;
                var geoPoint = new GeoPoint(x, y, z, m);
                // The point type follows which optional coordinates were given. Example: z = 5 and
                // m = null gives PointZ, m only gives PointM, both give PointZM, and neither gives
                // Point2D.
                if (m == null && z == null)
                {
                    geometry = new Point2D(geoPoint);
                }
                else if (m != null && z == null)
                {
                    geometry = new PointM(geoPoint);
                }
                else if (m == null)
                {
                    geometry = new PointZ(geoPoint);
                }
                else
                {
                    geometry = new PointZM(geoPoint);
                }
                // The shortcut handling matches UpdateMetadata, so geometry is written on a
                // shortcut's target, not on the shortcut.
                EntryInfo EI = repo.OpenEntries.OpenEntry(entryId);
                if (EI != null && EI.EntryType == EntryType.Shortcut)
                {
                    repo.OpenEntries.Close(entryId);
                    EI = repo.OpenEntries.OpenEntry(Entry.GetShortcutTarget(EI.Id, repo.Session).Id, OpenOption.DiscardCached);
                }
                else if (EI == null)
                {
                    ArgumentException exc = new ArgumentException("there are no such entries.  Returning true as if the call succeeded.");
                    throw ErrorHandler.Standardize(exc);
                }
                // The geometry's ToString output is used as well-known text and converted to EWKB
                // with SRID 4326. The optional text is stored beside it as one EntryGeography
                // value.
                EI.SetGeographyData(new EntryGeography() { GeoObject = GeoConverter.WktToEwkb(geometry.ToString(), 4326), Text = text });


                //return success
                return new SerializableDictionary<string, object?>() { { "Success", true } };
            }
            catch (Exception e)
            {
                throw ErrorHandler.Standardize(e);
            }
        }

        /// <summary>
        /// Values are applied in a fixed order: single-valued fields, then multi-valued fields,
        /// then the template, each stage saving the entry. Tags come next, and a final Save
        /// follows. A failure in the first three stages goes to SetBadFieldValues, which always
        /// throws, so tags are then neither updated nor saved.
        /// </summary>
        private void UpdateFields(WAMRepository db, EntryInfo curEntry, int templateID, bool removeTemplate, object[]? changes, object[]? Tagchanges, Dictionary<string, object?>? additionalTokens, object[]? linkChanges)
        {
            // A request that changes only the template or tags has no "fieldChanges": none are applied.
            Dictionary<string, object?>[] fieldChanges = Array.ConvertAll<object, Dictionary<string, object?>>(changes ?? new object[0], ObjectToDictionary);
            Dictionary<int, object?>? singleValueFieldChanges;
            List<string>? singleValueFieldsToRemove;
            Dictionary<int, MultiValueFieldInfo>? multiValueFieldChanges;
            List<int>? fieldsChangesIds;

            // Tokens in the change values are replaced here, before anything is written, using the
            // additional tokens from the request.
            ExtractFieldChanges(db, fieldChanges, additionalTokens, out singleValueFieldChanges, out singleValueFieldsToRemove, out multiValueFieldChanges, out fieldsChangesIds);
            // The new template is looked up only for a positive id without removal.
            // UpdateSingleValuedFields uses it to force writes, even for unchanged values.
            TemplateInfo? newTemplate = (templateID > 0 && !removeTemplate) ? Template.GetInfo(templateID, db.Session) : null;

            try
            {
                UpdateSingleValuedFields(singleValueFieldChanges, singleValueFieldsToRemove, db, curEntry, newTemplate);
                UpdateMultiValuedFields(multiValueFieldChanges, db, curEntry);
                // The field values are read again after both value stages have saved, so the
                // template step works on the entry's current values. fieldsChangesIds keeps fields
                // changed in this request when a template is removed.
                UpdateTemplate(curEntry, templateID, removeTemplate, db, curEntry.GetFieldValues(), fieldsChangesIds);
            }
            catch (Exception ex)
            {
                // SetBadFieldValues always throws, so the lines after this catch run only when all
                // three stages succeed. The exception then reaches UpdateMetadata's catch.
                SetBadFieldValues(curEntry, ex.Message);
            }
            UpdateTags(curEntry, Tagchanges, db);
            // UpdateTags has already saved when tag changes exist. This second Save covers
            // template-only or field-only changes.
            curEntry.Save();
        }

        /// <summary>
        /// No need for hasError
        /// </summary>
        /// <param name="entry"></param>
        private void SetBadFieldValues(EntryInfo? entry, string? message)
        {
            // The message is built from the entry's bad field values, one message per line,
            // skipping values whose ErrorCode is 9054. Example: two bad values give "first
            // message\nsecond message\n". When no usable message remains, the caught exception's
            // message is used instead. The method never returns normally.
            string errorMessage = "";
            // clear out ValidFieldValues
            if (entry is not null)
            {
                ReadOnlyCollection<BadFieldValue> badFieldVals = entry.GetBadFieldValues();

                if (badFieldVals is not null)
                {
                    // take in the exceptions that may occur when saving fields
                    foreach (BadFieldValue eval in badFieldVals)
                    {
                        if (eval.ErrorCode != 9054)
                        {
                            String? valName = eval.ObjectName; // field or template name with bad value
                            errorMessage += eval.Message + "\n";
                        }
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                errorMessage = message;
            }

            throw new Exception(errorMessage);
        }

        /// <summary>
        /// Gets the display Name of the specified type of WAM Metadata
        /// </summary>
        /// <param name="name">The Actual Name of the Template, Field, or Tag</param>
        /// <param name="repoName">Name of the Repository</param>
        /// <param name="propertyType">Whether the metadata is a template, field, or tag</param>
        /// <returns>If found returns the localized display name, otherwise returns the default Actual Name specified by the admins</returns>
        public static string GetDisplayName(string name, string repoName, PropertyType propertyType)
        {
            if (name == null)
            {
                return name;
            }

            // This overload needs HttpContext.Current with a session, because it resolves the
            // repository through the session's connection manager before delegating.
            WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            WAMRepository repo = session.ConnectionManager.GetRepositoryByName(repoName, false, "", "");
            return GetDisplayName(name, repo, propertyType);
        }

        public static string GetDisplayName(string name, WAMRepository repo, PropertyType propertyType)
        {
            if (name == null)
            {
                return name;
            }

            // The culture comes from the current request's Accept-Language values, so this
            // overload also requires a live HTTP request.
            string cultureName = GetLocalizedLanguage(HttpContext.Current.Request.UserLanguages);

            Dictionary<string, WAPropertyCollection> propertyMap = null;
            // Any PropertyType outside these three cases leaves propertyMap null, and the private
            // overload then returns the name unchanged.
            switch (propertyType)
            {
                case PropertyType.TEMPLATE:
                    propertyMap = repo.TemplateProperties;
                    break;
                case PropertyType.FIELD:
                    propertyMap = repo.FieldProperties;
                    break;
                case PropertyType.TAG:
                    propertyMap = repo.TagProperties;
                    break;

            }

            return GetDisplayName(name, propertyMap, repo, cultureName);
        }
        /// <summary>
        /// Get the Locale from Accept-Language header strings.
        /// </summary>
        /// <param name="acceptLanguages">Make sure the Header has at least one Url 'language content'</param>
        /// <returns>The Highest Quality locale name in accept header, Invariant Language otherwise.</returns>
        private static string? GetLocalizedLanguage(string[]? acceptLanguages)
        {
            if (acceptLanguages != null && acceptLanguages.Count() > 0)
            {
                // Each header value is parsed with StringWithQualityHeaderValue.Parse, and a
                // missing quality counts as 1. OrderByDescending is stable, so ties keep header
                // order. Example: "fr;q=0.5" and "de" picks "de".
                IOrderedEnumerable<StringWithQualityHeaderValue> acceptLanguage = acceptLanguages.Select(StringWithQualityHeaderValue.Parse).OrderByDescending(s => s.Quality ?? 1);
                string topLocale = acceptLanguage.FirstOrDefault().Value;
                return topLocale;
            }
            else
            {
                // Without any header value, the invariant culture's name is returned. The private
                // GetDisplayName treats it as no culture and returns the plain name.
                return CultureInfo.InvariantCulture?.Name;
            }
        }

        private static string GetDisplayName(string name, Dictionary<string, WAPropertyCollection> propertyMap, WAMRepository repo, string cultureName)
        {
            if (name == null)
            {
                return name;
            }

            string displayName = name;

            WAPropertyCollection propertiesDict;
            // A translation is looked up only when there is a property map, a non-empty culture,
            // and an entry for this exact name. Otherwise the plain name comes back.
            if (propertyMap != null && !string.IsNullOrEmpty(cultureName) && propertyMap.TryGetValue(name, out propertiesDict))
            {
                if (propertiesDict.languages != null)
                {
                    cultureName = cultureName.ToLower();

                    // Only the first two letters select the mapping below. The full lowercased
                    // culture name is kept for the Chinese checks and for languages without a
                    // case.
                    string shortenedCultureName = cultureName.Substring(0, 2);

                    // Since there are two varients of Simplified Chinese and Traditional Chinese,
                    // We need to convert the name into what the admins configured in the Translatable Text page
                    switch (shortenedCultureName)
                    {
                        case "zh":
                            // Example: "zh-Hans-CN" is lowercased to "zh-hans-cn", contains
                            // "hans", and maps to "zh-cn". "zh-TW" matches none of the markers and
                            // maps to "zh-hk".
                            if (cultureName.Contains("chs") || cultureName.Contains("hans")
                                || cultureName.Contains("cn") || cultureName.Contains("sg"))
                            {
                                cultureName = "zh-cn";
                            }
                            else
                            {
                                cultureName = "zh-hk";
                            }
                            break;
                        case "pt":
                            // Every Portuguese culture, including "pt-PT", is matched against the
                            // "pt-br" translation.
                            cultureName = "pt-br";
                            break;
                        case "en":
                        case "ar":
                        case "es":
                        case "fr":
                        case "it":
                        case "th":
                            // For these languages the region is dropped, so "fr-CA" matches a
                            // translation stored under "fr". Languages not listed, such as
                            // "de-de", must match the full lowercased name.
                            cultureName = shortenedCultureName;
                            break;
                        default:
                            break;
                    }

                    // Now we'll try to look for the display name
                    foreach (WAPropertyPair val in propertiesDict.languages)
                    {
                        // Stored Chinese keys are rewritten in place into the same two forms the
                        // culture was mapped to. This changes the shared property collection held
                        // by the repository, so later lookups already see normalized keys.
                        if (val.key.Equals("zh-chs", StringComparison.InvariantCultureIgnoreCase) || val.key.Equals("zh-hans", StringComparison.InvariantCultureIgnoreCase))
                        {
                            val.key = "zh-cn";
                        }
                        else if (val.key.Equals("zh-cht", StringComparison.InvariantCultureIgnoreCase) || val.key.Equals("zh-hant", StringComparison.InvariantCultureIgnoreCase))
                        {
                            val.key = "zh-hk";
                        }

                        // The loop does not stop at the first match, so when several stored keys
                        // normalize to the same culture, the last one wins.
                        if (val.key.Equals(cultureName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // When we find a match, check that if we should show the localized name or not
                            bool showLocalizedNameOnly = repo.SettingsCache.GetUserSettings(repo).ShowLocalizedNameOnly;
                            // ShowLocalizedNameOnly comes from the user's cached settings. When it
                            // is off, both names are shown; example: translation "Rechnung" for
                            // "Invoice" gives "Rechnung ( Invoice ) ", including the trailing
                            // space.
                            if (showLocalizedNameOnly)
                            {
                                displayName = val.value;
                            }
                            else
                            {
                                displayName = val.value + " ( " + name + " ) ";
                            }
                        }
                    }
                }
            }

            return displayName;
        }

        private static Dictionary<string, object?> ObjectToDictionary(object o)
        {
            // A direct cast, so every element of a change array must have been deserialized as
            // Dictionary<string, object?>, or Array.ConvertAll throws InvalidCastException.
            return (Dictionary<string, object?>)o;
        }

        /// <summary>
        /// Each change is turned into a FieldChangeInfo, its tokens are replaced, and it is routed
        /// by the field definition. Single-valued sets go to a field-id map and removals to a name
        /// list. Multi-valued changes go to per-field add and remove maps keyed by index. The ids
        /// of changed fields are collected for UpdateTemplate.
        /// </summary>
        private void ExtractFieldChanges(
            WAMRepository db,
            Dictionary<string, object?>[] fieldChanges,
            Dictionary<string, object?>? additionalTokens,
            out Dictionary<int, object?> singleValueFieldChanges,
            out List<string> singleValueFieldsToRemove,
            out Dictionary<int, MultiValueFieldInfo> multiValueFieldChanges,
            out List<int> fieldsChangesIds)
        {
            singleValueFieldChanges = new Dictionary<int, object?>();
            singleValueFieldsToRemove = new List<string>();
            multiValueFieldChanges = new Dictionary<int, MultiValueFieldInfo>();
            fieldsChangesIds = new List<int>();
            // One token replacer serves all changes in the request. Its UpdateCount is called once
            // after the loop.
            WAMTokenReplacer replacer = new WAMTokenReplacer(db);

            foreach (Dictionary<string, object?> dict in fieldChanges)
            {
                FieldChangeInfo curChange = ConvertToFieldChangeInfo(dict);
                string? newValue = curChange.value;
                WAMFieldDefinition def = db.FieldCache.GetFieldDefinition(db, curChange.fieldId);

                // For Time fields, DateTime tokens are narrowed to TimeOfDay before replacement,
                // so the inserted value carries only the time. Example: a DateTime token at
                // 14:30:05 becomes TimeOfDay(14, 30, 5).
                if (def.type == (int)Field_Type.FIELD_TYPE_TIME)
                {
                    Dictionary<string, object?> additionalTokensTime = new Dictionary<string, object?>();

                    // A request without the "additionalTokens" key has no tokens to narrow.
                    foreach (KeyValuePair<string, object?> kvp in additionalTokens ?? new Dictionary<string, object?>())
                    {
                        if (kvp.Value is DateTime)
                        {
                            DateTime d = (DateTime)kvp.Value;
                            additionalTokensTime[kvp.Key] = new TimeOfDay(d.Hour, d.Minute, d.Second);
                        }
                        else
                        {
                            additionalTokensTime[kvp.Key] = kvp.Value;
                        }
                    }

                    newValue = replacer.ReplaceTokens(curChange.value, additionalTokensTime);
                }
                else
                {
                    // Other field types use the request's tokens unchanged. additionalTokens may
                    // be null here when the request sent none.
                    newValue = replacer.ReplaceTokens(curChange.value, additionalTokens);
                }

                if (!def.multiValue)
                {
                    if (curChange.remove)
                    {
                        //You can't remove and set values for the same field
                        if (!singleValueFieldChanges.ContainsKey(curChange.fieldId))
                        {
                            // Example for field 7: a set followed by a remove keeps the set and
                            // ignores the removal, while a remove followed by a set is undone by
                            // the Remove call in the else branch, so the set value wins.
                            singleValueFieldsToRemove.Add(def.name);
                            AppServerLogger.TraceMessage(string.Format("Removed single value for field with ID: {0}", curChange.fieldId));
                        }
                    }
                    else
                    {
                        //We can't do this in a separate loop because of remove-then-set
                        singleValueFieldsToRemove.Remove(def.name);

                        //ADD or SET
                        singleValueFieldChanges[curChange.fieldId] = newValue;
                        // Only set operations on single-valued fields are recorded. A
                        // single-valued removal does not protect the field from template removal
                        // in UpdateTemplate.
                        fieldsChangesIds.Add(curChange.fieldId);
                        AppServerLogger.TraceMessage(string.Format("Added single value for field with ID: {0}", curChange.fieldId));
                    }
                }
                else
                {
                    // Multi-valued changes are grouped per field id. Within a field they are keyed
                    // by fieldIndex, so two changes for the same index in one request keep only
                    // the later one.
                    MultiValueFieldInfo mvfi = GetMultiValueFieldInfo(curChange.fieldId, multiValueFieldChanges);

                    // The replaced token text is normalized to a non-null string before it is
                    // stored in the add or remove map.
                    curChange.value = newValue == null ? string.Empty : newValue.ToString();
                    if (curChange.remove == true)
                    {
                        // Add the item to the removed items list. Even if there is an item
                        // with the same fieldIndex in the toAdd list, it will replace that
                        // item later. This makes a simple replace of a items flow into a
                        // Remove-Add.
                        mvfi._itemsToRemove[curChange.fieldIndex] = curChange;

                        fieldsChangesIds.Add(curChange.fieldId);
                        AppServerLogger.TraceMessage(string.Format("Removing multi value for field with ID: {0}", curChange.fieldId));
                    }
                    else
                    {
                        // Add the item to the list of items to add.
                        mvfi._itemsToAdd[curChange.fieldIndex] = curChange;

                        fieldsChangesIds.Add(curChange.fieldId);
                        AppServerLogger.TraceMessage(string.Format("Adding multi value for field with ID: {0}", curChange.fieldId));
                    }
                }
            }
            // UpdateCount runs once, after every change has had its tokens replaced.
            replacer.UpdateCount();
        }

        private MultiValueFieldInfo GetMultiValueFieldInfo(int fieldId, Dictionary<int, MultiValueFieldInfo> multiValueFieldChanges)
        {
            try
            {
                // This is a get-or-create keyed on field id. The first change for a field reaches
                // the catch, which logs at Debug level, adds an empty MultiValueFieldInfo and
                // returns it.
                MultiValueFieldInfo mvfi = multiValueFieldChanges[fieldId];
                return mvfi;
            }
            catch (KeyNotFoundException ex)
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Debug);
                MultiValueFieldInfo multiValueFieldInfo = new MultiValueFieldInfo();
                multiValueFieldChanges[fieldId] = multiValueFieldInfo;
                return multiValueFieldInfo;
            }
        }

        /// <summary>
        /// Describes one group in GetTemplateDefinitions' Groups list: the group id and the ids of
        /// its fields in template order.
        /// </summary>
        private class TemplateGroupEntry
        {
            public int GroupId { get; set; }
            public List<int> FieldIds { get; set; }
        }

        /// <summary>
        /// Holds pending multi-valued changes for one field, keyed by fieldIndex. An index present
        /// in both maps means replace the item at that position, and ApplyMultiValue treats it that
        /// way.
        /// </summary>
        private class MultiValueFieldInfo
        {
            public Dictionary<int, FieldChangeInfo> _itemsToAdd;
            public Dictionary<int, FieldChangeInfo> _itemsToRemove;

            public MultiValueFieldInfo()
            {
                _itemsToAdd = new Dictionary<int, FieldChangeInfo>();
                _itemsToRemove = new Dictionary<int, FieldChangeInfo>();
            }
        }

        private static FieldChangeInfo ConvertToFieldChangeInfo(Dictionary<string, object?> curChange)
        {
            FieldChangeInfo toReturn = new FieldChangeInfo();
            // These defaults stand when a key is missing: fieldId -1, an empty value, both remove
            // flags false, fieldIndex -1 and row number 0.
            toReturn.fieldId = -1;
            toReturn.value = string.Empty;
            toReturn.removeAll = false;
            toReturn.remove = false;
            toReturn.fieldIndex = -1;
            toReturn.rowNumber = 0;

            if (curChange.ContainsKey("fieldId"))
            {
                // Each present key must hold a boxed value of exactly the expected type (int,
                // string or bool), or the unboxing cast throws InvalidCastException.
                toReturn.fieldId = (int)curChange["fieldId"];
            }
            if (curChange.ContainsKey("value"))
            {
                toReturn.value = (string)curChange["value"];
            }
            if (curChange.ContainsKey("removeAll"))
            {
                toReturn.removeAll = (bool)curChange["removeAll"];
            }
            if (curChange.ContainsKey("remove"))
            {
                toReturn.remove = (bool)curChange["remove"];
            }
            if (curChange.ContainsKey("fieldIndex"))
            {
                toReturn.fieldIndex = (int)curChange["fieldIndex"];
            }
            if (curChange.ContainsKey("rowNumber"))
            {
                toReturn.rowNumber = (int)curChange["rowNumber"];
            }

            return toReturn;
        }

        private static void UpdateMultiValuedFields(
            Dictionary<int, MultiValueFieldInfo> multiValueFieldChanges,
            WAMRepository db,
            EntryInfo fieldData)
        {
            // Refresh(false) reloads the entry so the values read here include what
            // UpdateSingleValuedFields just saved.
            fieldData.Refresh(false);
            FieldValueCollection fieldsOfEntry = fieldData.GetFieldValues();

            foreach (KeyValuePair<int, MultiValueFieldInfo> kvp in multiValueFieldChanges)
            {
                FieldInfo curField = Field.GetInfo(kvp.Key, db.Session);

                // The second test is implied by the first, so in effect a field is changed only
                // when its effective rights include SetNewValueOnly. Fields without it are skipped
                // silently.
                if (curField.GetEffectiveRights().HasAll(FieldRights.SetNewValueOnly | FieldRights.ModifyValue) || curField.GetEffectiveRights().HasAll(FieldRights.SetNewValueOnly))
                {
                    string fieldName = curField.Name;
                    object? startingValue = fieldsOfEntry[fieldName];

                    // FieldValueCollection has a bug where if you set a null value for all of the fields, it actually
                    // stores a null reference as  the first element in the object[] and then GetFieldValues returns that
                    // containing array. So, just to be safe, build the array so we have fieldValue == { null }.
                    try { object[] isFieldValNull = (object[])startingValue; }
                    catch { startingValue = new object[] { fieldsOfEntry[fieldName] }; }

                    object[] newValues;
                    int[] rowNumbers;
                    bool removeCompletely;
                    // Current values, current row numbers and the pending changes are merged by
                    // ApplyMultiValue into the new value and row-number arrays. It also reports
                    // whether the field should be dropped completely.
                    ApplyMultiValue(startingValue, fieldsOfEntry.GetFieldRowNumbers(curField.Name), kvp.Value, curField.FieldType, out newValues, out rowNumbers, out removeCompletely);
                    // An empty result clears the field to null instead of storing an empty array.
                    if (newValues == null || newValues.Length == 0)
                    {
                        fieldsOfEntry[fieldName] = null;
                    }
                    else
                    {
                        try
                        {
                            fieldsOfEntry[fieldName] = newValues;
                            // Row numbers are set right after the values so both stay the same
                            // length and order.
                            fieldsOfEntry.SetFieldRowNumbers(curField.Name, rowNumbers.ToList());
                        }
                        catch (Exception e)
                        {
                            throw e;
                        }
                    }

                    if (removeCompletely)
                    {
                        // If you call entry save when the entry has a single value field value set to NULL,
                        // it will raise a repo access exception which is caught and 'return;' is called in UpdateSingleValuedFields.
                        // To work around this, just remove the item.
                        fieldsOfEntry.Remove(fieldName);
                    }
                }
            }
            // The whole collection is written back once after all fields are processed, then
            // saved, so a failure on one field leaves the others unsaved too.
            fieldData.SetFieldValues(fieldsOfEntry);
            fieldData.Save();
        }
        private static COMException ReplaceBadFieldValueException(COMException ex)
        {
            // The COM error code is converted with ErrorHandler.ConvertToLfError. A result of 5
            // gives a new COMException with an empty message and code 9017, and any other result
            // returns ex itself.
            var lfError = ErrorHandler.ConvertToLfError(ex.ErrorCode);
            if (lfError != 5)
            {
                return ex;
            }
            return new COMException(string.Empty, 9017);
        }

        private static void UpdateSingleValuedFields(
            Dictionary<int, object?> singleValueFieldChanges,
            List<string> singleValueFieldsToRemove,
            WAMRepository db,
            EntryInfo fieldData,
            TemplateInfo? newTemplate)
        {
            // Refresh(false) makes sure the values compared below come from the repository, not
            // from an older cached copy.
            fieldData.Refresh(false);
            FieldValueCollection fieldVals = fieldData.GetFieldValues();
            foreach (KeyValuePair<int, object?> kvp in singleValueFieldChanges)
            {
                FieldInfo curField = Field.GetInfo(kvp.Key, db.Session);
                // As with multi-valued fields, only fields whose effective rights include
                // SetNewValueOnly are written. Others are skipped without error.
                if (curField.GetEffectiveRights().HasAll(FieldRights.SetNewValueOnly | FieldRights.ModifyValue) || curField.GetEffectiveRights().HasAll(FieldRights.SetNewValueOnly))
                {
                    string fieldName = curField.Name;
                    object? val = kvp.Value; // val may be null
                    bool isTokenString = false;

                    // For Date, DateTime and Time fields, isTokenString ends up true when the
                    // string holds neither '%' nor '$' and so must be parsed here. Strings still
                    // containing either character are stored as text. Other field types keep their
                    // string value.
                    if (val is not null)
                    {
                        switch (curField.FieldType)
                        {
                            case Obnevio.RepositoryAccess.FieldType.Date:
                                isTokenString = !IsToken((string)val);
                                break;
                            case Obnevio.RepositoryAccess.FieldType.DateTime:
                                isTokenString = !IsToken((string)val);
                                break;
                            case Obnevio.RepositoryAccess.FieldType.Time:
                                isTokenString = !IsToken((string)val);
                                break;
                        }
                    }

                    // if val is not null, and val is not a token
                    if (isTokenString)
                    {
                        try
                        {
                            switch (curField.FieldType)
                            {
                                case Obnevio.RepositoryAccess.FieldType.DateTime:
                                case Obnevio.RepositoryAccess.FieldType.Date:
                                    // DateTime.Parse uses the server's current culture, and Time
                                    // values go through TimeOfDay.Parse. Example: "14:30" on a
                                    // Time field becomes a TimeOfDay.
                                    val = DateTime.Parse((string)val);
                                    break;
                                case Obnevio.RepositoryAccess.FieldType.Time:
                                    val = TimeOfDay.Parse((string)val);
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Debug);
                            // An empty string cannot be parsed, so it clears the field:
                            // IsToken("") is false, Parse throws, and val becomes null. Any other
                            // unparsable text raises the localized
                            // EXCEPTION_UNABLE_TO_PARSE_DATETIME_FIELD message.
                            if (string.IsNullOrEmpty(val as string))
                            {
                                val = null;
                            }
                            else
                            {
                                throw new Exception(StringTable.GetString("EXCEPTION_UNABLE_TO_PARSE_DATETIME_FIELD"));
                            }
                        }


                    }

                    object? curVal;
                    // A missing field leaves curVal null, which forces the write below.
                    fieldVals.TryGetValue(fieldName, out curVal);
                    // Compare the values and only save if they do not match
                    if (curVal is null || !AreValuesEqual(val, curVal) || newTemplate != null)
                    {
                        // Values are written when the field had no value, when AreValuesEqual says
                        // they differ, or whenever a new template is being assigned. Example:
                        // setting "ABC" over an existing "ABC" without a template change leaves
                        // the collection untouched.
                        fieldVals[fieldName] = val;
                    }

                }
            }
            // Removals run after all sets, but ExtractFieldChanges already dropped any removal of
            // a field that was also set.
            foreach (string fieldName in singleValueFieldsToRemove)
            {
                fieldVals.Remove(fieldName);
            }
            fieldData.SetFieldValues(fieldVals);

            // This Save makes the single-valued changes visible to the Refresh at the start of
            // UpdateMultiValuedFields.
            fieldData.Save();
        }

        private static void UpdateTemplate(EntryInfo curEntry, int templateID, bool removeTemplate, WAMRepository db, FieldValueCollection fieldData, List<int> fieldsChangesIds)
        {
            if (removeTemplate)
            {
                // Removal only happens when the entry actually has a template, read from the field
                // collection's TemplateName.
                if (!string.IsNullOrEmpty(fieldData.TemplateName))
                {
                    TemplateInfo oldTemplate = Template.GetInfo(fieldData.TemplateName, curEntry.Session);
                    Hashtable fieldsToRemove = new Hashtable();
                    // The Hashtable works as a set of names of the old template's fields that were
                    // not changed in this request. Example: template fields A (id 1) and B (id 2),
                    // with only field 2 changed, removes A's value and keeps B's.
                    foreach (FieldInfo field in oldTemplate.Fields)
                    {
                        //Only remove fields that were not changed
                        if (!fieldsChangesIds.Contains(field.Id))
                        {
                            fieldsToRemove.Add(field.Name, null);
                        }
                    }
                    foreach (string fieldName in fieldsToRemove.Keys)
                    {
                        fieldData.Remove(fieldName);
                    }
                    curEntry.SetFieldValues(fieldData);
                    // The values and the template removal are not saved here. UpdateFields saves
                    // the entry once tags have been handled.
                    curEntry.RemoveTemplate();
                }
            }
            else
            {
                // A template is assigned only for a nonzero id that differs from the current
                // template, or when the entry has none. Sending the current template's id changes
                // nothing.
                if (templateID != 0 && (string.IsNullOrEmpty(curEntry.TemplateName) || templateID != Template.GetInfo(curEntry.TemplateName, curEntry.Session).Id))
                {
                    ChangeAssignedTemplate(curEntry, Template.GetInfo(templateID, db.Session));
                }
            }
        }

        private static void UpdateTags(EntryInfo curEntry, object[] _tagChanges, WAMRepository db)
        {
            if (_tagChanges == null)
            {
                return;
            }

            // get assigned tags
            EntryTagCollection assignedTags = curEntry.GetAssignedTags();

            List<SerializableDictionary<string, object?>> tagArray = new List<SerializableDictionary<string, object?>>();

            Dictionary<string, object?>[] tagChanges = Array.ConvertAll<object, Dictionary<string, object?>>(_tagChanges, ObjectToDictionary);

            // Ids of the tags already assigned are captured once before any change is applied, so
            // assignments and removals earlier in the same request do not update this list.
            List<int> curEntryTagIds = new List<int>(assignedTags.Count);
            foreach (IEntryTag? potential_tag in assignedTags)
            {
                var curEntryTag = potential_tag as EntryTag;
                curEntryTagIds.Add(curEntryTag.TagId);
            }
            foreach (var tagChange in tagChanges)
            {
                TagChangeInfo curTagChange = GetTagChangeFromDictionary(tagChange);
                // Removing a tag that is not assigned is ignored rather than reported.
                if (curTagChange.remove)
                {
                    if (curEntryTagIds.Contains(curTagChange.tagId))
                    {
                        curEntry.UnassignTag(curTagChange.tagId);
                    }
                }
                else
                {
                    TagInfo curTag = Tag.GetInfo(curTagChange.tagId, db.Session);
                    Privileges adminPrivileges = db.TrusteeInfo.Privileges;

                    if (curEntryTagIds.Contains(curTagChange.tagId))
                    {
                        string prevNotes = assignedTags.Where(applied => applied.TagId == curTagChange.tagId).First().Comment;

                        // An already assigned tag is reassigned only when the notes differ. A null
                        // note compared with stored notes counts as different and is saved as an
                        // empty string.
                        if (prevNotes != curTagChange.notes)
                        {
                            curEntry.AssignTag(curTag, curTagChange.notes ?? "");
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(curTagChange.createDescription))
                        {
                            // A non-empty createDescription changes the tag definition's own
                            // description. It is saved together with the new assignment.
                            curTag.Description = curTagChange.createDescription;
                        }

                        curEntry.AssignTag(curTag, curTagChange.notes ?? "");
                        curTag.Save();
                    }
                }
            }
            // One entry Save covers all assignments and removals from the loop.
            curEntry.Save();
        }

        private static void UpdateLinks(EntryInfo curEntry, object[] _linkChanges, WAMRepository db)
        {
            if (_linkChanges == null)
            {
                return;
            }
            Dictionary<string, object?>[] linkChanges = Array.ConvertAll<object, Dictionary<string, object?>>(_linkChanges, ObjectToDictionary);

            foreach (var linkChange in linkChanges)
            {
                LinkChangeInfo curLinkChange = GetLinkChangeFromDictionary(linkChange);
                // The client names the far entry as targetId. When the current entry is itself the
                // target, the link is removed from the source entry's side. Example: current entry
                // 10 with sourceId 4 and targetId 10 makes entry 4 remove its link to 10.
                if (curLinkChange.type == LinkChangeType.Remove)
                {
                    //The remove response to Web Client is sending the targetId.  We will need to determine what is the correct linkid that needs to be removed.
                    if (curEntry.Id == curLinkChange.targetId)
                    {
                        EntryInfo targetEntry = (EntryInfo)db.OpenEntries.GetEntry(curLinkChange.sourceId, OpenOption.UseCached, ShortcutOption.FollowShortcut);
                        targetEntry.RemoveLinkTo(curLinkChange.targetId, curLinkChange.linkTypeID);
                    }
                    else
                    {
                        curEntry.RemoveLinkTo(curLinkChange.targetId, curLinkChange.linkTypeID);
                    }
                }
                else if (curLinkChange.type == LinkChangeType.Add)
                {
                    // The other entry is opened with FollowShortcut. isSource decides direction:
                    // true links the current entry to the target, false links the target to the
                    // current entry.
                    EntryInfo targetEntry = (EntryInfo)db.OpenEntries.GetEntry(curLinkChange.targetId, OpenOption.UseCached, ShortcutOption.FollowShortcut);
                    EntryLinkInfo elink = EntryLink.Create(curLinkChange.isSource ? curEntry : targetEntry, curLinkChange.isSource ? targetEntry : curEntry, curLinkChange.linkTypeID, curLinkChange.description, curEntry.Session);
                    // Link properties are set only when toSet has entries and the server version
                    // number is at least 1030. On other servers the link is created without them.
                    if (curLinkChange.toSet != null && curLinkChange.toSet.Count > 0 && curEntry.Session.ServerVersionNumber >= 1030)
                    {
                        EntryLink.SetProperties(elink.Id, curLinkChange.toSet, curLinkChange.toRemove, curEntry.Session);
                    }
                }
                else if (curLinkChange.type == LinkChangeType.Update)
                {
                    // Updates to link properties are applied only on servers with version number
                    // 1030 or higher. Otherwise the change is skipped without error.
                    if (curEntry.Session.ServerVersionNumber >= 1030)
                    {
                        EntryLink.SetProperties(curLinkChange.linkId, curLinkChange.toSet, curLinkChange.toRemove, curEntry.Session);
                    }
                }
            }
        }

        private static void UpdateVersions(EntryInfo curEntry, object[] _versionChanges, WAMRepository db)
        {
            if (_versionChanges == null)
            {
                return;
            }

            Dictionary<string, object?>[] versionChanges = Array.ConvertAll<object, Dictionary<string, object?>>(_versionChanges, ObjectToDictionary);
            // The entry must be a document. The cast throws for folders or shortcuts.
            VersionHistory versionHistory = ((DocumentInfo)curEntry).GetVersionHistory();
            if (versionHistory == null)
            {
                return;
            }

            foreach (var versionChange in versionChanges)
            {
                // The version history is an enumerable that this loop scans for every change, so
                // it is reset before each scan to search from the first version again.
                versionHistory.Reset();
                VersionChangeInfo curVersionChange = GetVersionChangeFromDictionary(versionChange);
                // FirstOrDefault gives null when no version has this number. The Update and Remove
                // branches use the result directly.
                IDocumentVersion? curVersion = versionHistory.Where(x => x.Version == curVersionChange.versionNum).FirstOrDefault();
                if (curVersionChange.type == VersionUpdateType.Update)
                {
                    curVersion.Comment = curVersionChange.comment ?? "";
                    // Labels are cleared and then re-added, so an update replaces the whole label
                    // set. Example: label "a;b" leaves exactly the labels "a" and "b".
                    curVersion.ClearLabels();
                    if (!string.IsNullOrEmpty(curVersionChange.label))
                    {
                        foreach (string label in curVersionChange.label.Split(';'))
                        {
                            curVersion.AddLabel(label, LabelConflictStrategy.FailOnSessionConflict); //Remove the single Label when updating the Version Label Item. 
                        }
                    }
                    curVersion.Save();
                }
                else if (curVersionChange.type == VersionUpdateType.Remove)
                {
                    // Deleting a version requires the DeleteVersionInfo privilege on the session.
                    // Without it the method throws "Access denied".
                    if (db.Session.HasAnyPrivileges(Privileges.DeleteVersionInfo))
                    {
                        curVersion.Delete("");
                    }
                    else
                    {
                        throw new Exception("Access denied");
                    }
                }
                else if (curVersionChange.type == VersionUpdateType.Revert)
                {
                    ((DocumentInfo)curEntry).Revert(curVersionChange.versionNum);
                    // After Revert, a checked-out document is checked in so the result becomes a
                    // version. The history is then reloaded and its last element, the newest
                    // version, gets the comment and labels.
                    if (((DocumentInfo)curEntry).IsCheckedOut)
                    {
                        ((DocumentInfo)curEntry).CheckIn();
                    }

                    versionHistory = ((DocumentInfo)curEntry).GetVersionHistory();
                    curVersion = versionHistory[versionHistory.Count - 1];
                    curVersion.Comment = curVersionChange.comment ?? "";
                    curVersion.ClearLabels();
                    if (!string.IsNullOrEmpty(curVersionChange.label))
                    {
                        foreach (string label in curVersionChange.label.Split(';'))
                        {
                            curVersion.AddLabel(label, LabelConflictStrategy.FailOnSessionConflict); //Remove the single Label when updating the Version Label Item. 
                        }
                    }
                    curVersion.Save();
                }
                else
                {
                    ((DocumentInfo)curEntry).CheckOut();
                    ((DocumentInfo)curEntry).Comment = curVersionChange.comment;
                    ((DocumentInfo)curEntry).CheckIn();
                    // Every other type creates a new version by checkout, comment and check-in.
                    // The reloaded history's last element is then labelled like the revert case.
                    curEntry.Save();

                    versionHistory = ((DocumentInfo)curEntry).GetVersionHistory();
                    curVersion = versionHistory[versionHistory.Count - 1];
                    curVersion.Comment = curVersionChange.comment ?? "";
                    curVersion.ClearLabels();
                    if (!string.IsNullOrEmpty(curVersionChange.label))
                    {
                        foreach (string label in curVersionChange.label.Split(';'))
                        {
                            curVersion.AddLabel(label, LabelConflictStrategy.FailOnSessionConflict); //Remove the single Label when updating the Version Label Item. 
                        }
                    }
                    curVersion.Save();
                }
            }
            // A final entry Save follows all version changes. UpdateMetadata then clears the
            // version cache for the entry.
            curEntry.Save();
        }

        private static void UpdateProperties(EntryInfo curEntry, Dictionary<string, object?> propertyChanges, WAMRepository db)
        {
            if (propertyChanges == null)
            {
                return;
            }
            // removeGeometry set to true clears the geometry and ignores every other key in
            // propertyChanges.
            if (propertyChanges.ContainsKey("removeGeometry") && (bool)propertyChanges["removeGeometry"])
            {
                curEntry.SetGeographyData(null);
            }
            else
            {
                string? geometryText = propertyChanges.ContainsKey("geometryText") ? propertyChanges["geometryText"]?.ToString() ?? "" : "";
                // geometryType must be present whenever geometry is not being removed. Only the
                // four point types do anything, and any other type leaves the geometry unchanged.
                WkbGeoType geometryType = (WkbGeoType)propertyChanges["geometryType"];
                switch (geometryType)
                {
                    case WkbGeoType.Point2d:
                    case WkbGeoType.PointM:
                    case WkbGeoType.PointZ:
                    case WkbGeoType.PointZm:
                        double? geoPointX = null;
                        double? geoPointY = null;
                        double? geoPointZ = null;
                        double? geoPointM = null;
                        if (propertyChanges.ContainsKey("pointX"))
                        {
                            // Coordinates are expected as boxed decimal values, which are unboxed
                            // to decimal and then converted to double.
                            geoPointX = (double)(decimal)propertyChanges["pointX"];
                        }
                        if (propertyChanges.ContainsKey("pointY"))
                        {
                            geoPointY = (double)(decimal)propertyChanges["pointY"];
                        }
                        if (propertyChanges.ContainsKey("pointZ"))
                        {
                            geoPointZ = (double)(decimal)propertyChanges["pointZ"];
                        }
                        if (propertyChanges.ContainsKey("pointM"))
                        {
                            geoPointM = (double)(decimal)propertyChanges["pointM"];
                        }
                        // Both X and Y are required. Without either, the geometry is left as it
                        // was, and the text alone is not stored.
                        if (geoPointX.HasValue && geoPointY.HasValue)
                        {
                            Geometry geometry = null;
                            var geoPoint = new GeoPoint(geoPointX.Value, geoPointY.Value, geoPointZ, geoPointM);
                            // The point type is chosen from Z and M the same way as in
                            // SetEntryGeometryPropertyAsGeoPoint, and the result is stored with
                            // the same SRID.
                            if (geoPointM == null && geoPointZ == null)
                            {
                                geometry = new Point2D(geoPoint);
                            }
                            else if (geoPointM != null && geoPointZ == null)
                            {
                                geometry = new PointM(geoPoint);
                            }
                            else if (geoPointM == null)
                            {
                                geometry = new PointZ(geoPoint);
                            }
                            else
                            {
                                geometry = new PointZM(geoPoint);
                            }

                            curEntry.SetGeographyData(new EntryGeography() { GeoObject = GeoConverter.WktToEwkb(geometry.ToString(), 4326), Text = geometryText });
                        }
                        break;

                }
            }

        }
        private static void ChangeAssignedTemplate(EntryInfo curEntry, TemplateInfo newTemplate)
        {
            // Refresh(false) reloads the entry so the current template name is read after the
            // field stages have saved.
            curEntry.Refresh(false);
            string oldTemplateName = curEntry.TemplateName;

            // Check for no template first
            if (string.IsNullOrEmpty(oldTemplateName))
            {
                // An entry without a template gets the new one assigned and saved directly.
                curEntry.SetTemplate(newTemplate.Name);
                curEntry.Save();
            }
            else
            {
                // If there is a template, and the new template is not the same as the old one
                TemplateInfo oldTemplate = Template.GetInfo(oldTemplateName, (Session)newTemplate.Session);

                // Nothing happens when the old and new templates have the same id.
                if (oldTemplate.Id != newTemplate.Id)
                {
                    // intersect fields of the new and old templates
                    // remove fields that exist only in the old template
                    var oldFields = GetFields(oldTemplate);
                    var newFields = GetFields(newTemplate);

                    foreach (string field in oldFields.Keys)
                    {
                        if (!newFields.ContainsKey(field))
                        {
                            // For each field of the old template that is missing from the new
                            // template's name set, RemoveField is called on newTemplate, and
                            // newTemplate is then saved.
                            newTemplate.RemoveField(field);
                        }
                    }
                    newTemplate.Save();
                    // The old template is removed before the new name is set, and the entry is
                    // saved right away.
                    curEntry.RemoveTemplate();
                    curEntry.SetTemplate(newTemplate.Name);
                    curEntry.Save();
                }
            }
        }

        private static Hashtable GetFields(TemplateInfo template)
        {
            // A Hashtable whose values are all null, used only as a set of field names for key
            // lookups.
            var fields = new Hashtable();

            foreach (FieldInfo field in template.Fields)
            {
                fields.Add(field.Name, null);
            }

            return fields;
        }
        private static void ApplyMultiValue(object? startingValue, List<int> startingRowNumbers, MultiValueFieldInfo mvfi, FieldType ft, out object[] newValues, out int[] rowNumbers, out bool removeCompletely)
        {
            // The field is dropped completely only when the single change is a removal at index 0
            // flagged remove and removeAll, with nothing added.
            removeCompletely = mvfi._itemsToRemove.Count == 1 && mvfi._itemsToRemove.ContainsKey(0) && mvfi._itemsToRemove[0].remove && mvfi._itemsToRemove[0].removeAll && mvfi._itemsToAdd.Count == 0;

            List<int> initialRowNumbers = new List<int>();

            if (startingRowNumbers != null)
            {
                // Row numbers are copied so they can be edited alongside the values. Null row
                // numbers start an empty list.
                initialRowNumbers.AddRange(startingRowNumbers);
            }

            int initialValueLength = 0;
            List<object> initialValues;

            // If the field is a list and starting value is null because there is no item
            if (startingValue != null && !AreValuesEqual(startingValue, string.Empty))
            {
                // A non-empty starting value must be an object[]. UpdateMultiValuedFields wraps
                // single values as { value } before calling.
                object[] startingArrayOfItems = (object[])startingValue;
                initialValues = new List<object>(startingArrayOfItems);
                // initialValueLength stays 0 for an empty array or a { null } placeholder.
                // Removals of an index with no matching addition are then skipped below.
                if (startingArrayOfItems.Length != 0 && startingArrayOfItems[0] != null)
                {
                    initialValueLength = startingArrayOfItems.Length;
                }
            }
            else
            {
                // An empty field keeps only the additions, in the order of _itemsToAdd, and
                // ignores removals. Example: adds "x" at index 0 and "y" at 1 give ["x", "y"] with
                // their row numbers.
                List<object> initialValuesForEmptyField = new List<object>(mvfi._itemsToAdd.Values.Count);
                List<int> initialRowNumbersForEmptyField = new List<int>();
                foreach (var items in mvfi._itemsToAdd.Values)
                {
                    initialValuesForEmptyField.Add(GetObjectValue(items.value, ft));
                    initialRowNumbersForEmptyField.Add(items.rowNumber);
                }
                newValues = initialValuesForEmptyField.ToArray();
                rowNumbers = initialRowNumbersForEmptyField.ToArray();
                return;
            }

            //Remove all elements from field
            if (mvfi._itemsToRemove.Count == 1 && mvfi._itemsToRemove.ContainsKey(0) && mvfi._itemsToRemove[0].remove && mvfi._itemsToRemove[0].removeAll)
            {
                // The remove-all marker empties the field even when additions are present. In that
                // case removeCompletely is false, so the field is set to null rather than removed.
                newValues = new object[0];
                rowNumbers = new int[0];
                return;
            }

            //Removing all elements
            if (mvfi._itemsToAdd.Count == 0 && mvfi._itemsToRemove.Count == initialValues.Count)
            {
                // With no additions and as many removals as current values, the field is emptied.
                // Example: three values with removals at 0, 1 and 2 give an empty array.
                newValues = new object[0];
                rowNumbers = new int[0];
                return;
            }

            //Replace at index only
            List<int> indexToRemove = new List<int>();
            foreach (int keyIndex in mvfi._itemsToRemove.Keys)
            {
                // An index in both maps is a replacement. It overwrites in place when the index
                // exists, or appends when it lies past the end. Example: [a, b, c] with remove and
                // add "z" at 1 gives [a, z, c], taking the row number from the addition.
                if (mvfi._itemsToAdd.ContainsKey(keyIndex))
                {
                    if (keyIndex < initialValues.Count)
                    {
                        initialValues[keyIndex] = GetObjectValue(mvfi._itemsToAdd[keyIndex].value, ft);
                        initialRowNumbers[keyIndex] = mvfi._itemsToAdd[keyIndex].rowNumber;
                    }
                    else
                    {
                        initialValues.Add(GetObjectValue(mvfi._itemsToAdd[keyIndex].value, ft));
                        initialRowNumbers.Add(mvfi._itemsToAdd[keyIndex].rowNumber);
                    }
                }
                else if (keyIndex < initialValueLength)
                { // If there is a starting value (edit multi-valued field matrix) or a remove operation only for another item
                    // A removal without a paired addition is queued only when its index lies
                    // within the starting values.
                    indexToRemove.Add(keyIndex);
                }
            }

            //Remove all the elements comming from _itemsToRemove
            //reverse sort the indexes to avoid out of bound
            indexToRemove.Sort();
            // Example: removing indexes 0 and 2 from [a, b, c] runs as 2 then 0, giving [b].
            indexToRemove.Reverse();
            foreach (int index in indexToRemove)
            {
                initialValues.RemoveAt(index);
                // Values and row numbers are removed at the same index so the two lists stay
                // aligned.
                initialRowNumbers.RemoveAt(index);
            }

            //Add everything to the end
            foreach (int keyIndex in mvfi._itemsToAdd.Keys)
            {
                // Additions without a paired removal are appended to the end in the map's order.
                // Their fieldIndex only keys them. Example: [a, b] plus an addition at index 5
                // gives [a, b, c].
                if (!mvfi._itemsToRemove.ContainsKey(keyIndex))
                {
                    initialValues.Add(GetObjectValue(mvfi._itemsToAdd[keyIndex].value, ft));
                    initialRowNumbers.Add(mvfi._itemsToAdd[keyIndex].rowNumber);
                }
            }

            if (initialValues.Count == 0)
            {
                newValues = new object[0];
                rowNumbers = new int[0];
            }
            else
            {
                newValues    = initialValues.ToArray();
                rowNumbers   = initialRowNumbers.ToArray();
            }
        }

        private static bool IsToken(string testString)
        {
            // Example: "$x" and "a%b" count as tokens, while "14:30" does not.
            if (testString.Contains("%") || testString.Contains("$"))
            {
                return true;
            }
            return false;
        }

        public static bool AreValuesEqual(object value1, object value2)
        {
            if (value1 is not null)
            {
                // Equality uses value1's Equals, so the runtime types must match. Example: a boxed
                // int 5 and a boxed long 5 compare unequal, and two nulls compare equal.
                return value1.Equals(value2);
            }
            if (value2 is not null)
            {
                return false;
            }
            // They are both null
            return true;
        }

        private static object GetObjectValue(string str, FieldType ft)
        {
            try
            {
                // Only Date and DateTime strings are parsed, with the current culture. Text that
                // fails to parse, and every other field type, is kept as the original string.
                if (ft == FieldType.DateTime || ft == FieldType.Date)
                {
                    return DateTime.Parse(str);
                }
            }
            catch (Exception ex)
            {
            }
            return str;
        }

        private static string?[] getFieldDataAsStrings(FieldValueCollection fieldData, FieldInfo fieldName)
        {
            // The field type decides formatting below. It is looked up by field name in this
            // collection.
            FieldType? fieldType = fieldData.GetFieldType(fieldName.Name, fieldName.Session);
            List<String?> fieldValues = new List<string?>();

            // FORM LOGIC: multi-valued fields may be null
            object? fieldDataAsObject = fieldData[fieldName.Name];
            if (fieldDataAsObject is not null)
            {
                if (fieldDataAsObject is Array)
                {
                    // For a Blob field, the array's length is sent instead of its contents.
                    // Example: a 512-byte value gives ["512"].
                    if (fieldType == FieldType.Blob)
                    {
                        fieldValues.Add((fieldDataAsObject as Array).Length.ToString());
                    }
                    else
                    {
                        // Each non-null element of a multi-valued field is formatted on its own,
                        // and null elements are dropped, so the result can be shorter than the
                        // stored array.
                        foreach (var o in fieldDataAsObject as Array)
                        {
                            // FORM LOGIC: multi-valued fields may have null elements
                            if (o is not null)
                            {
                                fieldValues.Add(getFieldString(o, fieldType));
                            }
                        }
                    }
                }
                else
                {
                    fieldValues.Add(getFieldString(fieldDataAsObject, fieldType));
                }
            }
            return fieldValues.ToArray();
        }

        private static string? getFieldString(object? o, FieldType? fieldType)
        {
            switch (fieldType)
            {
                // Single valued fields.
                case FieldType.Date:
                case FieldType.DateTime:
                case FieldType.Time:
                    {
                        DateTime date = DateTime.MinValue;
                        // A string is parsed with the current culture, a DateTime is used as is,
                        // and a TimeOfDay returns its own ToString without the formatting below.
                        if (o is String)
                        {
                            date = DateTime.Parse((String)o);
                        }
                        else if (o is DateTime)
                        {
                            date = (DateTime)o;
                        }
                        else if (o is Obnevio.RepositoryAccess.Common.TimeOfDay)
                        {
                            return ((Obnevio.RepositoryAccess.Common.TimeOfDay)o).ToString();
                        }
                        date.ToUniversalTime();
                        // The kind is set to Unspecified before formatting. The "s" format always
                        // yields yyyy-MM-ddTHH:mm:ss.
                        date = DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
                        string formattedTime = date.ToString("s");
                        if (fieldType == FieldType.Date)
                        {
                            // A Date field keeps only the part before the 'T' and a Time field
                            // only the part after it. Example: a time of 09:05:07 gives
                            // "09:05:07".
                            formattedTime = formattedTime.Split("T".ToCharArray())[0];
                        }
                        if (fieldType == FieldType.Time)
                        {
                            formattedTime = formattedTime.Split("T".ToCharArray())[1];
                        }

                        return formattedTime;
                    }

                case FieldType.Number:
                case FieldType.Long:
                case FieldType.Short:
                case FieldType.List:
                case FieldType.String:
                    {
                        // For scalar types a null becomes an empty string. Otherwise the value's
                        // own ToString is used.
                        if (o == null)
                        {
                            return string.Empty;
                        }
                        return o.ToString();
                    }
                default:
                    {
                        // Any other type, such as Blob, gives null.
                        return null; // could be array or blob
                    }
            }
        }

        /// <summary>
        /// The element type of GetAllFieldsListEx's result.
        /// </summary>
        [Serializable]
        public class FieldDef
        {
            public int ID { get; set; }
            public string Name { get; set; }
            public string DisplayName { get; set; }
            public string Type { get; set; }
            public bool CanReadField { get; set; }
            public bool CanWriteField { get; set; }
            public bool CanWriteOnceField { get; set; }
            public MetadataHandler.fieldInfo FieldInfo { get; set; }
        }

        /// <summary>
        /// Width depends on the field type. It is the defined size for String fields, the item
        /// count for List fields, and 0 for others. ListValues is empty when ListValuesCapped is
        /// set.
        /// </summary>
        [Serializable]
        public class fieldInfo
        {
            public bool MultiValued { get; set; }
            public string DefaultValue { get; set; }
            public bool ListValuesCapped { get; set; }
            public string[] ListValues { get; set; }
            public int Width { get; set; }
            public bool Required { get; set; }
            public string Constraint { get; set; }
            public string ConstraintErrorMsg { get; set; }
            public FieldFormat Format { get; set; }
            public string FormatPattern { get; set; }
        }

        private static bool CanAllowTemplateChange(EntryInfo en)
        {
            bool toReturn = true;
            FieldValueCollection fieldValues = en.GetFieldValues();

            // An entry without a template can always take one.
            if (string.IsNullOrEmpty(en.TemplateName))
            {
                return true; // No template assigned
            }
            else
            {
                TemplateInfo templateInfo = Template.GetInfo(en.TemplateName, en.Session);

                // Verify that the template is not secured and that it can be viewed by the user
                if (templateInfo != null && !templateInfo.GetEffectiveRights().HasAll(TemplateRights.SeeName | TemplateRights.SeeTemplateDefinition))
                {
                    return false;
                }

                // If the field value collection is empty, no need to iterate through it
                var entFieldValuesCount = fieldValues.Count;
                if (entFieldValuesCount > 0)
                {
                    foreach (string fname in fieldValues.FieldNames)
                    {
                        FieldInfo field = Field.GetInfo(fname, en.Session);
                        FieldRights rightOnValue = field.GetEffectiveRights();
                        // Every field value on the entry must pass. Fields outside the template
                        // always pass, while template fields need both ModifyValue and
                        // SetNewValueOnly. Example: a template with A and B plus supplemental C
                        // gives false if B lacks modify rights, but true if only C does.
                        toReturn &= (templateInfo == null || !templateInfo.ContainsField(fname)) || rightOnValue.HasAll(FieldRights.ModifyValue | FieldRights.SetNewValueOnly);
                    }
                }
            }
            return toReturn;
        }
        private static SerializableDictionary<string, object?> GetEntryFieldData(EntryInfo en, bool verbose)
        {
            FieldValueCollection fieldData = en.GetFieldValues();
            SerializableDictionary<string, object?> results = new SerializableDictionary<string, object?>();
            TemplateInfo? ti = null;
            if (!string.IsNullOrEmpty(en.TemplateName))
            {
                ti = Template.GetInfo(en.TemplateName, en.Session);
                results["TemplateID"] = ti.Id;

                // Form logic rules
                try
                {
                    // A failure while reading form-logic rules is logged at Debug level, and the
                    // Rules key is left out.
                    results["Rules"] = DynamicFields.GetFormLogicRules(ti);
                }
                catch (Exception e)
                {
                    LogException(e, WAMLoggingOptions.LogLevel.Debug);
                }

                // The template display name goes through the overload that takes a repository
                // name, which needs the current HTTP session.
                results["TemplateName"] = GetDisplayName(en.TemplateName, en.Session.Repository.Name, PropertyType.TEMPLATE);
                try
                {
                    results["TemplateColor"] = ti.Color.GetValueOrDefault().ToBgr();
                }
                catch (Exception e)
                {
                    results["TemplateColor"] = 0; //default color
                }
            }
            else
            {
                // Without a template, TemplateID is -1 and TemplateName is empty, and the Rules
                // and TemplateColor keys are absent.
                results["TemplateID"] = -1;
                results["TemplateName"] = string.Empty;
            }

            results["AllowTemplateChange"] = CanAllowTemplateChange(en);

            // This flag is narrowed only inside the verbose block, so a non-verbose call reports
            // EntryRightsWriteFields as true.
            bool canChangeValues = true;
            bool canChangeOnceValues = false;
            List<SerializableDictionary<string, object?>> templateFields = new List<SerializableDictionary<string, object?>>();
            List<SerializableDictionary<string, object?>> supplementalFields = new List<SerializableDictionary<string, object?>>();

            // This returns a list, array or null.
            foreach (var fieldDataItem in fieldData)
            {
                string fieldName = fieldDataItem.Key;
                SerializableDictionary<string, object?> curVal = new SerializableDictionary<string, object?>();
                FieldInfo field = Field.GetInfo(fieldName, en.Session);
                curVal["FieldName"] = field.Name;
                curVal["FieldDisplayName"] = GetDisplayName(field.Name, en.Session.Repository.Name, PropertyType.FIELD);
                curVal["FieldID"] = field.Id;
                // Value is always a string array, formatted by getFieldDataAsStrings, even for
                // single-valued fields.
                curVal["Value"] = getFieldDataAsStrings(fieldData, field);
                curVal["MultiValued"] = field.IsMultiValue;
                curVal["Required"] = field.IsRequired;
                curVal["RowNumbers"] = fieldData.GetFieldRowNumbers(field.Name);

                if (verbose)
                {
                    curVal["FieldType"] = Enum.GetName(typeof(Field_Type), field.FieldType);
                    curVal["Width"] = field.Length;
                    curVal["Constraint"] = field.Constraint;
                    curVal["ConstraintErrorMsg"] = field.ConstraintError;
                    curVal["Format"] = field.Format;
                    curVal["FormatPattern"] = field.FormatPattern;
                    curVal["CanReadField"] = field.GetEffectiveRights().HasAll(FieldRights.SeeName | FieldRights.SeeValue);
                    curVal["CanWriteField"] = field.GetEffectiveRights().HasAll(FieldRights.ModifyValue | FieldRights.SetNewValueOnly);
                    curVal["CanWriteOnceField"] = field.GetEffectiveRights().HasAll(FieldRights.SetNewValueOnly);
                    canChangeValues &= field.GetEffectiveRights().HasAll(FieldRights.ModifyValue | FieldRights.SetNewValueOnly);
                    canChangeOnceValues &= field.GetEffectiveRights().HasAll(FieldRights.SetNewValueOnly);

                    if (field.FieldType == FieldType.List)
                    {
                        List<string> resultList = new List<string>();
                        List<string> fieldItems = (List<string>)field.GetItemList();
                        foreach (string item in fieldItems)
                        {
                            resultList.Add(item);
                        }
                        curVal["ListValues"] = resultList.ToArray();
                    }
                    else
                    {
                        curVal["ListValues"] = new string[0];
                    }
                }

                // A position above 0 means the template contains the field. Such fields get Pos,
                // GroupId and RequiredByTemplate and go to TemplateFields. All others are
                // supplemental.
                if (!string.IsNullOrEmpty(en.TemplateName) && Template.GetInfo(en.TemplateName, en.Session).PositionOfField(field.Name) > 0)
                {
                    curVal["Pos"] = Template.GetInfo(en.TemplateName, en.Session).PositionOfField(field.Name);
                    curVal["GroupId"] = ti.GetFieldGroupId(field.Name);
                    curVal["RequiredByTemplate"] = ti.IsFieldRequiredForTemplate(field.Name);
                    templateFields.Add(curVal);
                }
                else
                {
                    supplementalFields.Add(curVal);
                }
            }
            results["EntryRightsWriteFields"] = canChangeValues;
            results["EntryRightsWriteFieldsOnce"] = canChangeOnceValues;
            // Template fields are ordered by their template position. Example: positions 3, 1, 2
            // come out as 1, 2, 3. Supplemental fields keep the collection's order.
            templateFields.Sort((x, y) => ((int)x["Pos"]).CompareTo((int)y["Pos"]));
            results["TemplateFields"] = templateFields.ToArray();
            results["SupplementalFields"] = supplementalFields.ToArray();
            return results;
        }

        /// <summary>
        /// Builds the same response shape as the EntryInfo overload, but for a stored document
        /// version.
        /// </summary>
        private static SerializableDictionary<string, object?> GetEntryFieldData(DocumentVersion en, bool verbose)
        {
            FieldValueCollection fieldData = en.GetFieldValues();
            SerializableDictionary<string, object?> results = new SerializableDictionary<string, object?>();
            TemplateInfo ti = null;
            if (!string.IsNullOrEmpty(en.TemplateName))
            {
                ti = Template.GetInfo(en.TemplateName, en.Session);
                results["TemplateID"] = ti.Id;

                // Form logic rules
                try
                {
                    results["Rules"] = DynamicFields.GetFormLogicRules(ti);
                }
                catch { }
                results["TemplateName"] = GetDisplayName(en.TemplateName, en.Session.Repository.Name, PropertyType.TEMPLATE);
                try
                {
                    results["TemplateColor"] = ti.Color.GetValueOrDefault().ToBgr();
                }
                catch (Exception e)
                {
                    results["TemplateColor"] = 0; //default color
                }
            }
            else
            {
                results["TemplateID"] = -1;
                results["TemplateName"] = string.Empty;
            }

            // A historical version never allows a template change, so no rights are checked.
            results["AllowTemplateChange"] = false;
            bool canChangeValues = true;
            bool canChangeOnceValues = false;
            List<SerializableDictionary<string, object?>> templateFields = new List<SerializableDictionary<string, object?>>();
            List<SerializableDictionary<string, object?>> supplementalFields = new List<SerializableDictionary<string, object?>>();

            // This returns a list, array or null.
            foreach (var fieldDataItem in fieldData)
            {
                string fieldName = fieldDataItem.Key;
                SerializableDictionary<string, object?> curVal = new SerializableDictionary<string, object?>();

                FieldInfo field = Field.GetInfo(fieldName, en.Session);
                // Unlike the live-entry overload, no FieldDisplayName is added here, so clients
                // must fall back to FieldName.
                curVal["FieldName"] = field.Name;
                curVal["FieldID"] = field.Id;
                curVal["Value"] = getFieldDataAsStrings(fieldData, field);
                curVal["MultiValued"] = field.IsMultiValue;
                curVal["Required"] = field.IsRequired;
                curVal["RowNumbers"] = fieldData.GetFieldRowNumbers(field.Name);

                if (verbose)
                {
                    curVal["FieldType"] = Enum.GetName(typeof(Field_Type), field.FieldType);
                    curVal["Width"] = field.Length;
                    curVal["Constraint"] = field.Constraint;
                    curVal["ConstraintErrorMsg"] = field.ConstraintError;
                    curVal["Format"] = field.Format;
                    curVal["FormatPattern"] = field.FormatPattern;
                    curVal["CanReadField"] = field.GetEffectiveRights().HasAll(FieldRights.SeeName | FieldRights.SeeValue);
                    curVal["CanWriteField"] = field.GetEffectiveRights().HasAll(FieldRights.ModifyValue | FieldRights.SetNewValueOnly);
                    curVal["CanWriteOnceField"] = field.GetEffectiveRights().HasAll(FieldRights.SetNewValueOnly);
                    canChangeValues &= field.GetEffectiveRights().HasAll(FieldRights.ModifyValue | FieldRights.SetNewValueOnly);
                    canChangeOnceValues &= field.GetEffectiveRights().HasAll(FieldRights.SetNewValueOnly);

                    if (field.FieldType == FieldType.List)
                    {
                        List<string> resultList = new List<string>();
                        List<string> fieldItems = (List<string>)field.GetItemList();
                        foreach (string item in fieldItems)
                        {
                            resultList.Add(item);
                        }
                        curVal["ListValues"] = resultList.ToArray();
                    }
                    else
                    {
                        curVal["ListValues"] = new string[0];
                    }
                }

                if (!string.IsNullOrEmpty(en.TemplateName) && Template.GetInfo(en.TemplateName, en.Session).PositionOfField(field.Name) > 0)
                {
                    curVal["Pos"] = Template.GetInfo(en.TemplateName, en.Session).PositionOfField(field.Name);
                    curVal["GroupId"] = ti.GetFieldGroupId(field.Name);
                    curVal["RequiredByTemplate"] = ti.IsFieldRequiredForTemplate(field.Name);
                    templateFields.Add(curVal);
                }
                else
                {
                    supplementalFields.Add(curVal);
                }
            }
            results["EntryRightsWriteFields"] = canChangeValues;
            results["EntryRightsWriteFieldsOnce"] = canChangeOnceValues;
            templateFields.Sort((x, y) => ((int)x["Pos"]).CompareTo((int)y["Pos"]));
            results["TemplateFields"] = templateFields.ToArray();
            results["SupplementalFields"] = supplementalFields.ToArray();
            return results;
        }

        private SerializableDictionary<string, object?>[] GetEntryTagData(EntryInfo en, bool verbose)
        {
            EntryTagCollection etc = en.GetAssignedTags();
            List<SerializableDictionary<string, object?>> tagArray = new List<SerializableDictionary<string, object?>>();

            // Each assigned tag always returns ID and Notes, taken from the assignment's comment.
            // Description and IsSecurityTag are added only when verbose is true.
            foreach (IEntryTag? potential_tag in etc)
            {
                var curTag = potential_tag as EntryTag;
                SerializableDictionary<string, object?> curTagInfo = new SerializableDictionary<string, object?>();
                curTagInfo["ID"] = curTag.TagId;
                curTagInfo["Notes"] = curTag.Comment;
                if (verbose)
                {
                    curTagInfo["Description"] = curTag.Description;
                    curTagInfo["IsSecurityTag"] = curTag.IsSecure;
                }
                tagArray.Add(curTagInfo);
            }

            return tagArray.ToArray();
        }

        private static TagChangeInfo GetTagChangeFromDictionary(Dictionary<string, object?> curTagChange)
        {
            // Missing keys leave the values the new TagChangeInfo starts with. Present keys must
            // hold exactly int, bool or string values.
            TagChangeInfo toReturn = new TagChangeInfo();
            if (curTagChange.ContainsKey("tagId"))
            {
                toReturn.tagId = (int)curTagChange["tagId"];
            }
            if (curTagChange.ContainsKey("remove"))
            {
                toReturn.remove = (bool)curTagChange["remove"];
            }
            if (curTagChange.ContainsKey("notes"))
            {
                toReturn.notes = (string)curTagChange["notes"];
            }
            return toReturn;
        }
        private static LinkChangeInfo GetLinkChangeFromDictionary(Dictionary<string, object?> curLinkChange)
        {
            LinkChangeInfo toReturn = new LinkChangeInfo();
            if (curLinkChange.ContainsKey("linkId"))
            {
                toReturn.linkId = (int)curLinkChange["linkId"];
            }
            if (curLinkChange.ContainsKey("linkTypeID"))
            {
                toReturn.linkTypeID = (int)curLinkChange["linkTypeID"];
            }
            if (curLinkChange.ContainsKey("type"))
            {
                // type must hold a value that unboxes to LinkChangeType. UpdateLinks ignores types
                // other than Add, Remove and Update.
                toReturn.type = (LinkChangeType)curLinkChange["type"];
            }
            if (curLinkChange.ContainsKey("description"))
            {
                toReturn.description = (string)curLinkChange["description"];
            }
            if (curLinkChange.ContainsKey("sourceId"))
            {
                toReturn.sourceId = (int)curLinkChange["sourceId"];
            }
            if (curLinkChange.ContainsKey("targetId"))
            {
                toReturn.targetId = (int)curLinkChange["targetId"];
            }
            if (curLinkChange.ContainsKey("toRemove") && curLinkChange["toRemove"] != null)
            {
                // Property names to remove are taken as the ToString of each element, so numbers
                // sent by the client become their text form.
                toReturn.toRemove = ((IEnumerable)curLinkChange["toRemove"]).Cast<object>().Select(x => x.ToString()).ToList();
            }
            if (curLinkChange.ContainsKey("toSet") && curLinkChange["toSet"] != null)
            {
                // Property values to set are converted to strings with ToString. The dictionary is
                // a new copy, separate from the request.
                toReturn.toSet = ((Dictionary<string, object?>)curLinkChange["toSet"]).ToDictionary(x => x.Key, x => x.Value.ToString());
            }
            if (curLinkChange.ContainsKey("isSource"))
            {
                toReturn.isSource = (bool)curLinkChange["isSource"];
            }

            return toReturn;
        }

        private SerializableDictionary<string, object?>[] GetEntryLinkData(EntryInfo en, bool verbose)
        {
            EntryLinkCollection etc = en.GetEntryLinks();
            List<SerializableDictionary<string, object?>> linkArray = new List<SerializableDictionary<string, object?>>();

            foreach (IEntryLinkInfo? potential_link in etc)
            {
                var curLink = potential_link as EntryLinkInfo;
                SerializableDictionary<string, object?> curLinkInfo = new SerializableDictionary<string, object?>();
                curLinkInfo["LinkTypeId"] = curLink.EntryLinkTypeId;
                curLinkInfo["ID"] = curLink.Id;
                // The response is written from this entry's point of view. Example: for entry 10
                // with a link 10 to 4, OtherEntryId is 4 and IsSource is true, while entry 4 would
                // see OtherEntryId 10 and IsSource false.
                if (en.Id == curLink.SourceId)
                {
                    curLinkInfo["OtherEntryId"] = curLink.TargetId;
                    curLinkInfo["OtherEntryPath"] = curLink.TargetPath;
                    curLinkInfo["IsSource"] = true;
                }
                else
                {
                    curLinkInfo["OtherEntryId"] = curLink.SourceId;
                    curLinkInfo["OtherEntryPath"] = curLink.SourcePath;
                    curLinkInfo["IsSource"] = false;
                }

                curLinkInfo["Description"] = curLink.Description;
                // Link properties are read only from servers with version number 1030 or higher,
                // matching the version checks in UpdateLinks.
                if (en.Session.ServerVersionNumber >= 1030)
                {
                    curLinkInfo["Properties"] = EntryLink.GetProperties(curLink.Id, en.Session);
                }
                linkArray.Add(curLinkInfo);
            }

            return linkArray.ToArray();
        }

        /// <summary>
        /// Gets all link definitions of the repository.
        /// </summary>
        /// <param name="repository">the repository name to fetch link definitions</param>
        /// <returns>a list of link definitions the repository</returns>
        [WAMWebMethod]
        public LinkDefinition[] GetAllLinkDefinitions(string repository)
        {
            AppServerLogger.TraceMethod();

            var repo = GetRepositoryByName(repository);
            List<LinkDefinition> m_linkDefinitions = new List<LinkDefinition>();

            // The enumeration is wrapped in a delegate so
            // WAMConnectionManager.RunActionWithReconnect can run it for this repository with the
            // current HttpContext.
            Action callAPI = delegate ()
            {
                foreach (var higherOrderLink in EntryLinkType.EnumAll(repo.Session))
                {
                    var link = higherOrderLink as EntryLinkTypeInfo;
                    m_linkDefinitions.Add(new LinkDefinition(link));
                }
            };
            try
            {
                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, callAPI);
            }
            catch (Exception e)
            {
                throw ErrorHandler.Standardize(e);
            }
            return m_linkDefinitions.ToArray();
        }
        public class LinkDefinition
        {
            /// <summary>
            /// Public fields, plus the parameterless constructor below, let serializers create and
            /// fill instances.
            /// </summary>
            public int id;
            public string sourceName;
            public string targetName;
            public string description;


            public LinkDefinition()
            {
            }

            public LinkDefinition(EntryLinkTypeInfo link)
            {
                id = link.Id;
                sourceName = link.SourceLabel;
                targetName = link.TargetLabel;
                description = link.Description;
            }
        }

        private int GetEntryVersionData(EntryInfo en, bool verbose)
        {
            // Returns a count, not a list. Example: five versions with one expunged give 4.
            return ((DocumentInfo)en).GetVersionHistory().Where(x => !x.IsExpunged).Count();
        }

        private static VersionChangeInfo GetVersionChangeFromDictionary(Dictionary<string, object?> curVersionChange)
        {
            // Missing keys leave the VersionChangeInfo's initial values. Present keys must hold
            // exactly int, string or a value that unboxes to VersionUpdateType.
            VersionChangeInfo toReturn = new VersionChangeInfo();
            if (curVersionChange.ContainsKey("versionNum"))
            {
                toReturn.versionNum = (int)curVersionChange["versionNum"];
            }
            if (curVersionChange.ContainsKey("type"))
            {
                toReturn.type = (VersionUpdateType)curVersionChange["type"];
            }
            if (curVersionChange.ContainsKey("comment"))
            {
                toReturn.comment = (string)curVersionChange["comment"];
            }
            if (curVersionChange.ContainsKey("label"))
            {
                toReturn.label = (string)curVersionChange["label"];
            }
            return toReturn;
        }

        public enum Field_Type
        {
            /// <summary>
            /// Except for UNKNOWN, each member's value is the character code of its letter, so
            /// Enum.GetName turns a stored code back into a member name.
            /// </summary>
            FIELD_TYPE_UNKNOWN = 0,
            FIELD_TYPE_STRING = 'S',
            FIELD_TYPE_LIST = 'L',
            FIELD_TYPE_NUMBER = 'N',
            FIELD_TYPE_LONG = 'I',   // Long Integer
            FIELD_TYPE_SHORT = 'H',   // Short Integer
            FIELD_TYPE_DATE = 'D',
            FIELD_TYPE_DATETIME = 'A',
            FIELD_TYPE_TIME = 'T',
            FIELD_TYPE_BLOB = 'B'
        }

        public enum PropertyType
        {
            /// <summary>
            /// Selects which of the repository's property maps GetDisplayName searches for
            /// translations.
            /// </summary>
            TEMPLATE,
            FIELD,
            TAG,
        }
        private SerializableDictionary<string, object?> GetEntryPropertyData(EntryInfo en, bool verbose)
        {
            SerializableDictionary<string, object?> results = new SerializableDictionary<string, object?>();
            // Both times are converted to UTC and written with the "s" format,
            // yyyy-MM-ddTHH:mm:ss.
            results["LastModified"] = en.LastModifiedTime.ToUniversalTime().ToString("s");
            results["CreationDate"] = en.CreationTime.ToUniversalTime().ToString("s");
            results["CreatedBy"] = en.Creator;
            results["Owner"] = en.Owner;
            results["IsIndexed"] = en.IsIndexed;

            // Retrieve the geometry data from the entry geo table.
            try
            {
                // Any failure while reading or decoding geography data leaves out the Geometry and
                // GeometryText keys instead of failing the call.
                var entryGeo = Entry.GetGeographyData(en.Path, (Session)en.Session);
                if (entryGeo is not null)
                {
                    if (entryGeo.GeoObject is not null && entryGeo.GeoObject.Length > 0)
                    {
                        int index = 4; // Geo data starts after the SRID, good to ignore
                        Geometry geometry = GeoConverter.DecodeWkb(entryGeo?.GeoObject, ref index);
                        // The decoded Geometry object is placed in the response as is.
                        // GeometryText is added only when the stored text is not blank.
                        results["Geometry"] = geometry;
                    }
                    if (!string.IsNullOrWhiteSpace(entryGeo.Text))
                    {
                        results["GeometryText"] = entryGeo.Text;
                    }
                }
            }
            catch (Exception)
            { // No geopoint data
            }

            // Only documents add PageCount, VolumeName, and VolumeID looked up from the volume
            // name.
            if (en.EntryType == EntryType.Document)
            {
                DocumentInfo doc = (DocumentInfo)en;
                results["PageCount"] = doc.PageCount;
                results["VolumeID"] = Volume.GetInfo(doc.VolumeName, (Session)doc.Session).Id;
                results["VolumeName"] = doc.VolumeName;
            }
            return results;
        }

        private SerializableDictionary<string, object?> GetEntryDigitalData(EntryInfo en, bool verbose)
        {
            SerializableDictionary<string, object?> response = new SerializableDictionary<string, object?>();
            WebAccessMobileSession wamSession = WebAccessMobileSession.GetSessionObject(this.Context.Session);
            WAMRepository db = wamSession.ConnectionManager.GetRepositoryByName(en.Session.Repository.Name, false, "", "");
            SignatureSummary mSummary = new SignatureSummary();
            DocumentInfo curEntry = en as DocumentInfo;
            DocumentSignatureInfoCollection curSignatures = curEntry.GetSignatures();

            // Calculate the name of counter-signatures
            Dictionary<int, List<int>> fromToSigIds = new Dictionary<int, List<int>>();
            Dictionary<int, List<int>> toFromSigIds = new Dictionary<int, List<int>>();

            Session session = curEntry.Session;

            Dictionary<int, String> SigIdToNamesMap = new Dictionary<int, string>();

            // SignatureUtil fills these maps from the document's signatures. The maps hold
            // signature id to display name, and the counter-signature links in both directions,
            // for the loop below.
            SignatureUtil.GetDocCounterSigLists(db, curEntry, curSignatures, SigIdToNamesMap, fromToSigIds, toFromSigIds);
            bool docRightValidateSig = session.HasAllFeatureRights(FeatureRights.ValidateSignature);

            SecurityIdentifier curEntryOwner = curEntry.OwnerSid;
            SecurityIdentifier curUser = session.UserIdentity;

            foreach (DocumentSignatureInfo curDigitalSignature in curSignatures)
            {
                DigitalSignatureInfo nextSignatureInfo = new DigitalSignatureInfo(db, curDigitalSignature, curEntry.Session.GetSessionLocale());

                // detailed information about signatory
                string? signerName = db.SignatureCache.GetCertificateSimpleName(curDigitalSignature);
                // The signer name from SignatureCache replaces the default only when it is not
                // empty.
                if (curDigitalSignature is not null && !string.IsNullOrEmpty(signerName))
                {
                    nextSignatureInfo.signerName = signerName;
                }

                // Set counter-signatures
                /*
                    * Here we formatting signature lists for a given signature. It is actually a table: One row for one signature and multiple columns. Each column
                    * is for one main signature.
                    * 
                    * - signature name list: all counter-signatures for the given signature.
                    */
                string counterSigNames = String.Join(" , ", SignatureUtil.GetSignatureNames(curDigitalSignature, curDigitalSignature.Id, fromToSigIds, SigIdToNamesMap));
                string counterSigIds = String.Join("_",     SignatureUtil.GetSignatureIds(  curDigitalSignature, curDigitalSignature.Id, fromToSigIds, SigIdToNamesMap));
                nextSignatureInfo.counterSigNames = counterSigNames;
                nextSignatureInfo.counterSigIds = counterSigIds;

                // The same formatting is applied in the other direction, listing signatures that
                // counter-signed this one: names joined with " , ", ids joined with "_".
                string counterSignedByNames = String.Join(" , ", SignatureUtil.GetSignatureNames(curDigitalSignature, curDigitalSignature.Id, toFromSigIds, SigIdToNamesMap));
                string counterSignedByIds = String.Join("_",     SignatureUtil.GetSignatureIds(  curDigitalSignature, curDigitalSignature.Id, toFromSigIds, SigIdToNamesMap));
                nextSignatureInfo.counterSignedByNames = counterSignedByNames;
                nextSignatureInfo.counterSignedByIds = counterSignedByIds;
                mSummary.signatures.Add(nextSignatureInfo);
            }
            // Signatures are sorted by timestamp, newest first.
            mSummary.signatures.Sort((x, y) => y.timestamp.CompareTo(x.timestamp));
            // The counts come from the SignatureSummary object, and the sorted signatures are
            // returned as an array.
            response["SignatureCounts"] = mSummary.signatureCounts;
            response["Signatures"] = mSummary.signatures.ToArray();

            return response;
        }
        private SerializableDictionary<string, object>? GetEntryCheckOutDetail(EntryInfo entry)
        {
            var response = new SerializableDictionary<string, object>();
            WebAccessMobileSession wamSession = WebAccessMobileSession.GetSessionObject(Context.Session);
            WAMRepository db = wamSession.ConnectionManager.GetRepositoryByName(entry.Session.Repository.Name, false, "", "");
            Session session = db.Session;
            if (entry == null) return null;
            if (entry.EntryType != EntryType.Document) return null;
            DocumentInfo di = (DocumentInfo)entry;
            try
            {
                // The path is the repository name, the parent folder path with a trailing
                // backslash, and the entry name. Example: repository "R", folder "\A" and name
                // "Doc" give "R\A\Doc".
                string curFolderPath = ((EntryInfo)di.GetParentFolder()).Path;
                if (!curFolderPath.EndsWith(@"\"))
                {
                    curFolderPath += @"\";
                }
                response["Path"] = db.Name + curFolderPath + ((EntryInfo)di).Name;
            }
            catch (ObnevioRepositoryException ex)
            {
                // A repository error with code 9013 only leaves Path out. Any other error code is
                // rethrown.
                if (ex.ErrorCode != 9013)
                {
                    throw;
                }
            }
            // A persistent lock is reported first, with its date, owner and comment. Otherwise a
            // checked-out document reports its owner and comment without a date. A document with
            // neither returns null.
            PersistentLock pl = di.PersistentLock;
            if (pl != null)
            {
                // The lock creation time is formatted with the session's locale.
                response["CheckoutDate"] = WAMDateTimeUtil.GetString(pl.CreationTimestamp, null, session.GetSessionLocale());
                // Owner ids are turned into account names through AccountNameCache for this
                // session.
                response["CheckoutOwner"] = AccountNameCache.Lookup(pl.Owner, session);
                response["VersionComment"] = pl.Comment;

            }
            else if (di.IsCheckedOut)
            {
                response["CheckoutOwner"] = AccountNameCache.Lookup(di.CheckedOutBy, session);
                response["VersionComment"] = di.Comment;
            }
            else
            {
                return null;
            }
            return response;
        }
    }
}
