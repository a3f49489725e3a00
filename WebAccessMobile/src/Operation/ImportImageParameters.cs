using Obnevio.WebAccessMobileImaging.Common;
using System;
using System.Collections.Generic;

namespace Obnevio.WebAccessMobile.Operation
{
    [Serializable]
    public class ImportImageParameters : ImportParameters
    {
        /// <summary>
        /// the entry id of the document you want to replace with new version
        /// </summary>
        public int DocumentId { get; set; }

        public bool skipImageProcessingCheck { get; set; }

        /// <summary>
        /// a list of page orientations per page.
        /// </summary>
        public List<string> Orientation { get; set; } = new List<string>();

        public bool GenerateTexts { get; set; }

        /// <summary>
        /// Specifies the color conversion to apply to all pages.
        /// </summary>
        public ColorConversion Color { get; set; }

        /// <summary>
        /// Specifies how to crop the image
        /// </summary>
        public CropType CropType { get; set; }

        /// <summary>
        /// Specifies the text conversion to apply to all pages. 
        /// </summary>
        public int Text { get; set; }

        /// <summary>
        /// Indicates whether to retry the operation if the last operation failed.
        /// </summary>
        public int Retry { get; set; } = 1;

        /// <summary>
        /// Temp file paths of existing(during resume operation) image or document pages that exist in import queue.
        /// </summary>
        public List<string> TempFileTokens { get; set; } = new List<string>();

        /// <summary>
        /// Merges into this instance instead of creating a new one. The lists are appended to
        /// rather than replaced, so cloning into a non-empty object keeps its existing items. Null
        /// source lists are skipped.
        /// </summary>
        public void Clone(ImportImageParameters obj)
        {
            DocumentId = obj.DocumentId;
            NewVersion = obj.NewVersion;
            Token = obj.Token;
            TempFileCleanUp = obj.TempFileCleanUp;
            AutoUnlock = obj.AutoUnlock;
            skipImageProcessingCheck = obj.skipImageProcessingCheck;
            GenerateTexts = obj.GenerateTexts;
            if (obj.Orientation != null)
                Orientation.AddRange(obj.Orientation);
            Color = obj.Color;
            CropType = obj.CropType;
            Text = obj.Text;
            Retry = obj.Retry;
            if (obj.TempFileTokens != null)
                TempFileTokens.AddRange(obj.TempFileTokens);
        }
    }
}
