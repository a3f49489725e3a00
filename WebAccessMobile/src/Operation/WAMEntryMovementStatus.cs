/*
 * Tracks the progress of an entry movement as a set of settable properties, on top of the base
 * asynchronous operation status.
 */
using System.Web;

using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.Listings;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using System.Web.Security;
using Newtonsoft.Json;

namespace Obnevio.WebAccessMobile.Operation
{
    #region WAM Entry Movementstatus
    /// <summary>
    /// WAM entry movement status, keeps track of entry movement progress
    /// </summary>
    public class WAMEntryMovementStatus : WAMAsynchronousOperationStatus
    {
        public string Time
        {
            get;
            set;
        }

        public int SmallestRowNum
        {
            get;
            set;
        }

        public int[] TgtLocIDs
        {
            get;
            set;
        }

        public string[] TgtLocNames
        {
            get;
            set;
        }

        /// <summary>
        /// FailedEntryIDs and FailedMessages are separate arrays, and nothing here makes their
        /// lengths match.
        /// </summary>
        public int[] FailedEntryIDs
        {
            get;
            set;
        }

        public string[] FailedMessages
        {
            get;
            set;
        }

        public bool Success
        {
            get;
            set;
        }

        /// <summary>
        /// Passes the operation's Token to the base status, which ties this status to that
        /// operation; the other properties keep their defaults (null arrays, false Success) until
        /// set.
        /// </summary>
        public WAMEntryMovementStatus(WAMEntryMovementOperation op)
            : base(op.Token)
        {
        }
    }
    #endregion
}
