/*
 * Supplies one shared set of server-side default settings, built when the class is first used and
 * held in the static s_defaults. Each public field starts at its initializer value. The private
 * constructor then looks for Config\WebAccessDefaults.xml under the web application root. For
 * every "default" element, it uses reflection to find the public field whose name equals the
 * element's name attribute and overwrites it with the parsed value attribute. GetHostedDefaults
 * hands out that instance; loading errors are logged, and any field the file does not set keeps
 * its initializer value.
 */
using System;
using System.Text;
using System.Web;
using System.IO;
using System.Xml;

using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileCommon.Util;

namespace WebAccessMobileCommon.Util
{
    /// <summary>
    /// The fields are public readonly so callers cannot change them, yet the constructor still
    /// writes them through reflection. Only public fields can be overridden from the file, because
    /// GetField is called with its default lookup, which also makes the name match case-sensitive.
    /// </summary>
    public class HostedDefaults
    {
        /// <summary>
        /// Initialized once per application domain on first access to the type, so the XML file is
        /// read once and later edits to it are not picked up by this instance.
        /// </summary>
        internal static HostedDefaults s_defaults = new HostedDefaults();

        /// <summary>
        /// The initializer values below are what clients get when the XML file is absent or has no
        /// matching entry. Field initializers run before the constructor body, so a successfully
        /// parsed file entry replaces them.
        /// </summary>
        public readonly string FolderListStyle = "1";                           //Defaults used by SettingsClient.aspx in refreshing listing settings from the server's hosted defaults
        public readonly bool UseDocIconsForEdocs = false;
        public readonly bool GroupListingsByEntryType = true;
        public readonly bool showLocalizedNameOnly = true;
        public readonly bool ShowOnlyLatestDocInLinkGroup = false;
        public readonly bool ColumnsDifferentForEachFolder = false;

        public readonly int TypeOfFuzzySearch = 2;                              //Defaults used by SettingsClient.aspx in refreshing search settings from the server's hosted defaults
        public readonly int FuzzySearchErrorValue = 25;
        public readonly bool SearchPartialMatches = true;
        public readonly bool SearchIncludeRootWordVariants = true;
        public readonly bool QuickSearchWithinFolders = false;
        public readonly string SearchCollationRule = string.Empty;
        public readonly string ImageSearchHitColor = "RGB(190,213,223)";
        public readonly bool ShowContextHits = true;
        public readonly int LengthOfContextHitLine = 80;
        public readonly bool SearchDisplayResolveShortcuts = true;
        public readonly bool SearchDisplayReturnLatestInLinkGroup = false;
        public readonly bool LimitResultsForTextSearch = true;
        public readonly int MaxResultsForFullTextSearch = 100;

        public readonly int DocViewerDefaultZoom = 1;                           //Defaults used by SettingsClient.aspx in refreshing document viewer settings from the server's hosted defaults
        public readonly int DocViewerKeepZoomWhenScrolling = 2;
        public readonly bool LinkNewAnnotations = true;
        public readonly string DefaultAnnotationState = "0";
        public readonly bool DocViewerShowFields = true;
        public readonly bool DocViewerShowTags = true;
        public readonly bool DocViewerShowLinks = true;
        public readonly bool DocViewerShowVersions = true;
        public readonly bool DocViewerShowVersionHistory = true;
        public readonly bool DocViewerShowSignatures = true;
        public readonly bool DocViewerShowAnnotations = true;
        public readonly bool DocViewerShowProperties = true;

        public readonly int ExportImageFormat = 3;                              //Defaults used by SettingsClient.aspx in refreshing export / email / briefcase settings from the server's hosted defaults
        public readonly bool ExportImageIncludeRedacts = true;
        public readonly bool ExportImageIncludeAnnotations = true;
        public readonly bool ExportImageConvertPdfAnnotations = true;
        public readonly bool ExportImageMultipageTiff = false;
        public readonly bool ExportImagePdfA = false;
        public readonly int JpegPdfCompressionQuality = 70;
        public readonly bool ExportImagePdfLossless = false;
        public readonly bool ExportTextAsUnicode = true;
        public readonly bool ReplaceRedactedTextOnExport = true;
        public readonly string ReplaceRedactedTextWith = "X";
        public readonly bool ExportAllPagesOfTextAsSingleFile = true;
        public readonly bool ExportTextSeparateWithPageBreaks = true;
        public readonly string ExportImagePagePrefix = "";
        public readonly int ExportImagePageNumberLength = 0;
        public readonly bool ForceEdocOpenAsExport = false;
        public readonly bool OpenEdocAsDoc = false;
        public readonly bool OpenEdocsUsingWebDAV = false;
        public readonly bool OpenEdocReadOnly = false;
        public readonly bool OpenPdfUsingWebDAV = false;
        public readonly bool OpenPdfReadOnly = false;
        public readonly bool OpenPdfAsDoc = false;
        public readonly bool OpenPagelessWithMetadataDialog = false;
        public readonly bool OpenDocImmediatelyAfterStartingVersionTracking = false;
        public readonly bool CheckEmailAttachmentSize = false;
        public readonly int WarnIfEmailAttachmentSizeIsAbove = 1000;
        public readonly bool CombineAttachmentsIntoZip = true;
        public readonly bool EmailUsingOutlook = false;
        public readonly string DefaultEmailFooter = "";
        public readonly string DefaultEmailMessage = "";
        public readonly bool EmailAttachFiles = true;
        public readonly bool ExportBriefcasePreserveFolderStructure = false;
        public readonly bool ExportBriefcaseImages = true;
        public readonly bool ExportBriefcaseText = true;
        public readonly bool ExportBriefcaseEdocs = true;
        public readonly bool ExportBriefcaseAnnotations = true;
        public readonly bool ExportBriefcaseShortcuts = true;
        public readonly bool ExportBriefcaseRMData = true;
        public readonly bool ExportBriefcaseSignatures = true;
        public readonly bool ExportBriefcaseVersionHist = true;
        public readonly bool ExportBriefcaseIncludeSubfolders = true;
        public readonly bool SignBriefcaseOnExport = false;
        public readonly bool CopyAccessRightsAlongWithEntry = true;

        public readonly bool AutonameImports = false;                           //Defaults used by SettingsClient.aspx in refreshing edoc entry settings from the server's hosted defaults
        public readonly bool AutonameBlanks = false;
        public readonly bool AutonameThumbs = false;
        public readonly bool AutonameEmails = false;
        public readonly bool AutonameScans = false;

        /// <summary>
        /// Looked up from the string table once, when the shared instance is built, not per
        /// request; a file entry named AutonameDefDocName still replaces it.
        /// </summary>
        public readonly string AutonameDefDocName = Obnevio.WebAccessMobileResources.StringTable.GetString("UNTITLED");
        public readonly string AutonameCounter = "1";

        public readonly bool RetainEdocFileExtensions = false;
        public readonly bool PdfImportMonochrome = false;
        public readonly string DefaultImportTemplate = "";
        public readonly string DefaultImportVolume = "-1";
        public readonly bool ExtractEdocTextOnImport = true;
        public readonly bool GeneratePagesOnPdfImport = true;
        public readonly bool ConvertPdfAnnotationsOnImport = true;
        public readonly bool ShowMetadataDialogOnImport = true;
        public readonly bool KeepPdfFileAfterImport = true;
        /// <summary>
        /// String fields take the value attribute verbatim, so an override must keep this
        /// comma-separated form; nothing here splits or trims it.
        /// </summary>
        public readonly string ImportConversionList = "tif,tiff,bmp,pcx,jpg,jpeg,txt,gif,png";
        public readonly bool IncludePdfAnnotsWhenGeneratingPages = true;

        public readonly int ImportNameConflictOption = 0;
        public readonly int ImportNameConflictVersionControlOption = 0;
        public readonly bool BriefcaseImportCreateNewFolders = false;
        public readonly bool AutoSignDocuments = false;
        public readonly bool GeneratePagesAsMonochrome = false;
        public readonly string PdfTextExtractMethod = "native";             //possible values are "also ocr", "never ocr", and "native"
        public readonly int OcrRotationType = 0;
        public readonly bool AutoExtractTextFromOffice = true;
        public readonly int OcrOptimization = 1;
        public readonly string OcrLanguageName = "English";
        public readonly bool OcrDecolumnize = true;
        public readonly bool OcrPerformImageEnhancement = true;
        public readonly bool OcrDeskew = true; 
        public readonly bool OcrDespeckle = true;
        public readonly int OcrSpeckleSize = 2;
        public readonly bool OcrRotate = true;
        public readonly int OcrLineRemovalCharProtection = 1;
        public readonly bool OcrHorizLineRemoval = true;
        public readonly bool OcrVertLineRemoval = true;

        public readonly bool ZoomKeepPointFocused = true;                   //Defaults used by SettingsClient.aspx in refreshing viewer settings from the server's hosted defaults
        public readonly bool ContinuousScrollingMode = true;
        public readonly bool PageScrolling = true;
        public readonly int OcrMixedFileChoice = 1;

        public readonly bool CacheFieldValues = false;
        public readonly string SelectedQuickSearches = "1,2,4,8";
        public readonly int MaxDropDownLength = 0;
        /// <summary>
        /// An int field is only replaced when Int32.TryParse accepts the value. For example, "abc"
        /// or "3000000000" (too large for an int) leaves int.MaxValue in place.
        /// </summary>
        public readonly int MaxDynamicFieldResults = int.MaxValue;
        public readonly bool TreeAutoExpand = false;
        public readonly bool EncryptLocalStorage = true;

        public readonly int LocalStorageTimeoutInHours = 24;

        public readonly bool ShowMetadataForFolderPane = true;
        public readonly bool ShowMetadataForSingleSelect = true;
        public readonly bool ShowMetadataForMultiSelect = false;
        public readonly bool ShowMetadataForFocusedEntry = true;
        public readonly int ConcurrentUploadLimit = 2;
        public readonly int DragDropConcurrentUploadLimit = 2;

        public readonly bool ShowHitPreviews = true;
        public readonly int DocViewerPageDisplayColumnCount = 1;
        public readonly bool DocViewerShowThumbnailPane = true;
        public readonly int DocViewerThumbnailColumnCount = 1;
        public readonly bool DocViewerShowImagePane = true;
        public readonly bool DocViewerShowBusinessPane = true;
        public readonly bool DocViewerHideEmptyBusinessPane = true;
        public readonly bool DocViewerExpandBusinessPane = true;
        public readonly bool DocViewerExpandTextPane = true;
        public readonly bool DocViewerShowMetadataPane = true;
        public readonly bool FolderBrowserShowMetadataPane = true;
        public readonly bool DocViewerShowTextPane = false;
        public readonly bool DocViewerExpandMetadataPane = false;
        public readonly bool PersistAnnotationTools = true;

        //No longer have a settings control for this... but still pass it down to clients (auto-updating would remove this, though)
        public readonly int DocViewMaxJsonLength = 10 * 1024 * 1024;

        public readonly String InitialDocViewerMetadataTab = "fields";
        public readonly String InitialFolderBrowserMetadataTab = "fields";
        
        /// <summary>
        /// Private, so it runs only from the s_defaults initializer. The outer try logs anything
        /// that stops the file being read at all, such as path or XML errors. The inner try, one
        /// per element, logs a bad entry and moves on to the next element.
        /// </summary>
        private HostedDefaults()
        {
            try
            {
                string filename;

                try
                {
                    // HttpContext.Current is null when no request is in progress, which makes this
                    // line throw; the catch then resolves the root through HostingEnvironment
                    // instead. The second argument starts with ".\", so Path.Combine appends it to
                    // the root rather than replacing it.
                    filename = Path.Combine(HttpContext.Current.Server.MapPath("~"), @".\Config\WebAccessDefaults.xml");
                }
                catch (Exception)
                {
                    // If this MapPath also yields null, Path.Combine throws and the outer catch
                    // logs it, leaving every field at its initializer.
                    filename = Path.Combine(System.Web.Hosting.HostingEnvironment.MapPath("~"), @".\Config\WebAccessDefaults.xml");
                }

                if (string.IsNullOrEmpty(filename))
                {
                    return;
                }

                // A missing file is not treated as an error: nothing is logged and all initializer
                // values stand.
                if (!File.Exists(filename))
                {
                    return;
                }

                XmlReader xmlreader = XmlReader.Create(filename);
                System.Type HostedDefaultsClass = typeof(HostedDefaults);

                // Reads the document in one forward pass, so when a name appears twice the later
                // element's value is the one kept. A malformed document throws out of Read into
                // the outer catch, so entries before the bad spot stay applied and later ones are
                // skipped.
                while (xmlreader.Read())
                {
                    // Element names are compared case-insensitively ("Default" matches), but
                    // attribute names and field names are not.
                    if (xmlreader.NodeType == XmlNodeType.Element && xmlreader.Name.ToLower() == "default")
                    {
                        // GetAttribute returns null for a missing attribute. A null name makes
                        // GetField throw into the inner catch; a null value is handled per field
                        // type below.
                        string fieldName = xmlreader.GetAttribute("name");
                        string fieldValue = xmlreader.GetAttribute("value");

                        try
                        {
                            var fieldInfo = HostedDefaultsClass.GetField(fieldName);
                            
                            // Names with no matching public field are skipped silently, without
                            // logging.
                            if (fieldInfo == null)
                            {
                                continue;
                            }

                            Type fieldType = fieldInfo.FieldType;

                            // Only bool, int and string fields are handled; a field of any other
                            // type is left untouched even when the file names it.
                            if (fieldType.Equals(typeof(bool)))
                            {
                                bool fieldBool = false;

                                // Only "yes", in any case, turns a bool on; "true", "1" or an
                                // empty value all set false. A missing value attribute throws here
                                // and is logged instead.
                                if (fieldValue.ToLower() == "yes")
                                {
                                    fieldBool = true;
                                }

                                fieldInfo.SetValue(this, fieldBool);
                            }
                            else if (fieldType.Equals(typeof(int)))
                            {
                                int fieldInt = 0;

                                // On parse failure the field keeps its current value rather than
                                // becoming 0, since SetValue is only called when TryParse
                                // succeeds.
                                if (Int32.TryParse(fieldValue, out fieldInt))
                                {
                                    fieldInfo.SetValue(this, fieldInt);
                                }
                            }
                            else if (fieldType.Equals(typeof(string)))
                            {
                                // A missing value attribute stores null into the string field.
                                fieldInfo.SetValue(this, fieldValue);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Logged at Critical for each bad element; processing continues with
                            // the next element.
                            Obnevio.WebAccessMobileCommon.Util.AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, Obnevio.WebAccessMobileCommon.Util.AppServerLogger.ErrorType.Service);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Obnevio.WebAccessMobileCommon.Util.AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, Obnevio.WebAccessMobileCommon.Util.AppServerLogger.ErrorType.Service, "Method: HostedDefaults");
            }
        }

        /// <summary>
        /// Returns the same instance to every caller; nothing reloads it.
        /// </summary>
        public static HostedDefaults GetHostedDefaults()
        {
            return s_defaults;
        }
    }
}
