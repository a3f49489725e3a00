using System;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    /// <summary>
    /// A data structure for holding the event data passed to the event handler.
    /// </summary>
    internal class GroupUploadedArgs : EventArgs
    {
        /// <summary>
        /// groupIndex is the group's offset in the job's list of groups, the same value as
        /// ImportGroupPos.
        /// </summary>
        public GroupUploadedArgs(ImportJobID importJobID, int groupIndex, bool uploadSuccess)
        {
            this.ImportJobID = importJobID;
            this.GroupIndex = groupIndex;
            this.UploadSuccess = uploadSuccess;
        }

        public ImportJobID ImportJobID {get; private set;}

        public int GroupIndex {get; private set;}

        public bool UploadSuccess {get; private set;}
    }
}
