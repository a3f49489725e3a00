/*
 * Declares two serializable data holders for long operations: a plain property bag that describes
 * entry-movement progress and failures, and a container that pairs a LongOperation with the id of
 * the entry it acts on.
 */
using System;

using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.RepositoryAccess;


namespace Obnevio.WebAccessMobile.Operation
{
    #region LongOpEntryContainer and EntryMovementStatusForStoragExtraInfo

    /// <summary>
    /// Info about individual long ops to propagate to client site
    /// </summary>
    [Serializable]
    public class EntryMovementStatusForStoragExtraInfo
    {
        /// <summary>
        /// Every member here is an auto-property with no validation, so arrays such as
        /// FailedEntryIDs stay null until a caller assigns them.
        /// </summary>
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

        public int ActiveLongOp
        {
            get;
            set;
        }

        public int LongOpsNum
        {
            get;
            set;
        }

        public string[] TgtLocNames
        {
            get;
            set;
        }

        public int[] FailedEntryIDs
        {
            get;
            set;
        }

        public string[] FailedEntryNames
        {
            get;
            set;
        }

        public string[] FailedMessages
        {
            get;
            set;
        }

        public int UninitLongOp
        {
            get;
            set;
        }

        public bool Success
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Long op container that also holds the entry id
    /// </summary>
    [Serializable]
    public class LongOpEntryContainer : LongOpContainer
    {
        public int EntryId;
                
        /// <summary>
        /// Clears LongOp and sets EntryId to 0 explicitly, after the base constructor has run.
        /// </summary>
        public LongOpEntryContainer()
            : base()
        {
            LongOp = null;
            EntryId = default(int);
        }

        /// <summary>
        /// Stores the given operation and entry id as they are; neither is checked, so a null
        /// longOp is kept.
        /// </summary>
        public LongOpEntryContainer(LongOperation longOp, int entryId)
            : base()
        {
            LongOp = longOp;
            EntryId = entryId;
        }
    }
    #endregion

}
