using System;
namespace Obnevio.WebAccessMobileResources {
    using System;
    using System.Collections.Generic;
    using System.Resources;
    using System.Threading;
    using System.Globalization;
    using Obnevio.RepositoryAccess;
    using Obnevio.RepositoryAccess.Records;
    using Web.Util;

    /// <summary>
    /// This class provides access to the resource strings of WebAccess. This class 
    /// includes methods that retrieve their corresponding strings, localized strings, etc. 
    /// </summary>
    public partial class StringTable
    {
        /// <summary>
        /// Display names of the built-in entry types, compared case-sensitively against the type
        /// string a listing reports. A type string not in this list is treated as a custom entry
        /// type and shown unchanged instead of being localized.
        /// </summary>
        static List<string> knownEntryTypeStrings = new List<string>(new string[] {
            "Document",
            "Folder",
            "Shortcut",
            "Page",
            "Record Series",
            "Electronic Document",
        });

        /// <summary>
        /// The resource managers are created lazily on first use. The check-then-assign is not
        /// locked, so two threads may each build one and the last assignment wins; both read the
        /// same embedded resources.
        /// </summary>
        private static ResourceManager _WAStringsResourceManager = null;
        private static ResourceManager WAStringsResourceManager
        {
            get
            {
                if (_WAStringsResourceManager == null)
                {
                    // The base name must match the embedded resource name inside this assembly, or
                    // every lookup finds no resource set.
                    _WAStringsResourceManager = new ResourceManager("Obnevio.WebAccessMobileResources.WebCommonStrings", System.Reflection.Assembly.GetExecutingAssembly());
                }
                return _WAStringsResourceManager;
            }
        }

        /// <summary>
        /// Holds strings whose IDs start with "_"; GetString sends those IDs here instead of to the
        /// translated table.
        /// </summary>
        private static ResourceManager _WAStringsResourceManagerNoTranslate = null;
        private static ResourceManager WAStringsResourceManagerNoTranslate
        {
            get
            {
                if (_WAStringsResourceManagerNoTranslate == null)
                {
                    _WAStringsResourceManagerNoTranslate = new ResourceManager("Obnevio.WebAccessMobileResources.WebCommonNoTranslateString", System.Reflection.Assembly.GetExecutingAssembly());
                }
                return _WAStringsResourceManagerNoTranslate;
            }
        }

        private static ResourceManager _WALfErrorStringsResourceManager = null;
        private static ResourceManager WALfErrorStringsResourceManager
        {
            get
            {
                if (_WALfErrorStringsResourceManager == null)
                {
                    _WALfErrorStringsResourceManager = new ResourceManager("Obnevio.WebAccessMobileResources.LfErrorStrings", System.Reflection.Assembly.GetExecutingAssembly());
                }
                return _WALfErrorStringsResourceManager;
            }
        }

        /// <summary>
        /// Returns the English resource set.
        /// </summary>
        /// <returns>A <see cref="System.Resources.ResourceSet"/> of the English resources.</returns>
        public static System.Resources.ResourceSet GetEnglishResource()
        {
            // tryParents is true, so a missing en-US set falls back to the neutral or invariant
            // resources rather than returning null.
            return WAStringsResourceManager.GetResourceSet(System.Globalization.CultureInfo.CreateSpecificCulture("en-US"), true, true);
        }

        /// <summary>
        /// Returns the English resource set that does not translate.
        /// </summary>
        /// <returns>A <see cref="System.Resources.ResourceSet"/> of the English resources.</returns>
        public static System.Resources.ResourceSet GetEnglishResourceNoTranslate()
        {
            return WAStringsResourceManagerNoTranslate.GetResourceSet(System.Globalization.CultureInfo.CreateSpecificCulture("en-US"), true, true);
        }

        /// <summary>
        /// Returns the strings for given resource ID.
        /// </summary>
        /// <param name="resourceId">The resource ID of the string.</param>
        /// <returns>The string for given resource ID.</returns>
        public static string GetString(string resourceId)
        {
            ResourceSet rs;

            // Throws on a null resourceId. An ID with a leading underscore, for example
            // "_APP_NAME", is looked up only in the no-translate table.
            if (resourceId.StartsWith("_"))
            {
                rs = WAStringsResourceManagerNoTranslate.GetResourceSet(Thread.CurrentThread.CurrentUICulture, true, true);
            }
            else
            {
                rs = WAStringsResourceManager.GetResourceSet(Thread.CurrentThread.CurrentUICulture, true, true);
            }

            // A missing or empty entry returns the ID itself, so callers never get null back. The
            // "text == null" checks in the Localize overloads below therefore never fire; an
            // unknown key shows up as the key text.
            string text = rs.GetString(resourceId);
            if (string.IsNullOrEmpty(text))
            {
                return resourceId;
            }

            return text;
        }

        /// <summary>
        /// Returns the strings for given resource ID and language.
        /// </summary>
        /// <param name="resourceId">The resource ID of the string.</param>
        /// <param name="language">The language of the string.</param>
        /// <returns>The strings for given resource ID and language.</returns>
        public static string GetString(string resourceId, string language)
        {
            ResourceSet rs;
            // CultureInfo.GetCultureInfo throws CultureNotFoundException for an unknown language
            // name and ArgumentNullException for null.
            if (resourceId.StartsWith("_"))
            {
                rs = WAStringsResourceManagerNoTranslate.GetResourceSet(System.Globalization.CultureInfo.GetCultureInfo(language), true, true);
            }
            else
            {
                rs = WAStringsResourceManager.GetResourceSet(System.Globalization.CultureInfo.GetCultureInfo(language), true, true);
            }

            string text = rs.GetString(resourceId);
            if (string.IsNullOrEmpty(text))
            {
                return resourceId;
            }

            return text;
        }

        /// <summary>
        /// Returns the error strings for given resource ID.
        /// </summary>
        /// <param name="resourceId">The resource ID of the error string.</param>
        /// <returns>The error strings for given resource ID.</returns>
        public static string GetErrorString(string resourceId)
        {
            // Error strings have no no-translate split; every ID is looked up in the translated
            // error table for the current UI culture.
            ResourceSet rs = WALfErrorStringsResourceManager.GetResourceSet(Thread.CurrentThread.CurrentUICulture, true, true);
            string text = rs.GetString(resourceId);
            if (string.IsNullOrEmpty(text))
            {
                return resourceId;
            }

            return text;
        }

        /// <summary>
        /// Returns the error strings for given resource ID and language.
        /// </summary>
        /// <param name="resourceId">The resource ID of the error string.</param>
        /// <param name="language">The language of the error string.</param>
        /// <returns>The error strings for given resource ID and language.</returns>
        public static string GetErrorString(string resourceId, string language)
        {
            // Same fallback rule as GetErrorString(string): a missing or empty entry returns the
            // ID unchanged.
            ResourceSet rs = WALfErrorStringsResourceManager.GetResourceSet(System.Globalization.CultureInfo.GetCultureInfo(language), true, true);
            string text = rs.GetString(resourceId);
            if (string.IsNullOrEmpty(text))
            {
                return resourceId;
            }

            return text;
        }

        /// <summary>
        /// Convert the SystemColumns to string.
        /// </summary>
        /// <param name="o">The value of the column.</param>
        /// <param name="type">The type of the SystemColumn.</param>
        /// <returns>The display string converted from the SystemColumn.</returns>
        public static string ColumnToString(object o, SystemColumn type)
        {
            // Null means no value and yields null, while DBNull is handled per column type further
            // down, often as an empty string.
            if (o == null)
            {
                return null;
            }

            switch (type)
            {
                case SystemColumn.EntryType:
                    return Localize((EntryType)o);
                case SystemColumn.CompressedSize:
                    // CompressedSize is shown as the raw integer text. Zero, negative, non-numeric
                    // or out-of-range values, for example "3000000000", all come out empty.
                    string text = o.ToString();
                    int sizeInt = -1;
                    if (text.Length > 0 && int.TryParse(text, out sizeInt))
                    {
                        if (sizeInt <= 0)
                        {
                            return "";
                        }
                        else
                        {
                            return text;
                        }
                    }
                    return "";
                case SystemColumn.FileSize:
                case SystemColumn.TotalDocumentSize:
                    // Sizes are parsed as double so values larger than int still format. For
                    // example, 1536 goes to Utils.ConvertBytesToString with 2 decimal places.
                    double size = -1;
                    string text1 = o.ToString();
                    if (text1.Length > 0 && double.TryParse(text1, out size))
                    {
                        if (size <= 0)
                        {
                            return "";
                        }
                        else
                        {
                            return Utils.ConvertBytesToString(size, 2);
                        }
                    }
                    return "";

                case SystemColumn.POSIXGroup:
                case SystemColumn.IsLatestVersion:
                case SystemColumn.IsIndexed:
                case SystemColumn.HasChildFolders:
                case SystemColumn.IsNotIndexable:
                case SystemColumn.CannotDelete:
                case SystemColumn.IsFrozen:
                case SystemColumn.IsClosed:
                case SystemColumn.IsCutOff:
                case SystemColumn.IsVital:
                case SystemColumn.HttpLinks:
                case SystemColumn.POSIXUser:
                case SystemColumn.HasSignatures:
                    // These columns hold bool values, or DBNull when unset. Any other boxed type
                    // makes the cast throw InvalidCastException.
                    if (!(o is System.DBNull))
                    {
                        return Localize((bool)o);
                    }
                    return "";

                case SystemColumn.AccessControl:
                    // Any failure, including a bad cast from DBNull, produces an empty cell
                    // instead of an exception.
                    try
                    {
                        return EntrySecurity.EntryRightsToString((EntryRights)o);
                    }
                    catch (Exception)
                    {
                        return "";
                    }
                case SystemColumn.OcrState:
                    if (!(o is System.DBNull))
                    {
                        return Localize((OcrState)o);
                    }
                    return "";
                case SystemColumn.RetentionType:
                    if (!(o is System.DBNull))
                    {
                        return Localize((RetentionType)o);
                    }
                    return string.Empty;
                case SystemColumn.DispositionType:
                    if (!(o is System.DBNull))
                    {
                        return Localize((DispositionType)o);
                    }
                    return string.Empty;
                case SystemColumn.IsDisposition:
                    // The null test is redundant, because null already returned at the top of the
                    // method.
                    if (o == null || o is System.DBNull)
                    {
                        return string.Empty;
                    }
                    else
                    {
                        return Localize((bool)o);
                    }
                default:
                    // The exact type is compared, so only a boxed DateTime matches. It is
                    // formatted with the current culture and not converted from server time.
                    if (o.GetType() == typeof(System.DateTime))
                    {
                        return ((System.DateTime)o).ToString();
                    }
                    break;
            }

            // Reached only from the default case, where an unhandled column with DBNull gives null
            // instead of "".
            if (o is System.DBNull)
            {
                return null;
            }

            return o.ToString();
        }

        /// <summary>
        /// Convert the SystemColumns to string with given the type and column value.
        /// </summary>
        /// <param name="row">The position of the row within the associated listing</param>
        /// <param name="type">The type of the SystemColumn</param>
        /// <param name="listing">Listing corresponding to the row whose (row,column) datum you want</param>
        /// <returns>The display string converted from the SystemColumn</returns>
        public static string ColumnToString(int row, SystemColumn type, FolderListing listing)
        {
            {
                // DBNull and DateTime are checked before the column-specific cases, so dates
                // always use the listing's own string formatting.
                object o = listing.GetDatum(row, type);
                if (o is System.DBNull)
                {
                    return null;
                }
                if (o is System.DateTime)
                {
                    return listing.GetDatumAsString(row, type);
                }
                if (type == SystemColumn.EntryId)
                {
                    // The EntryId datum is shown as its own value through the generic conversion.
                    return StringTable.ColumnToString(o, type);
                }
                if (type == SystemColumn.EntryType)
                {
                    String strType = listing.GetDatumAsString(row, type);
                    // Custom entry types are checked by their display string before any cast to
                    // the enum, so their names pass through unlocalized.
                    if (!knownEntryTypeStrings.Contains(strType))
                    {
                        // custom entry type
                        return strType;
                    }
                    return LocalizeType((EntryType)o, strType);
                }
                return StringTable.ColumnToString(o, type);
            }
        }

        /// <summary>
        /// Convert the Column_Type_LFSO to string with given the type and column value.
        /// </summary>
        /// <param name="datum">The value of the LFSO column</param>
        /// <param name="datumString">The string value of the LFSO column</param>
        /// <param name="typeLfso">The enum value of colummn type</param>
        /// <returns>The display string converted from the Column_Type_LFSO</returns>
        public static string ColumnToStringByDatum(object datum, string datumString, Column_Type_LFSO typeLfso)
        {
            // Dates are checked before null/DBNull. IsInstanceOfType returns false for null, so
            // this order is safe.
            if (typeof(System.DateTime).IsInstanceOfType(datum))
            {
                // there is no need to transform datum from server time to local time when it's using LFSession
                return datumString;
            }
            if (datum is System.DBNull || datum == null)
            {
                // A missing electronic size is shown as "0", unlike other missing values, which
                // return null.
                if (typeLfso == Column_Type_LFSO.COLUMN_TYPE_ELEC_SIZE)
                {
                    return "0";
                }
                else
                {
                    return null;
                }
            }
            switch (typeLfso)
            {
                case Column_Type_LFSO.COLUMN_TYPE_LINKTYPE:
                    // A link type is localized as an entry type with no recycle-bin subtype.
                    return Localize((Entry_Type_LFSO)datum);
                case Column_Type_LFSO.COLUMN_TYPE_ENTRYTYPE:
                    if (!knownEntryTypeStrings.Contains(datumString))
                    {
                        // custom entry type
                        return datumString;
                    }
                    return LocalizeType((Entry_Type_LFSO)datum, datumString);
            }

            return StringTable.ColumnToString(datum, typeLfso);
        }

        /// <summary>
        /// Convert the SystemColumns to string with given the type and column value, only differences
        /// is converting time from server time to local time if it's DateTime.
        /// </summary>
        /// <param name="datum">The value of the system column</param>
        /// <param name="datumString">The string value of the system column</param>
        /// <param name="type">The system column type</param>
        /// <param name="locale">The locale that holds the time zone</param>
        /// <returns>The display string converted from the SystemColumn</returns>
        public static string ColumnToStringByDatum(object datum, string datumString, SystemColumn type, SessionLocale locale)
        {
            // A search clause returns the supplied string before the null check, so it is used
            // even when the datum is null or DBNull.
            if (type == SystemColumn.SearchClause)
            {
                return datumString;
            }

            if (datum is System.DBNull || datum == null)
            {
                return null;
            }

            if (typeof(System.DateTime).IsInstanceOfType(datum))
            {
                // Converts server time to the session time zone, then formats it as short date
                // plus short time joined by a space.
                System.DateTime localTime = locale.ToLocalTime((DateTime)datum);
                return locale.FormatCustom(localTime, locale.ShortDatePattern + " " + locale.ShortTimePattern);
            }
            // Byte arrays have no useful ToString, so the caller's string form is used instead.
            if (typeof(System.Byte[]).IsInstanceOfType(datum))
            {
                return datumString;
            }
            switch (type)
            {
                case SystemColumn.EntryId:
                    return StringTable.ColumnToString(datum, type);
                case SystemColumn.CommaDelimitedTags:
                    // Tags fall back to the generic conversion only when the caller provides no
                    // string.
                    if (String.IsNullOrEmpty(datumString))
                    {
                        return ColumnToString(datum, type);
                    }
                    return datumString;
                case SystemColumn.EntryType:
                    if (!knownEntryTypeStrings.Contains(datumString))
                    {
                        // custom entry type
                        return datumString;
                    }
                    return LocalizeType((EntryType)datum, datumString);
                default:
                    return StringTable.ColumnToString(datum, type);
            }
        }

        /// <summary>
        /// Get the string given Column_Type_LFSO and its value.
        /// </summary>
        /// <param name="o">The value of the column</param>
        /// <param name="typeLfso">The ColumnType of LFSO</param>
        /// <returns>The display string converted from the Column_Type_LFSO</returns>
        public static string ColumnToString(object o, Column_Type_LFSO typeLfso)
        {
            if (o == null)
            {
                return null;
            }

            double size;
            switch (typeLfso)
            {
                case Column_Type_LFSO.COLUMN_TYPE_ENTRYTYPE:
                    return Localize((Entry_Type_LFSO)o);
                case Column_Type_LFSO.COLUMN_TYPE_ISLATEST_VER:
                case Column_Type_LFSO.COLUMN_TYPE_HASCHILDFOLDERS:
                case Column_Type_LFSO.COLUMN_TYPE_ISINDEXED:
                case Column_Type_LFSO.COLUMN_TYPE_DOCLINK:
                case Column_Type_LFSO.COLUMN_TYPE_TAGS:
                case Column_Type_LFSO.COLUMN_TYPE_ISNOTINDEXABLE:
                case Column_Type_LFSO.COLUMN_TYPE_ISFROZEN:
                case Column_Type_LFSO.COLUMN_TYPE_ISCLOSED:
                case Column_Type_LFSO.COLUMN_TYPE_ISCUTOFF:
                case Column_Type_LFSO.COLUMN_TYPE_ISVITAL:
                case Column_Type_LFSO.COLUMN_TYPE_VERSIONED:
                case Column_Type_LFSO.COLUMN_TYPE_AUTOVER_CHILDREN:
                case Column_Type_LFSO.COLUMN_TYPE_HAS_SIGNATURES:
                    if (!(o is System.DBNull))
                    {
                        return Localize((bool)o);
                    }
                    return "";
                case Column_Type_LFSO.COLUMN_TYPE_OCREDPAGES:
                    if (!(o is System.DBNull))
                    {
                        return Localize((Ocr_State_LFSO)o);
                    }
                    return "";
                case Column_Type_LFSO.COLUMN_TYPE_PERMISSIONS:
                    try
                    {
                        return "EffectiveRights";
                    }
                    catch (Exception)
                    {
                        return "";
                    }
                case Column_Type_LFSO.COLUMN_TYPE_ELEC_SIZE:
                case Column_Type_LFSO.COLUMN_TYPE_TOTAL_DOC_SIZE:
                    size = -1;
                    string text1 = o.ToString();
                    // A failed parse leaves size at 0, so non-numeric input returns "" through the
                    // check below.
                    double.TryParse(text1, out size);
                    if (text1.Length == 0 || size <= 0)
                    {
                        return "";
                    }
                    string label = "b";

                    // Each step divides by 1024 only while the value is still at least 1024, so TB
                    // is the largest unit. For example, 1536 becomes "1.5 KB" and 3221225472
                    // becomes "3 GB"; values under 1024 keep the "b" label. Rounding uses the
                    // current culture's decimal separator.
                    if (size >= 1024)
                    {
                        label = "KB";
                        size /= 1024;
                    }

                    if (size >= 1024)
                    {
                        label = "MB";
                        size /= 1024;
                    }

                    if (size >= 1024)
                    {
                        label = "GB";
                        size /= 1024;
                    }

                    if (size >= 1024)
                    {
                        label = "TB";
                        size /= 1024;
                    }
                    // Math.Round defaults to banker's rounding, so 2.345 becomes 2.34.
                    double newSize = Math.Round(size, 2);

                    return newSize.ToString() + " " + label;

                case Column_Type_LFSO.COLUMN_TYPE_DISPTYPE:
                    if (!(o is System.DBNull))
                    {
                        return Localize((Disposition_Type)o);
                    }
                    return string.Empty;
                case Column_Type_LFSO.COLUMN_TYPE_DISPACTION:
                    if (!(o is System.DBNull))
                    {
                        return Localize((Disposition_Action)o);
                    }
                    return string.Empty;
                case Column_Type_LFSO.COLUMN_TYPE_ISDISPOSITIONED:
                    if (o == null || o is System.DBNull)
                    {
                        return string.Empty;
                    }
                    else
                    {
                        return Localize((bool)o);
                    }
                default:
                    if (o.GetType() == typeof(System.DateTime))
                    {
                        return ((System.DateTime)o).ToString();
                    }
                    break;
            }

            if (o is System.DBNull)
            {
                return null;
            }
            return o.ToString();
        }

        /// <summary>
        /// Get the string given Recycle_Bin_Column and its value.
        /// </summary>
        /// <param name="o">The value of the column</param>
        /// <param name="type">The type of the Column under Recycle Bin</param>
        /// <param name="rtype">The type of entry under Recycle Bin</param>
        /// <returns>The display string converted from the Recycle_Bin_Column</returns>
        public static string ColumnToString(object o, Recycle_Bin_Column type, Recycle_Bin_Type rtype)
        {
            // Only the type column is localized. Other columns call ToString directly, so a null o
            // throws NullReferenceException.
            if (type == Recycle_Bin_Column.RECYCLE_BIN_COLUMN_TYPE)
            {
                // Passing rtype makes documents display as page, electronic document, or full
                // entry.
                return StringTable.Localize((Entry_Type_LFSO)o, rtype);
            }
            return o.ToString();
        }

        /// <summary>
        /// Get the correct localized string given Boolean value 
        /// </summary>
        /// <param name="b">Boolean value need to be converted</param>
        /// <returns>The converted string of the Boolean value</returns>
        private static string Localize(bool b)
        {
            if (b)
            {
                return StringTable.GetString("BOOLEAN_TRUE");
            }
            else
            {
                return StringTable.GetString("BOOLEAN_FALSE");
            }
        }

        /// <summary>
        /// Get the correct localized string given Ocr_State_LFSO
        /// </summary>
        /// <param name="s">Ocr_State_LFSO value</param>
        /// <returns>The converted string of the Ocr_State_LFSO value</returns>
        private static string Localize(Ocr_State_LFSO s)
        {
            // These enum names are used directly as resource IDs, so a renamed member needs a
            // matching resource entry.
            string sStr = StringTable.GetString(s.ToString());
            if (sStr == null)
            {
                sStr = s.ToString();
            }
            return sStr;
        }

        /// <summary>
        /// Get the correct localized string given OcrState
        /// </summary>
        /// <param name="s">OcrState value</param>
        /// <returns>The converted string of the OcrState value</returns>
        private static string Localize(OcrState s)
        {
            // The key is "OCR_" plus the upper-cased member name, for example "OCR_" followed by
            // the name of a member called All gives "OCR_ALL".
            string sStr = StringTable.GetString("OCR_" + s.ToString().ToUpper());
            if (sStr == null)
            {
                sStr = s.ToString();
            }

            return sStr;
        }

        /// <summary>
        /// Get the correct localized string given Disposition_Action
        /// </summary>
        /// <param name="da">Disposition_Action value</param>
        /// <returns>The converted string of the Disposition_Action value</returns>
        private static string Localize(Disposition_Action da)
        {
            // A value with no case returns an empty string, not the enum name.
            string text = String.Empty;
            switch (da)
            {
                case Disposition_Action.DISPOSITION_ACTION_ACCESSION:
                    text = StringTable.GetString("DISPOSITION_ACTION_ACCESSION");
                    break;
                case Disposition_Action.DISPOSITION_ACTION_DESTROY:
                    text = StringTable.GetString("DISPOSITION_ACTION_DESTROY");
                    break;
                case Disposition_Action.DISPOSITION_ACTION_NONE:
                    text = StringTable.GetString("DISPOSITION_ACTION_NONE");
                    break;
            }
            return text;
        }

        /// <summary>
        /// Get the correct localized string given Disposition_Type
        /// </summary>
        /// <param name="dt">Disposition_Type value</param>
        /// <returns>The converted string of the Disposition_Type value</returns>
        private static string Localize(Disposition_Type dt)
        {
            string text = String.Empty;
            switch (dt)
            {
                case Disposition_Type.DISPOSITION_TYPE_EVENT:
                    text = StringTable.GetString("DISPOSITION_TYPE_EVENT");
                    break;
                case Disposition_Type.DISPOSITION_TYPE_LINKED_DISPOSITION:
                    text = StringTable.GetString("DISPOSITION_TYPE_LINKED_DISPOSITION");
                    break;
                case Disposition_Type.DISPOSITION_TYPE_SUPERSEDED:
                    text = StringTable.GetString("DISPOSITION_TYPE_SUPERSEDED");
                    break;
                case Disposition_Type.DISPOSITION_TYPE_TIME:
                    text = StringTable.GetString("DISPOSITION_TYPE_TIME");
                    break;
                case Disposition_Type.DISPOSITION_TYPE_TIME_EVENT:
                    text = StringTable.GetString("DISPOSITION_TYPE_TIME_EVENT");
                    break;
                case Disposition_Type.DISPOSITION_TYPE_INTERVAL:
                    text = StringTable.GetString("DISPOSITION_TYPE_INTERVAL");
                    break;
                case Disposition_Type.DISPOSITION_TYPE_INTERVAL_EVENT:
                    text = StringTable.GetString("DISPOSITION_TYPE_INTERVAL_EVENT");
                    break;
            }
            return text;
        }

        /// <summary>
        /// Get the correct localized string given RetentionType
        /// </summary>
        /// <param name="rt">RetentionType value</param>
        /// <returns>The converted string of the RetentionType value</returns>
        private static string Localize(RetentionType rt)
        {
            // The key is the upper-cased enum member name, with no prefix.
            return StringTable.GetString(rt.ToString().ToUpper());
        }

        /// <summary>
        /// Get the correct localized string given DispositionType
        /// </summary>
        /// <param name="dt">DispositionType value</param>
        /// <returns>The converted string of the DispositionType value</returns>
        private static string Localize(DispositionType dt)
        {
            return StringTable.GetString(dt.ToString().ToUpper());
        }

        /// <summary>
        /// Get the correct localized string given Entry_Type_LFSO
        /// </summary>
        /// <param name="type">Entry_Type_LFSO value</param>
        /// <param name="rtype">The type of entry under Recycle Bin</param>
        /// <returns>The converted string of the Entry_Type_LFSO value</returns>
        private static string Localize(Entry_Type_LFSO type, object rtype)
        {
            string text = "";

            switch (type)
            {
                case Entry_Type_LFSO.ENTRY_TYPE_DOCUMENT:
                    // A non-null rtype means the value comes from the recycle bin. The default is
                    // a full entry, and page or electronic document override it.
                    if (rtype != null)
                    {
                        text = StringTable.GetString("ENTRY_TYPE_FULLENTRY");
                        switch ((Recycle_Bin_Type)rtype)
                        {
                            case Recycle_Bin_Type.RECYCLE_BIN_TYPE_PAGE:
                                text = StringTable.GetString("ENTRY_TYPE_PAGE");
                                break;
                            case Recycle_Bin_Type.RECYCLE_BIN_TYPE_EDOC:
                                text = StringTable.GetString("ENTRY_TYPE_EDOC");
                                break;
                        }
                    }
                    else
                    {
                        text = StringTable.GetString("ENTRY_TYPE_DOCUMENT");
                    }
                    break;
                case Entry_Type_LFSO.ENTRY_TYPE_FOLDER:
                    text = StringTable.GetString("ENTRY_TYPE_FOLDER");
                    break;
                case Entry_Type_LFSO.ENTRY_TYPE_SHORTCUT:
                    text = StringTable.GetString("ENTRY_TYPE_SHORTCUT");
                    break;
                case Entry_Type_LFSO.ENTRY_TYPE_SERIES:
                    text = StringTable.GetString("ENTRY_TYPE_SERIES");
                    break;
                default:
                    text = type.ToString();
                    break;
            }
            return text;
        }

        /// <summary>
        /// Get the correct localized string given Entry_Type_LFSO
        /// </summary>
        /// <param name="type">Entry_Type_LFSO value</param>
        /// <param name="typeSuggestion">Suggestion of the entry type that used to suggest what on-screen text to return for custom Document entry types.</param>
        /// <returns>The converted string of the Entry_Type_LFSO value</returns>
        private static string LocalizeType(Entry_Type_LFSO type, string typeSuggestion)
        {
            string text = "";

            switch (type)
            {
                case Entry_Type_LFSO.ENTRY_TYPE_DOCUMENT:
                    // The suggestion is compared with the English "Electronic Document" text, not
                    // the current culture's text, because listings report type names in English.
                    if (String.Equals(typeSuggestion, GetString("ELECTRONIC_DOCUMENT", "en"), StringComparison.InvariantCultureIgnoreCase))
                    {
                        text = StringTable.GetString("ELECTRONIC_DOCUMENT");
                    }
                    else
                        text = StringTable.GetString("ENTRY_TYPE_DOCUMENT");
                    break;
                case Entry_Type_LFSO.ENTRY_TYPE_FOLDER:
                    text = StringTable.GetString("ENTRY_TYPE_FOLDER");
                    break;
                case Entry_Type_LFSO.ENTRY_TYPE_SHORTCUT:
                    text = StringTable.GetString("ENTRY_TYPE_SHORTCUT");
                    break;
                case Entry_Type_LFSO.ENTRY_TYPE_SERIES:
                    text = StringTable.GetString("ENTRY_TYPE_SERIES");
                    break;
                default:
                    text = type.ToString();
                    break;
            }
            return text;
        }

        /// <summary>
        /// Get the correct localized string given Entry_Type_LFSO
        /// </summary>
        /// <param name="type">Entry_Type_LFSO value</param>
        /// <returns>The converted string of the Entry_Type_LFSO value</returns>
        private static string Localize(Entry_Type_LFSO type)
        {
            return Localize(type, null);
        }

        /// <summary>
        /// Get the correct localized string given Column_Type_LFSO
        /// </summary>
        /// <param name="ct">Column_Type_LFSO value</param>
        /// <returns>The converted string of the Column_Type_LFSO value</returns>
        public static string Localize(Column_Type_LFSO ct)
        {
            string text = StringTable.GetString(ct.ToString());
            if (text == null)
            {
                text = ct.ToString();
            }
            return text;
        }

        /// <summary>
        /// Get the correct localized string given Recycle_Bin_Column
        /// </summary>
        /// <param name="ct">Recycle_Bin_Column value</param>
        /// <returns>The converted string of the Recycle_Bin_Column value</returns>
        public static string Localize(Recycle_Bin_Column ct)
        {
            string text = StringTable.GetString(ct.ToString());
            if (text == null)
            {
                text = ct.ToString();
            }
            return text;
        }

        /// <summary>
        /// Get the correct localized string given EntryType
        /// </summary>
        /// <param name="type">EntryType value</param>
        /// <returns>The converted string of the EntryType value</returns>
        private static string Localize(EntryType type)
        {
            string text = "";

            switch (type)
            {
                case EntryType.Document:
                    text = StringTable.GetString("ENTRY_TYPE_DOCUMENT");
                    break;
                case EntryType.Shortcut:
                    text = StringTable.GetString("ENTRY_TYPE_SHORTCUT");
                    break;
                case EntryType.Folder:
                    text = StringTable.GetString("ENTRY_TYPE_FOLDER");
                    break;
                case EntryType.RecordSeries:
                    text = StringTable.GetString("ENTRY_TYPE_SERIES");
                    break;
                default:
                    text = type.ToString();
                    break;
            }
            return text;
        }

        /// <summary>
        /// Get the correct localized string given EntryType
        /// </summary>
        /// <param name="type">EntryType value</param>
        /// <param name="typeSuggestion">Suggestion of the entry type that used to suggest what on-screen text to return for custom Document entry types.</param>
        /// <returns>The converted string of the EntryType value</returns>
        private static string LocalizeType(EntryType type, string typeSuggestion)
        {
            string text = "";

            switch (type)
            {
                case EntryType.Document:
                    // don't want to assume the translated Electronic Document is "Electronic Document", OR "Document" is "Document" always 
                    if (String.Equals(typeSuggestion, GetString("ELECTRONIC_DOCUMENT", "en"), StringComparison.OrdinalIgnoreCase))
                    {
                        text = StringTable.GetString("ELECTRONIC_DOCUMENT");
                    }
                    else
                        text = StringTable.GetString("ENTRY_TYPE_DOCUMENT");
                    break;
                case EntryType.Shortcut:
                    text = StringTable.GetString("ENTRY_TYPE_SHORTCUT");
                    break;
                case EntryType.Folder:
                    text = StringTable.GetString("ENTRY_TYPE_FOLDER");
                    break;
                case EntryType.RecordSeries:
                    text = StringTable.GetString("ENTRY_TYPE_SERIES");
                    break;
                default:
                    text = type.ToString();
                    break;
            }
            return text;
        }

        /// <summary>
        /// Get the correct localized string given SystemColumn
        /// </summary>
        /// <param name="ct">SystemColumn value</param>
        /// <returns>The converted string of the SystemColumn value</returns>
        public static string Localize(SystemColumn ct)
        {
            // Column header keys are "COLUMN_" plus the upper-cased member name, for example
            // "COLUMN_ENTRYTYPE".
            string text = StringTable.GetString("COLUMN_" + ct.ToString().ToUpper());
            if (text == null)
            {
                text = ct.ToString();
            }
            return text;
        }

        /// <summary>
        /// Get the correct localized string given RecycleBinColumn
        /// </summary>
        /// <param name="ct">RecycleBinColumn value</param>
        /// <returns>The converted string of the RecycleBinColumn value</returns>
        public static string Localize(RecycleBinColumn ct)
        {
            // Recycle bin header keys use the "RBCOLUMN_" prefix.
            string text = StringTable.GetString("RBCOLUMN_" + ct.ToString().ToUpper());
            if (text == null)
            {
                text = ct.ToString();
            }
            return text;
        }

        /// <summary>
        /// Wrapper enum for the OCR state of a document
        /// </summary>
        public enum Ocr_State_LFSO
        {
            /// <summary>
            /// These numeric values are relied on by the cast from raw column data in
            /// ColumnToString, so they must match the values the repository stores.
            /// </summary>
            OCR_NO_PAGES = 0,
            OCR_NONE = 1,
            OCR_SOME = 2,
            OCR_ALL = 3
        }
    }
}
