namespace Obnevio.WebAccessMobileResources {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal partial class WebCommonStrings {
        
        internal static string NO_SEARCH_RESULTS_FOUND {
            get {
                return ResourceManager.GetString("NO_SEARCH_RESULTS_FOUND", resourceCulture);
            }
        }
        
        internal static string NO_SHARE_SELECTED {
            get {
                return ResourceManager.GetString("NO_SHARE_SELECTED", resourceCulture);
            }
        }
        
        internal static string NO_SIGNATURE_SUBJECT_SELECTED_ERROR {
            get {
                return ResourceManager.GetString("NO_SIGNATURE_SUBJECT_SELECTED_ERROR", resourceCulture);
            }
        }
        
        internal static string NO_STARTABLE_BUSINESS_PROCESS {
            get {
                return ResourceManager.GetString("NO_STARTABLE_BUSINESS_PROCESS", resourceCulture);
            }
        }
        
        internal static string NO_TEMPLATE_ASSIGNED {
            get {
                return ResourceManager.GetString("NO_TEMPLATE_ASSIGNED", resourceCulture);
            }
        }
        
        internal static string NO_TEXT_CHANGES_TO_DISCARD {
            get {
                return ResourceManager.GetString("NO_TEXT_CHANGES_TO_DISCARD", resourceCulture);
            }
        }
        
        internal static string NO_TEXT_DATA_AVAILABLE_FOR_EXPORT {
            get {
                return ResourceManager.GetString("NO_TEXT_DATA_AVAILABLE_FOR_EXPORT", resourceCulture);
            }
        }
        
        internal static string NO_VALID_SEARCH_CRITERIA_SPECIFIED {
            get {
                return ResourceManager.GetString("NO_VALID_SEARCH_CRITERIA_SPECIFIED", resourceCulture);
            }
        }
        
        internal static string NOLFDS {
            get {
                return ResourceManager.GetString("NOLFDS", resourceCulture);
            }
        }
        
        internal static string NON_VERSIONED {
            get {
                return ResourceManager.GetString("NON_VERSIONED", resourceCulture);
            }
        }
        
        internal static string NONE {
            get {
                return ResourceManager.GetString("NONE", resourceCulture);
            }
        }
        
        internal static string NONE_ASSIGNED {
            get {
                return ResourceManager.GetString("NONE_ASSIGNED", resourceCulture);
            }
        }
        
        internal static string NONE_PARENTHESES {
            get {
                return ResourceManager.GetString("NONE_PARENTHESES", resourceCulture);
            }
        }
        
        internal static string NOT_A_FOLDER {
            get {
                return ResourceManager.GetString("NOT_A_FOLDER", resourceCulture);
            }
        }
        
        internal static string NOT_APPLICABLE {
            get {
                return ResourceManager.GetString("NOT_APPLICABLE", resourceCulture);
            }
        }
        
        internal static string NOT_CONNECTED {
            get {
                return ResourceManager.GetString("NOT_CONNECTED", resourceCulture);
            }
        }
        
        internal static string NOT_IN {
            get {
                return ResourceManager.GetString("NOT_IN", resourceCulture);
            }
        }
        
        internal static string NOT_IN_LINK_GROUP {
            get {
                return ResourceManager.GetString("NOT_IN_LINK_GROUP", resourceCulture);
            }
        }
        
        internal static string NOT_INHERITED {
            get {
                return ResourceManager.GetString("NOT_INHERITED", resourceCulture);
            }
        }
        
        internal static string NOT_LOWERCASE {
            get {
                return ResourceManager.GetString("NOT_LOWERCASE", resourceCulture);
            }
        }
        
        internal static string NOT_SAVED {
            get {
                return ResourceManager.GetString("NOT_SAVED", resourceCulture);
            }
        }
        
        internal static string NOTE_INVALID_WAURL {
            get {
                return ResourceManager.GetString("NOTE_INVALID_WAURL", resourceCulture);
            }
        }
        
        internal static string NOTE_PROMPT {
            get {
                return ResourceManager.GetString("NOTE_PROMPT", resourceCulture);
            }
        }
        
        internal static string NULL_SESSION_OBJECT_AND_NO_HTTP_CONTEXT_SESSION_ERROR {
            get {
                return ResourceManager.GetString("NULL_SESSION_OBJECT_AND_NO_HTTP_CONTEXT_SESSION_ERROR", resourceCulture);
            }
        }
        
        internal static string NUMBER {
            get {
                return ResourceManager.GetString("NUMBER", resourceCulture);
            }
        }
        
        internal static string NUMBER_FIELD_VALIDATOR_INVALID_MESSAGE {
            get {
                return ResourceManager.GetString("NUMBER_FIELD_VALIDATOR_INVALID_MESSAGE", resourceCulture);
            }
        }
        
        internal static string OBJECT_IS_NOT_A_TRUSTEELISTITEM {
            get {
                return ResourceManager.GetString("OBJECT_IS_NOT_A_TRUSTEELISTITEM", resourceCulture);
            }
        }
        
        internal static string OBJECT_WITH_NAME_ALREADY_EXIST_FORMATTER_ERROR {
            get {
                return ResourceManager.GetString("OBJECT_WITH_NAME_ALREADY_EXIST_FORMATTER_ERROR", resourceCulture);
            }
        }
        
        internal static string OBJECT_WITH_THAT_NAME_ALREADY_EXISTS {
            get {
                return ResourceManager.GetString("OBJECT_WITH_THAT_NAME_ALREADY_EXISTS", resourceCulture);
            }
        }
        
        internal static string OCR_LANGS {
            get {
                return ResourceManager.GetString("OCR_LANGS", resourceCulture);
            }
        }
        
        internal static string OCR_LANGUAGES_DESCRIPTION {
            get {
                return ResourceManager.GetString("OCR_LANGUAGES_DESCRIPTION", resourceCulture);
            }
        }
        
        internal static string OCR_NO_PAGES {
            get {
                return ResourceManager.GetString("OCR_NO_PAGES", resourceCulture);
            }
        }
        
        internal static string OCR_NONE {
            get {
                return ResourceManager.GetString("OCR_NONE", resourceCulture);
            }
        }
        
        internal static string OF_LOWERCASE {
            get {
                return ResourceManager.GetString("OF_LOWERCASE", resourceCulture);
            }
        }
        
        internal static string OFFICEPLUGIN_NOT_SUPPORTED_ON_IE_X64 {
            get {
                return ResourceManager.GetString("OFFICEPLUGIN_NOT_SUPPORTED_ON_IE_X64", resourceCulture);
            }
        }
        
        internal static string OFFICEPLUGIN_PUBLISH_INTRODUCTION_THREE {
            get {
                return ResourceManager.GetString("OFFICEPLUGIN_PUBLISH_INTRODUCTION_THREE", resourceCulture);
            }
        }
        
        internal static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }
        
        internal static string OK_TO_SAVE_CANCEL_TO_DISCARD_MESSAGE {
            get {
                return ResourceManager.GetString("OK_TO_SAVE_CANCEL_TO_DISCARD_MESSAGE", resourceCulture);
            }
        }
        
        internal static string OLDER {
            get {
                return ResourceManager.GetString("OLDER", resourceCulture);
            }
        }
        
        internal static string OLIVE {
            get {
                return ResourceManager.GetString("OLIVE", resourceCulture);
            }
        }
        
        internal static string ONE_ANNOTATION_ADDED {
            get {
                return ResourceManager.GetString("ONE_ANNOTATION_ADDED", resourceCulture);
            }
        }
        
        internal static string ONE_ANNOTATION_CHANGED {
            get {
                return ResourceManager.GetString("ONE_ANNOTATION_CHANGED", resourceCulture);
            }
        }
        
        internal static string ONE_ANNOTATION_DELETED {
            get {
                return ResourceManager.GetString("ONE_ANNOTATION_DELETED", resourceCulture);
            }
        }
        
        internal static string ONE_DRIVE {
            get {
                return ResourceManager.GetString("ONE_DRIVE", resourceCulture);
            }
        }
        
        internal static string ONE_FIELD_ADDED {
            get {
                return ResourceManager.GetString("ONE_FIELD_ADDED", resourceCulture);
            }
        }
        
        internal static string ONE_FIELD_CHANGED {
            get {
                return ResourceManager.GetString("ONE_FIELD_CHANGED", resourceCulture);
            }
        }
        
        internal static string ONE_FIELD_DELETED {
            get {
                return ResourceManager.GetString("ONE_FIELD_DELETED", resourceCulture);
            }
        }
        
        internal static string ONE_PAGE_ADDED {
            get {
                return ResourceManager.GetString("ONE_PAGE_ADDED", resourceCulture);
            }
        }
        
        internal static string ONE_PAGE_DELETED {
            get {
                return ResourceManager.GetString("ONE_PAGE_DELETED", resourceCulture);
            }
        }
        
        internal static string ONE_PAGE_WITH_ANNOTATIONS_ADDED {
            get {
                return ResourceManager.GetString("ONE_PAGE_WITH_ANNOTATIONS_ADDED", resourceCulture);
            }
        }
        
        internal static string ONE_PAGE_WITH_ANNOTATIONS_CHANGED {
            get {
                return ResourceManager.GetString("ONE_PAGE_WITH_ANNOTATIONS_CHANGED", resourceCulture);
            }
        }
        
        internal static string ONE_PAGE_WITH_ANNOTATIONS_DELETED {
            get {
                return ResourceManager.GetString("ONE_PAGE_WITH_ANNOTATIONS_DELETED", resourceCulture);
            }
        }
        
        internal static string ONE_PAGE_WITH_IMAGE_CHANGED {
            get {
                return ResourceManager.GetString("ONE_PAGE_WITH_IMAGE_CHANGED", resourceCulture);
            }
        }
        
        internal static string ONE_PAGE_WITH_TEXT_CHANGED {
            get {
                return ResourceManager.GetString("ONE_PAGE_WITH_TEXT_CHANGED", resourceCulture);
            }
        }
        
        internal static string ONLY_FOLDERS_OR_DOCUMENTS_ARE_CURRENTLY_SUPPORTED {
            get {
                return ResourceManager.GetString("ONLY_FOLDERS_OR_DOCUMENTS_ARE_CURRENTLY_SUPPORTED", resourceCulture);
            }
        }
        
        internal static string ONLY_SUPPORTED_ON_THE_ACTIVE_LISTING_EXCEPTION {
            get {
                return ResourceManager.GetString("ONLY_SUPPORTED_ON_THE_ACTIVE_LISTING_EXCEPTION", resourceCulture);
            }
        }
        
        internal static string OPACITY {
            get {
                return ResourceManager.GetString("OPACITY", resourceCulture);
            }
        }
        
        internal static string OPACITY_PCT {
            get {
                return ResourceManager.GetString("OPACITY_PCT", resourceCulture);
            }
        }
        
        internal static string OPACITY_VALUE_INVALID {
            get {
                return ResourceManager.GetString("OPACITY_VALUE_INVALID", resourceCulture);
            }
        }
        
        internal static string OPEN {
            get {
                return ResourceManager.GetString("OPEN", resourceCulture);
            }
        }
        
        internal static string OPEN_CONTAINING_FOLDER {
            get {
                return ResourceManager.GetString("OPEN_CONTAINING_FOLDER", resourceCulture);
            }
        }
        
        internal static string OPEN_ELECTRONIC_FILE {
            get {
                return ResourceManager.GetString("OPEN_ELECTRONIC_FILE", resourceCulture);
            }
        }
        
        internal static string OPEN_FILE {
            get {
                return ResourceManager.GetString("OPEN_FILE", resourceCulture);
            }
        }
        
        internal static string OPEN_FOLDER_USING_WEBDAV {
            get {
                return ResourceManager.GetString("OPEN_FOLDER_USING_WEBDAV", resourceCulture);
            }
        }
        
        internal static string OPEN_PAGE {
            get {
                return ResourceManager.GetString("OPEN_PAGE", resourceCulture);
            }
        }
        
        internal static string OPEN_PAGES {
            get {
                return ResourceManager.GetString("OPEN_PAGES", resourceCulture);
            }
        }
        
        internal static string OPERATION_FAILED {
            get {
                return ResourceManager.GetString("OPERATION_FAILED", resourceCulture);
            }
        }
        
        internal static string OPERATION_TRUNCATED_MSG {
            get {
                return ResourceManager.GetString("OPERATION_TRUNCATED_MSG", resourceCulture);
            }
        }
        
        internal static string OPTIONAL_WATERMARK {
            get {
                return ResourceManager.GetString("OPTIONAL_WATERMARK", resourceCulture);
            }
        }
        
        internal static string OR_LOWERCASE {
            get {
                return ResourceManager.GetString("OR_LOWERCASE", resourceCulture);
            }
        }
        
        internal static string ORANGE {
            get {
                return ResourceManager.GetString("ORANGE", resourceCulture);
            }
        }
        
        internal static string ORGANIZATION {
            get {
                return ResourceManager.GetString("ORGANIZATION", resourceCulture);
            }
        }
        
        internal static string ORIGINAL_ERROR_PROMPT {
            get {
                return ResourceManager.GetString("ORIGINAL_ERROR_PROMPT", resourceCulture);
            }
        }
        
        internal static string OTHER_FOLDER_EXPAND {
            get {
                return ResourceManager.GetString("OTHER_FOLDER_EXPAND", resourceCulture);
            }
        }
        
        internal static string OWNED_BY {
            get {
                return ResourceManager.GetString("OWNED_BY", resourceCulture);
            }
        }
        
        internal static string PAGE {
            get {
                return ResourceManager.GetString("PAGE", resourceCulture);
            }
        }
        
        internal static string PAGE_FORMATTER {
            get {
                return ResourceManager.GetString("PAGE_FORMATTER", resourceCulture);
            }
        }
        
        internal static string PAGE_HEIGHT {
            get {
                return ResourceManager.GetString("PAGE_HEIGHT", resourceCulture);
            }
        }
        
        internal static string PAGE_IS_BLANK {
            get {
                return ResourceManager.GetString("PAGE_IS_BLANK", resourceCulture);
            }
        }
        
        internal static string PAGE_NUMBER {
            get {
                return ResourceManager.GetString("PAGE_NUMBER", resourceCulture);
            }
        }
        
        internal static string PAGE_OPERATION_FAILED {
            get {
                return ResourceManager.GetString("PAGE_OPERATION_FAILED", resourceCulture);
            }
        }
        
        internal static string PAGE_RANGE_CANNOT_CONTAIN_ZERO {
            get {
                return ResourceManager.GetString("PAGE_RANGE_CANNOT_CONTAIN_ZERO", resourceCulture);
            }
        }
        
        internal static string PAGE_RANGE_EXCEEDED {
            get {
                return ResourceManager.GetString("PAGE_RANGE_EXCEEDED", resourceCulture);
            }
        }
        
        internal static string PAGE_RANGE_INVALID {
            get {
                return ResourceManager.GetString("PAGE_RANGE_INVALID", resourceCulture);
            }
        }
        
        internal static string PAGE_WIDTH {
            get {
                return ResourceManager.GetString("PAGE_WIDTH", resourceCulture);
            }
        }
        
        internal static string PAGES {
            get {
                return ResourceManager.GetString("PAGES", resourceCulture);
            }
        }
        
        internal static string PAGES_EXPORT_IMAGE_NO_DATA {
            get {
                return ResourceManager.GetString("PAGES_EXPORT_IMAGE_NO_DATA", resourceCulture);
            }
        }
        
        internal static string PAGES_LOWERCASE {
            get {
                return ResourceManager.GetString("PAGES_LOWERCASE", resourceCulture);
            }
        }
        
        internal static string PAGES_MOVE_FAILED {
            get {
                return ResourceManager.GetString("PAGES_MOVE_FAILED", resourceCulture);
            }
        }
        
        internal static string PAGES_PROMPT {
            get {
                return ResourceManager.GetString("PAGES_PROMPT", resourceCulture);
            }
        }
        
        internal static string PAN {
            get {
                return ResourceManager.GetString("PAN", resourceCulture);
            }
        }
        
        internal static string PAN_TOOL {
            get {
                return ResourceManager.GetString("PAN_TOOL", resourceCulture);
            }
        }
        
        internal static string PARAGRAPHS_OF_LOWERCASE {
            get {
                return ResourceManager.GetString("PARAGRAPHS_OF_LOWERCASE", resourceCulture);
            }
        }
        
        internal static string PARTIAL_ACCESSION {
            get {
                return ResourceManager.GetString("PARTIAL_ACCESSION", resourceCulture);
            }
        }
        
        internal static string PARTIAL_DESTRUCTION {
            get {
                return ResourceManager.GetString("PARTIAL_DESTRUCTION", resourceCulture);
            }
        }
        
        internal static string PARTICIPANT {
            get {
                return ResourceManager.GetString("PARTICIPANT", resourceCulture);
            }
        }
        
        internal static string PARTICIPANTS {
            get {
                return ResourceManager.GetString("PARTICIPANTS", resourceCulture);
            }
        }
        
        internal static string PASSWORD {
            get {
                return ResourceManager.GetString("PASSWORD", resourceCulture);
            }
        }
        
        internal static string PASSWORD_EXPIRED_EXCEPTION_WARNING {
            get {
                return ResourceManager.GetString("PASSWORD_EXPIRED_EXCEPTION_WARNING", resourceCulture);
            }
        }
        
        internal static string PASSWORD_HEADER {
            get {
                return ResourceManager.GetString("PASSWORD_HEADER", resourceCulture);
            }
        }
        
        internal static string PASTE {
            get {
                return ResourceManager.GetString("PASTE", resourceCulture);
            }
        }
        
        internal static string PASTE_FOLDER_ONLY {
            get {
                return ResourceManager.GetString("PASTE_FOLDER_ONLY", resourceCulture);
            }
        }
        
        internal static string PASTE_OPERATION_INVALID {
            get {
                return ResourceManager.GetString("PASTE_OPERATION_INVALID", resourceCulture);
            }
        }
        
        internal static string PASTE_PAGE {
            get {
                return ResourceManager.GetString("PASTE_PAGE", resourceCulture);
            }
        }
        
        internal static string PASTE_SC_INTO_DOCUMENT_ERROR {
            get {
                return ResourceManager.GetString("PASTE_SC_INTO_DOCUMENT_ERROR", resourceCulture);
            }
        }
        
        internal static string PASTE_SHORTCUT {
            get {
                return ResourceManager.GetString("PASTE_SHORTCUT", resourceCulture);
            }
        }
        
        internal static string PATH {
            get {
                return ResourceManager.GetString("PATH", resourceCulture);
            }
        }
        
        internal static string PENCIL {
            get {
                return ResourceManager.GetString("PENCIL", resourceCulture);
            }
        }
        
        internal static string PERM_DELETE_EFILE_CONFIRM {
            get {
                return ResourceManager.GetString("PERM_DELETE_EFILE_CONFIRM", resourceCulture);
            }
        }
        
        internal static string PERMANENT_RECORDS {
            get {
                return ResourceManager.GetString("PERMANENT_RECORDS", resourceCulture);
            }
        }
        
        internal static string PERMANENTLY_DELETE_PAGE_X_FORMATTER {
            get {
                return ResourceManager.GetString("PERMANENTLY_DELETE_PAGE_X_FORMATTER", resourceCulture);
            }
        }
        
        internal static string PERMANENTLY_DELETE_PAGES_X_FORMATTER {
            get {
                return ResourceManager.GetString("PERMANENTLY_DELETE_PAGES_X_FORMATTER", resourceCulture);
            }
        }
        
        internal static string PERMANENTLY_REMOVE_ENTRY_PLURAL_FORMATTER {
            get {
                return ResourceManager.GetString("PERMANENTLY_REMOVE_ENTRY_PLURAL_FORMATTER", resourceCulture);
            }
        }
        
        internal static string PERMANENTLY_REMOVE_ENTRY_SINGULAR_FORMATTER {
            get {
                return ResourceManager.GetString("PERMANENTLY_REMOVE_ENTRY_SINGULAR_FORMATTER", resourceCulture);
            }
        }
        
        internal static string PERMANENTLY_REMOVE_SHORTCUT_ENTRIES_FORMATTER {
            get {
                return ResourceManager.GetString("PERMANENTLY_REMOVE_SHORTCUT_ENTRIES_FORMATTER", resourceCulture);
            }
        }
        
        internal static string PERMANTELY_DELETE_FORMATTER {
            get {
                return ResourceManager.GetString("PERMANTELY_DELETE_FORMATTER", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DENIED_6317_ERROR {
            get {
                return ResourceManager.GetString("PERMISSION_DENIED_6317_ERROR", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DENIED_9013_ERROR {
            get {
                return ResourceManager.GetString("PERMISSION_DENIED_9013_ERROR", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_ADA {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_ADA", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_ANN {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_ANN", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_BRS {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_BRS", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_CLS {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_CLS", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_COW {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_COW", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_CRD {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_CRD", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_CRF {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_CRF", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_DEL {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_DEL", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_DPG {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_DPG", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_EVT {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_EVT", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_FRZ {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_FRZ", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_MCN {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_MCN", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_RAC {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_RAC", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_REA {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_REA", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_RED {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_RED", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_REN {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_REN", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_SAN {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_SAN", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_SRD {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_SRD", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_WAC {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_WAC", resourceCulture);
            }
        }
        
        internal static string PERMISSION_DESCRIPTION_WME {
            get {
                return ResourceManager.GetString("PERMISSION_DESCRIPTION_WME", resourceCulture);
            }
        }
        
        internal static string PHRASE_LOWERCASE {
            get {
                return ResourceManager.GetString("PHRASE_LOWERCASE", resourceCulture);
            }
        }
        
        internal static string PINK {
            get {
                return ResourceManager.GetString("PINK", resourceCulture);
            }
        }
        
        internal static string PLEASE_CHOOSE_A_NEW_STAMP_NAME {
            get {
                return ResourceManager.GetString("PLEASE_CHOOSE_A_NEW_STAMP_NAME", resourceCulture);
            }
        }
        
        internal static string PLEASE_ENTER_A_DOCUMENT_NAME {
            get {
                return ResourceManager.GetString("PLEASE_ENTER_A_DOCUMENT_NAME", resourceCulture);
            }
        }
        
        internal static string PLEASE_SELECT_A_VALID_FOLDER {
            get {
                return ResourceManager.GetString("PLEASE_SELECT_A_VALID_FOLDER", resourceCulture);
            }
        }
        
        internal static string PLEASE_SELECT_ANOTHER_FOLDER {
            get {
                return ResourceManager.GetString("PLEASE_SELECT_ANOTHER_FOLDER", resourceCulture);
            }
        }
        
        internal static string PLEASE_SELECT_VALID_ENTRIES {
            get {
                return ResourceManager.GetString("PLEASE_SELECT_VALID_ENTRIES", resourceCulture);
            }
        }
        
        internal static string POINTER {
            get {
                return ResourceManager.GetString("POINTER", resourceCulture);
            }
        }
        
        internal static string POLYGON {
            get {
                return ResourceManager.GetString("POLYGON", resourceCulture);
            }
        }
        
        internal static string POP_OUT {
            get {
                return ResourceManager.GetString("POP_OUT", resourceCulture);
            }
        }
        
        internal static string PREVIEW {
            get {
                return ResourceManager.GetString("PREVIEW", resourceCulture);
            }
        }
        
        internal static string PREVIEW_COULD_NOT_BE_LOADED {
            get {
                return ResourceManager.GetString("PREVIEW_COULD_NOT_BE_LOADED", resourceCulture);
            }
        }
        
        internal static string PREVIOUS_DOCUMENT {
            get {
                return ResourceManager.GetString("PREVIOUS_DOCUMENT", resourceCulture);
            }
        }
        
        internal static string PREVIOUS_HIT {
            get {
                return ResourceManager.GetString("PREVIOUS_HIT", resourceCulture);
            }
        }
        
        internal static string PREVIOUS_PAGE {
            get {
                return ResourceManager.GetString("PREVIOUS_PAGE", resourceCulture);
            }
        }
        
        internal static string PREVIOUS_PAGE_ACTION_NOT_SUPPORTED_FIRST_DOCUMENT {
            get {
                return ResourceManager.GetString("PREVIOUS_PAGE_ACTION_NOT_SUPPORTED_FIRST_DOCUMENT", resourceCulture);
            }
        }
        
        internal static string PRINT_FILE_PLAN_DISPOSITION_INSTRUCTION {
            get {
                return ResourceManager.GetString("PRINT_FILE_PLAN_DISPOSITION_INSTRUCTION", resourceCulture);
            }
        }
        
        internal static string PRINT_FOLDER_CONTENTS {
            get {
                return ResourceManager.GetString("PRINT_FOLDER_CONTENTS", resourceCulture);
            }
        }
        
        internal static string PRINT_METADATA_SUMMARY {
            get {
                return ResourceManager.GetString("PRINT_METADATA_SUMMARY", resourceCulture);
            }
        }
        
        internal static string PRIORITY {
            get {
                return ResourceManager.GetString("PRIORITY", resourceCulture);
            }
        }
        
        internal static string PROCESSING_PROMPT {
            get {
                return ResourceManager.GetString("PROCESSING_PROMPT", resourceCulture);
            }
        }
        
        internal static string PROFILE {
            get {
                return ResourceManager.GetString("PROFILE", resourceCulture);
            }
        }
        
        internal static string PROFILE_BLANK_PROFILE_NAME_ERROR {
            get {
                return ResourceManager.GetString("PROFILE_BLANK_PROFILE_NAME_ERROR", resourceCulture);
            }
        }
        
        internal static string PROFILE_BLANK_PROFILE_NAME_ERROR_TWO {
            get {
                return ResourceManager.GetString("PROFILE_BLANK_PROFILE_NAME_ERROR_TWO", resourceCulture);
            }
        }
        
        internal static string PROFILE_NAME_GT_LT_NOT_ALLOWED {
            get {
                return ResourceManager.GetString("PROFILE_NAME_GT_LT_NOT_ALLOWED", resourceCulture);
            }
        }
        
        internal static string PROFILE_NEW_PROFILE_NAME_ALREADY_EXIST_ERROR {
            get {
                return ResourceManager.GetString("PROFILE_NEW_PROFILE_NAME_ALREADY_EXIST_ERROR", resourceCulture);
            }
        }
        
        internal static string PROFILE_OLD_PROFILE_NAME_DOES_NOT_EXIST_ERROR {
            get {
                return ResourceManager.GetString("PROFILE_OLD_PROFILE_NAME_DOES_NOT_EXIST_ERROR", resourceCulture);
            }
        }
        
        internal static string PROFILE_UNABLE_TO_CHANGE_PROFILE_NAME_ERROR {
            get {
                return ResourceManager.GetString("PROFILE_UNABLE_TO_CHANGE_PROFILE_NAME_ERROR", resourceCulture);
            }
        }
        
        internal static string PROJECTED_CUTOFF_ELIGIBILIT {
            get {
                return ResourceManager.GetString("PROJECTED_CUTOFF_ELIGIBILIT", resourceCulture);
            }
        }
        
        internal static string PROMPT_FOR_CREDENTIALS_TO_DOMAIN {
            get {
                return ResourceManager.GetString("PROMPT_FOR_CREDENTIALS_TO_DOMAIN", resourceCulture);
            }
        }
        
        internal static string PROPERTIES {
            get {
                return ResourceManager.GetString("PROPERTIES", resourceCulture);
            }
        }
        
        internal static string PURGE {
            get {
                return ResourceManager.GetString("PURGE", resourceCulture);
            }
        }
        
        internal static string PURGE_ALL_ENTRIES {
            get {
                return ResourceManager.GetString("PURGE_ALL_ENTRIES", resourceCulture);
            }
        }
        
        internal static string PURGE_ALL_FAILED {
            get {
                return ResourceManager.GetString("PURGE_ALL_FAILED", resourceCulture);
            }
        }
        
        internal static string PURGE_FAILED {
            get {
                return ResourceManager.GetString("PURGE_FAILED", resourceCulture);
            }
        }
        
        internal static string PURPLE {
            get {
                return ResourceManager.GetString("PURPLE", resourceCulture);
            }
        }
        
        internal static string PUT_UNDER_VERSION_CONTROL {
            get {
                return ResourceManager.GetString("PUT_UNDER_VERSION_CONTROL", resourceCulture);
            }
        }
        
        internal static string QUALITY_FACTOR {
            get {
                return ResourceManager.GetString("QUALITY_FACTOR", resourceCulture);
            }
        }
        
        internal static string QUICK_JUMP_PROMPT_MSG {
            get {
                return ResourceManager.GetString("QUICK_JUMP_PROMPT_MSG", resourceCulture);
            }
        }
        
        internal static string QUICK_PRINT {
            get {
                return ResourceManager.GetString("QUICK_PRINT", resourceCulture);
            }
        }
        
        internal static string QUICK_SEARCH {
            get {
                return ResourceManager.GetString("QUICK_SEARCH", resourceCulture);
            }
        }
        
        internal static string QUOTATION_AND_QUESTION_MARK {
            get {
                return ResourceManager.GetString("QUOTATION_AND_QUESTION_MARK", resourceCulture);
            }
        }
        
        internal static string RANGE {
            get {
                return ResourceManager.GetString("RANGE", resourceCulture);
            }
        }
        
        internal static string REASON {
            get {
                return ResourceManager.GetString("REASON", resourceCulture);
            }
        }
        
        internal static string RECEIVER_UNKNOWN_COMMAND {
            get {
                return ResourceManager.GetString("RECEIVER_UNKNOWN_COMMAND", resourceCulture);
            }
        }
    }
}
