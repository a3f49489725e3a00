using System;
using System.Collections.Generic;
using System.Linq;
using Obnevio.WebAccessMobile.Helper;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    /// <summary>
    /// Represents the processingstatus of a document: a document can be queued for upload in several pages.
    /// The status of this document is in PageImageProcessingStatus, for each page.
    /// When the document creation process is complete, DocumentCreationComplete is marked as true.
    /// Once DocumentCreationComplete is true, the client can find out the status of the individual
    /// pages of the document.
    /// </summary>
    public class ImportJobStatus
    {
        /// <summary>
        /// These strings are the serialized field names clients read, so renaming one changes the
        /// wire format.
        /// </summary>
        private class Keys
        {
            public static readonly string PageImageProcessingStatuses = "PageImageProcessingStatuses";
            public static readonly string PageUploadToLFStatuses = "PageUploadToLFStatuses";
            public static readonly string DocumentCreationComplete = "DocumentCreationComplete";
        }

        private SerializableDictionary<string, object> data = new SerializableDictionary<string,object>();

        /// <summary>
        /// Exposes the live dictionary, not a copy, so changes to it change this status.
        /// </summary>
        public SerializableDictionary<string, object> ToSerializableDictionary
        {
            get{  return this.data;}
        }

        public List<ImportEntryGroupState.ImageProcessingState> PageImageProcessingStatuses
        {
            get
            {
                var key = Keys.PageImageProcessingStatuses;
                if (!this.data.ContainsKey(key))
                {
                    return new List<ImportEntryGroupState.ImageProcessingState>();
                }
                // A missing key or an entry of another type both give an empty list, never null.
                return this.data[key] as List<ImportEntryGroupState.ImageProcessingState> ?? new List<ImportEntryGroupState.ImageProcessingState>();
            }
            set
            {
                var key = Keys.PageImageProcessingStatuses;
                this.data[key] = value;
            }
        }

        public List<ImportEntryGroupState.UploadState> PageUploadToLFStatuses
        {
            get
            {
                var key = Keys.PageUploadToLFStatuses;
                if (!this.data.ContainsKey(key))
                {
                    return new List<ImportEntryGroupState.UploadState>();
                }
                return this.data[key] as List<ImportEntryGroupState.UploadState> ?? new List<ImportEntryGroupState.UploadState>();
            }
            set
            {
                var key = Keys.PageUploadToLFStatuses;
                this.data[key] = value;
            }
        }

        public bool DocumentCreationComplete
        {
            get
            {
                var key = Keys.DocumentCreationComplete;
                if (!this.data.ContainsKey(key))
                {
                    return false;
                }
                // The cast throws if the stored value is not a bool.
                return (bool)this.data[key];
            }
            set
            {
                var key = Keys.DocumentCreationComplete;
                this.data[key] = value;
            }
        }

        /// <summary>
        /// Gets the number of pages received for the document.
        /// </summary>
        public int NumPagesRecieved
        {
            // Counts entry groups, not pages; a group sent with several entries still counts once.
            get { return PageUploadToLFStatuses.Count; }
        }

        /// <summary>
        /// Gets the number of pages with the same UploadStatus as the specified status.
        /// </summary>
        /// <param name="status">the status to check for in PageUploadToLFStatuses</param>
        /// <returns></returns>
        public int NumPagesWithStatus(ImportEntryGroupState.UploadState status)
        {
            return PageUploadToLFStatuses.Where(storedStatus => storedStatus == status).Select(storedStatus => status).Count();
        }

        /// <summary>
        /// Gets the number of pages with the same status in PageImageProcessingStatus as the specified status.
        /// </summary>
        /// <param name="status">the status to check for in PageImageProcessingStatuses</param>
        /// <returns></returns>
        public int NumPagesWithStatus(ImportEntryGroupState.ImageProcessingState status)
        {
            return PageImageProcessingStatuses.Where(storedStatus => storedStatus == status).Select(storedStatus => status).Count();
        }
    }
}
