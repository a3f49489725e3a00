/*
 * Defines the plain data objects for folder listings, entry and search listings, page info,
 * previous/next navigation and sticky-note history. Listings come in two shapes. WAMListingDatum
 * holds each row as a string array, with WAMRequiredColumnIndices recording column positions.
 * WAMListingDatum2 holds each row as a string-keyed dictionary, described by WAMListingColumn and
 * WAMSortColumn2. WAMListings holds the negative special-folder IDs and the fixed lists of system
 * and recycle-bin columns.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;

namespace Obnevio.WebAccessMobileCommon.Util
{
  [Serializable()]
  public class WAMRequiredColumnIndices
  {
    public int idIndex;
    public int nameIndex;
    public int flagIndex;
    public int volIndex;
    public int templateIndex;
    public int templateColorIndex;
    public int extIndex;
    public int plockOwnerIndex;
    public int lockOwnerIndex;
    public int typeIndex;
    public int linkToIndex;
    public int linkTypeIndex;
    public int pathIndex;
    public int elecSizeIndex;
    public int numPagesIndex;
    public int featureRightsIndex;
    public int versionControlIndex;
    public int versionControlCheckoutIndex;
    public int permissionsRawIndex;
    public int vitalIndex;
    public int rfidIndex;
    public int dispDateIndex;
    public int isDispIndex;
    public int closedIndex;
    public int frozenIndex;
    /// <summary>
    /// These four names lack the Index suffix but are int positions like the neighbouring fields;
    /// recycleguid and recyclesid line up with the two entries of RequiredRecycleColumns.
    /// </summary>
    public int recycleguid;
    public int recyclesid;
    public int mimetype;
    public int doctype;
    public int pagenum;
    public int hitCountIndex;
    public int hasImagePagesIndex;
    public int signatureCountIndex;
    public int hasSignatureIndex;
    public int entryColorIndex;
    public int autoVerDocsIndex;
    public int linkGroupIndex;
    public int checkedOutSIDIndex;
    public int parentIdIndex;
    public int plockOwnerSIDIndex;
  }

  public class WAMFolderDatum
  {
    public string id;
    public string name;
    public string permission;
    public int rfid;
    public int flags;
    public bool disposed;
    public int featureRights;
    public int entryColor;
    public bool autoVerDocs;
    public string parentId;
    public bool isFrozen;
  }

  /// <summary>
  /// count is a separate field, so nothing here ties it to the length of result.
  /// </summary>
  public class WAMFolderListingDatum
  {
    public bool connected;
    public int count;
    public string path;
    public string dbname;
    public WAMFolderDatum[] result;
  }

  /// <summary>
  /// Paging comes from start, count and total, and each row in result is a string array. Per-column
  /// data is split across columnNames, isNumeric and columnWidths instead of one column object.
  /// </summary>
  public abstract class WAMListingDatum
  {
    public int start;
    public int count;
    public int total;
    public int listingid;
    public WAMRequiredColumnIndices requiredColumnIndices;
    public string[] columnNames;
    public bool[] isNumeric;
    public int[] columnWidths;
    public int nameColWidth;
    public string[][] result;
    public bool DisableEdocIcons;
    public string[] permissions;
    /// <summary>
    /// A two-level map: an outer string key leads to an inner map of string keys to integer counts.
    /// </summary>
    public Dictionary<string, Dictionary<string, int>> multiValueFieldCounts;
  }

  public class WAMEntryListingDatum : WAMListingDatum
  {
    public int parentid;
    public int id;
    public string fullpath;
    public bool isRecyclebinItem;
  }

  public class WAMSearchListingDatum : WAMListingDatum
  {
    public string searchhandle;
    public bool ShowContextHits;
    public int hitcount;
    public bool IsComplete;
    public bool HasMoreFTSResults;
  }

  public class WAMListingColumn
  {
    public string name;
    public string displayName;
    public int fieldId;
    public int width;
    public bool isNumericColumn;
    public bool systemCol;
    public int fieldType;
    public string realName;
  }

  /// <summary>
  /// Marked Serializable like WAMRequiredColumnIndices. The constructor only copies its two
  /// arguments.
  /// </summary>
  [Serializable()]
  public class WAMSortColumn2
  {
    public string colName;
    public bool sortAscending;

    public WAMSortColumn2(string _colName, bool _sortAscending)
    {
      colName = _colName;
      sortAscending = _sortAscending;
    }
  }

  /// <summary>
  /// Unlike WAMListingDatum, each column is a WAMListingColumn object and each row is a dictionary
  /// keyed by string, so values are looked up by key rather than by position. It also carries the
  /// sort order.
  /// </summary>
  public abstract class WAMListingDatum2
  {
    public int start;
    public int count;
    public int total;
    public int listingid;
    public WAMListingColumn[] columns;
    public Dictionary<string, string>[] result;
    public string[] permissions;
    public bool DisableEdocIcons;
    public Dictionary<string, Dictionary<string, int>> multiValueFieldCounts;
    public WAMSortColumn2[] sortColumns;
  }

  public class EntryListingDatum2 : WAMListingDatum2
  {
    public int parentid;
    public int id;
    public string fullpath;
    public bool isRecyclebinItem;
  }

  public class SearchListingDatum2 : WAMListingDatum2
  {
    public string searchhandle;
    public bool ShowContextHits;
    public int hitcount;
    public bool IsComplete;
    public bool HasMoreFTSResults;
  }

  public class WAMPageInfoDatum
  {
    public int pageID;
    public string imagePath;
    public int imageSize;
    public string textPath;
    public int textSize;
  }

  public class PrevNextDoc
  {
    public int nextID;
    public int nextRowNumber;
    public string nextEntryName;
    public int prevID;
    public int prevRowNumber;
    public string prevEntryName;
    public int activeListingId;
  }

  public class WAMPageInfoListingDatum
  {
    public int StartPage;
    /// <summary>
    /// With StartPage at its default 0 and EndPage at -1, Length is 0, so an untouched instance
    /// reports an empty range.
    /// </summary>
    public int EndPage = -1;
    public int Length
    {
      get
      {
        // The range counts both ends: StartPage 3 and EndPage 7 give 7 - 3 + 1 = 5. Nothing checks
        // this against the Results length.
        return EndPage - StartPage + 1;
      }
    }
    public WAMPageInfoDatum[] Results;
  }

  public class WAMStickyNoteHistoryDatum
  {
    public string user;
    public string date;
    public string text;
  }

  public class WAMSNHistoryListingDatum
  {
    /// <summary>
    /// resultLength is stored apart from result and is not derived from the array.
    /// </summary>
    public int resultLength;
    public WAMStickyNoteHistoryDatum[] result;
  }

  public class WAMListings
  {
    //Special folder entry IDs
    public const int RECYCLEBINID = -1;
    /// <summary>
    /// The special IDs are negative ints. The expand placeholder is a string, matching the string
    /// id field of WAMFolderDatum, and fills the -3 slot between the recycle bin and recent items.
    /// </summary>
    public const int RECENTITEMSID = -4;
    public const int CHECKOUTITEMSID = -5;
    public const string EXPANDPLACEHOLDERID = "-3";
    public const int PINNEDENTRIESID = -6;

    /// <summary>
    /// Its 25 entries follow the same order as the first 25 fields of WAMRequiredColumnIndices,
    /// from idIndex to frozenIndex. Keeping the two in step keeps that correspondence readable.
    /// </summary>
    private static SystemColumn[] RequiredColumns = new SystemColumn[] 
    {
      SystemColumn.Id,
      SystemColumn.Name,
      SystemColumn.Flags,
      SystemColumn.VolumeName,
      SystemColumn.TemplateName,
      SystemColumn.TemplateColor,
      SystemColumn.Extension,
      SystemColumn.PLockOwner,
      SystemColumn.LockOwner,
      SystemColumn.Type,
      SystemColumn.LinkToId,
      SystemColumn.LinkType,
      SystemColumn.Path,
      SystemColumn.ElectronicSize,
      SystemColumn.NumberOfPages,
      SystemColumn.FeatureRights,
      SystemColumn.VersionControlState,
      SystemColumn.VersionControlCheckoutText,
      SystemColumn.PermissionsRawValue,
      SystemColumn.IsVital,
      SystemColumn.RFIDTagNumber,
      SystemColumn.DisposalDate,
      SystemColumn.IsLastDisposal,
      SystemColumn.HasEndedWorkflow,
      SystemColumn.HasFrozenAuditing
    };

    /// <summary>
    /// The two entries match the order of the recycleguid and recyclesid fields.
    /// </summary>
    private static RecycleBinColumn[] RequiredRecycleColumns = new RecycleBinColumn[]
    {
      RecycleBinColumn.Guid,
      RecycleBinColumn.SID
    };
  }
}
