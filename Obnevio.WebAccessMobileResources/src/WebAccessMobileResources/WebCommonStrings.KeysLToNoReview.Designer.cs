namespace Obnevio.WebAccessMobileResources {
    internal partial class WebCommonStrings {
        
        internal static string LF_MOBILE_REDIRECT_DESCRIBE {
            get {
                return ResourceManager.GetString("LF_MOBILE_REDIRECT_DESCRIBE", resourceCulture);
            }
        }
        
        internal static string LF_MOBILE_REDIRECT_TITLE {
            get {
                return ResourceManager.GetString("LF_MOBILE_REDIRECT_TITLE", resourceCulture);
            }
        }
        
        internal static string LFDS {
            get {
                return ResourceManager.GetString("LFDS", resourceCulture);
            }
        }
        
        internal static string LFDS_ACCOUNTS {
            get {
                return ResourceManager.GetString("LFDS_ACCOUNTS", resourceCulture);
            }
        }
        
        internal static string LFDS_AUTH {
            get {
                return ResourceManager.GetString("LFDS_AUTH", resourceCulture);
            }
        }
        
        internal static string LFDS_TRUSTEE_NAME_EMPTY_ERROR {
            get {
                return ResourceManager.GetString("LFDS_TRUSTEE_NAME_EMPTY_ERROR", resourceCulture);
            }
        }
        
        internal static string LFMOBILE_8 {
            get {
                return ResourceManager.GetString("LFMOBILE_8", resourceCulture);
            }
        }
        
        internal static string LICENSE_EXPIRED {
            get {
                return ResourceManager.GetString("LICENSE_EXPIRED", resourceCulture);
            }
        }
        
        internal static string LICENSE_FILE_DOES_NOT_ALLOW_CONNECTION_TO_SERVER {
            get {
                return ResourceManager.GetString("LICENSE_FILE_DOES_NOT_ALLOW_CONNECTION_TO_SERVER", resourceCulture);
            }
        }
        
        internal static string LICENSE_FILE_INCORRECT_VERSION {
            get {
                return ResourceManager.GetString("LICENSE_FILE_INCORRECT_VERSION", resourceCulture);
            }
        }
        
        internal static string LICENSE_FILE_MISMATCHED_HOST_FINGERPRINT {
            get {
                return ResourceManager.GetString("LICENSE_FILE_MISMATCHED_HOST_FINGERPRINT", resourceCulture);
            }
        }
        
        internal static string LICENSE_KEY {
            get {
                return ResourceManager.GetString("LICENSE_KEY", resourceCulture);
            }
        }
        
        internal static string LICENSE_READER_EXCEPTION {
            get {
                return ResourceManager.GetString("LICENSE_READER_EXCEPTION", resourceCulture);
            }
        }
        
        internal static string LICENSING_SITE {
            get {
                return ResourceManager.GetString("LICENSING_SITE", resourceCulture);
            }
        }
        
        internal static string LIGHT_BLUE {
            get {
                return ResourceManager.GetString("LIGHT_BLUE", resourceCulture);
            }
        }
        
        internal static string LIME {
            get {
                return ResourceManager.GetString("LIME", resourceCulture);
            }
        }
        
        internal static string LIMIT_SEARCH_RESULTS_HEADER {
            get {
                return ResourceManager.GetString("LIMIT_SEARCH_RESULTS_HEADER", resourceCulture);
            }
        }
        
        internal static string LINE {
            get {
                return ResourceManager.GetString("LINE", resourceCulture);
            }
        }
        
        internal static string LINE_STYLE {
            get {
                return ResourceManager.GetString("LINE_STYLE", resourceCulture);
            }
        }
        
        internal static string LINK {
            get {
                return ResourceManager.GetString("LINK", resourceCulture);
            }
        }
        
        internal static string LINK_GROUP_ONLY_APPLY_TO_LATEST_VERSION {
            get {
                return ResourceManager.GetString("LINK_GROUP_ONLY_APPLY_TO_LATEST_VERSION", resourceCulture);
            }
        }
        
        internal static string LINKED_ANNOTATION_BOX_EMPTY_TEXT_MESSAGE_ERROR_ONE {
            get {
                return ResourceManager.GetString("LINKED_ANNOTATION_BOX_EMPTY_TEXT_MESSAGE_ERROR_ONE", resourceCulture);
            }
        }
        
        internal static string LINKED_ANNOTATION_BOX_EMPTY_TEXT_MESSAGE_ERROR_TWO {
            get {
                return ResourceManager.GetString("LINKED_ANNOTATION_BOX_EMPTY_TEXT_MESSAGE_ERROR_TWO", resourceCulture);
            }
        }
        
        internal static string LINKED_DOCUMENTS {
            get {
                return ResourceManager.GetString("LINKED_DOCUMENTS", resourceCulture);
            }
        }
        
        internal static string LINKED_GROUP {
            get {
                return ResourceManager.GetString("LINKED_GROUP", resourceCulture);
            }
        }
        
        internal static string LINKED_GROUPS {
            get {
                return ResourceManager.GetString("LINKED_GROUPS", resourceCulture);
            }
        }
        
        internal static string LINKED_GROUPS_CONTROL_MODIFY_PROMPT {
            get {
                return ResourceManager.GetString("LINKED_GROUPS_CONTROL_MODIFY_PROMPT", resourceCulture);
            }
        }
        
        internal static string LINKED_GROUPS_CONTROL_REMOVE_FROM_GROUP_QUESTION_FORMATTER {
            get {
                return ResourceManager.GetString("LINKED_GROUPS_CONTROL_REMOVE_FROM_GROUP_QUESTION_FORMATTER", resourceCulture);
            }
        }
        
        internal static string LINKGROUP_DOC_NOT_VERSIONED_PROMPT {
            get {
                return ResourceManager.GetString("LINKGROUP_DOC_NOT_VERSIONED_PROMPT", resourceCulture);
            }
        }
        
        internal static string LINKS {
            get {
                return ResourceManager.GetString("LINKS", resourceCulture);
            }
        }
        
        internal static string LINKS_ONLY_APPLY_TO_LATEST_VERSION {
            get {
                return ResourceManager.GetString("LINKS_ONLY_APPLY_TO_LATEST_VERSION", resourceCulture);
            }
        }
        
        internal static string LIST {
            get {
                return ResourceManager.GetString("LIST", resourceCulture);
            }
        }
        
        internal static string LL_CRITICAL {
            get {
                return ResourceManager.GetString("LL_CRITICAL", resourceCulture);
            }
        }
        
        internal static string LL_DEBUG {
            get {
                return ResourceManager.GetString("LL_DEBUG", resourceCulture);
            }
        }
        
        internal static string LL_IMPORTANT {
            get {
                return ResourceManager.GetString("LL_IMPORTANT", resourceCulture);
            }
        }
        
        internal static string LL_INFORMATIONAL {
            get {
                return ResourceManager.GetString("LL_INFORMATIONAL", resourceCulture);
            }
        }
        
        internal static string LL_NONE {
            get {
                return ResourceManager.GetString("LL_NONE", resourceCulture);
            }
        }
        
        internal static string LOADING {
            get {
                return ResourceManager.GetString("LOADING", resourceCulture);
            }
        }
        
        internal static string LOADING_ANNOTATIONS {
            get {
                return ResourceManager.GetString("LOADING_ANNOTATIONS", resourceCulture);
            }
        }
        
        internal static string LOADING_EXPAND {
            get {
                return ResourceManager.GetString("LOADING_EXPAND", resourceCulture);
            }
        }
        
        internal static string LOCAL_ADMINS {
            get {
                return ResourceManager.GetString("LOCAL_ADMINS", resourceCulture);
            }
        }
        
        internal static string LOCATION {
            get {
                return ResourceManager.GetString("LOCATION", resourceCulture);
            }
        }
        
        internal static string LOCKED_BY {
            get {
                return ResourceManager.GetString("LOCKED_BY", resourceCulture);
            }
        }
        
        internal static string LOG_IN_AS {
            get {
                return ResourceManager.GetString("LOG_IN_AS", resourceCulture);
            }
        }
        
        internal static string LOG_OUT {
            get {
                return ResourceManager.GetString("LOG_OUT", resourceCulture);
            }
        }
        
        internal static string LOG_OUT_ALL_RESPOSITORIES {
            get {
                return ResourceManager.GetString("LOG_OUT_ALL_RESPOSITORIES", resourceCulture);
            }
        }
        
        internal static string LOGGING {
            get {
                return ResourceManager.GetString("LOGGING", resourceCulture);
            }
        }
        
        internal static string LOGIN {
            get {
                return ResourceManager.GetString("LOGIN", resourceCulture);
            }
        }
        
        internal static string LOGIN_FAILED {
            get {
                return ResourceManager.GetString("LOGIN_FAILED", resourceCulture);
            }
        }
        
        internal static string LOGIN_PROMPT_SHORT {
            get {
                return ResourceManager.GetString("LOGIN_PROMPT_SHORT", resourceCulture);
            }
        }
        
        internal static string LONG_FIELD_VALIDATOR_INVALID_MESSAGE {
            get {
                return ResourceManager.GetString("LONG_FIELD_VALIDATOR_INVALID_MESSAGE", resourceCulture);
            }
        }
        
        internal static string LONG_INTEGER {
            get {
                return ResourceManager.GetString("LONG_INTEGER", resourceCulture);
            }
        }
        
        internal static string LONG_STRING_FIELD_VALIDATOR_INVALID_MESSAGE {
            get {
                return ResourceManager.GetString("LONG_STRING_FIELD_VALIDATOR_INVALID_MESSAGE", resourceCulture);
            }
        }
        
        internal static string LONG_STRING_FIELD_VALIDATOR_INVALID_MESSAGE_LENGTH_FORMATTER {
            get {
                return ResourceManager.GetString("LONG_STRING_FIELD_VALIDATOR_INVALID_MESSAGE_LENGTH_FORMATTER", resourceCulture);
            }
        }
        
        internal static string MANAGE_SAVED_SEARCHES_EXPAND {
            get {
                return ResourceManager.GetString("MANAGE_SAVED_SEARCHES_EXPAND", resourceCulture);
            }
        }
        
        internal static string MANAGEMENT_ACTIVE_EXPIRED_SHARES {
            get {
                return ResourceManager.GetString("MANAGEMENT_ACTIVE_EXPIRED_SHARES", resourceCulture);
            }
        }
        
        internal static string MANAGEMENT_ACTIVE_SHARES {
            get {
                return ResourceManager.GetString("MANAGEMENT_ACTIVE_SHARES", resourceCulture);
            }
        }
        
        internal static string MANAGEMENT_ALL {
            get {
                return ResourceManager.GetString("MANAGEMENT_ALL", resourceCulture);
            }
        }
        
        internal static string MANAGEMENT_DATETIME_SHARED {
            get {
                return ResourceManager.GetString("MANAGEMENT_DATETIME_SHARED", resourceCulture);
            }
        }
        
        internal static string MANAGEMENT_DOCUMENT_NAMES {
            get {
                return ResourceManager.GetString("MANAGEMENT_DOCUMENT_NAMES", resourceCulture);
            }
        }
        
        internal static string MANAGEMENT_EXPIRATION_TIME {
            get {
                return ResourceManager.GetString("MANAGEMENT_EXPIRATION_TIME", resourceCulture);
            }
        }
        
        internal static string MANAGEMENT_EXPIRED_SHARES {
            get {
                return ResourceManager.GetString("MANAGEMENT_EXPIRED_SHARES", resourceCulture);
            }
        }
        
        internal static string MANAGEMENT_FILE_ACCESSED {
            get {
                return ResourceManager.GetString("MANAGEMENT_FILE_ACCESSED", resourceCulture);
            }
        }
        
        internal static string MANAGEMENT_FILE_NAMES {
            get {
                return ResourceManager.GetString("MANAGEMENT_FILE_NAMES", resourceCulture);
            }
        }
        
        internal static string MANAGEMENT_FILE_SHARE {
            get {
                return ResourceManager.GetString("MANAGEMENT_FILE_SHARE", resourceCulture);
            }
        }
        
        internal static string MANAGEMENT_REVOKE_SHARE {
            get {
                return ResourceManager.GetString("MANAGEMENT_REVOKE_SHARE", resourceCulture);
            }
        }
        
        internal static string MANAGEMENT_SHARE_DETAILS_HEADER {
            get {
                return ResourceManager.GetString("MANAGEMENT_SHARE_DETAILS_HEADER", resourceCulture);
            }
        }
        
        internal static string MANAGEMENT_SHARE_WITH {
            get {
                return ResourceManager.GetString("MANAGEMENT_SHARE_WITH", resourceCulture);
            }
        }
        
        internal static string MANAGEMENT_SHARED_BY {
            get {
                return ResourceManager.GetString("MANAGEMENT_SHARED_BY", resourceCulture);
            }
        }
        
        internal static string MANAGEMENT_SHARES_STATS_FORMATTER {
            get {
                return ResourceManager.GetString("MANAGEMENT_SHARES_STATS_FORMATTER", resourceCulture);
            }
        }
        
        internal static string MANAGEMENT_SOME {
            get {
                return ResourceManager.GetString("MANAGEMENT_SOME", resourceCulture);
            }
        }
        
        internal static string MANAGER_ALIVE_PROMPT_X_EXPIRE_AT_PROMPT_Y_FORMATTER {
            get {
                return ResourceManager.GetString("MANAGER_ALIVE_PROMPT_X_EXPIRE_AT_PROMPT_Y_FORMATTER", resourceCulture);
            }
        }
        
        internal static string MANAGER_ALIVE_PROMPT_X_EXPIRE_IN_PROMPT_Y_FORMATTER {
            get {
                return ResourceManager.GetString("MANAGER_ALIVE_PROMPT_X_EXPIRE_IN_PROMPT_Y_FORMATTER", resourceCulture);
            }
        }
        
        internal static string MAP_SETTING {
            get {
                return ResourceManager.GetString("MAP_SETTING", resourceCulture);
            }
        }
        
        internal static string MAROON {
            get {
                return ResourceManager.GetString("MAROON", resourceCulture);
            }
        }
        
        internal static string MATCH_FOUND_LOWERCASE {
            get {
                return ResourceManager.GetString("MATCH_FOUND_LOWERCASE", resourceCulture);
            }
        }
        
        internal static string MATCHES_FOUND_LOWERCASE {
            get {
                return ResourceManager.GetString("MATCHES_FOUND_LOWERCASE", resourceCulture);
            }
        }
        
        internal static string MATCHING_ENTRIES {
            get {
                return ResourceManager.GetString("MATCHING_ENTRIES", resourceCulture);
            }
        }
        
        internal static string MATCHING_ENTRY {
            get {
                return ResourceManager.GetString("MATCHING_ENTRY", resourceCulture);
            }
        }
        
        internal static string MERGE {
            get {
                return ResourceManager.GetString("MERGE", resourceCulture);
            }
        }
        
        internal static string METADATA {
            get {
                return ResourceManager.GetString("METADATA", resourceCulture);
            }
        }
        
        internal static string METADATA_FOR {
            get {
                return ResourceManager.GetString("METADATA_FOR", resourceCulture);
            }
        }
        
        internal static string METADATA_FOR_MULTIPLE_ENTRIES {
            get {
                return ResourceManager.GetString("METADATA_FOR_MULTIPLE_ENTRIES", resourceCulture);
            }
        }
        
        internal static string METADATA_PREVIEW_CHANGED_PROMPT {
            get {
                return ResourceManager.GetString("METADATA_PREVIEW_CHANGED_PROMPT", resourceCulture);
            }
        }
        
        internal static string METHOD_OR_OPERATION_NOT_IMPLEMENTED {
            get {
                return ResourceManager.GetString("METHOD_OR_OPERATION_NOT_IMPLEMENTED", resourceCulture);
            }
        }
        
        internal static string MIGRATE {
            get {
                return ResourceManager.GetString("MIGRATE", resourceCulture);
            }
        }
        
        internal static string MIGRATE_ENTRIES {
            get {
                return ResourceManager.GetString("MIGRATE_ENTRIES", resourceCulture);
            }
        }
        
        internal static string MINUS_CLICK_TO_DOCK {
            get {
                return ResourceManager.GetString("MINUS_CLICK_TO_DOCK", resourceCulture);
            }
        }
        
        internal static string MINUTES {
            get {
                return ResourceManager.GetString("MINUTES", resourceCulture);
            }
        }
        
        internal static string MISSING_SIGNATURES_TARGET {
            get {
                return ResourceManager.GetString("MISSING_SIGNATURES_TARGET", resourceCulture);
            }
        }
        
        internal static string MODIFIED {
            get {
                return ResourceManager.GetString("MODIFIED", resourceCulture);
            }
        }
        
        internal static string MODIFY_ANNOTATION_ERROR_TEXT_EDIT_ENABLED {
            get {
                return ResourceManager.GetString("MODIFY_ANNOTATION_ERROR_TEXT_EDIT_ENABLED", resourceCulture);
            }
        }
        
        internal static string MODIFY_ANNOTATION_ERROR_TEXT_MODIFIED {
            get {
                return ResourceManager.GetString("MODIFY_ANNOTATION_ERROR_TEXT_MODIFIED", resourceCulture);
            }
        }
        
        internal static string MODIFY_ENTRY_LOCK_FAILED {
            get {
                return ResourceManager.GetString("MODIFY_ENTRY_LOCK_FAILED", resourceCulture);
            }
        }
        
        internal static string MONDAY {
            get {
                return ResourceManager.GetString("MONDAY", resourceCulture);
            }
        }
        
        internal static string MONTHS {
            get {
                return ResourceManager.GetString("MONTHS", resourceCulture);
            }
        }
        
        internal static string MONTHS_LOWERCASE {
            get {
                return ResourceManager.GetString("MONTHS_LOWERCASE", resourceCulture);
            }
        }
        
        internal static string MORE_ATTRIBUTES {
            get {
                return ResourceManager.GetString("MORE_ATTRIBUTES", resourceCulture);
            }
        }
        
        internal static string MORE_COLOR_EXPAND {
            get {
                return ResourceManager.GetString("MORE_COLOR_EXPAND", resourceCulture);
            }
        }
        
        internal static string MORE_EXPAND {
            get {
                return ResourceManager.GetString("MORE_EXPAND", resourceCulture);
            }
        }
        
        internal static string MORE_THAN {
            get {
                return ResourceManager.GetString("MORE_THAN", resourceCulture);
            }
        }
        
        internal static string MORE_VALUES_FORMATTER {
            get {
                return ResourceManager.GetString("MORE_VALUES_FORMATTER", resourceCulture);
            }
        }
        
        internal static string MOVE {
            get {
                return ResourceManager.GetString("MOVE", resourceCulture);
            }
        }
        
        internal static string MOVE_ENTRY {
            get {
                return ResourceManager.GetString("MOVE_ENTRY", resourceCulture);
            }
        }
        
        internal static string MOVE_ENTRY_CONFIRM_FORMATTER {
            get {
                return ResourceManager.GetString("MOVE_ENTRY_CONFIRM_FORMATTER", resourceCulture);
            }
        }
        
        internal static string MOVE_ENTRY_FORMATTER {
            get {
                return ResourceManager.GetString("MOVE_ENTRY_FORMATTER", resourceCulture);
            }
        }
        
        internal static string MOVE_ENTRY_TO_PAGE_FORMATTER {
            get {
                return ResourceManager.GetString("MOVE_ENTRY_TO_PAGE_FORMATTER", resourceCulture);
            }
        }
        
        internal static string MOVE_MULTIPLE_ENTRY {
            get {
                return ResourceManager.GetString("MOVE_MULTIPLE_ENTRY", resourceCulture);
            }
        }
        
        internal static string MOVE_OPERATION_NOT_ALLOWED {
            get {
                return ResourceManager.GetString("MOVE_OPERATION_NOT_ALLOWED", resourceCulture);
            }
        }
        
        internal static string MOVE_PAGES_TO_PAGES_CONFIRM_FORMATTER {
            get {
                return ResourceManager.GetString("MOVE_PAGES_TO_PAGES_CONFIRM_FORMATTER", resourceCulture);
            }
        }
        
        internal static string MOVE_TO_PROMPT {
            get {
                return ResourceManager.GetString("MOVE_TO_PROMPT", resourceCulture);
            }
        }
        
        internal static string MOVE_TO_RECYCLE_BIN_FORMATTER {
            get {
                return ResourceManager.GetString("MOVE_TO_RECYCLE_BIN_FORMATTER", resourceCulture);
            }
        }
        
        internal static string MOVETO_RECYCLEBIN_PAGE_X_FORMATTER {
            get {
                return ResourceManager.GetString("MOVETO_RECYCLEBIN_PAGE_X_FORMATTER", resourceCulture);
            }
        }
        
        internal static string MOVETO_RECYCLEBIN_PAGES_X_FORMATTER {
            get {
                return ResourceManager.GetString("MOVETO_RECYCLEBIN_PAGES_X_FORMATTER", resourceCulture);
            }
        }
        
        internal static string MSG_FILENAME {
            get {
                return ResourceManager.GetString("MSG_FILENAME", resourceCulture);
            }
        }
        
        internal static string MULTIPLE_ENTRIES_IS_SELECTED {
            get {
                return ResourceManager.GetString("MULTIPLE_ENTRIES_IS_SELECTED", resourceCulture);
            }
        }
        
        internal static string MULTIPLE_SHARES_SELECTED {
            get {
                return ResourceManager.GetString("MULTIPLE_SHARES_SELECTED", resourceCulture);
            }
        }
        
        internal static string MULTIPLE_TEMPLATES_SELECTED {
            get {
                return ResourceManager.GetString("MULTIPLE_TEMPLATES_SELECTED", resourceCulture);
            }
        }
        
        internal static string MUST_SELECT_ENTRY_TYPE_FORMATTER {
            get {
                return ResourceManager.GetString("MUST_SELECT_ENTRY_TYPE_FORMATTER", resourceCulture);
            }
        }
        
        internal static string NAME {
            get {
                return ResourceManager.GetString("NAME", resourceCulture);
            }
        }
        
        internal static string NAME_ALREADY_EXIST_IN_FOLDER_ERROR {
            get {
                return ResourceManager.GetString("NAME_ALREADY_EXIST_IN_FOLDER_ERROR", resourceCulture);
            }
        }
        
        internal static string NAME_WITH_VERSION {
            get {
                return ResourceManager.GetString("NAME_WITH_VERSION", resourceCulture);
            }
        }
        
        internal static string NAVY {
            get {
                return ResourceManager.GetString("NAVY", resourceCulture);
            }
        }
        
        internal static string NEED_TO_BE {
            get {
                return ResourceManager.GetString("NEED_TO_BE", resourceCulture);
            }
        }
        
        internal static string NETWORK_SERVER_NOT_FOUND_ERROR_FORMATTER {
            get {
                return ResourceManager.GetString("NETWORK_SERVER_NOT_FOUND_ERROR_FORMATTER", resourceCulture);
            }
        }
        
        internal static string NEW {
            get {
                return ResourceManager.GetString("NEW", resourceCulture);
            }
        }
        
        internal static string NEW_COLUMN_PROFILE_CANNOT_BE_BLANK {
            get {
                return ResourceManager.GetString("NEW_COLUMN_PROFILE_CANNOT_BE_BLANK", resourceCulture);
            }
        }
        
        internal static string NEW_DOCUMENT {
            get {
                return ResourceManager.GetString("NEW_DOCUMENT", resourceCulture);
            }
        }
        
        internal static string NEW_DOCUMENT_CREATION_FROM_PAGE_FAILED_ERROR {
            get {
                return ResourceManager.GetString("NEW_DOCUMENT_CREATION_FROM_PAGE_FAILED_ERROR", resourceCulture);
            }
        }
        
        internal static string NEW_ENTRY {
            get {
                return ResourceManager.GetString("NEW_ENTRY", resourceCulture);
            }
        }
        
        internal static string NEW_ESRI_MAP_ENTRY {
            get {
                return ResourceManager.GetString("NEW_ESRI_MAP_ENTRY", resourceCulture);
            }
        }
        
        internal static string NEW_FOLDER {
            get {
                return ResourceManager.GetString("NEW_FOLDER", resourceCulture);
            }
        }
        
        internal static string NEW_LINK_TITLE {
            get {
                return ResourceManager.GetString("NEW_LINK_TITLE", resourceCulture);
            }
        }
        
        internal static string NEW_PAGE {
            get {
                return ResourceManager.GetString("NEW_PAGE", resourceCulture);
            }
        }
        
        internal static string NEW_SHORTCUT {
            get {
                return ResourceManager.GetString("NEW_SHORTCUT", resourceCulture);
            }
        }
        
        internal static string NEW_TAG_BASE {
            get {
                return ResourceManager.GetString("NEW_TAG_BASE", resourceCulture);
            }
        }
        
        internal static string NEW_VERSION_CANNOT_BE_ADDED_ON_A_CHECKED_OUT_DOCUMENT {
            get {
                return ResourceManager.GetString("NEW_VERSION_CANNOT_BE_ADDED_ON_A_CHECKED_OUT_DOCUMENT", resourceCulture);
            }
        }
        
        internal static string NEXT_DOCUMENT {
            get {
                return ResourceManager.GetString("NEXT_DOCUMENT", resourceCulture);
            }
        }
        
        internal static string NEXT_HIT {
            get {
                return ResourceManager.GetString("NEXT_HIT", resourceCulture);
            }
        }
        
        internal static string NEXT_PAGE {
            get {
                return ResourceManager.GetString("NEXT_PAGE", resourceCulture);
            }
        }
        
        internal static string NEXT_PAGE_ACTION_NOT_SUPPORTED_LAST_DOCUMENT {
            get {
                return ResourceManager.GetString("NEXT_PAGE_ACTION_NOT_SUPPORTED_LAST_DOCUMENT", resourceCulture);
            }
        }
        
        internal static string NEXT_PREVIOUS_ACTION_FAILED_ERROR {
            get {
                return ResourceManager.GetString("NEXT_PREVIOUS_ACTION_FAILED_ERROR", resourceCulture);
            }
        }
        
        internal static string NEXT_STEPS {
            get {
                return ResourceManager.GetString("NEXT_STEPS", resourceCulture);
            }
        }
        
        internal static string NO {
            get {
                return ResourceManager.GetString("NO", resourceCulture);
            }
        }
        
        internal static string NO_ANNOTATION_IS_SELECTED {
            get {
                return ResourceManager.GetString("NO_ANNOTATION_IS_SELECTED", resourceCulture);
            }
        }
        
        internal static string NO_CHANGES_TO_SAVE {
            get {
                return ResourceManager.GetString("NO_CHANGES_TO_SAVE", resourceCulture);
            }
        }
        
        internal static string NO_COMMAND_WAS_SPECIFIED {
            get {
                return ResourceManager.GetString("NO_COMMAND_WAS_SPECIFIED", resourceCulture);
            }
        }
        
        internal static string NO_CONTEXT_HITS_AVAILABLE {
            get {
                return ResourceManager.GetString("NO_CONTEXT_HITS_AVAILABLE", resourceCulture);
            }
        }
        
        internal static string NO_CONTROL_LOADED_FORMATTER {
            get {
                return ResourceManager.GetString("NO_CONTROL_LOADED_FORMATTER", resourceCulture);
            }
        }
        
        internal static string NO_CUTOFF_INSTRUCTION_AVAILABLE {
            get {
                return ResourceManager.GetString("NO_CUTOFF_INSTRUCTION_AVAILABLE", resourceCulture);
            }
        }
        
        internal static string NO_DISPOSITION_AUTHORITY_ASSIGNED {
            get {
                return ResourceManager.GetString("NO_DISPOSITION_AUTHORITY_ASSIGNED", resourceCulture);
            }
        }
        
        internal static string NO_DOC_ANNOTATIONS {
            get {
                return ResourceManager.GetString("NO_DOC_ANNOTATIONS", resourceCulture);
            }
        }
        
        internal static string NO_ELECTRONIC_FILE {
            get {
                return ResourceManager.GetString("NO_ELECTRONIC_FILE", resourceCulture);
            }
        }
        
        internal static string NO_ENTRIES_SELECTED {
            get {
                return ResourceManager.GetString("NO_ENTRIES_SELECTED", resourceCulture);
            }
        }
        
        internal static string NO_ENTRY_BP {
            get {
                return ResourceManager.GetString("NO_ENTRY_BP", resourceCulture);
            }
        }
        
        internal static string NO_ENTRY_SELECTED {
            get {
                return ResourceManager.GetString("NO_ENTRY_SELECTED", resourceCulture);
            }
        }
        
        internal static string NO_EVENT_TYPE_AVAILABLE {
            get {
                return ResourceManager.GetString("NO_EVENT_TYPE_AVAILABLE", resourceCulture);
            }
        }
        
        internal static string NO_EXPORT_RIGHTS_EXCEPTION {
            get {
                return ResourceManager.GetString("NO_EXPORT_RIGHTS_EXCEPTION", resourceCulture);
            }
        }
        
        internal static string NO_FOLDER_SELECTED {
            get {
                return ResourceManager.GetString("NO_FOLDER_SELECTED", resourceCulture);
            }
        }
        
        internal static string NO_IMAGE {
            get {
                return ResourceManager.GetString("NO_IMAGE", resourceCulture);
            }
        }
        
        internal static string NO_IMAGE_LOCATION_FOR_TEXT_LINE_1 {
            get {
                return ResourceManager.GetString("NO_IMAGE_LOCATION_FOR_TEXT_LINE_1", resourceCulture);
            }
        }
        
        internal static string NO_IMAGE_LOCATION_FOR_TEXT_LINE_2 {
            get {
                return ResourceManager.GetString("NO_IMAGE_LOCATION_FOR_TEXT_LINE_2", resourceCulture);
            }
        }
        
        internal static string NO_IMAGES_TO_EXPORT_EXCEPTION {
            get {
                return ResourceManager.GetString("NO_IMAGES_TO_EXPORT_EXCEPTION", resourceCulture);
            }
        }
        
        internal static string NO_ITEMS_TO_REDO {
            get {
                return ResourceManager.GetString("NO_ITEMS_TO_REDO", resourceCulture);
            }
        }
        
        internal static string NO_ITEMS_TO_UNDO {
            get {
                return ResourceManager.GetString("NO_ITEMS_TO_UNDO", resourceCulture);
            }
        }
        
        internal static string NO_ITEMS_WERE_SELECTED_ERROR {
            get {
                return ResourceManager.GetString("NO_ITEMS_WERE_SELECTED_ERROR", resourceCulture);
            }
        }
        
        internal static string NO_JOURNAL_AVAILABLE {
            get {
                return ResourceManager.GetString("NO_JOURNAL_AVAILABLE", resourceCulture);
            }
        }
        
        internal static string NO_JOURNAL_FOR_MULTIPLE_ENTRIES {
            get {
                return ResourceManager.GetString("NO_JOURNAL_FOR_MULTIPLE_ENTRIES", resourceCulture);
            }
        }
        
        internal static string NO_LOCATIONS_AVAILABLE {
            get {
                return ResourceManager.GetString("NO_LOCATIONS_AVAILABLE", resourceCulture);
            }
        }
        
        internal static string NO_MATCHES_FOUND_FOR_FORMATTER {
            get {
                return ResourceManager.GetString("NO_MATCHES_FOUND_FOR_FORMATTER", resourceCulture);
            }
        }
        
        internal static string NO_PAGE_ANNOTATIONS {
            get {
                return ResourceManager.GetString("NO_PAGE_ANNOTATIONS", resourceCulture);
            }
        }
        
        internal static string NO_PAGE_SELECTED_MOVE_ERROR {
            get {
                return ResourceManager.GetString("NO_PAGE_SELECTED_MOVE_ERROR", resourceCulture);
            }
        }
        
        internal static string NO_PAGES {
            get {
                return ResourceManager.GetString("NO_PAGES", resourceCulture);
            }
        }
        
        internal static string NO_PAGES_SELECTED {
            get {
                return ResourceManager.GetString("NO_PAGES_SELECTED", resourceCulture);
            }
        }
        
        internal static string NO_PRINT_RIGHTS_EXCEPTION {
            get {
                return ResourceManager.GetString("NO_PRINT_RIGHTS_EXCEPTION", resourceCulture);
            }
        }
        
        internal static string NO_RECORDS {
            get {
                return ResourceManager.GetString("NO_RECORDS", resourceCulture);
            }
        }
        
        internal static string NO_REPOSITORIES {
            get {
                return ResourceManager.GetString("NO_REPOSITORIES", resourceCulture);
            }
        }
        
        internal static string NO_RETENTION_SCHEDULES_AVAILABLE {
            get {
                return ResourceManager.GetString("NO_RETENTION_SCHEDULES_AVAILABLE", resourceCulture);
            }
        }
        
        internal static string NO_REVIEW_CYCLE_AVAILABLE {
            get {
                return ResourceManager.GetString("NO_REVIEW_CYCLE_AVAILABLE", resourceCulture);
            }
        }
    }
}
