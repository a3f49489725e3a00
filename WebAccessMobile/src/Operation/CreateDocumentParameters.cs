/*
 * Data shapes for creating a document through CreateDocumentOperation: request parameters,
 * e-document generation options, a live status keyed by the operation's token, and a serializable
 * set of extra details for storage.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.SessionState;
using System.Xml.Serialization;

using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobile.Exceptions;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;

namespace Obnevio.WebAccessMobile.Operation
{
    /// <summary>
    /// Describes the document to create or version and the temporary uploaded file to use, with a
    /// flag for cleaning that file up.
    /// </summary>
    public class CreateDocumentParameters
    {
        public string Name { get; set; }
        public int ParentId { get; set; }
        public string Volume { get; set; }
        public bool NewVersion { get; set; }
        public string TempFileToken { get; set; }
        public bool TempFileCleanUp { get; set; }
    }

    public class CreateEdocParameters
    {
        public bool GenerateImages { get; set; }
        public bool GenerateTexts { get; set; }
        public string PdfPassword { get; set; }
    }

    /// <summary>
    /// The constructor copies only the operation's token. Every other field keeps its default (0,
    /// null or false) until the operation sets it.
    /// </summary>
    public class CreateDocumentStatus :  WAMAsynchronousOperationStatus
    {
        public int DocumentId { get; set; }
        public int ParentFolderId { get; set; }
        public string DocumentName { get; set; }
        public string Volume { get; set; }
        public bool GenerateImages { get; set; }
        public bool GenerateTexts { get; set; }
        public bool IsUnderVersionControl { get; set; }
        public bool VolumeFailure { get; set; }
        public string VolumesString { get; set; } 

        public CreateDocumentStatus(CreateDocumentOperation op)
            : base (op.Token)
        {
        }
    }

    /// <summary>
    /// Holds the same fields as CreateDocumentStatus minus the token. It is marked Serializable so
    /// it can be kept in storage, and nothing here converts between the two classes.
    /// </summary>
    [Serializable]
    public class CreateDocumentStatusForStorageExtraInfo
    {
        public int DocumentId { get; set; }
        public int ParentFolderId { get; set; }
        public string DocumentName { get; set; }
        public string Volume { get; set; }
        public bool GenerateImages { get; set; }
        public bool GenerateTexts { get; set; }
        public bool IsUnderVersionControl { get; set; }
        public bool VolumeFailure { get; set; }
        public string VolumesString { get; set; }
    }
}
