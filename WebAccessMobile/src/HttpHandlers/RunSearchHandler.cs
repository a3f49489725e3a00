/*
 * Provides a web method that polls a search previously started in the session and returns its
 * state as a dictionary. It refreshes the session's listing for searchId and reports the status by
 * name. Once the search has finished, it adds whether results were found and the cache id. The
 * "Streamed" flag is always included.
 */
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.Base;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile.Listings;
using Obnevio.WebAccessMobileCommon.Util;
using System;
using System.Web.SessionState;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
  public class RunSearchHandler : BaseWAIHttpHandler, IReadOnlySessionState, IRequiresSessionState
  {
    /// <summary>
    /// Supplies the names reported under "Status" for the listing's search status.
    /// </summary>
    public enum Search_Status
    {
      SEARCH_STATUS_IN_PROGRESS = 1,
      SEARCH_STATUS_FINISHED = 2,
      SEARCH_STATUS_INDICES_CORRUPT = 3,
      SEARCH_STATUS_OTHER_ERROR = 4,
      SEARCH_STATUS_CANCELED = 5,
      SEARCH_STATUS_NO_SEARCH = 6
    }

    /// <summary>
    /// This is the attribute APIInfoHandler looks for when it lists web methods.
    /// </summary>
    [WAMWebMethod]
    public SerializableDictionary<string, object> RunSearch(string repository, string searchId)
    {
      AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "RunSearch");
      var serializedDictionary = new SerializableDictionary<string, object>();
      var searchListing = WAMSearchListing.GetListingForSearch(searchId, Session);
      // Refresh runs before SearchStatus is read, so the returned state is the current one.
      searchListing.Refresh();
      var searchStatus = searchListing.SearchStatus;
      serializedDictionary["Status"] = Enum.GetName(typeof(Search_Status), searchStatus);
      if (searchStatus == SearchStatus.Finished)
      {
        // A streamed listing reports NoResultsFound as false without counting rows; otherwise a
        // row count of 0 means no results.
        if (searchListing.IsStreamed)
        {
          serializedDictionary["NoResultsFound"] = false;
        }
        else
        {
          var rowCount = searchListing.RowCount;
          serializedDictionary["NoResultsFound"] = rowCount == 0;
        }
        serializedDictionary["SearchCacheId"] = searchId;
      }
      // Set for every status, not only when the search has finished.
      serializedDictionary["Streamed"] = searchListing.IsStreamed;
      return serializedDictionary;
    }
  }
}
