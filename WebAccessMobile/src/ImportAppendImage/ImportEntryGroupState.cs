namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    /// <summary>
    /// Encapsulates the state of import entries that were passed in
    /// together as a group.  The beginning position of the list of 
    /// import entries in this group within a string of import entries can
    /// be used as an index to this class.
    /// </summary>
    public class ImportEntryGroupState
    {
        /// <summary>
        /// A group starts in Processing; moving to Done or HasErrors is what makes it eligible for
        /// upload.
        /// </summary>
        public enum ImageProcessingState
        {
            Processing,
            Done,
            HasErrors,
        }

        /// <summary>
        /// NotReady holds back every later group in GetEntriesReadyForUpload, so a group stuck here
        /// blocks uploads behind it.
        /// </summary>
        public enum UploadState
        {
            NotReady,
            Ready,
            Processing,
            Done,
            Failed
        }

        private ImageProcessingState imageProcessing = ImageProcessingState.Processing;
        public ImportEntryGroupState()
        {
            // A new group may not upload until its image processing has left the Processing state.
            UploadToLF = UploadState.NotReady;
        }

        /// <summary>
        /// Sets the State object to model that image processing in
        /// progress.
        /// </summary>
        public ImageProcessingState ImageProcessing
        {
            get
            {
                return this.imageProcessing;
            }
            set
            {
                this.imageProcessing = value;
                // Both Done and HasErrors set the upload state to Ready, so a group whose image
                // processing failed is still uploaded. Any upload state set earlier is overwritten
                // here.
                if (value != ImageProcessingState.Processing)
                {
                    this.UploadToLF = UploadState.Ready;
                }
            }
        }

        /// <summary>
        /// Sets the State object to model the fact that image processing
        /// is done, and we're waiting to add it to LF.
        /// </summary>
        public UploadState UploadToLF { get; set; }

        /// <summary>
        /// Returns whether or not we've done everything we need to do to this one.
        /// </summary>
        public bool IsProcessingComplete
        {
            get
            {
                // Completion needs a terminal state on both sides. A failed upload counts as
                // complete, so one failed group never holds the job in progress.
                return (this.ImageProcessing == ImageProcessingState.Done || this.ImageProcessing == ImageProcessingState.HasErrors) &&
                    (this.UploadToLF == UploadState.Done || this.UploadToLF == UploadState.Failed);
            }
        }
    }
}
