namespace Obnevio.WebAccessMobileResources {
    using System;
    using System.Resources;
    using System.Runtime.CompilerServices;
    
    
    internal partial class WebCommonStrings {
        
        /// <summary>
        ///   Looks up a localized string similar to Annotation Text (faster, less exact).
        /// </summary>
        internal static string SEARCHTYPE_ANNOTATION_TEXT {
            get {
                // Every property here repeats the same lookup: the resource is fetched by its
                // exact key, in the culture held by resourceCulture, on every read. When
                // resourceCulture is null, GetString uses the calling thread's current UI culture,
                // so the same property can return different text on different threads. If the
                // chosen culture lacks the key, lookup falls back through its parent cultures to
                // the neutral resources. If no level has the key, the result is null rather than
                // an exception.
                return ResourceManager.GetString("SEARCHTYPE_ANNOTATION_TEXT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search should be performed against the text of annotations..
        /// </summary>
        internal static string SEARCHTYPE_ANNOTATION_TEXT_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_ANNOTATION_TEXT_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Any Field.
        /// </summary>
        internal static string SEARCHTYPE_ANYFIELD {
            get {
                // GetString throws MissingManifestResourceException when no usable resources exist
                // for the culture or the neutral fallback. It throws InvalidOperationException
                // when the entry exists but holds a non-string value. Callers that show this text
                // directly get no guard against either case.
                return ResourceManager.GetString("SEARCHTYPE_ANYFIELD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search any metadata field for a search term..
        /// </summary>
        internal static string SEARCHTYPE_ANYFIELD_DESCRIPTION {
            get {
                // Nothing is cached in this class, so a change to resourceCulture or to the
                // thread's UI culture applies from the next read. ResourceManager keeps loaded
                // resource sets itself, so repeat reads do not reload the embedded resources.
                return ResourceManager.GetString("SEARCHTYPE_ANYFIELD_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Basic.
        /// </summary>
        internal static string SEARCHTYPE_BASIC {
            get {
                // The text in each summary is the neutral-culture value. Other cultures return
                // their own translation, which may be longer or shorter, so layout should not
                // depend on the English length.
                return ResourceManager.GetString("SEARCHTYPE_BASIC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search everything (not advanced).
        /// </summary>
        internal static string SEARCHTYPE_BASIC_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_BASIC_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business process status.
        /// </summary>
        internal static string SEARCHTYPE_BP_STATUS {
            get {
                // Each search type has a label key and a matching key ending in _DESCRIPTION. The
                // two are looked up independently, so a culture can translate one and fall back to
                // the neutral text for the other. Renaming only one of them in the resources
                // leaves a label whose description comes back null.
                return ResourceManager.GetString("SEARCHTYPE_BP_STATUS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search in a business process status.
        /// </summary>
        internal static string SEARCHTYPE_BP_STATUS_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_BP_STATUS_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Checked-out by.
        /// </summary>
        internal static string SEARCHTYPE_CHECKED_OUT_BY {
            get {
                return ResourceManager.GetString("SEARCHTYPE_CHECKED_OUT_BY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Entries checked-out by a user..
        /// </summary>
        internal static string SEARCHTYPE_CHECKED_OUT_BY_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_CHECKED_OUT_BY_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Comments (faster, less exact).
        /// </summary>
        internal static string SEARCHTYPE_COMMENTS {
            get {
                return ResourceManager.GetString("SEARCHTYPE_COMMENTS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search should be performed on comments for any entry..
        /// </summary>
        internal static string SEARCHTYPE_COMMENTS_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_COMMENTS_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Created between.
        /// </summary>
        internal static string SEARCHTYPE_CREATED {
            get {
                return ResourceManager.GetString("SEARCHTYPE_CREATED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Created by.
        /// </summary>
        internal static string SEARCHTYPE_CREATED_BY {
            get {
                return ResourceManager.GetString("SEARCHTYPE_CREATED_BY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search should include entries created by a user..
        /// </summary>
        internal static string SEARCHTYPE_CREATED_BY_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_CREATED_BY_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search should include entries created between a range of dates..
        /// </summary>
        internal static string SEARCHTYPE_CREATED_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_CREATED_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom.
        /// </summary>
        internal static string SEARCHTYPE_CUSTOM {
            get {
                return ResourceManager.GetString("SEARCHTYPE_CUSTOM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Entries with a custom search..
        /// </summary>
        internal static string SEARCHTYPE_CUSTOM_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_CUSTOM_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Digital Signatures (faster, less exact).
        /// </summary>
        internal static string SEARCHTYPE_DIGITAL_SIGNATURES {
            get {
                return ResourceManager.GetString("SEARCHTYPE_DIGITAL_SIGNATURES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search should be performed on data contained in digital signatures..
        /// </summary>
        internal static string SEARCHTYPE_DIGITAL_SIGNATURES_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_DIGITAL_SIGNATURES_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Electronic Cover Page (faster, less exact).
        /// </summary>
        internal static string SEARCHTYPE_ECF {
            get {
                return ResourceManager.GetString("SEARCHTYPE_ECF", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search should be performed on the ECF..
        /// </summary>
        internal static string SEARCHTYPE_ECF_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_ECF_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Entry ID.
        /// </summary>
        internal static string SEARCHTYPE_ENTRY_ID {
            get {
                return ResourceManager.GetString("SEARCHTYPE_ENTRY_ID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display the entry with the specified ID..
        /// </summary>
        internal static string SEARCHTYPE_ENTRY_ID_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_ENTRY_ID_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Entry type.
        /// </summary>
        internal static string SEARCHTYPE_ENTRY_TYPE {
            get {
                return ResourceManager.GetString("SEARCHTYPE_ENTRY_TYPE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Entries of a certain type..
        /// </summary>
        internal static string SEARCHTYPE_ENTRY_TYPE_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_ENTRY_TYPE_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Last modified between.
        /// </summary>
        internal static string SEARCHTYPE_LAST_MODIFIED {
            get {
                return ResourceManager.GetString("SEARCHTYPE_LAST_MODIFIED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search should include entries last modified on a date between a range..
        /// </summary>
        internal static string SEARCHTYPE_LAST_MODIFIED_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_LAST_MODIFIED_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Weblinks (faster, less exact).
        /// </summary>
        internal static string SEARCHTYPE_LINKS {
            get {
                return ResourceManager.GetString("SEARCHTYPE_LINKS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search should be performed for entries linked to a URL..
        /// </summary>
        internal static string SEARCHTYPE_LINKS_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_LINKS_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name.
        /// </summary>
        internal static string SEARCHTYPE_NAME {
            get {
                return ResourceManager.GetString("SEARCHTYPE_NAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Entries with a certain name..
        /// </summary>
        internal static string SEARCHTYPE_NAME_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_NAME_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Owned by.
        /// </summary>
        internal static string SEARCHTYPE_OWNED_BY {
            get {
                return ResourceManager.GetString("SEARCHTYPE_OWNED_BY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search should include entries owned by a user..
        /// </summary>
        internal static string SEARCHTYPE_OWNED_BY_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_OWNED_BY_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        /// Looks up the localized string stored under SEARCHTYPE_PAGES, the label paired with
        /// SEARCHTYPE_PAGES_DESCRIPTION.
        /// </summary>
        internal static string SEARCHTYPE_PAGES {
            get {
                return ResourceManager.GetString("SEARCHTYPE_PAGES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search should include entries with a certain number of pages..
        /// </summary>
        internal static string SEARCHTYPE_PAGES_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_PAGES_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search by the name of the stamps used in electronic annotations. This search may take a while to return..
        /// </summary>
        internal static string SEARCHTYPE_STAMP_NAME_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_STAMP_NAME_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stamp name (faster, less exact).
        /// </summary>
        internal static string SEARCHTYPE_STAMP_NAME {
            get {
                return ResourceManager.GetString("SEARCHTYPE_STAMP_NAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tags (faster, less exact).
        /// </summary>
        internal static string SEARCHTYPE_TAGS {
            get {
                return ResourceManager.GetString("SEARCHTYPE_TAGS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to By Comment.
        /// </summary>
        internal static string SEARCHTYPE_TAGS_BY_COMMENT {
            get {
                return ResourceManager.GetString("SEARCHTYPE_TAGS_BY_COMMENT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to By User.
        /// </summary>
        internal static string SEARCHTYPE_TAGS_BY_TAGS {
            get {
                return ResourceManager.GetString("SEARCHTYPE_TAGS_BY_TAGS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search should be performed in tags..
        /// </summary>
        internal static string SEARCHTYPE_TAGS_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_TAGS_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Template / form.
        /// </summary>
        internal static string SEARCHTYPE_TEMPLATE {
            get {
                return ResourceManager.GetString("SEARCHTYPE_TEMPLATE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Find entries that use a template or electronic form..
        /// </summary>
        internal static string SEARCHTYPE_TEMPLATE_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_TEMPLATE_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Text / Page content (faster, less exact).
        /// </summary>
        internal static string SEARCHTYPE_TEXT {
            get {
                return ResourceManager.GetString("SEARCHTYPE_TEXT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search should be performed on the document content..
        /// </summary>
        internal static string SEARCHTYPE_TEXT_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_TEXT_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Versions (faster, less exact).
        /// </summary>
        internal static string SEARCHTYPE_VERSIONS {
            get {
                return ResourceManager.GetString("SEARCHTYPE_VERSIONS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to By Comment.
        /// </summary>
        internal static string SEARCHTYPE_VERSIONS_BY_COMMENT {
            get {
                return ResourceManager.GetString("SEARCHTYPE_VERSIONS_BY_COMMENT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to By Created Date.
        /// </summary>
        internal static string SEARCHTYPE_VERSIONS_BY_CREATED_DATE {
            get {
                return ResourceManager.GetString("SEARCHTYPE_VERSIONS_BY_CREATED_DATE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to By Label.
        /// </summary>
        internal static string SEARCHTYPE_VERSIONS_BY_LABEL {
            get {
                return ResourceManager.GetString("SEARCHTYPE_VERSIONS_BY_LABEL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to By Modified User.
        /// </summary>
        internal static string SEARCHTYPE_VERSIONS_BY_MODIFIED_USER {
            get {
                return ResourceManager.GetString("SEARCHTYPE_VERSIONS_BY_MODIFIED_USER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search should be performed on the version comments and the version label..
        /// </summary>
        internal static string SEARCHTYPE_VERSIONS_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_VERSIONS_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Current/historical versions.
        /// </summary>
        internal static string SEARCHTYPE_VERSIONS_PREFIX {
            get {
                return ResourceManager.GetString("SEARCHTYPE_VERSIONS_PREFIX", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Within folder.
        /// </summary>
        internal static string SEARCHTYPE_WITHIN_FOLDER {
            get {
                return ResourceManager.GetString("SEARCHTYPE_WITHIN_FOLDER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search should be performed within a folder..
        /// </summary>
        internal static string SEARCHTYPE_WITHIN_FOLDER_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_WITHIN_FOLDER_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Within volume.
        /// </summary>
        internal static string SEARCHTYPE_WITHIN_VOLUME {
            get {
                return ResourceManager.GetString("SEARCHTYPE_WITHIN_VOLUME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search should be performed within a volume..
        /// </summary>
        internal static string SEARCHTYPE_WITHIN_VOLUME_DESCRIPTION {
            get {
                return ResourceManager.GetString("SEARCHTYPE_WITHIN_VOLUME_DESCRIPTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Secure Share.
        /// </summary>
        internal static string SECURE_SHARE {
            get {
                return ResourceManager.GetString("SECURE_SHARE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Secure Volume.
        /// </summary>
        internal static string SECURE_VOLUME_IMAGE {
            get {
                return ResourceManager.GetString("SECURE_VOLUME_IMAGE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Security.
        /// </summary>
        internal static string SECURITY {
            get {
                return ResourceManager.GetString("SECURITY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Operations.
        /// </summary>
        internal static string SECURITY_OPERATIONS_HEADER {
            get {
                return ResourceManager.GetString("SECURITY_OPERATIONS_HEADER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select.
        /// </summary>
        internal static string SELECT {
            get {
                return ResourceManager.GetString("SELECT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select a Folder.
        /// </summary>
        internal static string SELECT_A_FOLDER {
            get {
                return ResourceManager.GetString("SELECT_A_FOLDER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select a folder to search..
        /// </summary>
        internal static string SELECT_A_FOLDER_TO_SEARCH {
            get {
                return ResourceManager.GetString("SELECT_A_FOLDER_TO_SEARCH", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select all (Limited to 200 results).
        /// </summary>
        internal static string SELECT_ALL_MORE_THAN_200 {
            get {
                // The 200 here is only part of the display text. This getter checks no count, so
                // any change to the real limit has to be matched in this text and in every
                // translation.
                return ResourceManager.GetString("SELECT_ALL_MORE_THAN_200", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Entries.
        /// </summary>
        internal static string SELECT_ENTRIES {
            get {
                return ResourceManager.GetString("SELECT_ENTRIES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Image.
        /// </summary>
        internal static string SELECT_IMAGE {
            get {
                return ResourceManager.GetString("SELECT_IMAGE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You selected a large amount of items. Do you wish to continue?.
        /// </summary>
        internal static string SELECT_LARGE_AMOUNT_OF_ENTRIES_WARNING {
            get {
                return ResourceManager.GetString("SELECT_LARGE_AMOUNT_OF_ENTRIES_WARNING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please select at least one event type..
        /// </summary>
        internal static string SELECT_ONE_OR_MORE_EVENT_TYPES_PROMPT {
            get {
                return ResourceManager.GetString("SELECT_ONE_OR_MORE_EVENT_TYPES_PROMPT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please select at least one storage location..
        /// </summary>
        internal static string SELECT_ONE_OR_MORE_LOCATIONS_PROMPT {
            get {
                return ResourceManager.GetString("SELECT_ONE_OR_MORE_LOCATIONS_PROMPT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please select an item from the list to display properties..
        /// </summary>
        internal static string SELECT_SEARCH_TO_LOAD {
            get {
                return ResourceManager.GetString("SELECT_SEARCH_TO_LOAD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Stamp.
        /// </summary>
        internal static string SELECT_STAMP {
            get {
                return ResourceManager.GetString("SELECT_STAMP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select User or Group.
        /// </summary>
        internal static string SELECT_TRUSTEE_DIALOG_TITLE {
            get {
                return ResourceManager.GetString("SELECT_TRUSTEE_DIALOG_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selected documents have no images pages..
        /// </summary>
        internal static string SELECTED_DOCUMENTS_HAVE_NO_IMAGES_PAGES {
            get {
                return ResourceManager.GetString("SELECTED_DOCUMENTS_HAVE_NO_IMAGES_PAGES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selected Entries.
        /// </summary>
        internal static string SELECTED_ENTRIES {
            get {
                return ResourceManager.GetString("SELECTED_ENTRIES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selected entry is neither a document nor a shortcut..
        /// </summary>
        internal static string SELECTED_ENTRY_NEITHER_DOCUMENT_NOR_SHORTCUT_ERROR {
            get {
                return ResourceManager.GetString("SELECTED_ENTRY_NEITHER_DOCUMENT_NOR_SHORTCUT_ERROR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selected folders.
        /// </summary>
        internal static string SELECTED_FOLDERS_PROMPT {
            get {
                return ResourceManager.GetString("SELECTED_FOLDERS_PROMPT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selected login profile cannot be used to automatically log in. To select a different login profile to automatically log in with, go into settings..
        /// </summary>
        internal static string SELECTED_LOGIN_PROFILE_NOT_AUTO_LOGIN {
            get {
                return ResourceManager.GetString("SELECTED_LOGIN_PROFILE_NOT_AUTO_LOGIN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to selected.
        /// </summary>
        internal static string SELECTED_LOWERCASE {
            get {
                return ResourceManager.GetString("SELECTED_LOWERCASE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selected page range.
        /// </summary>
        internal static string SELECTED_PAGE_RANGE {
            get {
                return ResourceManager.GetString("SELECTED_PAGE_RANGE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selection.
        /// </summary>
        internal static string SELECTION {
            get {
                return ResourceManager.GetString("SELECTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &quot;Selection&quot; is active..
        /// </summary>
        internal static string SELECTION_TOOL {
            get {
                return ResourceManager.GetString("SELECTION_TOOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Send as Email.
        /// </summary>
        internal static string SEND_AS_EMAIL {
            get {
                return ResourceManager.GetString("SEND_AS_EMAIL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Send Email.
        /// </summary>
        internal static string SEND_EMAIL {
            get {
                return ResourceManager.GetString("SEND_EMAIL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Send Pages in Email.
        /// </summary>
        internal static string SEND_PAGES_IN_EMAIL {
            get {
                return ResourceManager.GetString("SEND_PAGES_IN_EMAIL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Send To Back.
        /// </summary>
        internal static string SEND_TO_BACK {
            get {
                return ResourceManager.GetString("SEND_TO_BACK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sender.
        /// </summary>
        internal static string SENDER {
            get {
                return ResourceManager.GetString("SENDER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sender&apos;s email address feature has not been configured..
        /// </summary>
        internal static string SENDER_ADDRESS_NOT_CONFIGURED {
            get {
                return ResourceManager.GetString("SENDER_ADDRESS_NOT_CONFIGURED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sender&apos;s email address.
        /// </summary>
        internal static string SENDER_EMAIL {
            get {
                return ResourceManager.GetString("SENDER_EMAIL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sent by user {0}, via Obnevio Web Access (Mobile) from the email document function..
        /// </summary>
        internal static string SENT_BY_USER_TOKEN_FROM_LFWA {
            get {
                // The text has a {0} placeholder, which makes it a composite format string. The
                // getter returns it unformatted, so callers must pass it through string.Format
                // with at least one argument. Every translation must keep {0}. A translation that
                // drops it loses the value silently, and one that adds {1} makes Format throw
                // FormatException when only one argument is given.
                return ResourceManager.GetString("SENT_BY_USER_TOKEN_FROM_LFWA", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to sentences of lowercase.
        /// </summary>
        internal static string SENTENCES_OF_LOWERCASE {
            get {
                return ResourceManager.GetString("SENTENCES_OF_LOWERCASE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        internal static string SERVER {
            get {
                return ResourceManager.GetString("SERVER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Repository Server doesn&apos;t have:
        ///{0}.
        /// </summary>
        internal static string SERVER_DO_NOT_HAVE_RM_FEATURE {
            get {
                // The neutral text has a line break before {0}, so the substituted value starts on
                // its own line. A single-line control shows the two parts run together or cut off.
                // Translations must keep the {0} placeholder.
                return ResourceManager.GetString("SERVER_DO_NOT_HAVE_RM_FEATURE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to retrieve server information..
        /// </summary>
        internal static string SERVER_INFORMATION_RETRIEVAL_ERROR {
            get {
                return ResourceManager.GetString("SERVER_INFORMATION_RETRIEVAL_ERROR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Could not load list of servers on the specified Mobility Server..
        /// </summary>
        internal static string SERVER_LIST_LOAD_FAILURE {
            get {
                return ResourceManager.GetString("SERVER_LIST_LOAD_FAILURE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server list is loading..
        /// </summary>
        internal static string SERVER_LIST_LOADING {
            get {
                return ResourceManager.GetString("SERVER_LIST_LOADING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server name.
        /// </summary>
        internal static string SERVER_NAME {
            get {
                return ResourceManager.GetString("SERVER_NAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The server name is not a fully qualified domain name Use the fully qualified domain name of the server instead..
        /// </summary>
        internal static string SERVER_NAME_IS_NOT_FQDN {
            get {
                return ResourceManager.GetString("SERVER_NAME_IS_NOT_FQDN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recommended setup is to use a fully qualified domain name that is on the same domain as this server..
        /// </summary>
        internal static string SERVER_NAME_IS_NOT_FQDN_WARNING {
            get {
                return ResourceManager.GetString("SERVER_NAME_IS_NOT_FQDN_WARNING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter the Repository Access Server serial number.
        /// </summary>
        internal static string SERVER_SERIAL_PROMPT_LOWERCASE {
            get {
                return ResourceManager.GetString("SERVER_SERIAL_PROMPT_LOWERCASE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server URL.
        /// </summary>
        internal static string SERVER_URL {
            get {
                return ResourceManager.GetString("SERVER_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Repository user name.
        /// </summary>
        internal static string SERVER_USER {
            get {
                return ResourceManager.GetString("SERVER_USER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to e.g. User1@domain.com, domain\User, or User1.
        /// </summary>
        internal static string SERVER_USER_HINT {
            get {
                return ResourceManager.GetString("SERVER_USER_HINT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Obnevio Repository Server version is not supporter by this version of Obnevio Mobility..
        /// </summary>
        internal static string SERVER_VERSION_NOT_SUPPORTED {
            get {
                return ResourceManager.GetString("SERVER_VERSION_NOT_SUPPORTED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} does not match the Mobility version {1}. .
        /// </summary>
        internal static string SERVER_WRONG_VERSION_ERROR_FORMATTER {
            get {
                // This is a two-argument format string. For example, string.Format(text, "A", "B")
                // gives "A does not match the Mobility version B. ", trailing space included.
                // Passing fewer than two arguments throws FormatException, and translations must
                // keep both {0} and {1}.
                return ResourceManager.GetString("SERVER_WRONG_VERSION_ERROR_FORMATTER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You session has expired..
        /// </summary>
        internal static string SESSION_TIMEOUT {
            get {
                return ResourceManager.GetString("SESSION_TIMEOUT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You session has expired. Please login again..
        /// </summary>
        internal static string SESSION_TIMEOUT_ERROR_RELOG_WARNING_FORMATTER {
            get {
                return ResourceManager.GetString("SESSION_TIMEOUT_ERROR_RELOG_WARNING_FORMATTER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set.
        /// </summary>
        internal static string SET {
            get {
                return ResourceManager.GetString("SET", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set a password.
        /// </summary>
        internal static string SET_A_PASSWORD {
            get {
                return ResourceManager.GetString("SET_A_PASSWORD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set a Share Expiration Date.
        /// </summary>
        internal static string SET_SHARE_EXPIRATION {
            get {
                return ResourceManager.GetString("SET_SHARE_EXPIRATION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This setting requires watermarks to be enabled..
        /// </summary>
        internal static string SETTING_REQUIRES_WATERMARKS_NOTE {
            get {
                return ResourceManager.GetString("SETTING_REQUIRES_WATERMARKS_NOTE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Settings.
        /// </summary>
        internal static string SETTINGS {
            get {
                return ResourceManager.GetString("SETTINGS", resourceCulture);
            }
        }

        /// <summary>
        /// Looks up the localized string stored under SETTINGS_CHANGE_READONLY_CONN_MSG.
        /// </summary>
        internal static string SETTINGS_CHANGE_READONLY_CONN_MSG {
            get {
                return ResourceManager.GetString("SETTINGS_CHANGE_READONLY_CONN_MSG", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Settings.
        /// </summary>
        internal static string SettingsViewHeader {
            get {
                // Unlike most keys here, this one is mixed case. ResourceManager matches names
                // case-sensitively unless its IgnoreCase is set, so a resource entry named
                // SETTINGSVIEWHEADER would not satisfy this lookup.
                return ResourceManager.GetString("SettingsViewHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to WebAccessMobile.
        /// </summary>
        internal static string SettingsViewTitle {
            get {
                // Also a mixed-case key, so the same case-sensitive matching applies. The value is
                // still looked up per culture, so a translation can replace the neutral title.
                return ResourceManager.GetString("SettingsViewTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Shape.
        /// </summary>
        internal static string SHAPE {
            get {
                return ResourceManager.GetString("SHAPE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Share the following item(s) via:.
        /// </summary>
        internal static string SHARE_VIA {
            get {
                return ResourceManager.GetString("SHARE_VIA", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shared Items.
        /// </summary>
        internal static string SHARED_ITEMS {
            get {
                return ResourceManager.GetString("SHARED_ITEMS", resourceCulture);
            }
        }

        /// <summary>
        /// Looks up the localized string stored under SHORT_FIELD_VALIDATOR_INVALID_MESSAGE. Its
        /// key differs from SHORT_STRING_FIELD_VALIDATOR_INVALID_MESSAGE, and the two are fetched
        /// separately.
        /// </summary>
        internal static string SHORT_FIELD_VALIDATOR_INVALID_MESSAGE {
            get {
                return ResourceManager.GetString("SHORT_FIELD_VALIDATOR_INVALID_MESSAGE", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to This value should contain an integer between -32768 and 32767..
        /// </summary>
        internal static string SHORT_STRING_FIELD_VALIDATOR_INVALID_MESSAGE {
            get {
                // The bounds -32768 and 32767 in the neutral text are short.MinValue and
                // short.MaxValue, the full System.Int16 range. They are literal text, not computed
                // from those constants, and this getter checks no value.
                return ResourceManager.GetString("SHORT_STRING_FIELD_VALIDATOR_INVALID_MESSAGE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shortcut.
        /// </summary>
        internal static string SHORTCUT {
            get {
                return ResourceManager.GetString("SHORTCUT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shortcut to.
        /// </summary>
        internal static string SHORTCUT_TO {
            get {
                return ResourceManager.GetString("SHORTCUT_TO", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shortcut to: {0}.
        /// </summary>
        internal static string SHORTCUT_TO_X_FORMATTER {
            get {
                // One-argument format string. For example, string.Format(text, "Invoices") gives
                // "Shortcut to: Invoices". Without an argument, Format throws FormatException.
                return ResourceManager.GetString("SHORTCUT_TO_X_FORMATTER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shortcuts (1).
        /// </summary>
        internal static string SHORTCUTS_FORMATTER {
            get {
                return ResourceManager.GetString("SHORTCUTS_FORMATTER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Include.
        /// </summary>
        internal static string SHOULD_INCLUDE_WALINK {
            get {
                return ResourceManager.GetString("SHOULD_INCLUDE_WALINK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Do not include.
        /// </summary>
        internal static string SHOULD_NOT_INCLUDE_WALINK {
            get {
                return ResourceManager.GetString("SHOULD_NOT_INCLUDE_WALINK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show.
        /// </summary>
        internal static string SHOW {
            get {
                return ResourceManager.GetString("SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show All.
        /// </summary>
        internal static string SHOW_ALL {
            get {
                return ResourceManager.GetString("SHOW_ALL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Annotation Properties.
        /// </summary>
        internal static string SHOW_ANNOTATION_PROPERTIES {
            get {
                return ResourceManager.GetString("SHOW_ANNOTATION_PROPERTIES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show annotations.
        /// </summary>
        internal static string SHOW_ANNOTATIONS {
            get {
                return ResourceManager.GetString("SHOW_ANNOTATIONS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show annotation(s) for.
        /// </summary>
        internal static string SHOW_ANNOTATIONS_FOR_PROMPT {
            get {
                return ResourceManager.GetString("SHOW_ANNOTATIONS_FOR_PROMPT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show annotations pane.
        /// </summary>
        internal static string SHOW_ANNOTATIONS_PANE {
            get {
                return ResourceManager.GetString("SHOW_ANNOTATIONS_PANE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show BPs.
        /// </summary>
        internal static string SHOW_BPS {
            get {
                return ResourceManager.GetString("SHOW_BPS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Changes.
        /// </summary>
        internal static string SHOW_CHANGES {
            get {
                return ResourceManager.GetString("SHOW_CHANGES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Fields.
        /// </summary>
        internal static string SHOW_FIELDS {
            get {
                return ResourceManager.GetString("SHOW_FIELDS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show/Hide Annotations.
        /// </summary>
        internal static string SHOW_HIDE_ANNOTATIONS {
            get {
                return ResourceManager.GetString("SHOW_HIDE_ANNOTATIONS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show image.
        /// </summary>
        internal static string SHOW_IMAGE {
            get {
                return ResourceManager.GetString("SHOW_IMAGE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Obnevio Mobile watermark in the Document Viewer.
        /// </summary>
        internal static string Show_Obnevio_Mobile_watermark_in_the_Document_Viewer {
            get {
                // This key contains spaces and differs from the property name, so the key cannot
                // be derived from the name. Renaming the property leaves the lookup unchanged.
                // Changing this string without renaming the neutral resource entry makes the
                // lookup return null in every culture. Renaming only the neutral entry makes the
                // other cultures fall back to the neutral text.
                return ResourceManager.GetString("Show Obnevio Mobile watermark in the Document Viewer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show latest only.
        /// </summary>
        internal static string SHOW_LATEST_ONLY {
            get {
                return ResourceManager.GetString("SHOW_LATEST_ONLY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show me how.
        /// </summary>
        internal static string SHOW_ME_HOW {
            get {
                return ResourceManager.GetString("SHOW_ME_HOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show metadata.
        /// </summary>
        internal static string SHOW_METADATA {
            get {
                return ResourceManager.GetString("SHOW_METADATA", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show search options.
        /// </summary>
        internal static string SHOW_SEARCH_OPTIONS {
            get {
                return ResourceManager.GetString("SHOW_SEARCH_OPTIONS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show text.
        /// </summary>
        internal static string SHOW_TEXT {
            get {
                return ResourceManager.GetString("SHOW_TEXT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show thumbnails.
        /// </summary>
        internal static string SHOW_THUMBNAILS {
            get {
                return ResourceManager.GetString("SHOW_THUMBNAILS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Watermark.
        /// </summary>
        internal static string SHOW_WATERMARK {
            get {
                return ResourceManager.GetString("SHOW_WATERMARK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Signature(s) in version: {0}.
        /// </summary>
        internal static string SIGCOUNT_IN_VERSION_FORMATTER {
            get {
                // One-argument format string. For example, string.Format(text, 3) gives
                // "Signature(s) in version: 3". Numbers are formatted with the current culture,
                // because string.Format without a provider uses it.
                return ResourceManager.GetString("SIGCOUNT_IN_VERSION_FORMATTER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sign.
        /// </summary>
        internal static string SIGN {
            get {
                return ResourceManager.GetString("SIGN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sign Document.
        /// </summary>
        internal static string SIGN_DOCUMENT {
            get {
                return ResourceManager.GetString("SIGN_DOCUMENT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Starts the signing process for this document..
        /// </summary>
        internal static string SIGN_DOCUMENT_EXPAND {
            get {
                return ResourceManager.GetString("SIGN_DOCUMENT_EXPAND", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Starts the signing process for this item..
        /// </summary>
        internal static string SIGN_EXPAND {
            get {
                return ResourceManager.GetString("SIGN_EXPAND", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to To digitally sign a document, select a version on the left then sign it on the right..
        /// </summary>
        internal static string SIGN_VERSION {
            get {
                return ResourceManager.GetString("SIGN_VERSION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Signature Count.
        /// </summary>
        internal static string SIGNATURE_COUNT {
            get {
                return ResourceManager.GetString("SIGNATURE_COUNT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Signature Details.
        /// </summary>
        internal static string SIGNATURE_DETAILS {
            get {
                return ResourceManager.GetString("SIGNATURE_DETAILS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Signature validation failure reason : {0}.
        /// </summary>
        internal static string SIGNATURE_FAILURE_REASON_FORMATTER {
            get {
                // One-argument format string. The neutral text puts a space before the colon, so
                // the result reads "reason : " followed by the substituted value.
                return ResourceManager.GetString("SIGNATURE_FAILURE_REASON_FORMATTER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} {1} that signed document is invalid. Sign the document again..
        /// </summary>
        internal static string SIGNATURE_VERIFICATION_INVALID_SIGNATURE_MSG {
            get {
                // Two-argument format string. {0} and {1} are written next to each other,
                // separated by one space, before the fixed sentence. Fewer than two arguments
                // throws FormatException, and a translation may put the two placeholders in a
                // different order.
                return ResourceManager.GetString("SIGNATURE_VERIFICATION_INVALID_SIGNATURE_MSG", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown.
        /// </summary>
        internal static string SIGNATURE_VERIFICATION_UNKNOWN {
            get {
                return ResourceManager.GetString("SIGNATURE_VERIFICATION_UNKNOWN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Your certificate policy does not trust the digital certificate that was used to provide this digital signature;the signer cannot be verified..
        /// </summary>
        internal static string SIGNATURE_VERIFICATION_UNTRUSTED_SIGNATURE {
            get {
                return ResourceManager.GetString("SIGNATURE_VERIFICATION_UNTRUSTED_SIGNATURE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Signatures.
        /// </summary>
        internal static string SIGNATURES {
            get {
                return ResourceManager.GetString("SIGNATURES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Signed.
        /// </summary>
        internal static string SIGNED {
            get {
                return ResourceManager.GetString("SIGNED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Signed by.
        /// </summary>
        internal static string SIGNED_BY {
            get {
                return ResourceManager.GetString("SIGNED_BY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Signed Date/Time.
        /// </summary>
        internal static string SIGNED_DATE_TIME {
            get {
                return ResourceManager.GetString("SIGNED_DATE_TIME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This version is signed..
        /// </summary>
        internal static string SIGNED_VERSION {
            get {
                return ResourceManager.GetString("SIGNED_VERSION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Digital Signing Windows Control cannot be installed on a 64-bit version of Internet Explorer. Please use a 32-bit version of Internet Explorer to install the signing control..
        /// </summary>
        internal static string SIGNING_NOT_SUPPORTED_ON_IE_X64 {
            get {
                return ResourceManager.GetString("SIGNING_NOT_SUPPORTED_ON_IE_X64", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Digital Signing control is only supported on Internet Explorer..
        /// </summary>
        internal static string SIGNING_TOOL_IE_ONLY {
            get {
                return ResourceManager.GetString("SIGNING_TOOL_IE_ONLY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Silver.
        /// </summary>
        internal static string SILVER {
            get {
                return ResourceManager.GetString("SILVER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to (since yesterday).
        /// </summary>
        internal static string SINCE_YESTERDAY {
            get {
                return ResourceManager.GetString("SINCE_YESTERDAY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Size.
        /// </summary>
        internal static string SIZE {
            get {
                return ResourceManager.GetString("SIZE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to some pages.
        /// </summary>
        internal static string SOME_PAGES {
            get {
                return ResourceManager.GetString("SOME_PAGES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Some selected records ({0}) are eligible for accession and some selected records ({1}) are not eligible for accession..
        /// </summary>
        internal static string SOME_RECORDS_ELIGIBLE_FOR_ACCESSION {
            get {
                // Two-argument format string: {0} is the eligible count and {1} the ineligible
                // count. For example, string.Format(text, 3, 2) gives "Some selected records (3)
                // are eligible for accession and some selected records (2) are not eligible for
                // accession.". Swapping the arguments swaps the meaning with no error.
                return ResourceManager.GetString("SOME_RECORDS_ELIGIBLE_FOR_ACCESSION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Some selected records ({0}) are eligible for destruction and some selected records ({1}) are not eligible for destruction..
        /// </summary>
        internal static string SOME_RECORDS_ELIGIBLE_FOR_DESTRUCTION {
            get {
                // Same argument order as the accession text, with {0} eligible and {1} not
                // eligible. For example, counts 5 and 0 give "(5) are eligible ... (0) are not
                // eligible". The text is chosen by key, and this getter does not check whether
                // either count is zero.
                return ResourceManager.GetString("SOME_RECORDS_ELIGIBLE_FOR_DESTRUCTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Some selected records ({0}) are eligible for disposition and some selected records ({1}) are not eligible for disposition..
        /// </summary>
        internal static string SOME_RECORDS_ELIGIBLE_FOR_DISPOSITION {
            get {
                // Same two-argument shape as the accession and destruction texts. Callers that
                // pick among the three by key must pass the counts in the same order for each.
                return ResourceManager.GetString("SOME_RECORDS_ELIGIBLE_FOR_DISPOSITION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sort Ascending.
        /// </summary>
        internal static string SORT_ASCENDING {
            get {
                return ResourceManager.GetString("SORT_ASCENDING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sort By This Column.
        /// </summary>
        internal static string SORT_BY_THIS_COLUMN {
            get {
                return ResourceManager.GetString("SORT_BY_THIS_COLUMN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sort Descending.
        /// </summary>
        internal static string SORT_DESCENDING {
            get {
                return ResourceManager.GetString("SORT_DESCENDING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Span percent should be between 1 and 100..
        /// </summary>
        internal static string SPAN_PERCENT_NOT_VALID_MSG {
            get {
                // The limits 1 and 100 exist only in the text. This getter does no range check, so
                // the message and the check that shows it have to be kept in step by hand.
                return ResourceManager.GetString("SPAN_PERCENT_NOT_VALID_MSG", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Specified Windows Group.
        /// </summary>
        internal static string SPECIFIED_WINDOWS_GROUP {
            get {
                return ResourceManager.GetString("SPECIFIED_WINDOWS_GROUP", resourceCulture);
            }
        }
    }
}
