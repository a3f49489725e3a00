/*
 * Nested wire types of the office-integration service, and the static methods that fill them from
 * repository objects through a Session or write them back. OPTemplate turns a template into field
 * descriptions, computes form-logic list values for fields whose rules have no parent fields, and
 * later recomputes lists for the rules a changed field drives. OPMetadataValue.Get renders an
 * entry's template, field values, row numbers and tags as invariant-culture text, and Set parses
 * the same shape back and saves it, so the two form a round trip. OPEntrySecurity packs an entry's
 * rights, its volume's rights and its lock and version state into integers and flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Web.Services;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;

#pragma warning disable InconsistentNaming

namespace Obnevio.WebAccessMobile.App_Services
{
    public partial class OfficeIntegrationService : WebService
    {
        #region OPTemplate

        public partial class OPTemplate
        {
            /// <summary>
            /// Loads the template by id and returns a bare OPTemplate when it is not found.
            /// Otherwise it makes one OPField per template field, in template order, and marks
            /// which fields form-logic rules drive and which fields feed them. Fields whose rule
            /// has no parent fields get their list values now, computed from the fields' default
            /// values. Field group membership and the names of required fields are returned beside
            /// the fields.
            /// </summary>
            public static OPTemplate GetFullTemplate(Session session, int templateId, int maxListCount)
            {
                var templateInfo = Obnevio.RepositoryAccess.Template.GetInfo(templateId, session);
                if (templateInfo == null)
                    return new OPTemplate();

                var template = new OPTemplate(templateInfo.Id, templateInfo.Name);
                // Keyed by the field a rule drives; Add throws if two rules name the same field
                // id, so at most one rule per field is accepted here.
                var ruleDict = new Dictionary<int, FormLogicRuleInfo>();
                // Every field that any rule lists as a parent, each id kept once by the Contains
                // check.
                var parentFields = new List<int>();

                if (templateInfo.HasFormLogicRules())
                {
                    var rules = (FormLogicRuleInfo[])templateInfo.GetFormLogicRules();
                    foreach (var rule in rules)
                    {
                        ruleDict.Add(rule.FieldId, rule);
                        foreach (var pf in rule.ParentFields)
                        {
                            if (!parentFields.Contains(pf))
                                parentFields.Add(pf);
                        }
                    }
                }

                var fields = new List<OPField>(templateInfo.FieldCount);
                var requiredFields = new List<string>();

                foreach (var fieldInfo in templateInfo.Fields)
                {
                    var field = OPField.Create(fieldInfo, false);
                    if (fieldInfo.FieldType == FieldType.List)
                    {
                        // Every List-type field gets the caller's limit, even when it is zero; the
                        // form-logic step below reapplies the limit only when it is positive.
                        field.MaxListCount = maxListCount;
                    }

                    if (ruleDict.ContainsKey(field.Id))
                    {
                        // A field driven by a rule is presented as a list whatever its stored
                        // type, and is restricted to the rule's values when the rule requires a
                        // value.
                        field.IsRestricted = ruleDict[field.Id].IsValueRequired;
                        field.IsFormField = true;
                        field.Type = OPFieldType.List;
                    }
                    if (parentFields.Contains(field.Id))
                    {
                        field.IsParentFormField = true;
                    }

                    fields.Add(field);

                    if (templateInfo.IsFieldRequiredForTemplate(fieldInfo.Name))
                        requiredFields.Add(fieldInfo.Name);
                }

                // Group Info
                var opTableFields = new List<OPTableField>();
                // Second pass over the same fields: a group id above zero puts the field in a
                // table group, so fields with a group id of 0 or less are left out of Groups
                // entirely.
                foreach (var fieldInfo in templateInfo.Fields)
                {
                    int fieldGroupId = templateInfo.GetFieldGroupId(fieldInfo.Name);
                    if (fieldGroupId > 0)
                    {
                        var tableField = new OPTableField();
                        tableField.GroupId = fieldGroupId;
                        tableField.Name = fieldInfo.Name;
                        opTableFields.Add(tableField);
                    }
                }


                if (ruleDict.Count > 0)
                {
                    // Every field's default value is keyed by name, so each rule is evaluated
                    // against the values a new form starts with.
                    var defaultValues = new FieldValueCollection();
                    foreach (var f in fields)
                    {
                        defaultValues[f.Name] = f.DefaultValue;
                    }

                    foreach (var field in fields)
                    {
                        // Lists are computed only for rule-driven fields the user may create or
                        // edit; other fields keep whatever list OPField.Create gave them.
                        if (field.IsFormField && (field.HasRight(OPFieldSecurities.Create) || field.HasRight(OPFieldSecurities.Edit)))
                        {
                            var rule = ruleDict[field.Id];
                            // A rule with parent fields is skipped here, so its field gets no
                            // computed list at load; e.g. a rule for field 12 with parents {4}
                            // produces nothing in this pass.
                            if (rule.ParentFields.Length == 0)
                            {
                                field.ListValues = NormalizeFieldListValue(GetFormFieldList(rule, defaultValues));
                                if (maxListCount > 0)
                                    field.MaxListCount = maxListCount;
                            }
                        }
                    }
                }

                template.Fields = fields.ToArray();
                template.Groups = opTableFields.ToArray();
                template.RequiredFields = requiredFields.ToArray();

                return template;
            }

            /// <summary>
            /// Looks the template up by name and returns only its id and name, without fields,
            /// groups or required fields.
            /// </summary>
            public static OPTemplate GetTemplateByName(Session session, string templateName)
            {
                var templateInfo = Obnevio.RepositoryAccess.Template.GetInfo(templateName, session);
                var template = new OPTemplate(templateInfo.Id, templateInfo.Name);

                return template;
            }

            /// <summary>
            /// Recomputes form-logic lists after the field updatedFieldId changes, using the values
            /// the client sends in fieldValues keyed by field name. It returns one OPFieldValue per
            /// recomputed rule, carrying the driven field's id and its new list. When the template
            /// or field is not found, or the template has no rules, it returns an empty array.
            /// </summary>
            public static OPFieldValue[] GetFormFieldsNeedUpdate(Session session, int templateId, int updatedFieldId, bool firstLoadOrTemplateChange, Dictionary<string, object[]> fieldValues, object[] fieldValue)
            {
                var templateInfo = Obnevio.RepositoryAccess.Template.GetInfo(templateId, session);
                var field = Obnevio.RepositoryAccess.Field.GetInfo(updatedFieldId, session);

                if (templateInfo != null && field != null && templateInfo.HasFormLogicRules())
                {
                    var rules = templateInfo.GetFormLogicRules();
                    
                    // Only values for fields that belong to the template are copied, so extra
                    // names sent by the client never reach rule evaluation.
                    var originalFormValue = new FieldValueCollection();
                    foreach (var f in templateInfo.Fields)
                    {
                        var fieldName = f.Name;
                        if (fieldValues.ContainsKey(fieldName))
                        {
                            originalFormValue[fieldName] = fieldValues[fieldName];
                        }
                    }

                    var opFieldValues = new List<OPFieldValue>();
                    
                    
                    // Indexer assignment rather than Add, so a second rule for the same field
                    // replaces the first instead of throwing.
                    var ruleIds = new Dictionary<int, FormLogicRuleInfo>();
                    foreach (var flr in rules)
                    {
                        var rule = flr as FormLogicRuleInfo;
                        ruleIds[rule.FieldId] = rule;
                    }

                    foreach (var flr in rules)
                    {
                        var rule = flr as FormLogicRuleInfo;
                        // A rule is considered only when the updated field is among its same-level
                        // related fields.
                        var samelevelFields = rule.GetRelatedFields(FormLogicRuleRelationship.SameLevel);
                        if (samelevelFields.Contains(updatedFieldId))
                        {
                            
                            // The rule is skipped if another same-level field that has its own
                            // rule also lists the updated field as same-level. Example: the rule
                            // for field 5 has same-level {3, 6} and the rule for field 6 has
                            // same-level {3}. After field 3 changes, rule 5 is skipped because
                            // field 6 has a rule naming 3, while rule 6 has no other peer and is
                            // recomputed, giving one result, for field 6.
                            bool calcThis = true;
                            foreach (var id in samelevelFields)
                            {
                                //id != updatedFieldId                     ruleIds has key id                     samelevelfield contains updateid
                                if (id != updatedFieldId && ruleIds.ContainsKey(id))
                                {
                                    var otherRule = ruleIds[id];
                                    var otherSameLevelFieldIds = otherRule.GetRelatedFields(FormLogicRuleRelationship.SameLevel);
                                    if (otherSameLevelFieldIds != null && otherSameLevelFieldIds.Contains(updatedFieldId))
                                    {
                                        calcThis = false;
                                    }
                                }
                            }
                            
                            if (calcThis)
                            {
                                var listValues = NormalizeFieldListValue(GetFormFieldList(rule, originalFormValue));
                                opFieldValues.Add(new OPFieldValue() { FieldId = rule.FieldId, FieldValue = listValues.ToArray() });
                            }
                        }
                    }

                    return opFieldValues.ToArray();
                }
                return new OPFieldValue[0];
            }
        }

        #endregion

        #region OPMetadataValue

        /// <summary>
        /// Pairs a field name with the row indexes of its values, so multi-row values keep their
        /// positions through Get and Set.
        /// </summary>
        public class OPFieldRowNumber
        {
            private string fieldName;
            private int[] rows; // indicates which rows contain values

            public string FieldName
            {
                get { return fieldName; }
                set { fieldName = value; }
            }

            public int[] Rows
            {
                get { return rows; }
                set { rows = value; }
            }
        }

        /// <summary>
        /// Wire shape of an entry's metadata: Get fills it and Set consumes it. The arrays default
        /// to empty rather than null, so Set can enumerate FieldValues, RowNumbers and TagValues on
        /// an object whose arrays were never assigned. TemplateId stays -1 when the entry has no
        /// template.
        /// </summary>
        public class OPMetadataValue
        {
            private bool emptyTemplate;
            private string templateName = string.Empty;
            private int templateId = -1;
            private bool fromExistEntry = false;
            private OPFieldValue[] fieldValues = new OPFieldValue[0];
            private OPFieldRowNumber[] rowNumbers = new OPFieldRowNumber[0];
            private OPTagValue[] tagValue = new OPTagValue[0];
            private OPMetadataOptions options;

            public bool EmptyTemplate
            {
                get { return emptyTemplate; }
                set { emptyTemplate = value; }
            }

            public string TemplateName
            {
                get { return templateName; }
                set { templateName = value; }
            }

            public int TemplateId
            {
                get { return templateId; }
                set { templateId = value; }
            }

            public bool FromExistEntry
            {
                get { return fromExistEntry; }
                set { fromExistEntry = value; }
            }

            public OPFieldValue[] FieldValues
            {
                get { return fieldValues; }
                set { fieldValues = value; }
            }

            public OPFieldRowNumber[] RowNumbers
            {
                get { return rowNumbers; }
                set { rowNumbers = value; }
            }

            public OPTagValue[] TagValues
            {
                get { return tagValue; }
                set { tagValue = value; }
            }

            public OPMetadataOptions Options
            {
                get { return options; }
                set { options = value; }
            }

            /// <summary>
            /// Maps every template field name to a null FieldInfo; Add throws if two fields share a
            /// name.
            /// </summary>
            private static Dictionary<string, FieldInfo> GetFields(TemplateInfo template)
            {
                var opFields = new Dictionary<string, FieldInfo>();
                foreach (var f in template.Fields)
                {
                    opFields.Add(f.Name, null);
                }

                return opFields;
            }

            /// <summary>
            /// Renders one stored value as text for the client: null, DBNull and any type not
            /// listed all become the empty string. The unboxing casts need the boxed value to be
            /// exactly that type, so a Short field must hold a ushort and a Double field a decimal.
            /// </summary>
            private static string GetFieldValue(FieldType fieldType, object fieldValue)
            {
                if (fieldValue != null)
                {
                    switch (fieldType)
                    {
                        case FieldType.Date:
                        case FieldType.DateTime:
                            // The invariant culture keeps the text independent of the server's
                            // culture, and SetFieldValue parses it back with the same culture.
                            return Convert.IsDBNull(fieldValue) ? string.Empty : ((DateTime)fieldValue).ToString(CultureInfo.InvariantCulture);
                        case FieldType.String:
                        case FieldType.List:
                            return Convert.IsDBNull(fieldValue) ? string.Empty : fieldValue.ToString();
                        case FieldType.Long:
                            return Convert.IsDBNull(fieldValue) ? string.Empty : ((long)fieldValue).ToString(CultureInfo.InvariantCulture);
                        case FieldType.Short:
                            return Convert.IsDBNull(fieldValue) ? string.Empty : ((ushort)fieldValue).ToString(CultureInfo.InvariantCulture);
                        case FieldType.TimeOnly:
                            return Convert.IsDBNull(fieldValue) ? string.Empty : ((Obnevio.RepositoryAccess.Common.TimeOfDay)fieldValue).ToString();
                        case FieldType.Double:
                            // Double fields hold decimals, rendered as invariant text such as
                            // "2.5", which SetFieldValue reads back with decimal.Parse.
                            return Convert.IsDBNull(fieldValue) ? string.Empty : ((decimal)fieldValue).ToString(CultureInfo.InvariantCulture);
                    }
                }
                return string.Empty;
            }

            /// <summary>
            /// Reads the entry and, for documents and folders only, its template name, field values
            /// and assigned tags; any other entry type returns with EmptyTemplate set and empty
            /// arrays. Each field value becomes a list of text values tagged with the field's type,
            /// and row numbers are reported for every field.
            /// </summary>
            public static OPMetadataValue Get(WAMRepository repo, int entryId)
            {
                var retVal = new OPMetadataValue();
                var session = repo.Session;
                var entryInfo = Obnevio.RepositoryAccess.Entry.GetEntryInfo(entryId, session);
                string templateName = null;
                FieldValueCollection fieldValues = null;
                ICollection<KeyValuePair<string, string>> tags = null;
                if (entryInfo is DocumentInfo || entryInfo is FolderInfo)
                {
                    templateName = entryInfo.TemplateName;
                    fieldValues = entryInfo.GetFieldValues();
                    // Tags are keyed by tag name, with one tag lookup per assigned tag and the
                    // assignment comment as the value.
                    tags = entryInfo.GetAssignedTags().ToDictionary(lfTag => Obnevio.RepositoryAccess.Tag.GetInfo(lfTag.TagId, session).Name, lfTag => lfTag.Comment);
                }

                if (!string.IsNullOrEmpty(templateName))
                {
                    retVal.EmptyTemplate = false;
                    retVal.TemplateName = templateName;
                    // The template is looked up again by name to get its id.
                    retVal.TemplateId = Obnevio.RepositoryAccess.Template.GetInfo(templateName, session).Id;
                }
                else
                {
                    retVal.EmptyTemplate = true;
                }

                if (fieldValues != null)
                {
                    var opfs = new List<OPFieldValue>(fieldValues.Count);
                    foreach (var item in fieldValues)
                    {
                        string fieldName = item.Key;
                        object fieldValue = item.Value;
                        // One Field.GetInfo call per field value, since the collection gives only
                        // names and values.
                        FieldType fieldType = Obnevio.RepositoryAccess.Field.GetInfo(fieldName, session).FieldType;

                        if (fieldValue != null)
                        {
                            var valueList = new List<object>();
                            // A multi-value field arrives as an array, and each element is
                            // rendered separately; e.g. a Long field holding {3, 7} becomes {"3",
                            // "7"}. A single value becomes a one-element list.
                            var array = fieldValue as Array;
                            if (array != null)
                            {
                                foreach (object val in array)
                                {
                                    valueList.Add(GetFieldValue(fieldType, val));
                                }
                            }
                            else
                            {
                                valueList.Add(GetFieldValue(fieldType, fieldValue));
                            }

                            opfs.Add(new OPFieldValue() { FieldName = fieldName, FieldType = From(fieldType), FieldValue = valueList.ToArray() });

                        }
                        else
                        {
                            // A field with no value is still reported, as one empty string, so the
                            // client sees every field the entry holds.
                            opfs.Add(new OPFieldValue() { FieldName = fieldName, FieldType = From(fieldType), FieldValue = new object[] { string.Empty } });
                        }
                    }

                    var opRowNumbers = new List<OPFieldRowNumber>();
                    foreach (var item in fieldValues)
                    {
                        opRowNumbers.Add(new OPFieldRowNumber()
                        {
                            FieldName = item.Key,
                            Rows = fieldValues.GetFieldRowNumbers(item.Key).ToArray()
                        });
                    }

                    retVal.FieldValues = opfs.ToArray();
                    retVal.RowNumbers = opRowNumbers.ToArray();
                }

                if (tags != null)
                {
                    retVal.TagValues = tags.Select(t => new OPTagValue(t.Key, t.Value)).ToArray();
                }

                return retVal;
            }

            /// <summary>
            /// The entry gets the template, field values and tags given, in the form Get gives them:
            /// a field given only an empty text is cleared, and a tag left out is unassigned.
            /// </summary>
            public static void Set(OfficeIntegrationDocumentManager documentManager, WAMRepository repo, int entryId, OPMetadataValue metadata)
            {
                var session = repo.Session;
                // A document is changed through the service's copy, the one its locks are on.
                EntryInfo entryInfo = (EntryInfo)documentManager.GetDocument(session, entryId) ?? Obnevio.RepositoryAccess.Entry.GetEntryInfo(entryId, session);
                // EmptyTemplate wins over TemplateName, so a non-empty TemplateName is ignored
                // when EmptyTemplate is true.
                string templateName = metadata.EmptyTemplate ? null : metadata.TemplateName;
                // The template is touched only when the name differs. A switch first removes the
                // old template, and removing it is all that happens when no new name is given.
                if (templateName != entryInfo.TemplateName)
                {
                    entryInfo.RemoveTemplate();
                    if (!string.IsNullOrEmpty(templateName))
                        entryInfo.SetTemplate(templateName);
                }

                var fieldValues = new FieldValueCollection();
                foreach (var opf in metadata.FieldValues)
                {
                    var field = Obnevio.RepositoryAccess.Field.GetInfo(opf.FieldName, session);
                    // Empty texts are dropped before parsing, so they never reach the type
                    // parsers; e.g. {"", "5"} for a single-value Long field becomes {5L}. A parse
                    // error from SetFieldValue leaves Set before Save is reached.
                    object[] values = opf.FieldValue.Where(v => !string.IsNullOrEmpty(Convert.ToString(v))).Select(v => SetFieldValue(field.FieldType, v)).ToArray();
                    // A multi-value field keeps the whole array, a single-value field keeps only
                    // the first value, and a field with no values stores null.
                    fieldValues[field.Name] = values.Length == 0 ? null : field.IsMultiValue ? values : values[0];
                    // Row numbers are matched by field name and applied only when the field kept
                    // at least one value.
                    var rows = metadata.RowNumbers.FirstOrDefault(r => r.FieldName == opf.FieldName);
                    if (rows != null && values.Length > 0)
                        fieldValues.SetFieldRowNumbers(field.Name, rows.Rows.ToList());
                }
                // Only the fields named in FieldValues go into the collection passed to
                // SetFieldValues.
                entryInfo.SetFieldValues(fieldValues);

                // Tag names are resolved to ids, and a null comment is sent as empty text;
                // ToDictionary throws if the same tag name appears twice.
                var tags = metadata.TagValues.ToDictionary(t => Obnevio.RepositoryAccess.Tag.GetInfo(t.TagName, session).Id, t => t.Comment ?? string.Empty);
                var assigned = entryInfo.GetAssignedTags().ToDictionary(lfTag => lfTag.TagId, lfTag => lfTag.Comment);
                foreach (int tagId in assigned.Keys.Where(id => !tags.ContainsKey(id)))
                    entryInfo.UnassignTag(tagId);
                // A tag is assigned when it is new or its comment differs; e.g. with assigned {7:
                // "a"} and given {7: "b", 9: ""}, tag 7 is assigned again with "b", tag 9 is
                // assigned, and an unchanged tag is left alone.
                foreach (var tag in tags.Where(t => !assigned.ContainsKey(t.Key) || assigned[t.Key] != t.Value))
                    entryInfo.AssignTag(Obnevio.RepositoryAccess.Tag.GetInfo(tag.Key, session), tag.Value);
                // This single Save persists the template, field and tag changes made above on
                // entryInfo.
                entryInfo.Save();
            }

            /// <summary>
            /// A value as GetFieldValue gave it (a text, dates in the invariant culture) back in the
            /// field's type; a type GetFieldValue does not name keeps the value as it came.
            /// </summary>
            private static object SetFieldValue(FieldType fieldType, object fieldValue)
            {
                // The invariant culture here matches GetFieldValue, so text it rendered parses
                // back to the same value.
                string text = Convert.ToString(fieldValue, CultureInfo.InvariantCulture);
                switch (fieldType)
                {
                    case FieldType.Date:
                    case FieldType.DateTime:
                        // Malformed text makes these Parse calls throw rather than return a
                        // default.
                        return DateTime.Parse(text, CultureInfo.InvariantCulture);
                    case FieldType.Long:
                        return long.Parse(text, CultureInfo.InvariantCulture);
                    case FieldType.Short:
                        return ushort.Parse(text, CultureInfo.InvariantCulture);
                    case FieldType.TimeOnly:
                        return Obnevio.RepositoryAccess.Common.TimeOfDay.Parse(text);
                    case FieldType.Double:
                        // NumberStyles.Float accepts a sign, a decimal point and an exponent, so
                        // "1.5E3" parses to 1500, while thousands separators are rejected.
                        return decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                // String and List fields, and any type not listed above, keep the value object as
                // received.
                return fieldValue;
            }
        }

        #endregion

        #region OPLinkType

        /// <summary>
        /// Plain data describing a link type from one side: its Id, both names and whether this
        /// side is the source. The parameterless constructor leaves Id at -1 and both names empty.
        /// </summary>
        public class OPLinkType
        {
            private int id = -1;
            private string counterpartName = string.Empty;
            private string name = string.Empty;
            private bool isSource = false;

            public OPLinkType()
            {
            }

            public OPLinkType(int id, string name, string counterpartName, bool isSource)
            {
                this.id = id;
                this.name = name;
                this.counterpartName = counterpartName;
                this.isSource = isSource;
            }

            public int Id
            {
                get { return id; }
                set { id = value; }
            }

            public string CounterpartName
            {
                get { return counterpartName; }
                set { counterpartName = value; }
            }

            public string Name
            {
                get { return name; }
                set { name = value; }
            }

            public bool IsSource
            {
                get { return isSource; }
                set { isSource = value; }
            }
        }

        #endregion

        #region OPEntrySecurity

        /// <summary>
        /// Rights and state of one entry for the client, as Create builds them: an entry-rights bit
        /// mask, a volume-rights bit mask and a set of flags.
        /// </summary>
        public class OPEntrySecurity
        {
            private OPEntrySecurityFlags flags = OPEntrySecurityFlags.None;
            private int effectiveRight = 0;
            private int volRight = 0;

            /// <summary>
            /// Reads the entry's effective rights, then two single-entry listings of system
            /// columns. The first gives the EDOC flag and the current, checked-out, picked, creator
            /// and temporary-lock state; the second gives the owner SID and the volume name. User
            /// comparisons use the string form of the session identity, and the volume's rights
            /// come from a volume lookup by that name.
            /// </summary>
            public static OPEntrySecurity Create(OfficeIntegrationDocumentManager documentManager, WAMRepository repo, int docId)
            {
                var session = repo.Session;
                var currentUser = session.UserIdentity.ToString();
                var doc = Obnevio.RepositoryAccess.Entry.GetEntryInfo(docId, session);
                var einfo = doc.GetEffectiveRights();

                var bSettings = new EntryListingSettings();
                bSettings.AddColumn(SystemColumn.EntryType)
                            .AddColumn(SystemColumn.EntryFlags)
                            .AddColumn(SystemColumn.IsCurrent)
                            .AddColumn(SystemColumn.PickedBy)
                            .AddColumn(SystemColumn.CreatedBy)
                            .AddColumn(SystemColumn.CheckOutUser)
                            .AddColumn(SystemColumn.EntryTempLockType);

                // Every GetDatum call on both listings reads row 1.
                var newItemInfo = new SingleEntryListing(docId, bSettings, session);
                var newFlags = OPEntrySecurityFlags.None;

                // The flags column is cast straight to Entry_Flag, and IsElectDocument is set when
                // the ENTRY_FLAG_EDOC bit is on.
                var _flags = (Entry_Flag)newItemInfo.GetDatum(1, SystemColumn.EntryFlags);
                if ((_flags & Entry_Flag.ENTRY_FLAG_EDOC) != 0)
                    newFlags |= OPEntrySecurityFlags.IsElectDocument;

                var isCurrent = newItemInfo.GetDatum(1, SystemColumn.IsCurrent);
                // IsVersioned follows the IsCurrent column; a null column leaves it clear.
                if (isCurrent != null && (bool)isCurrent)
                    newFlags |= OPEntrySecurityFlags.IsVersioned;

                var checkOutUser = newItemInfo.GetDatumAsString(1, SystemColumn.CheckOutUser);
                if (!string.IsNullOrEmpty(checkOutUser))
                {
                    newFlags |= OPEntrySecurityFlags.IsCheckedOut;
                    // Both IsCheckedOut and IsCheckedOutByMe are set when the check-out user
                    // equals the session user's string; someone else's check-out sets only
                    // IsCheckedOut.
                    if (checkOutUser == currentUser)
                        newFlags |= OPEntrySecurityFlags.IsCheckedOutByMe;
                }

                var pickedBy = newItemInfo.GetDatumAsString(1, SystemColumn.PickedBy);
                if (!string.IsNullOrEmpty(pickedBy))
                {
                    newFlags |= OPEntrySecurityFlags.IsPlocked;
                    // The picked-by column works the same way: any name sets IsPlocked, and the
                    // session user's own name also sets IsPlockedByMe.
                    if (pickedBy == currentUser)
                        newFlags |= OPEntrySecurityFlags.IsPlockedByMe;
                }

                var createBy = newItemInfo.GetDatumAsString(1, SystemColumn.CreatedBy);
                if (!string.IsNullOrEmpty(createBy) && createBy == currentUser)
                    newFlags |= OPEntrySecurityFlags.IsCreator;

                var tempLockType = newItemInfo.GetDatum(1, SystemColumn.EntryTempLockType);
                // Only a temporary lock type of 1 counts; a value that is not an int, or any other
                // int, leaves IsTempLocked clear.
                if (tempLockType != null && tempLockType is int && (int)tempLockType == 1)
                    newFlags |= OPEntrySecurityFlags.IsTempLocked;

                var asSettings = new EntryListingSettings();
                asSettings.AddColumn(SystemColumn.OwnerSid).AddColumn(SystemColumn.IsCurrent).AddColumn(SystemColumn.VolumeName);
                string volumeName;
                // The using block disposes the second listing once the owner, current flag and
                // volume name are read.
                using (var asItemInfo = new SingleEntryListing(docId, asSettings, session))
                {
                    var ownerSid = (SecurityIdentifier)asItemInfo.GetDatum(1, SystemColumn.OwnerSid);
                    var isCurrentVersion = (bool)asItemInfo.GetDatum(1, SystemColumn.IsCurrent);
                    volumeName = (string)asItemInfo.GetDatum(1, SystemColumn.VolumeName);
                    VersionGroup vg = null;
                    // Only a document is checked for a version group, so folders leave
                    // IsInLinkGroup clear.
                    if (doc is DocumentInfo)
                    {
                        vg = (doc as DocumentInfo).TryGetVersionGroup();
                    }
                    var isInLinkGroup = vg != null;
                    if (isInLinkGroup)
                        newFlags |= OPEntrySecurityFlags.IsInLinkGroup;

                    // Who holds the lock is checked only for an entry that is temporarily locked.
                    if ((newFlags & OPEntrySecurityFlags.IsTempLocked) == OPEntrySecurityFlags.IsTempLocked)
                    {
                        // When the owner SID equals the session identity, the user holds the
                        // temporary lock.
                        if (ownerSid != null && session.UserIdentity == ownerSid)
                        {
                            newFlags |= OPEntrySecurityFlags.IsTempLockedByMe;
                        }
                        else
                        {
                            // Otherwise the service's copy of the document tries an exclusive
                            // lock. Success counts as holding the temporary lock; any exception is
                            // swallowed, so the flag stays clear and Create still returns.
                            var newDoc = documentManager.GetDocument(session, docId);
                            try
                            {
                                newDoc.LockWithCheck(LockType.Exclusive, null, null, LockExtent.ExcludeSelf | LockExtent.IncludeLink);

                                newFlags |= OPEntrySecurityFlags.IsTempLockedByMe;
                            }
                            catch
                            {

                            }
                        }
                    }
                }

                var securityInfo = new OPEntrySecurity()
                {
                    EffectiveRight = GetEffectiveRights(einfo),
                    VolumeRights = GetEffectiveRights(Obnevio.RepositoryAccess.Volume.GetInfo(volumeName, session).GetEffectiveRights()),
                    Flags = newFlags
                };

                return securityInfo;
            }

            /// <summary>
            /// Packs entry rights into bits by position in the array below: Delete is 1, Edit 2,
            /// Read 4, Append 8, Create 16, and so on up to BackToBackView at 32768. A right sets
            /// its bit only when all of its own bits are present in rights; e.g. Edit | Read gives
            /// 2 | 4 = 6. The order of the array is the bit layout, so inserting a right shifts
            /// every later bit.
            /// </summary>
            public static int GetEffectiveRights(EntryRights rights)
            {
                var securityInfo = new int();

                var entryRights = new EntryRights[] {EntryRights.Delete, EntryRights.Edit, EntryRights.Read,
                                                     EntryRights.Append, EntryRights.Create, EntryRights.RedactedView,
                                                     EntryRights.CreateCopy, EntryRights.RetrieveCopy, EntryRights.RetrieveVersion,
                                                     EntryRights.ViewAuditTrail, EntryRights.ManageAuditTrail, EntryRights.ManageWorkflow,
                                                     EntryRights.CreateShortcut, EntryRights.MapPath, EntryRights.ApplyTemplate, EntryRights.BackToBackView};

                int m = 1;
                foreach(var right in entryRights)
                {
                    if((rights & right) == right)
                    {
                        securityInfo |= m;
                    }

                    m <<= 1;
                }

                return securityInfo;
            }

            /// <summary>
            /// Packs volume rights into four bits: 1 needs both Create and Read, 2 Restore, 4
            /// WorkflowEdit and 8 ProcessCommand. For example, Read alone gives 0, while Create |
            /// Read | Restore gives 3.
            /// </summary>
            public static int GetEffectiveRights(VolumeRights rights)
            {
                var securityInfo = new int();
                if ((rights & (Obnevio.RepositoryAccess.VolumeRights.Create | Obnevio.RepositoryAccess.VolumeRights.Read)) == (Obnevio.RepositoryAccess.VolumeRights.Create | Obnevio.RepositoryAccess.VolumeRights.Read))
                {
                    securityInfo |= 1;
                }

                if ((rights & Obnevio.RepositoryAccess.VolumeRights.Restore) == Obnevio.RepositoryAccess.VolumeRights.Restore)
                {
                    securityInfo |= 2;
                }

                if ((rights & Obnevio.RepositoryAccess.VolumeRights.WorkflowEdit) == Obnevio.RepositoryAccess.VolumeRights.WorkflowEdit)
                {
                    securityInfo |= 4;
                }

                if ((rights & Obnevio.RepositoryAccess.VolumeRights.ProcessCommand) == Obnevio.RepositoryAccess.VolumeRights.ProcessCommand)
                {
                    securityInfo |= 8;
                }

                return securityInfo;
            }

            public OPEntrySecurityFlags Flags
            {
                get { return flags; }
                set { flags = value; }
            }

            public int VolumeRights
            {
                get { return volRight; }
                set { volRight = value; }
            }

            public int EffectiveRight
            {
                get { return effectiveRight; }
                set { effectiveRight = value; }
            }
        }

        #endregion

        #region OPEntry

        public partial class OPEntry
        {
            private OPVolume volume;
            private OPEntry parent;
            private int classificationLevel;
            private bool isVersioned;
            /// <summary>
            /// Zero sets none of the bits that OPEntrySecurity.GetEffectiveRights packs.
            /// </summary>
            private int effectiveRight = 0;
        }

        #endregion

    }
}
