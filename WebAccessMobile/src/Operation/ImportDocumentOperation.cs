/*
 * Declares the data types for a document import: ImportEdocParameters carries the request inputs
 * on top of ImportParameters, and ImportDocumentStatusExtraInfo is a serializable extra-info
 * record for the import status, extending ImportStatusExtraInfo. Neither type has logic.
 */
using System;

using System.Web;
using System.Web.Configuration;

using Obnevio.WebAccessMobile;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileResources;
using Obnevio.WebAccessMobileCommon.Metadata;
using Obnevio.RepositoryAccess;


namespace Obnevio.WebAccessMobile.Operation
{
    /// <summary>
    /// Parameters for ImportEdoc to Document Server
    /// </summary>
    public class ImportEdocParameters : ImportParameters
    {
        public int DocumentId { get;  set; }

        /// <summary>
        /// GenerateImages and GenerateTexts are nullable here but plain bool in
        /// ImportDocumentStatusExtraInfo, so the status record cannot hold an unset value.
        /// </summary>
        public bool? GenerateImages { get;  set; }

        public bool? GenerateTexts { get;  set; }

        public string PdfPassword { get;  set; }

        public string TempFileToken { get; set; }
    }

    [Serializable]
    public class ImportDocumentStatusExtraInfo : ImportStatusExtraInfo
    {
        public int DocumentId { get; set; }

        public bool GenerateImages { get; set; }

        public bool GenerateTexts { get; set; }

        public bool IsUnderVersionControl { get; set; }

        public bool VolumeFailure { get; set; }

        public string VolumesString { get; set; }
    }
}
