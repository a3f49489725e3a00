namespace Obnevio.WebAccessMobileResources {
    
    
    /// <summary>
    ///    A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal partial class WebCommonStrings {
        
        internal static string VERIFY_LFDS_ACCOUNTS_DIALOG_DESCRIPTION {
            get {
                return ResourceManager.GetString("VERIFY_LFDS_ACCOUNTS_DIALOG_DESCRIPTION", resourceCulture);
            }
        }
        
        internal static string VERSION {
            get {
                return ResourceManager.GetString("VERSION", resourceCulture);
            }
        }
        
        internal static string VERSION_HISTORY {
            get {
                return ResourceManager.GetString("VERSION_HISTORY", resourceCulture);
            }
        }
        
        internal static string VERSION_LABEL {
            get {
                return ResourceManager.GetString("VERSION_LABEL", resourceCulture);
            }
        }
        
        internal static string VERSION_TRACKING {
            get {
                return ResourceManager.GetString("VERSION_TRACKING", resourceCulture);
            }
        }
        
        internal static string VERSION_X_JS_FORMATTER {
            get {
                return ResourceManager.GetString("VERSION_X_JS_FORMATTER", resourceCulture);
            }
        }
        
        internal static string VERSIONING {
            get {
                return ResourceManager.GetString("VERSIONING", resourceCulture);
            }
        }
        
        internal static string VERSIONING_CHECK_IN {
            get {
                return ResourceManager.GetString("VERSIONING_CHECK_IN", resourceCulture);
            }
        }
        
        internal static string VERSIONING_CHECK_OUT {
            get {
                return ResourceManager.GetString("VERSIONING_CHECK_OUT", resourceCulture);
            }
        }
        
        internal static string VERSIONING_UNDO_CHECK_OUT {
            get {
                return ResourceManager.GetString("VERSIONING_UNDO_CHECK_OUT", resourceCulture);
            }
        }
        
        internal static string VERSIONS {
            get {
                return ResourceManager.GetString("VERSIONS", resourceCulture);
            }
        }
        
        internal static string VERSIONS_CONTROL_DELETE_QUESTION_FORMATTER {
            get {
                return ResourceManager.GetString("VERSIONS_CONTROL_DELETE_QUESTION_FORMATTER", resourceCulture);
            }
        }
        
        internal static string VIEW {
            get {
                return ResourceManager.GetString("VIEW", resourceCulture);
            }
        }
        
        internal static string VIEW_ADVANCED_SEARCH {
            get {
                return ResourceManager.GetString("VIEW_ADVANCED_SEARCH", resourceCulture);
            }
        }
        
        internal static string VIEW_CERTIFICATE {
            get {
                return ResourceManager.GetString("VIEW_CERTIFICATE", resourceCulture);
            }
        }
        
        internal static string VIEW_COUNTERSIGNATURES_TEXT {
            get {
                return ResourceManager.GetString("VIEW_COUNTERSIGNATURES_TEXT", resourceCulture);
            }
        }
        
        internal static string VIEW_NOT_AVAILABLE_IN_RB {
            get {
                return ResourceManager.GetString("VIEW_NOT_AVAILABLE_IN_RB", resourceCulture);
            }
        }
        
        internal static string VIEW_OFFICE_DOC {
            get {
                return ResourceManager.GetString("VIEW_OFFICE_DOC", resourceCulture);
            }
        }
        
        internal static string VIEW_SIGNATURES {
            get {
                return ResourceManager.GetString("VIEW_SIGNATURES", resourceCulture);
            }
        }
        
        internal static string VIEW_SIGNATURES_EXPAND {
            get {
                return ResourceManager.GetString("VIEW_SIGNATURES_EXPAND", resourceCulture);
            }
        }
        
        internal static string VIEW_VERSION_SIGS {
            get {
                return ResourceManager.GetString("VIEW_VERSION_SIGS", resourceCulture);
            }
        }
        
        internal static string VITAL_RECORDS {
            get {
                return ResourceManager.GetString("VITAL_RECORDS", resourceCulture);
            }
        }
        
        internal static string VOLUME_DESCRIPTION {
            get {
                return ResourceManager.GetString("VOLUME_DESCRIPTION", resourceCulture);
            }
        }
        
        internal static string VOLUME_NONE {
            get {
                return ResourceManager.GetString("VOLUME_NONE", resourceCulture);
            }
        }
        
        internal static string VOLUME_NOT_MOUNTED_LINE1 {
            get {
                return ResourceManager.GetString("VOLUME_NOT_MOUNTED_LINE1", resourceCulture);
            }
        }
        
        internal static string VOLUME_NOT_MOUNTED_LINE2_FORMATTER {
            get {
                return ResourceManager.GetString("VOLUME_NOT_MOUNTED_LINE2_FORMATTER", resourceCulture);
            }
        }
        
        internal static string VOLUME_NOT_MOUNTED_LINE3 {
            get {
                return ResourceManager.GetString("VOLUME_NOT_MOUNTED_LINE3", resourceCulture);
            }
        }
        
        internal static string WA_FROM_DISPLAY_NAME {
            get {
                return ResourceManager.GetString("WA_FROM_DISPLAY_NAME", resourceCulture);
            }
        }
        
        internal static string WAIT_FOR_REPOSITORY_VERIFICATION {
            get {
                return ResourceManager.GetString("WAIT_FOR_REPOSITORY_VERIFICATION", resourceCulture);
            }
        }
        
        internal static string WAITING_FOR_USER_TO_SIGN_BRIEFCASE {
            get {
                return ResourceManager.GetString("WAITING_FOR_USER_TO_SIGN_BRIEFCASE", resourceCulture);
            }
        }
        
        internal static string WARNING_ACS_SERVER_URL_FORMAT {
            get {
                return ResourceManager.GetString("WARNING_ACS_SERVER_URL_FORMAT", resourceCulture);
            }
        }
        
        internal static string WARNING_FORM_SERVER_CASE_SENSITIVE {
            get {
                return ResourceManager.GetString("WARNING_FORM_SERVER_CASE_SENSITIVE", resourceCulture);
            }
        }
        
        internal static string WARNING_LFDS_SERVER_URL_FORMAT {
            get {
                return ResourceManager.GetString("WARNING_LFDS_SERVER_URL_FORMAT", resourceCulture);
            }
        }
        
        internal static string WARNING_PROMPT {
            get {
                return ResourceManager.GetString("WARNING_PROMPT", resourceCulture);
            }
        }
        
        internal static string WASERVER {
            get {
                return ResourceManager.GetString("WASERVER", resourceCulture);
            }
        }
        
        internal static string WATERMARK_TEXT {
            get {
                return ResourceManager.GetString("WATERMARK_TEXT", resourceCulture);
            }
        }
        
        internal static string WATERMARK_TEXT_CANNOT_BE_EMPTY {
            get {
                return ResourceManager.GetString("WATERMARK_TEXT_CANNOT_BE_EMPTY", resourceCulture);
            }
        }
        
        internal static string WATERMARKS {
            get {
                return ResourceManager.GetString("WATERMARKS", resourceCulture);
            }
        }
        
        internal static string WEB_ACCESS_8 {
            get {
                return ResourceManager.GetString("WEB_ACCESS_8", resourceCulture);
            }
        }
        
        internal static string WEBCONFIG_NOTFOUND {
            get {
                return ResourceManager.GetString("WEBCONFIG_NOTFOUND", resourceCulture);
            }
        }
        
        internal static string WEBDAV_ERROR_NO_EXTENSION_PROMPT {
            get {
                return ResourceManager.GetString("WEBDAV_ERROR_NO_EXTENSION_PROMPT", resourceCulture);
            }
        }
        
        internal static string WEBDAV_ERROR_OPEN_FAILURE_PROMPT {
            get {
                return ResourceManager.GetString("WEBDAV_ERROR_OPEN_FAILURE_PROMPT", resourceCulture);
            }
        }
        
        internal static string WEBDAV_ERROR_OPEN_FOLDER {
            get {
                return ResourceManager.GetString("WEBDAV_ERROR_OPEN_FOLDER", resourceCulture);
            }
        }
        
        internal static string WEBDAV_OPENING_DOCUMENT_PROMPT {
            get {
                return ResourceManager.GetString("WEBDAV_OPENING_DOCUMENT_PROMPT", resourceCulture);
            }
        }
        
        internal static string WEBDAV_OPENING_FOLDER_PROMPT {
            get {
                return ResourceManager.GetString("WEBDAV_OPENING_FOLDER_PROMPT", resourceCulture);
            }
        }
        
        internal static string WEBSTS_NAME {
            get {
                return ResourceManager.GetString("WEBSTS_NAME", resourceCulture);
            }
        }
        
        internal static string WEDNESDAY {
            get {
                return ResourceManager.GetString("WEDNESDAY", resourceCulture);
            }
        }
        
        internal static string WEEKS {
            get {
                return ResourceManager.GetString("WEEKS", resourceCulture);
            }
        }
        
        internal static string WEEKS_LOWERCASE {
            get {
                return ResourceManager.GetString("WEEKS_LOWERCASE", resourceCulture);
            }
        }
        
        internal static string WHITE {
            get {
                return ResourceManager.GetString("WHITE", resourceCulture);
            }
        }
        
        internal static string WHO_SIGNED {
            get {
                return ResourceManager.GetString("WHO_SIGNED", resourceCulture);
            }
        }
        
        internal static string WINDOW_SIZE {
            get {
                return ResourceManager.GetString("WINDOW_SIZE", resourceCulture);
            }
        }
        
        internal static string WINDOWS_ACCOUNT_HEADER {
            get {
                return ResourceManager.GetString("WINDOWS_ACCOUNT_HEADER", resourceCulture);
            }
        }
        
        internal static string WINDOWS_AUTH {
            get {
                return ResourceManager.GetString("WINDOWS_AUTH", resourceCulture);
            }
        }
        
        internal static string WINGROUP_WATERMARK {
            get {
                return ResourceManager.GetString("WINGROUP_WATERMARK", resourceCulture);
            }
        }
        
        internal static string WINHTTP_REGISTRY_KEY_PERMISSION_DENIED {
            get {
                return ResourceManager.GetString("WINHTTP_REGISTRY_KEY_PERMISSION_DENIED", resourceCulture);
            }
        }
        
        internal static string WITH_ELECTRONIC_FILE_COMPONENT {
            get {
                return ResourceManager.GetString("WITH_ELECTRONIC_FILE_COMPONENT", resourceCulture);
            }
        }
        
        internal static string WITH_EXTENSION {
            get {
                return ResourceManager.GetString("WITH_EXTENSION", resourceCulture);
            }
        }
        
        internal static string WITH_FILE_SIZE {
            get {
                return ResourceManager.GetString("WITH_FILE_SIZE", resourceCulture);
            }
        }
        
        internal static string WITHIN {
            get {
                return ResourceManager.GetString("WITHIN", resourceCulture);
            }
        }
        
        internal static string WITHIN_FOLDER {
            get {
                return ResourceManager.GetString("WITHIN_FOLDER", resourceCulture);
            }
        }
        
        internal static string WITHIN_LAST {
            get {
                return ResourceManager.GetString("WITHIN_LAST", resourceCulture);
            }
        }
        
        internal static string WITHIN_LAST_TWO_MONTHS {
            get {
                return ResourceManager.GetString("WITHIN_LAST_TWO_MONTHS", resourceCulture);
            }
        }
        
        internal static string WITHIN_LAST_TWO_WEEKS {
            get {
                return ResourceManager.GetString("WITHIN_LAST_TWO_WEEKS", resourceCulture);
            }
        }
        
        internal static string WITHIN_LOWERCASE {
            get {
                return ResourceManager.GetString("WITHIN_LOWERCASE", resourceCulture);
            }
        }
        
        internal static string WITHIN_VOLUME {
            get {
                return ResourceManager.GetString("WITHIN_VOLUME", resourceCulture);
            }
        }
        
        internal static string WOPI_OFFICE {
            get {
                return ResourceManager.GetString("WOPI_OFFICE", resourceCulture);
            }
        }
        
        internal static string WOPISERVICE_WARNING {
            get {
                return ResourceManager.GetString("WOPISERVICE_WARNING", resourceCulture);
            }
        }
        
        internal static string WORDS_OF_LOWERCASE {
            get {
                return ResourceManager.GetString("WORDS_OF_LOWERCASE", resourceCulture);
            }
        }
        
        internal static string X_ANNOTATIONS_ADDED_FORMATTER {
            get {
                return ResourceManager.GetString("X_ANNOTATIONS_ADDED_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_ANNOTATIONS_CHANGED_FORMATTER {
            get {
                return ResourceManager.GetString("X_ANNOTATIONS_CHANGED_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_ANNOTATIONS_DELETED_FORMATTER {
            get {
                return ResourceManager.GetString("X_ANNOTATIONS_DELETED_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_BYTES_OF_DATA_FORMATTER {
            get {
                return ResourceManager.GetString("X_BYTES_OF_DATA_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_DOCUMENTS_SIGNED_FORMATTER {
            get {
                return ResourceManager.GetString("X_DOCUMENTS_SIGNED_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_ENTRIES_FORMATTER {
            get {
                return ResourceManager.GetString("X_ENTRIES_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_ENTRIES_SELECTED_FORMATTER {
            get {
                return ResourceManager.GetString("X_ENTRIES_SELECTED_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_ENTRY_TYPE_NOT_SELECTED_ERROR {
            get {
                return ResourceManager.GetString("X_ENTRY_TYPE_NOT_SELECTED_ERROR", resourceCulture);
            }
        }
        
        internal static string X_FIELDS_ADDED_FORMATTER {
            get {
                return ResourceManager.GetString("X_FIELDS_ADDED_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_FIELDS_CHANGED_FORMATTER {
            get {
                return ResourceManager.GetString("X_FIELDS_CHANGED_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_FIELDS_DELETED_FORMATTER {
            get {
                return ResourceManager.GetString("X_FIELDS_DELETED_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_FILES_FORMATTER {
            get {
                return ResourceManager.GetString("X_FILES_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_MAXIMUM_ALLOWED_LENGTH_IS_Y_FORMATTER {
            get {
                return ResourceManager.GetString("X_MAXIMUM_ALLOWED_LENGTH_IS_Y_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_PAGES_ADDED_FORMATTER {
            get {
                return ResourceManager.GetString("X_PAGES_ADDED_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_PAGES_DELETED_FORMATTER {
            get {
                return ResourceManager.GetString("X_PAGES_DELETED_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_PAGES_WITH_ANNOTATIONS_ADDED_FORMATTER {
            get {
                return ResourceManager.GetString("X_PAGES_WITH_ANNOTATIONS_ADDED_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_PAGES_WITH_ANNOTATIONS_CHANGED_FORMATTER {
            get {
                return ResourceManager.GetString("X_PAGES_WITH_ANNOTATIONS_CHANGED_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_PAGES_WITH_ANNOTATIONS_DELETED_FORMATTER {
            get {
                return ResourceManager.GetString("X_PAGES_WITH_ANNOTATIONS_DELETED_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_PAGES_WITH_IMAGE_CHANGED_FORMATTER {
            get {
                return ResourceManager.GetString("X_PAGES_WITH_IMAGE_CHANGED_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_PAGES_WITH_TEXT_CHANGED_FORMATTER {
            get {
                return ResourceManager.GetString("X_PAGES_WITH_TEXT_CHANGED_FORMATTER", resourceCulture);
            }
        }
        
        internal static string X_VERSIONS_SELECTED_FORMATTER {
            get {
                return ResourceManager.GetString("X_VERSIONS_SELECTED_FORMATTER", resourceCulture);
            }
        }
        
        internal static string YEARS {
            get {
                return ResourceManager.GetString("YEARS", resourceCulture);
            }
        }
        
        internal static string YEARS_LOWERCASE {
            get {
                return ResourceManager.GetString("YEARS_LOWERCASE", resourceCulture);
            }
        }
        
        internal static string YELLOW {
            get {
                return ResourceManager.GetString("YELLOW", resourceCulture);
            }
        }
        
        internal static string YES {
            get {
                return ResourceManager.GetString("YES", resourceCulture);
            }
        }
        
        internal static string YESTERDAY {
            get {
                return ResourceManager.GetString("YESTERDAY", resourceCulture);
            }
        }
        
        internal static string YOUR_BROWSER_CANT_HANDLE_THIS_SCRIPT {
            get {
                return ResourceManager.GetString("YOUR_BROWSER_CANT_HANDLE_THIS_SCRIPT", resourceCulture);
            }
        }
        
        internal static string YOUR_PASSWORD_WILL_EXPIRE_IN_X_DAYS_WARNING_FORMATTER {
            get {
                return ResourceManager.GetString("YOUR_PASSWORD_WILL_EXPIRE_IN_X_DAYS_WARNING_FORMATTER", resourceCulture);
            }
        }
        
        internal static string ZERO_LENGTH_SEARCH_ERROR {
            get {
                return ResourceManager.GetString("ZERO_LENGTH_SEARCH_ERROR", resourceCulture);
            }
        }
        
        internal static string ZIP {
            get {
                return ResourceManager.GetString("ZIP", resourceCulture);
            }
        }
        
        internal static string ZOOM {
            get {
                return ResourceManager.GetString("ZOOM", resourceCulture);
            }
        }
        
        internal static string ZOOM_IN {
            get {
                return ResourceManager.GetString("ZOOM_IN", resourceCulture);
            }
        }
        
        internal static string ZOOM_OUT {
            get {
                return ResourceManager.GetString("ZOOM_OUT", resourceCulture);
            }
        }
        
        internal static string ZOOM_TOOL {
            get {
                return ResourceManager.GetString("ZOOM_TOOL", resourceCulture);
            }
        }
    }
}
