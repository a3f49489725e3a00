/*
 * Holds a serializable snapshot of an upload's progress: stage, completion flag, error text, file
 * count, current file index and name, and percentages for the whole upload and the current file.
 */
using Obnevio.WebAccessMobileResources;
using System;

namespace Obnevio.WebAccessMobileCommon
{
    [Serializable]
    public class UploadFileProgressData
    {
        public string Action { get; set; }
        public bool Complete { get; set; }
        public int Stage { get; set; }
        public int TotalPercentage { get; set; }
        public string Error { get; set; }
        public int FileCount { get; set; }
        public int CurrentFileIndex { get; set; }
        public int CurrentFilePercentage { get; set; }
        public string CurrentFileName { get; set; }
    }
}
