/*
 * Holds the extra data stored with an image import's status: a volume failure flag and volume
 * text, the import parameters used, and each job's processing and upload states.
 */
using Obnevio.WebAccessMobile.ImportAppendImage;
using System;
using System.Collections.Generic;

namespace Obnevio.WebAccessMobile.Operation
{
    [Serializable]
    public class ImportImageStatusExtraInfo : ImportStatusExtraInfo
    {
        public bool VolumeFailure { get; set; }
        public string VolumesString { get; set; }
        public ImportImageParameters Param { get; set; }
        public List<JobStatus> Jobstatus { get; set; }
    }

    /// <summary>
    /// Pairs one job's image processing state with its upload state.
    /// </summary>
    public class JobStatus
    {
        public ImportEntryGroupState.ImageProcessingState imageprocessstate;
        public ImportEntryGroupState.UploadState uploadstate;
    }
}
