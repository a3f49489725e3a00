namespace Obnevio.WebAccessMobileResources {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal partial class WebCommonStrings {
        
        internal static string ENTERED_COLUMN_PROFILE_ALREADY_EXISTS {
            get {
                return ResourceManager.GetString("ENTERED_COLUMN_PROFILE_ALREADY_EXISTS", resourceCulture);
            }
        }
        
        internal static string ENTIRE_DOCUMENT {
            get {
                return ResourceManager.GetString("ENTIRE_DOCUMENT", resourceCulture);
            }
        }
        
        internal static string ENTIRE_REPOSITORY {
            get {
                return ResourceManager.GetString("ENTIRE_REPOSITORY", resourceCulture);
            }
        }
        
        internal static string ENTRIES_LOWERCASE {
            get {
                return ResourceManager.GetString("ENTRIES_LOWERCASE", resourceCulture);
            }
        }
        
        internal static string ENTRY_BEING_EDITED {
            get {
                return ResourceManager.GetString("ENTRY_BEING_EDITED", resourceCulture);
            }
        }
        
        internal static string ENTRY_CANNOT_BE_NULL {
            get {
                return ResourceManager.GetString("ENTRY_CANNOT_BE_NULL", resourceCulture);
            }
        }
        
        internal static string ENTRY_CONTENTS_HEADER {
            get {
                return ResourceManager.GetString("ENTRY_CONTENTS_HEADER", resourceCulture);
            }
        }
        
        internal static string ENTRY_ID {
            get {
                return ResourceManager.GetString("ENTRY_ID", resourceCulture);
            }
        }
        
        internal static string ENTRY_IS_LOCKED {
            get {
                return ResourceManager.GetString("ENTRY_IS_LOCKED", resourceCulture);
            }
        }
        
        internal static string ENTRY_LOWERCASE {
            get {
                return ResourceManager.GetString("ENTRY_LOWERCASE", resourceCulture);
            }
        }
        
        internal static string ENTRY_NAME_CANNOT_BE_EMPTY {
            get {
                return ResourceManager.GetString("ENTRY_NAME_CANNOT_BE_EMPTY", resourceCulture);
            }
        }
        
        internal static string ENTRY_NAME_PROMPT {
            get {
                return ResourceManager.GetString("ENTRY_NAME_PROMPT", resourceCulture);
            }
        }
        
        internal static string ENTRY_NAME_TITLE {
            get {
                return ResourceManager.GetString("ENTRY_NAME_TITLE", resourceCulture);
            }
        }
        
        internal static string ENTRY_NOT_FOUND {
            get {
                return ResourceManager.GetString("ENTRY_NOT_FOUND", resourceCulture);
            }
        }
        
        internal static string ENTRY_PICKER_ERR_MSG_MULTIPLE {
            get {
                return ResourceManager.GetString("ENTRY_PICKER_ERR_MSG_MULTIPLE", resourceCulture);
            }
        }
        
        internal static string ENTRY_PICKER_ERR_MSG_SINGLE {
            get {
                return ResourceManager.GetString("ENTRY_PICKER_ERR_MSG_SINGLE", resourceCulture);
            }
        }
        
        internal static string ENTRY_TYPE {
            get {
                return ResourceManager.GetString("ENTRY_TYPE", resourceCulture);
            }
        }
        
        internal static string ENTRY_TYPE_DOCUMENT {
            get {
                return ResourceManager.GetString("ENTRY_TYPE_DOCUMENT", resourceCulture);
            }
        }
        
        internal static string ENTRY_TYPE_EDOC {
            get {
                return ResourceManager.GetString("ENTRY_TYPE_EDOC", resourceCulture);
            }
        }
        
        internal static string ENTRY_TYPE_FOLDER {
            get {
                return ResourceManager.GetString("ENTRY_TYPE_FOLDER", resourceCulture);
            }
        }
        
        internal static string ENTRY_TYPE_FULLENTRY {
            get {
                return ResourceManager.GetString("ENTRY_TYPE_FULLENTRY", resourceCulture);
            }
        }
        
        internal static string ENTRY_TYPE_PAGE {
            get {
                return ResourceManager.GetString("ENTRY_TYPE_PAGE", resourceCulture);
            }
        }
        
        internal static string ENTRY_TYPE_SERIES {
            get {
                return ResourceManager.GetString("ENTRY_TYPE_SERIES", resourceCulture);
            }
        }
        
        internal static string ENTRY_TYPE_SHORTCUT {
            get {
                return ResourceManager.GetString("ENTRY_TYPE_SHORTCUT", resourceCulture);
            }
        }
        
        internal static string ERASER {
            get {
                return ResourceManager.GetString("ERASER", resourceCulture);
            }
        }
        
        internal static string ERR_IMPORT_TOKEN_INVALID {
            get {
                return ResourceManager.GetString("ERR_IMPORT_TOKEN_INVALID", resourceCulture);
            }
        }
        
        internal static string ERR_OWNER_PW_DIFF {
            get {
                return ResourceManager.GetString("ERR_OWNER_PW_DIFF", resourceCulture);
            }
        }
        
        internal static string ERR_OWNER_PW_REQ {
            get {
                return ResourceManager.GetString("ERR_OWNER_PW_REQ", resourceCulture);
            }
        }
        
        internal static string ERR_SAVE_ANNOTATIONS {
            get {
                return ResourceManager.GetString("ERR_SAVE_ANNOTATIONS", resourceCulture);
            }
        }
        
        internal static string ERR_SEL_WATERMARK {
            get {
                return ResourceManager.GetString("ERR_SEL_WATERMARK", resourceCulture);
            }
        }
        
        internal static string ERR_SELECT_GROUP_WATERMARK {
            get {
                return ResourceManager.GetString("ERR_SELECT_GROUP_WATERMARK", resourceCulture);
            }
        }
        
        internal static string ERR_START_BP {
            get {
                return ResourceManager.GetString("ERR_START_BP", resourceCulture);
            }
        }
        
        internal static string ERR_START_BP2 {
            get {
                return ResourceManager.GetString("ERR_START_BP2", resourceCulture);
            }
        }
        
        internal static string ERR_USER_PW_DIFF {
            get {
                return ResourceManager.GetString("ERR_USER_PW_DIFF", resourceCulture);
            }
        }
        
        internal static string ERROR {
            get {
                return ResourceManager.GetString("ERROR", resourceCulture);
            }
        }
        
        internal static string ERROR_413_BODY_DETAIL {
            get {
                return ResourceManager.GetString("ERROR_413_BODY_DETAIL", resourceCulture);
            }
        }
        
        internal static string ERROR_CANNOT_VERSION_ONE_OR_MORE_DOCS {
            get {
                return ResourceManager.GetString("ERROR_CANNOT_VERSION_ONE_OR_MORE_DOCS", resourceCulture);
            }
        }
        
        internal static string ERROR_DOC_CREATION_FAILED {
            get {
                return ResourceManager.GetString("ERROR_DOC_CREATION_FAILED", resourceCulture);
            }
        }
        
        internal static string ERROR_DOCUMENT_ALREADY_IN_LINKED_GROUP {
            get {
                return ResourceManager.GetString("ERROR_DOCUMENT_ALREADY_IN_LINKED_GROUP", resourceCulture);
            }
        }
        
        internal static string ERROR_DURING_UPDATE_X_FORMATTER {
            get {
                return ResourceManager.GetString("ERROR_DURING_UPDATE_X_FORMATTER", resourceCulture);
            }
        }
        
        internal static string ERROR_EMAIL_ATTACH {
            get {
                return ResourceManager.GetString("ERROR_EMAIL_ATTACH", resourceCulture);
            }
        }
        
        internal static string ERROR_EMPTY_NEW_FOLDER_NAME {
            get {
                return ResourceManager.GetString("ERROR_EMPTY_NEW_FOLDER_NAME", resourceCulture);
            }
        }
        
        internal static string ERROR_INVALID_WAURL {
            get {
                return ResourceManager.GetString("ERROR_INVALID_WAURL", resourceCulture);
            }
        }
        
        internal static string ERROR_MESSAGE_FORMATTER {
            get {
                return ResourceManager.GetString("ERROR_MESSAGE_FORMATTER", resourceCulture);
            }
        }
        
        internal static string ERROR_NO_METADATA_RIGHTS_FOR_SUBFOLDERS {
            get {
                return ResourceManager.GetString("ERROR_NO_METADATA_RIGHTS_FOR_SUBFOLDERS", resourceCulture);
            }
        }
        
        internal static string ERROR_PROMPT {
            get {
                return ResourceManager.GetString("ERROR_PROMPT", resourceCulture);
            }
        }
        
        internal static string ERROR_SAVING_TEXT {
            get {
                return ResourceManager.GetString("ERROR_SAVING_TEXT", resourceCulture);
            }
        }
        
        internal static string ERROR_UNABLE_TO_DELETE_SIGNATURE {
            get {
                return ResourceManager.GetString("ERROR_UNABLE_TO_DELETE_SIGNATURE", resourceCulture);
            }
        }
        
        internal static string ESRI_MAP_NAME {
            get {
                return ResourceManager.GetString("ESRI_MAP_NAME", resourceCulture);
            }
        }
        
        internal static string ESRI_MAP_NAME_CANNOT_BE_BLANK {
            get {
                return ResourceManager.GetString("ESRI_MAP_NAME_CANNOT_BE_BLANK", resourceCulture);
            }
        }
        
        internal static string ESRI_MAP_NAME_DUPLICATE {
            get {
                return ResourceManager.GetString("ESRI_MAP_NAME_DUPLICATE", resourceCulture);
            }
        }
        
        internal static string ESRI_MAP_URL {
            get {
                return ResourceManager.GetString("ESRI_MAP_URL", resourceCulture);
            }
        }
        
        internal static string ESRI_MAP_URL_CANNOT_BE_BLANK {
            get {
                return ResourceManager.GetString("ESRI_MAP_URL_CANNOT_BE_BLANK", resourceCulture);
            }
        }
        
        internal static string ESRI_SETTINGS {
            get {
                return ResourceManager.GetString("ESRI_SETTINGS", resourceCulture);
            }
        }
        
        internal static string EVENT {
            get {
                return ResourceManager.GetString("EVENT", resourceCulture);
            }
        }
        
        internal static string EVENT_DATE_SET_NOT_ELIGIBLE_FOR_CUTOFF {
            get {
                return ResourceManager.GetString("EVENT_DATE_SET_NOT_ELIGIBLE_FOR_CUTOFF", resourceCulture);
            }
        }
        
        internal static string EVENT_LOG_LEVEL {
            get {
                return ResourceManager.GetString("EVENT_LOG_LEVEL", resourceCulture);
            }
        }
        
        internal static string EVENT_TYPE {
            get {
                return ResourceManager.GetString("EVENT_TYPE", resourceCulture);
            }
        }
        
        internal static string EVERYONE {
            get {
                return ResourceManager.GetString("EVERYONE", resourceCulture);
            }
        }
        
        internal static string EVERYONE_GROUP_BYPASS_BROWSER_WARNING_1 {
            get {
                return ResourceManager.GetString("EVERYONE_GROUP_BYPASS_BROWSER_WARNING_1", resourceCulture);
            }
        }
        
        internal static string EVERYONE_GROUP_BYPASS_BROWSER_WARNING_2 {
            get {
                return ResourceManager.GetString("EVERYONE_GROUP_BYPASS_BROWSER_WARNING_2", resourceCulture);
            }
        }
        
        internal static string EXACTLY {
            get {
                return ResourceManager.GetString("EXACTLY", resourceCulture);
            }
        }
        
        internal static string EXACTLY_LOWERCASE {
            get {
                return ResourceManager.GetString("EXACTLY_LOWERCASE", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_ACCOUNT_BLACKLISTED {
            get {
                return ResourceManager.GetString("EXCEPTION_ACCOUNT_BLACKLISTED", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_ACS_CANNOT_LOG_IN_SERVER {
            get {
                return ResourceManager.GetString("EXCEPTION_ACS_CANNOT_LOG_IN_SERVER", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_ACS_USERNAME_NOT_EMAIL {
            get {
                return ResourceManager.GetString("EXCEPTION_ACS_USERNAME_NOT_EMAIL", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_AUTOLOGIN_NOT_ALLOWED_ON_REPO {
            get {
                return ResourceManager.GetString("EXCEPTION_AUTOLOGIN_NOT_ALLOWED_ON_REPO", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_CONNECTION_DENIED_PREV_USER_ASYNC_JOBS {
            get {
                return ResourceManager.GetString("EXCEPTION_CONNECTION_DENIED_PREV_USER_ASYNC_JOBS", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_CONNECTION_DENIED_PREV_USER_ASYNC_JOBS_WITH_ID {
            get {
                return ResourceManager.GetString("EXCEPTION_CONNECTION_DENIED_PREV_USER_ASYNC_JOBS_WITH_ID", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_CREATE_DOCUMENT_PERMISSION_DENIED {
            get {
                return ResourceManager.GetString("EXCEPTION_CREATE_DOCUMENT_PERMISSION_DENIED", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_DEVICE_BLOCKED {
            get {
                return ResourceManager.GetString("EXCEPTION_DEVICE_BLOCKED", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_ENTRY_NAME_INVALID {
            get {
                return ResourceManager.GetString("EXCEPTION_ENTRY_NAME_INVALID", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_FILESHARE_DOWNLOAD_FAIL {
            get {
                return ResourceManager.GetString("EXCEPTION_FILESHARE_DOWNLOAD_FAIL", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_FILESHARE_SIZE_EXCEED {
            get {
                return ResourceManager.GetString("EXCEPTION_FILESHARE_SIZE_EXCEED", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_FORM_CANNOT_CHECK_SSO {
            get {
                return ResourceManager.GetString("EXCEPTION_FORM_CANNOT_CHECK_SSO", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_FORM_EXISTS {
            get {
                return ResourceManager.GetString("EXCEPTION_FORM_EXISTS", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_FORM_SERVER_CONNECTION_ERROR {
            get {
                return ResourceManager.GetString("EXCEPTION_FORM_SERVER_CONNECTION_ERROR", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_FORM_SERVER_NOT_FOUND {
            get {
                return ResourceManager.GetString("EXCEPTION_FORM_SERVER_NOT_FOUND", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_FORM_SERVER_UNEXPECTED_ERROR {
            get {
                return ResourceManager.GetString("EXCEPTION_FORM_SERVER_UNEXPECTED_ERROR", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_FORM_SERVER_VERSION_LOW {
            get {
                return ResourceManager.GetString("EXCEPTION_FORM_SERVER_VERSION_LOW", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_FORM_SHOULD_CHECK_SSO {
            get {
                return ResourceManager.GetString("EXCEPTION_FORM_SHOULD_CHECK_SSO", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_FORM_SSO_NOT_MATCH_MOBILE {
            get {
                return ResourceManager.GetString("EXCEPTION_FORM_SSO_NOT_MATCH_MOBILE", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_FORM_URL_NOT_VALID {
            get {
                return ResourceManager.GetString("EXCEPTION_FORM_URL_NOT_VALID", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_GET_ORGANIZATION_FAIL {
            get {
                return ResourceManager.GetString("EXCEPTION_GET_ORGANIZATION_FAIL", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_INVALID_ARGUMENT {
            get {
                return ResourceManager.GetString("EXCEPTION_INVALID_ARGUMENT", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_INVALID_USERNAME_PASSWORD {
            get {
                return ResourceManager.GetString("EXCEPTION_INVALID_USERNAME_PASSWORD", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_LFDS_LOGIN_DATABASE {
            get {
                return ResourceManager.GetString("EXCEPTION_LFDS_LOGIN_DATABASE", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_LFDS_NO_USERNAME_EXISTENCE {
            get {
                return ResourceManager.GetString("EXCEPTION_LFDS_NO_USERNAME_EXISTENCE", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_LFDS_SAME_USERNAME_EXISTENCE {
            get {
                return ResourceManager.GetString("EXCEPTION_LFDS_SAME_USERNAME_EXISTENCE", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_LFDS_SERVER_CONNECTION {
            get {
                return ResourceManager.GetString("EXCEPTION_LFDS_SERVER_CONNECTION", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_LFDS_SERVER_NOT_CONNECTED {
            get {
                return ResourceManager.GetString("EXCEPTION_LFDS_SERVER_NOT_CONNECTED", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_LIBRARY_NOT_FOUND {
            get {
                return ResourceManager.GetString("EXCEPTION_LIBRARY_NOT_FOUND", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_NO_REPO_AND_FORM {
            get {
                return ResourceManager.GetString("EXCEPTION_NO_REPO_AND_FORM", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_NO_REPO_AND_FORM_RIGHTS {
            get {
                return ResourceManager.GetString("EXCEPTION_NO_REPO_AND_FORM_RIGHTS", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_NO_RESULTS_FOUND {
            get {
                return ResourceManager.GetString("EXCEPTION_NO_RESULTS_FOUND", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_OPERATION_NOT_IMPLEMENTED {
            get {
                return ResourceManager.GetString("EXCEPTION_OPERATION_NOT_IMPLEMENTED", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_REPO_NOT_FOUND {
            get {
                return ResourceManager.GetString("EXCEPTION_REPO_NOT_FOUND", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_SAML_TOKEN_ERROR {
            get {
                return ResourceManager.GetString("EXCEPTION_SAML_TOKEN_ERROR", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_SAVED_SEARCH_NOT_FOUND {
            get {
                return ResourceManager.GetString("EXCEPTION_SAVED_SEARCH_NOT_FOUND", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_SAVED_SEARCH_NOT_SUPPORTED {
            get {
                return ResourceManager.GetString("EXCEPTION_SAVED_SEARCH_NOT_SUPPORTED", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_SESSION_TIME_OUT {
            get {
                return ResourceManager.GetString("EXCEPTION_SESSION_TIME_OUT", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_UNABLE_TO_PARSE_DATETIME_FIELD {
            get {
                return ResourceManager.GetString("EXCEPTION_UNABLE_TO_PARSE_DATETIME_FIELD", resourceCulture);
            }
        }
        
        internal static string EXCEPTION_USER_NOT_FOUND {
            get {
                return ResourceManager.GetString("EXCEPTION_USER_NOT_FOUND", resourceCulture);
            }
        }
        
        internal static string EXPAND_FOLDER_ALL {
            get {
                return ResourceManager.GetString("EXPAND_FOLDER_ALL", resourceCulture);
            }
        }
        
        internal static string EXPIRATION_OUT_OF_RANGE {
            get {
                return ResourceManager.GetString("EXPIRATION_OUT_OF_RANGE", resourceCulture);
            }
        }
        
        internal static string EXPORT {
            get {
                return ResourceManager.GetString("EXPORT", resourceCulture);
            }
        }
        
        internal static string EXPORT_BRIEFCASE {
            get {
                return ResourceManager.GetString("EXPORT_BRIEFCASE", resourceCulture);
            }
        }
        
        internal static string EXPORT_ELECTRONIC_DOCUMENT {
            get {
                return ResourceManager.GetString("EXPORT_ELECTRONIC_DOCUMENT", resourceCulture);
            }
        }
        
        internal static string EXPORT_ELECTRONIC_FILE {
            get {
                return ResourceManager.GetString("EXPORT_ELECTRONIC_FILE", resourceCulture);
            }
        }
        
        internal static string EXPORT_ELECTRONIC_FILE_VERSION {
            get {
                return ResourceManager.GetString("EXPORT_ELECTRONIC_FILE_VERSION", resourceCulture);
            }
        }
        
        internal static string EXPORT_FILE_PLAN_DISPOSITION_INSTRUCTION {
            get {
                return ResourceManager.GetString("EXPORT_FILE_PLAN_DISPOSITION_INSTRUCTION", resourceCulture);
            }
        }
        
        internal static string EXPORT_FOLDER_CONTENTS {
            get {
                return ResourceManager.GetString("EXPORT_FOLDER_CONTENTS", resourceCulture);
            }
        }
        
        internal static string EXPORT_IMAGE {
            get {
                return ResourceManager.GetString("EXPORT_IMAGE", resourceCulture);
            }
        }
        
        internal static string EXPORT_IMAGE_VERSION {
            get {
                return ResourceManager.GetString("EXPORT_IMAGE_VERSION", resourceCulture);
            }
        }
        
        internal static string EXPORT_LISTING {
            get {
                return ResourceManager.GetString("EXPORT_LISTING", resourceCulture);
            }
        }
        
        internal static string EXPORT_PDF {
            get {
                return ResourceManager.GetString("EXPORT_PDF", resourceCulture);
            }
        }
        
        internal static string EXPORT_SEARCH_RESULTS {
            get {
                return ResourceManager.GetString("EXPORT_SEARCH_RESULTS", resourceCulture);
            }
        }
        
        internal static string EXPORT_STATUS_EXPORTED {
            get {
                return ResourceManager.GetString("EXPORT_STATUS_EXPORTED", resourceCulture);
            }
        }
        
        internal static string EXPORT_STATUS_WAITING_WATERMARK_SELECTION {
            get {
                return ResourceManager.GetString("EXPORT_STATUS_WAITING_WATERMARK_SELECTION", resourceCulture);
            }
        }
        
        internal static string EXPORT_TEXT {
            get {
                return ResourceManager.GetString("EXPORT_TEXT", resourceCulture);
            }
        }
        
        internal static string EXPORT_TEXT_VERSION {
            get {
                return ResourceManager.GetString("EXPORT_TEXT_VERSION", resourceCulture);
            }
        }
        
        internal static string EXPORTTYPE_ELECTRONICFILE_ZIP {
            get {
                return ResourceManager.GetString("EXPORTTYPE_ELECTRONICFILE_ZIP", resourceCulture);
            }
        }
        
        internal static string EXPORTTYPE_IMAGE_ZIP {
            get {
                return ResourceManager.GetString("EXPORTTYPE_IMAGE_ZIP", resourceCulture);
            }
        }
        
        internal static string EXTRACT_TEXT {
            get {
                return ResourceManager.GetString("EXTRACT_TEXT", resourceCulture);
            }
        }
        
        internal static string EXTRACT_TEXT_WARNING_LINE1_MULTI {
            get {
                return ResourceManager.GetString("EXTRACT_TEXT_WARNING_LINE1_MULTI", resourceCulture);
            }
        }
        
        internal static string EXTRACT_TEXT_WARNING_LINE1_PDF_IMPORT {
            get {
                return ResourceManager.GetString("EXTRACT_TEXT_WARNING_LINE1_PDF_IMPORT", resourceCulture);
            }
        }
        
        internal static string EXTRACT_TEXT_WARNING_LINE1_SINGLE {
            get {
                return ResourceManager.GetString("EXTRACT_TEXT_WARNING_LINE1_SINGLE", resourceCulture);
            }
        }
        
        internal static string EXTRACT_TEXT_WARNING_LINE2 {
            get {
                return ResourceManager.GetString("EXTRACT_TEXT_WARNING_LINE2", resourceCulture);
            }
        }
        
        internal static string EXTRACT_TEXT_WARNING_LINE3 {
            get {
                return ResourceManager.GetString("EXTRACT_TEXT_WARNING_LINE3", resourceCulture);
            }
        }
        
        internal static string EXTRACT_TEXT_WARNING_LINE4 {
            get {
                return ResourceManager.GetString("EXTRACT_TEXT_WARNING_LINE4", resourceCulture);
            }
        }
        
        internal static string FAILED_REDO {
            get {
                return ResourceManager.GetString("FAILED_REDO", resourceCulture);
            }
        }
        
        internal static string FAILED_TO_DELETE_ENTRIES {
            get {
                return ResourceManager.GetString("FAILED_TO_DELETE_ENTRIES", resourceCulture);
            }
        }
        
        internal static string FAILED_TO_LOAD_ALL_VERSION_INFO {
            get {
                return ResourceManager.GetString("FAILED_TO_LOAD_ALL_VERSION_INFO", resourceCulture);
            }
        }
        
        internal static string FAILED_TO_UNDO_ALL_COPY {
            get {
                return ResourceManager.GetString("FAILED_TO_UNDO_ALL_COPY", resourceCulture);
            }
        }
        
        internal static string FAILED_TO_UNDO_SOME_COPY {
            get {
                return ResourceManager.GetString("FAILED_TO_UNDO_SOME_COPY", resourceCulture);
            }
        }
        
        internal static string FAILED_UNDO {
            get {
                return ResourceManager.GetString("FAILED_UNDO", resourceCulture);
            }
        }
        
        internal static string FIELD_CONFLICT_ENTRY_VALUES_ERROR {
            get {
                return ResourceManager.GetString("FIELD_CONFLICT_ENTRY_VALUES_ERROR", resourceCulture);
            }
        }
        
        internal static string FIELD_NOT_DATE {
            get {
                return ResourceManager.GetString("FIELD_NOT_DATE", resourceCulture);
            }
        }
        
        internal static string FIELD_NOT_DATE_DOJO_FORMATTER {
            get {
                return ResourceManager.GetString("FIELD_NOT_DATE_DOJO_FORMATTER", resourceCulture);
            }
        }
        
        internal static string FIELD_NOT_DATETIME {
            get {
                return ResourceManager.GetString("FIELD_NOT_DATETIME", resourceCulture);
            }
        }
        
        internal static string FIELD_NOT_FORMATTED_WARNING {
            get {
                return ResourceManager.GetString("FIELD_NOT_FORMATTED_WARNING", resourceCulture);
            }
        }
        
        internal static string FIELD_NOT_TIME {
            get {
                return ResourceManager.GetString("FIELD_NOT_TIME", resourceCulture);
            }
        }
        
        internal static string FIELD_TYPE_BLOB {
            get {
                return ResourceManager.GetString("FIELD_TYPE_BLOB", resourceCulture);
            }
        }
        
        internal static string FIELD_TYPE_DATE {
            get {
                return ResourceManager.GetString("FIELD_TYPE_DATE", resourceCulture);
            }
        }
        
        internal static string FIELD_TYPE_DATETIME {
            get {
                return ResourceManager.GetString("FIELD_TYPE_DATETIME", resourceCulture);
            }
        }
        
        internal static string FIELD_TYPE_LIST {
            get {
                return ResourceManager.GetString("FIELD_TYPE_LIST", resourceCulture);
            }
        }
        
        internal static string FIELD_TYPE_LONG {
            get {
                return ResourceManager.GetString("FIELD_TYPE_LONG", resourceCulture);
            }
        }
        
        internal static string FIELD_TYPE_NUMBER {
            get {
                return ResourceManager.GetString("FIELD_TYPE_NUMBER", resourceCulture);
            }
        }
        
        internal static string FIELD_TYPE_SHORT {
            get {
                return ResourceManager.GetString("FIELD_TYPE_SHORT", resourceCulture);
            }
        }
        
        internal static string FIELD_TYPE_STRING {
            get {
                return ResourceManager.GetString("FIELD_TYPE_STRING", resourceCulture);
            }
        }
        
        internal static string FIELD_TYPE_TIME {
            get {
                return ResourceManager.GetString("FIELD_TYPE_TIME", resourceCulture);
            }
        }
        
        internal static string FIELDS {
            get {
                return ResourceManager.GetString("FIELDS", resourceCulture);
            }
        }
        
        internal static string FIELDS_EXPAND {
            get {
                return ResourceManager.GetString("FIELDS_EXPAND", resourceCulture);
            }
        }
        
        internal static string FILE {
            get {
                return ResourceManager.GetString("FILE", resourceCulture);
            }
        }
        
        internal static string FILL_COLOR {
            get {
                return ResourceManager.GetString("FILL_COLOR", resourceCulture);
            }
        }
        
        internal static string FIND {
            get {
                return ResourceManager.GetString("FIND", resourceCulture);
            }
        }
        
        internal static string FIND_BY_COMMENT {
            get {
                return ResourceManager.GetString("FIND_BY_COMMENT", resourceCulture);
            }
        }
        
        internal static string FIND_BY_DATE {
            get {
                return ResourceManager.GetString("FIND_BY_DATE", resourceCulture);
            }
        }
        
        internal static string FIND_BY_NOT_SIGNER {
            get {
                return ResourceManager.GetString("FIND_BY_NOT_SIGNER", resourceCulture);
            }
        }
        
        internal static string FIND_BY_SIGNER {
            get {
                return ResourceManager.GetString("FIND_BY_SIGNER", resourceCulture);
            }
        }
        
        internal static string FIND_BY_SINGING_REASON {
            get {
                return ResourceManager.GetString("FIND_BY_SINGING_REASON", resourceCulture);
            }
        }
        
        internal static string FIND_BY_VOLUMES {
            get {
                return ResourceManager.GetString("FIND_BY_VOLUMES", resourceCulture);
            }
        }
        
        internal static string FIND_ENTRIES_WITH_THE_FOLLOWING_CUTOFF_INSTRUCTION_PROMPT {
            get {
                return ResourceManager.GetString("FIND_ENTRIES_WITH_THE_FOLLOWING_CUTOFF_INSTRUCTION_PROMPT", resourceCulture);
            }
        }
        
        internal static string FIND_ENTRIES_WITH_THE_FOLLOWING_RETENTION_SCHEDULES_PROMPT {
            get {
                return ResourceManager.GetString("FIND_ENTRIES_WITH_THE_FOLLOWING_RETENTION_SCHEDULES_PROMPT", resourceCulture);
            }
        }
        
        internal static string FIND_ENTRIES_WITH_THE_FOLLOWING_REVIEW_CYCLE {
            get {
                return ResourceManager.GetString("FIND_ENTRIES_WITH_THE_FOLLOWING_REVIEW_CYCLE", resourceCulture);
            }
        }
        
        internal static string FIND_FROZEN_RECORDS {
            get {
                return ResourceManager.GetString("FIND_FROZEN_RECORDS", resourceCulture);
            }
        }
        
        internal static string FIND_NARA_RECORDS {
            get {
                return ResourceManager.GetString("FIND_NARA_RECORDS", resourceCulture);
            }
        }
        
        internal static string FIND_NON_NARA_RECORDS {
            get {
                return ResourceManager.GetString("FIND_NON_NARA_RECORDS", resourceCulture);
            }
        }
        
        internal static string FIND_NON_PERMANENT_RECORDS {
            get {
                return ResourceManager.GetString("FIND_NON_PERMANENT_RECORDS", resourceCulture);
            }
        }
    }
}
