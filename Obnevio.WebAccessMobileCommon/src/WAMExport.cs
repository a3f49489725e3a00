/*
 * Plain data types for exports. WAMExportStatus carries an export's progress, state, checksum and
 * warning results, log token and failure message, and is marked serializable. WAMExportEntryArgs
 * groups the inputs of one export request: session, export type, ids, token, repository, temp
 * folder, page lists, search, options and Outlook writer. The single-item subclass adds one
 * watermark, format and tag-watermark list; the multi-item subclass holds arrays of each instead.
 */
using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using System;
using System.Collections.Generic;
using WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileCommon.Util;
using System.Web;
using Web.Util;
using System.Collections.Concurrent;
using ICSharpCode.SharpZipLib.Zip;
using static Obnevio.WebAccessMobileCommon.Util.AppServerLogger;
using System.Drawing.Imaging;
using Obnevio.WebAccessMobileConfig.Util;
using Obnevio.WebAccessMobileCommon.Connection;

namespace Obnevio.WebAccessMobileCommon
{
    [Serializable]
    public class WAMExportStatus
    {
        public int Completion;
        public WAMExportState State;
        public bool hasInvalidChecksum;
        public WAMInvalidChecksumType invalidChecksumType;
        public int warningCount;
        public bool hasWarningLog;
        public Token LogToken;

        // Temp workaround: export selected document doesn't use watermark user setting. 
        public int WatermarkSelectDoc = -1;//-1 unset
        //export fail message
        public string FailMsg = string.Empty;
    }

    public class WAMExportEntryArgs
    {
        public Session Session { get; set; }
        public WAMExportType ExportType { get; set; }
        public string[] Ids { get; set; }
        public Token Token { get; set; }
        public WAMRepository WAMRepository { get; set; }
        public string TempDirPath { get; set; }
        /// <summary>
        /// An array of lists, one page list per slot.
        /// </summary>
        public List<int>[] Pages { get; set; }
        public Obnevio.RepositoryAccess.Search SearchObj { get; set; }
        public bool ForceRMData { get; set; }
        public List<Dictionary<string, object>> OptionsList { get; set; }
        public Dictionary<string, object> Options { get; set; }
        public OutlookWriter OutlookWriter { get; set; }

    }
    public class SingleExportEntryArgs : WAMExportEntryArgs
    {
        public string Watermark { get; set; }
        public string Format { get; set; }
        public List<int> TagWatermarks { get; set; }
    }
    /// <summary>
    /// Replaces each single value of the single-item variant with an array, and the tag-watermark
    /// list with an array of lists.
    /// </summary>
    public class MultiExportEntryArgs : WAMExportEntryArgs
    {
        public string[] Watermarks { get; set; }
        public string[] Formats { get; set; }
        public List<int>[] TagWatermarks { get; set; }
    }

}
