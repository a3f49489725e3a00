using System;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    /// <summary>
    /// Represents the event data of a PageImportStatusChanged event.
    /// </summary>
    public class PageImportStatusChangedArgs : EventArgs
    {
        /// <summary>
        /// Carries the status as it was when the event was raised. Later changes to the job are not
        /// reflected here.
        /// </summary>
        public ImportJobStatus DocImportStatus { get; set; }
    }
}
