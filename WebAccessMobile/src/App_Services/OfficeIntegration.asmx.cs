using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.Services;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Data;
using Obnevio.WebAccessMobileResources;
using System.Security.Cryptography;

namespace Obnevio.WebAccessMobile.App_Services
{
    /// <summary>
    /// OfficeIntegrationService contains the methods to support the Office integration application.
    /// </summary>
    public partial class OfficeIntegrationService : WebService  
    {
		#region Public classes

        /// <summary>
        /// Class containing properties of a Document digital signature
        /// </summary>
        public sealed partial class OPDocumentSignature
        {
            private int docid = -1;
            private int version = -1;
            private byte[] publicCertData = new byte[0];
            private byte[] manifestData = new byte[0];
            private string comment = String.Empty;
            private byte[] signingImage = new byte[0];
            private string imageMimeType = String.Empty;
            private String certThumbPrint = String.Empty;
            private int id = -1;
            private DateTime signingtime = DateTime.MinValue;
            private int[] targetSigIds = new int[0];
            private int[] counterSigIds = new int[0];
            private string signer = String.Empty;


            /// <summary>
            /// Constructor
            /// </summary>
            public OPDocumentSignature()
            {
            }

            /// <summary>
            /// Create a webservice-friendly data structure of a repository document signature
            /// </summary>
            /// <param name="lfSig"></param>
            /// <param name="session"></param>
            /// <returns></returns>
            public static OPDocumentSignature Create(DocumentSignatureInfo lfSig, Session session)
            {
                byte[] sigImage = lfSig.Image;
                DocumentSignatureInfoCollection lfCounterSigs = lfSig.GetCounterSignatures();
                List<int> csigIds = new List<int>();

                // Only counter-signature ids are sent, not full objects; clients resolve them by
                // id.
                foreach (DocumentSignatureInfo counterSig in lfCounterSigs)
                {
                    csigIds.Add(counterSig.Id);
                }

                List<int> targetSigIds = new List<int>();
                // Target signatures are likewise reduced to their ids.
                foreach (DocumentSignatureInfo targetSig in lfSig.TargetSignatures)
                {
                    targetSigIds.Add(targetSig.Id);
                }

                OPDocumentSignature opSig = new OPDocumentSignature()
                {
                    CertificateThumbprint = lfSig.SigningCertificateThumbprint,
                    Comment = lfSig.Comments,
                    DocumentId = lfSig.EntryId,
                    SignatureId = lfSig.Id,
                    SigningImage = (sigImage == null) ? new byte[0] : sigImage,
                    SigningImageMimeType = lfSig.ImageMimeType,
                    SigingTime = lfSig.Timestamp,
                    Version = lfSig.Version,
                    Certificate = OPCertificateInfo.Create(lfSig, session),
                    CounterSignatures = csigIds.ToArray(),
                    TargetSignature = targetSigIds.ToArray(),
                    Signer = lfSig.Signer.ToString()
                };
                return opSig;
            }
        } //end OPDocumentSignature
        #endregion

        #region Public classes
        /// <summary>
        /// Class containing certificate information
        /// </summary>
        public class OPCertificateInfo
        {
            private string subject = String.Empty;
            private string issuedBy = String.Empty;
            private DateTime issuedOn = DateTime.MinValue;
            private DateTime expiration = DateTime.MinValue;
            private string alogrithm = String.Empty;
            private int keySize;
            private string thumbprint = String.Empty;

            /// <summary>
            /// An string representing the issue target
            /// </summary>
            public string Subject 
            {
                get { return subject; }
                set { subject = value; }
            }

            /// <summary>
            /// The issuer of the electronic certificate
            /// </summary>
            public string IssuedBy 
            {
                get { return issuedBy; }
                set { issuedBy = value; }
            }

            /// <summary>
            /// Date when the electronic certificate was issued
            /// </summary>
            public DateTime IssuedOn
            {
                get { return issuedOn; }
                set { issuedOn = value; }
            }

            /// <summary>
            /// Expiration date of the electronic certificate
            /// </summary>
            public DateTime ExpirationOn 
            {
                get { return expiration; }
                set { expiration = value; }
            }

            /// <summary>
            /// Algorithm used to generate certificate information
            /// </summary>
            public string Algorithm 
            {
                get { return alogrithm; }
                set { alogrithm = value; }
            }

            /// <summary>
            /// Key size
            /// </summary>
            public int KeySize 
            {
                get { return keySize; }
                set { keySize = value; }
            }

            /// <summary>
            /// Thumbprint of the electronic certificate
            /// </summary>
            public string Thumbprint 
            {
                get { return thumbprint; }
                set { thumbprint = value; }
            }

            /// <summary>
            /// Create certificate information from a document signature
            /// </summary>
            /// <param name="sig"></param>
            /// <param name="session"></param>
            /// <returns></returns>
            public static OPCertificateInfo Create(DocumentSignatureInfo sig, Session session)
            {
                WAMCertificateInfo cert = WAMCertificateInfo.GetCerificateInfo(sig, session);

                OPCertificateInfo OPCertInfo = new OPCertificateInfo()
                {
                    Algorithm = cert.ProtocolName,
                    ExpirationOn = cert.ExpiresOn,
                    IssuedBy = cert.IssuedByName,
                    IssuedOn = cert.IssuedOn,
                    KeySize = cert.KeySize,
                    Subject = cert.IssuedToSubject,
                    Thumbprint = cert.Thumbprint
                };
                return OPCertInfo;

            }
        }
        #endregion

        #region Public classes

        /// <summary>
        /// Class containing properties of a document digital signature
        /// </summary>
        public class OPDocSigArguments
        {
            private int docid = -1;
            private int version = -1;
            private byte[] publicCertData = new byte[0];
            private byte[] manifestData = new byte[0];
            private string comment = String.Empty;
            private byte[] signingImage = new byte[0];
            private byte[] sigData = new byte[0];
            private string imageMimeType = String.Empty;
            private String certThumbPrint = String.Empty;
            private bool signExistingSignature = false;
            private bool removeExistingSignature = false;
            private bool noValidCounterSigs = false;

            /// <summary>
            /// List any invalid counter-signatures of existing signatures
            /// </summary>
            public bool NoValidCounterSignatures
            {
                get { return this.noValidCounterSigs; }
                set { this.noValidCounterSigs = value; }
            }

	        /// <summary>
	        /// Sign the already signed signature
	        /// </summary>
            public bool SignExistingSignatures
            {
                get { return signExistingSignature; }
                set { signExistingSignature = value; }
            }

            /// <summary>
            /// Remove the existing signature from the digital signature
            /// </summary>
            public bool RemoveExisingSignatures 
            {
                get { return this.removeExistingSignature; }
                set { this.removeExistingSignature = value; }
            }

            /// <summary>
            /// Thumbprint of the certificate associated with the user the request is for
            /// </summary>
            public string CertificateThumbprint 
            {
                get { return this.certThumbPrint; }
                set { this.certThumbPrint = value; }
            }

            /// <summary>
            /// Document's entry ID
            /// </summary>
            public int DocumentId 
            {
                get { return this.docid; }
                set { this.docid = value; }
            }

            /// <summary>
            /// Document version (-1 for default version)
            /// </summary>
            public int Version
            {
                get { return this.version; }
                set { this.version = value; }
            }

            /// <summary>
            /// Signing user comment
            /// </summary>
            public string Comment
            {
                get { return this.comment; }
                set { this.comment = value; }
            }

            /// <summary>
            /// Signing image (optional)
            /// </summary>
            public byte[] SigningImage 
            {
                get { return this.signingImage; }
                set { this.signingImage = value; }
            }

            /// <summary>
            /// Signing image mime type
            /// </summary>
            public string SigningImageMimeType 
            {
                get { return this.imageMimeType; }
                set { this.imageMimeType = value; }
            }

            /// <summary>
            /// Serialized public certificate of the user
            /// </summary>
            public byte[] PublicCertData 
            {
                get { return this.publicCertData; }
                set { this.publicCertData = value; }
            }

            /// <summary>
            /// Hash value of the document to be signed
            /// </summary>
            public byte[] ManifestData 
            {
                get { return this.manifestData; }
                set { this.manifestData = value; }
            }

            /// <summary>
            /// Digital signature data
            /// </summary>
            public byte[] SigData 
            {
                get { return this.sigData; }
                set { this.sigData = value; }
            }
        } //end OPDocSigArguments

        #endregion  

        #region Public classes

        /// <summary>
        /// Class tracking the number of imported pages
        /// </summary>
        private class TextImporterListener
        {
            private int pageCount;

            /// <summary>
            /// Get total pages
            /// </summary>
            /// <returns>Total number of pages in the document</returns>
            public int GetTotalPages()
            {
                return this.pageCount;
            }

            /// <summary>
            /// Set total pages
            /// </summary>
            /// <param name="e">Last page</param>
            public void PageImported(Object sender, Obnevio.DocumentServices.PageImportedEventArgs e)
            {
                // Stores the last page number reported, so the count reflects the most recent
                // event rather than a running sum.
                this.pageCount = e.LastPage;
            }
        }
        #endregion

        #region Public classes
        /// <summary>
        /// Loggging functions
        /// </summary>
        public class OPDebug : IDisposable
        {
            private OPResult result;

            /// <summary>
            /// Get result
            /// </summary>
            public OPResult Result
            {
                get { return this.result; }
                set { this.result = value; }
            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="funcParam"></param>
            public OPDebug(params object[] funcParam)
            {
            }

            /// <summary>
            /// Format sensitive data
            /// </summary>
            /// <param name="data">sensitive data</param>
            /// <returns>the data</returns>
            public static String FormatSensitive(String data)
            {
                // Returns its input unchanged.
                return data;
            }

            /// <summary>
            /// Dispose resources
            /// </summary>
            public void Dispose()
            {
            }
        }
        #endregion
        #region Public classes
        /// <summary>
        /// Timer class
        /// </summary>
        public sealed class OPStopWatch : IDisposable
        {
            private DateTime startTime;
            private string message;
            private TimeSpan duration = TimeSpan.Zero;

            internal OPStopWatch(string message)
            {
                this.message = message;
                // Uses local wall-clock time, so a clock change while timing shifts the measured
                // duration.
                this.startTime = DateTime.Now;
            }

            /// <summary>
            /// Stop the timer
            /// </summary>
            public void Stop()
            {
                this.duration = DateTime.Now - this.startTime;
            }

            /// <summary>
            /// Returns duration
            /// </summary>
            public TimeSpan Duration
            {
                get
                {
                    // A zero duration means Stop has not run yet, so the elapsed time so far is
                    // reported instead.
                    if (this.duration == TimeSpan.Zero)
                    {
                        return DateTime.Now - startTime;
                    }
                    return this.duration;
                }
            }

            /// <summary>
            /// Set message
            /// </summary>
            public string Message
            {
                get { return this.message; }
                set { this.message = value; }
            }

            /// <summary>
            /// Write debug information
            /// </summary>
            /// <returns></returns>
            public override String ToString()
            {
                // Reads the stored duration, not the Duration property, so before Stop or Dispose
                // this prints 0 seconds.
                return String.Format("{0}: {1}", this.message, this.duration.TotalSeconds);
            }

            /// <summary>
            /// Dispose resources
            /// </summary>
            public void Dispose()
            {
                // Disposing records the duration, so a using block times exactly its own body.
                this.Stop();
            }
        }
        #endregion

        #region Public classes
        /// <summary>
        /// Class containing Office Plugins errors
        /// </summary>
        [Serializable]
        public class OPError
        {
            // start with an invalid errorcode so it'd be easy to catch the rare instance of an exception without 
            // an errorcode attached to it
            private int errorCode = -1;
            private string message = String.Empty;
            private string callstack = String.Empty;
            private OPError innerError = null;

            /// <summary>
            /// Default constructor
            /// For webservices
            /// </summary>
            public OPError()
            {

            }

            /// <summary>
            /// Create an Office Plugin error
            /// </summary>
            /// <param name="ex"></param>
            /// <returns></returns>
            public static OPError Create(Exception ex)
            {
                // A null exception yields a null error, which also ends the inner-error recursion.
                if(ex == null)
                {
                    return null;
                }

                // Stays -1 for exception types not handled below. This matches the field default,
                // so an uncoded error can be spotted.
                int code = -1;

                ExternalException extEx = ex as ExternalException;
                if (extEx != null)
                {
                    code = extEx.ErrorCode;
                }
                else
                {
                    ObnevioRepositoryException lfex = ex as ObnevioRepositoryException;
                    if (lfex != null)
                    {
                        code = lfex.ErrorCode;
                    }
                    // This check runs after the repository check, so an exception matching both
                    // types reports 9010 rather than the repository code.
                    NoConnectionException nex = ex as NoConnectionException;
                    if (nex != null)
                    {
                        code = 9010;
                    }
                }

                // Recurses into the inner exception, so the whole exception chain becomes a chain
                // of OPError objects. It stops at the first null inner exception, where Create
                // returns null.
                OPError opError = new OPError(ex.Message, code, OPError.Create(ex.InnerException));

                return opError;
            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="msg"></param>
            /// <param name="errorCode"></param>
            public OPError(String msg, int errorCode) : this(msg, errorCode, null)
            {
            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="msg"></param>
            /// <param name="errorCode"></param>
            /// <param name="innerError"></param>
            public OPError(String msg, int errorCode, OPError innerError)
            {
                this.message = msg;
                this.errorCode = errorCode;
                this.innerError = innerError;
            }

            /// <summary>
            /// ErrorCode
            /// </summary>
            public int ErrorCode 
            {
                get { return this.errorCode; }
                set { this.errorCode = value; }
            }

            /// <summary>
            /// Message
            /// </summary>
            public string Message 
            {
                get { return this.message; }
                set { this.message = value; }
            }

            /// <summary>
            /// Callstack
            /// </summary>
            public string Callstack 
            {
                get { return this.callstack; }
                set { this.callstack = value; }
            }

            /// <summary>
            /// Inner error
            /// </summary>
            public OPError InnerError 
            {
                get { return this.innerError; }
                set { this.innerError = value; }
            }
        }
        #endregion

        #region Public classes
        /// <summary>
        /// Class containing results of a WebMethod
        /// </summary>
        [Serializable]
        public class OPResult
        {
            /// <summary>
            /// Returns instance of success result
            /// </summary>
            public static OPResult Default = new OPResult();
            /// <summary>
            /// Results start as successful, so constructors that do not pass a flag report success.
            /// </summary>
            private bool success = true;
            private OPError error;

            /// <summary>
            /// Returns true if web method call succcessful; false otherwise
            /// </summary>
            public bool Success
            {
                get { return this.success; }
                set { this.success = value; }
            }

            /// <summary>
            /// Default constructor
            /// </summary>
            public OPResult()
            {
            }

            /// <summary>
            /// Overloaded constructor
            /// </summary>
            /// <param name="ex"></param>
            public OPResult(Exception ex)
            {
                // An exception result is always a failure. The error is null only when ex is null.
                this.success = false;
                this.error = OPError.Create(ex);
            }

            /// <summary>
            /// Overloaded constructor
            /// </summary>
            /// <param name="success"></param>
            public OPResult(bool success)
            {
                this.success = success;
            }

            /// <summary>
            /// Set/Get error message
            /// </summary>
            public OPError Error 
            {
                get { return this.error; }
                set { this.error = value; }
            }
        }
        #endregion

        #region Public classes
        /// <summary>
        /// Class containing results of webmethod of generic type
        /// </summary>
        /// <typeparam name="T">Generic type</typeparam>
        public class OPDataResult<T>: OPResult
        {
            private T result;

            /// <summary>
            /// Constructor
            /// </summary>
            public OPDataResult()
            {
                // The default-constructed result reports success with default(T) as its data.
                this.result = default(T);
            }

            /// <summary>
            /// Overloaded constructor
            /// </summary>
            /// <param name="result">Generic result</param>
            public OPDataResult(T result)
                : base(true)
            {
                this.result = result;
            }

            /// <summary>
            /// Overloaded constructor
            /// </summary>
            /// <param name="ex">Exception</param>
            public OPDataResult(Exception ex) : base(ex)
            {
                // A failed result carries default(T), so callers should check Success before
                // reading Result.
                this.result = default(T);
            }

            /// <summary>
            /// Get/set generic data
            /// </summary>
            public T Result 
            {
                get { return this.result; }
                set { this.result = value; }
            }
        }
        #endregion

        #region Public classes
        /// <summary>
        /// Class containing results of pessimistic lock data
        /// </summary>
        public class OPPLockDataResult : OPResult
        {
            /// <summary>
            /// Date when Pessimistic Lock was set.
            /// </summary>
            private DateTime dateLocked = DateTime.Now;

            /// <summary>
            /// Constructor for OPPLockDataResult()
            /// </summary>
            public OPPLockDataResult()
                : base(true)
            {
            }

            /// <summary>
            /// Constructor for OPPLockDataResult(Exception ex)
            /// </summary>
            /// <param name="ex"></param>
            public OPPLockDataResult(Exception ex)
                : base(ex)
            {
            }

            /// <summary>
            /// Get/set generic data
            /// </summary>
            public DateTime LockDateTime
            {
                get { return this.dateLocked; }
                set { this.dateLocked = value; }
            }
        }
        #endregion

        #region Public classes
        /// <summary>
        /// Class containing results of Entry Security
        /// </summary>
        public class OPSecurityResult : OPResult
        {
            /// <summary>
            /// Starts as an empty security object, so Security is non-null unless it is explicitly
            /// set to null.
            /// </summary>
            private OPEntrySecurity security = new OPEntrySecurity();

            /// <summary>
            /// Constructor for OPSecurityResule
            /// </summary>
            public OPSecurityResult()
            {
            }

            /// <summary>
            /// Constructor for OPSecurityResule(Exception ex)
            /// </summary>
            /// <param name="ex"></param>
            public OPSecurityResult(Exception ex)
                : base(ex)
            {
            }

            /// <summary>
            /// Constructor for OPSecurityResule(OPEntrySecurity security)
            /// </summary>
            /// <param name="security"></param>
            public OPSecurityResult(OPEntrySecurity security)
                : base(true)
            {
                this.security = security;
            }

            /// <summary>
            /// Get/set entry securities
            /// </summary>
            public OPEntrySecurity Security 
            {
                get { return this.security; }
                set { this.security = value; }
            }
        }
        #endregion

        #region Public classes
        /// <summary>
        /// Class containing results of entry listing
        /// </summary>
        public class OPListingResult : OPResult
        {
            private OPEntryListing[] results;

            /// <summary>
            /// Constructor
            /// </summary>
            public OPListingResult()
            {
            }
            
            /// <summary>
            /// Overloaded constructor
            /// </summary>
            /// <param name="ex">Exception</param>
            public OPListingResult(Exception ex) : base(ex)
            {
            }

            /// <summary>
            /// Overloaded constructor
            /// </summary>
            /// <param name="results">List of web-service freindly entry data</param>
            public OPListingResult(OPEntryListing[] results)
                : base(true)
            {
                this.results = results;
            }

            /// <summary>
            /// Get/set list of entries (result)
            /// </summary>
            public OPEntryListing[] Results 
            {
                get { return this.results; }
                set { this.results = value; }
            }
        }
        #endregion

        #region Public classes
        /// <summary>
        /// Class containing results of an entry
        /// </summary>
        public class OPEntryResult : OPResult
        {
            private OPEntry resultEntry;

            /// <summary>
            /// Constructor
            /// </summary>
            public OPEntryResult()
            {
            }

            /// <summary>
            /// Overloaded constructor
            /// </summary>
            /// <param name="e">Exception</param>
            public OPEntryResult(Exception e) : base(e)
            {
            }

            /// <summary>
            /// Overloaded constructor
            /// </summary>
            /// <param name="entry">Shared entry</param>
            public OPEntryResult(OPEntry entry)
            {
                // Success keeps its default of true here.
                this.resultEntry = entry;
            }

            /// <summary>
            /// Get/set result entry
            /// </summary>
            public OPEntry ResultEntry 
            {
                get { return this.resultEntry; }
                set { this.resultEntry = value; }
            }
        }
        #endregion

        #region Public classes
        /// <summary>
        /// Class containing result of an electornic record
        /// </summary>
        public class OPElectFileResult : OPResult
        {
            /// <summary>
            /// Get/set electronic record data
            /// </summary>
            public OPElectFile ElectFile 
            {
                get { return this.efile; }
                set { this.efile = value; }
            }
            private OPElectFile efile;

            /// <summary>
            /// Constructor
            /// </summary>
            public OPElectFileResult()
            {
            }

            /// <summary>
            /// Overloaded constructor
            /// </summary>
            /// <param name="e"></param>
            public OPElectFileResult(Exception e) : base(e)
            {
            }

            /// <summary>
            /// Overloaded constructor
            /// </summary>
            /// <param name="efile"></param>
            public OPElectFileResult(OPElectFile efile)
            {
                this.efile = efile;
            }
        }
        #endregion

        #region Public classes
        /// <summary>
        /// Class containing results of an entry metadata
        /// </summary>
        public class OPMetadataResult : OPResult
        {
            private OPMetadataValue resultMetadata;
            
            /// <summary>
            /// Constructor
            /// </summary>
            public OPMetadataResult()
            {
            }

            /// <summary>
            /// Overloaded constructor
            /// </summary>
            /// <param name="e">Exception</param>
            public OPMetadataResult(Exception e)
                : base(e)
            {
            }

            /// <summary>
            /// Overloaded constructor
            /// </summary>
            /// <param name="metadata">Shared metadata</param>
            public OPMetadataResult(OPMetadataValue metadata)
            {
                this.resultMetadata = metadata;
            }

            /// <summary>
            /// Get\set the result entry metadata
            /// </summary>
            public OPMetadataValue ResultMetadata 
            {
                get { return this.resultMetadata; }
                set { this.resultMetadata = value; }
            }
        }
        #endregion

        #region Public classes
        /// <summary>
        /// Class containing results of an entry template
        /// </summary>
        public class OPTemplateResult : OPResult
        {
            private OPTemplate resultTemplate;

            /// <summary>
            /// Constructor
            /// </summary>
            public OPTemplateResult()
            {
            }

            /// <summary>
            /// Overloaded constructor
            /// </summary>
            /// <param name="e">Exception</param>
            public OPTemplateResult(Exception e)
                : base(e)
            {
            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="template">Shared entry template</param>
            public OPTemplateResult(OPTemplate template)
            {
                resultTemplate = template;
            }

            /// <summary>
            /// Get or set the result template
            /// </summary>
            public OPTemplate ResultTemplate 
            {
                get { return this.resultTemplate; }
                set { this.resultTemplate = value; }
            }
        }
        #endregion

        #region Public classes
        /// <summary>
        /// Class containg tag properties
        /// </summary>
        public class OPTag
        {
            private int id = -1;
            private string name = String.Empty;
            private string description = String.Empty;
            private bool isSecure = false;
            private string watermarkText = String.Empty;

            /// <summary>
            /// Get/set tag Id
            /// </summary>
            public int Id
            {
                get { return this.id; }
                set { this.id = value; }
            }

            /// <summary>
            /// Get/set name
            /// </summary>
            public String Name
            {
                get { return this.name; }
                set { this.name = value; }
            }

            /// <summary>
            /// Get/set description
            /// </summary>
            public String Description
            {
                get { return this.description; }
                set { this.description = value; }
            }

            /// <summary>
            /// Is tag secure
            /// </summary>
            public bool IsSecure
            {
                get { return this.isSecure; }
                set { this.isSecure = value; }
            }

            /// <summary>
            /// Watermarked text
            /// </summary>
            public String WatermarkText
            {
                get { return this.watermarkText; }
                set { this.watermarkText = value; }
            }

            /// <summary>
            /// Constructor
            /// </summary>
            public OPTag() { }
            
            // static methods                
            /// <summary>
            /// Create an Office Plugin Tag from a repository TagInfo
            /// </summary>
            /// <param name="lfTag"></param>
            /// <returns></returns>
            public static OPTag Create(TagInfo lfTag)
            {
                OPTag opTag = new OPTag();
                opTag.id = lfTag.Id;
                opTag.name = lfTag.Name;
                opTag.description = lfTag.Description;
                opTag.isSecure = lfTag.IsSecure;
                opTag.watermarkText = lfTag.WatermarkText;
                return opTag;
            }

            /// <summary>
            /// Get authorized tag
            /// </summary>
            /// <param name="repo">The user repository</param>
            /// <returns>An array of authorized tags</returns>
            public static OPTag[] RetrieveAllTags(WAMRepository repo)
            {
                // Only tags authorized for the session's user are returned.
                return Tag.EnumAuthorized(repo.Session).Select(tag => Create((TagInfo)tag)).ToArray();
            }

            /// <summary>
            /// Get tag security object by name 
            /// </summary>
            /// <param name="session">Connection session</param>
            /// <param name="tagsName">List of tag names</param>
            /// <returns>Tag information</returns>
            public static OPTag[] RetrieveTagsByName(Session session, string[] tagsName)
            {
                // Each name is looked up on its own, and the result keeps the order of tagsName.
                return tagsName.Select(tagName => OPTag.Create(Tag.GetInfo(tagName, session))).ToArray();
            }
        }
        #endregion

        #region Public classes
        /// <summary>
        /// Class containing tag name and value
        /// </summary>
        public class OPTagValue
        {
            private string name = String.Empty;
            private string comment = String.Empty;

            /// <summary>
            /// Get/set tag name
            /// </summary>
            public string TagName
            {
                get { return this.name; }
                set { this.name = value; }
            }

            /// <summary>
            /// Get/set tag comment
            /// </summary>
            public string Comment
            {
                get { return this.comment; }
                set { this.comment = value; }
            }

            /// <summary>
            /// Constructor
            /// </summary>
            public OPTagValue()
            {
            }

            /// <summary>
            /// Overloaded constructor
            /// </summary>
            /// <param name="name">Tag name</param>
            /// <param name="comment">Tag comment</param>
            public OPTagValue(string name, string comment)
            {
                this.name = name;
                this.comment = comment;
            }
        }
        #endregion

        #region Public classes

        /// <summary>
        /// Class containing web-service friendly field information
        /// </summary>
        public class OPField
        {
            private int id = -1;
            private string name = string.Empty;
            private OPFieldFormat format;
            private OPFieldType type;
            private OPFieldType originalType;
            private OPFieldSecurities security;
            private string defaultValue;
            private string formatPattern;
            private string[] listValues = new string[] { };
            private bool isMultiValued;
            private string regexError;
            private string regex;
            private bool isRequired;
            private bool isFormField;
            private bool isParentFormField;
            private bool isRestricted;
            private string[] validationErrors = new string[] { };
            private int size = 0;
            private int maxListCount;


            /// <summary>
            /// Field Id
            /// </summary>
            public int Id
            {
                get { return this.id; }
                set { this.id = value; }
            }

            /// <summary>
            /// Field Name
            /// </summary>
            public string Name
            {
                get { return this.name; }
                set { this.name = value; }
            }

            /// <summary>
            /// Get/set WAM specific data format to use for a metadata field value
            /// </summary>
            public OPFieldFormat Format 
            {
                get { return this.format; }
                set { this.format = value; }
            }

            /// <summary>
            /// Get\set webservice friendly specific data format for a metadata field value
            /// </summary>
            public OPFieldType Type 
            {
                get { return this.type; }
                set { this.type = value; }
            }

            /// <summary>
            /// Get\set original data format for a metadata field value
            /// </summary>
            public OPFieldType OriginalType 
            {
                get { return this.originalType; }
                set { this.originalType = value; }
            }

            /// <summary>
            /// Get/set security permissions
            /// </summary>
            public OPFieldSecurities Securities 
            {
                get { return this.security; }
                set { this.security = value; }
            }

            /// <summary>
            /// Get\set default value
            /// </summary>
            public string DefaultValue 
            {
                get { return this.defaultValue; }
                set { this.defaultValue = value; }
            }

            /// <summary>
            /// Get/set formatting pattern
            /// </summary>
            public string FormatPattern 
            {
                get { return this.formatPattern; }
                set { this.formatPattern = value; }
            }

            /// <summary>
            /// Get/set list value
            /// </summary>
            public string[] ListValues 
            {
                get { return this.listValues; }
                set { this.listValues = value; }
            }

            /// <summary>
            /// Returns true if the field if multi-valued; false otherwise
            /// </summary>
            public bool IsMultiValued 
            {
                get { return this.isMultiValued; }
                set { this.isMultiValued = value; }
            }

            /// <summary>
            /// Get/set regular expression error
            /// </summary>
            public string RegexError 
            {
                get { return this.regexError; }
                set { this.regexError = value; }
            }

            /// <summary>
            /// Get/set the field regular expression
            /// </summary>
            public string Regex 
            {
                get { return this.regex; }
                set { this.regex = value; }
            }

            /// <summary>
            /// Returns true if the field is required; false otherwise
            /// </summary>
            public bool IsRequired 
            {
                get { return this.isRequired; }
                set { this.isRequired = value; }
            }

            /// <summary>
            /// Returns true if the field is a form field; false otherwise
            /// </summary>
            public bool IsFormField 
            {
                get { return this.isFormField; }
                set { this.isFormField = value; }
            }

            /// <summary>
            /// Returns true if the field is a parent form field; false otherwise
            /// </summary>
            public bool IsParentFormField 
            {
                get { return this.isParentFormField; }
                set { this.isParentFormField = value; }
            }

            /// <summary>
            /// Returns true if the field is restricted; false otherwise
            /// </summary>
            public bool IsRestricted 
            {
                get { return this.isRestricted; }
                set { this.isRestricted = value; }
            }

            /// <summary>
            /// Get/set list of validation error messages
            /// </summary>
            public string[] ValidationErrors 
            {
                get { return this.validationErrors; }
                set { this.validationErrors = value; }
            }

            /// <summary>
            /// Get the field size
            /// </summary>
            public int Size 
            {
                get { return this.size; }
                set { this.size = value; }
            }

            /// <summary>
            /// Get/set maximum number of lists allowed
            /// </summary>
            public int MaxListCount 
            {
                get { return this.maxListCount; }
                set { this.maxListCount = value; }
            }

            /// <summary>
            /// Constructor
            /// </summary>
            public OPField() { }

            /// <summary>
            /// Returns true if the field has all the given rights; false otherwise
            /// </summary>
            /// <param name="security"></param>
            /// <returns></returns>
            public bool HasRight(OPFieldSecurities security)
            {
                // Passes only when every bit in the requested mask is granted. For example, asking
                // for Read | Edit when only Read is held fails. Asking for None always passes,
                // since masking with zero yields zero.
                return ((this.Securities & security) == security);
            }

            /// <summary>
            /// Get\set webservice formated metadata value by template rights
            /// </summary>
            /// <param name="templateField">Database field</param>
            /// <returns></returns>
            public static OPField Create(FieldInfo templateField, bool onlyDefinition)
            {
                OPField opField = new OPField();
                opField.Id = templateField.Id;
                opField.Name = templateField.Name;
                opField.Type = From(templateField.FieldType);
                opField.OriginalType = opField.Type;
                // With onlyDefinition set, only id, name and type are filled. Format, rights
                // (None), size, regex, required and list values keep their defaults.
                if (!onlyDefinition)
                {
                    opField.format = From(templateField.Format);
                    // Only Custom and Currency formats carry a pattern. Every other format leaves
                    // formatPattern null.
                    if (opField.format == OPFieldFormat.Custom)
                    {
                        opField.formatPattern = templateField.FormatPattern;
                    }
                    else if (opField.format == OPFieldFormat.Currency)
                    {
                        opField.formatPattern = templateField.Currency;
                    }

                    FieldRights rights = templateField.GetEffectiveRights();
                    // Only Read, InsertInEntry and EditInEntry are mapped. Any other repository
                    // right is dropped from the web-service mask.
                    OPFieldSecurities security = OPFieldSecurities.None;

                    if ((rights & FieldRights.Read) == FieldRights.Read)
                    {
                        security |= OPFieldSecurities.Read;
                    }
                    if ((rights & FieldRights.InsertInEntry) == FieldRights.InsertInEntry)
                    {
                        security |= OPFieldSecurities.Create;
                    }
                    if ((rights & FieldRights.EditInEntry) == FieldRights.EditInEntry)
                    {
                        security |= OPFieldSecurities.Edit;
                    }
                    opField.Securities = security;
                    opField.Size = templateField.Length;
                    opField.RegexError = templateField.ConstraintError;
                    opField.Regex = templateField.Constraint;
                    opField.IsRequired = templateField.IsRequired;
                    opField.IsMultiValued = templateField.IsMultiValue;
                    object defaultValue = templateField.DefaultValue;
                    // A missing default leaves DefaultValue null rather than empty.
                    if (defaultValue != null)
                    {
                        opField.DefaultValue = defaultValue.ToString();
                    }

                    // Tests OriginalType, which equals Type at this point because both are set
                    // from the same repository type above.
                    if (opField.OriginalType == OPFieldType.List)
                    {
                        FieldItemList items = templateField.GetItemList();
                        // An empty item list keeps the initial empty array, so ListValues is never
                        // null here.
                        if (items.Count > 0)
                        {
                            // Each item is trimmed before being handed to NormalizeFieldListValue.
                            opField.listValues = NormalizeFieldListValue(items.Select(s => s.Trim()));
                        }
                    }
                }
                return opField;
            }

            /// <summary>
            /// Retreive all available fields
            /// </summary>
            /// <param name="session">user session</param>
            /// <returns>List of metadata fields</returns>
            public static OPField[] RetrieveAllFields(Session session)
            {
                // Builds definition-only fields, so rights, formats and list values are not
                // populated for this listing.
                return Field.EnumAll(session).Select(field => Create((FieldInfo)field, true)).ToArray();
            }

            /// <summary>
            /// Get\set fields by name
            /// </summary>
            /// <param name="fieldsName">List of names of the fields we want to retrieve</param>
            /// <returns>List of lf database fields</returns>
            public static OPField[] RetrieveFieldsByName(Session session, string[] fieldsName, int maxListCount)
            {
                // One repository lookup is made per name, and the output keeps the input order.
                return fieldsName.Select(fieldName =>
                {
                    OPField opField = OPField.Create(Field.GetInfo(fieldName, session), false);
                    // A limit is applied only to list fields and only when it is positive.
                    // Otherwise MaxListCount stays 0.
                    if (opField.Type == OPFieldType.List && maxListCount > 0)
                    {
                        opField.MaxListCount = maxListCount;
                    }
                    return opField;
                }).ToArray();
            }
        }
        #endregion

        #region Public classes
        /// <summary>
        /// Class to hold field data
        /// </summary>
        public class OPFieldValue
        {
            private int id = -1;
            private string name = string.Empty;
            private object[] value = new object[] { };
            private OPFieldType fieldType;
            private bool? canBeAssigned = null;

            /// <summary>
            /// Get/set field Id
            /// </summary>
            public int FieldId
            {
                get { return this.id; }
                set { this.id = value; }
            }

            /// <summary>
            /// Get/set field name
            /// </summary>
            public string FieldName
            {
                get { return this.name; }
                set { this.name = value; }
            }

            
            /// <summary>
            /// Get/set field type
            /// </summary>
            public OPFieldType FieldType
            {
                get { return this.fieldType; }
                set { this.fieldType = value; }
            }

            /// <summary>
            /// Get/set field value
            /// </summary>
            public object[] FieldValue 
            {
                get { return this.value; }
                set { this.value = value; }
            }

            /// <summary>
            /// Get/set canBeAssigned
            /// </summary>
            public bool? FieldCanBeAssigned
            {
                get { return this.canBeAssigned; }
                set { this.canBeAssigned = value; }
            }
        }
        #endregion

        #region Public classes
        /// <summary>
        /// Webservice-friendly outlook mapping fields
        /// </summary>
        public class OPOutlookFieldMap
        {
            private string name = string.Empty;
            private int mappedId = -1;

            /// <summary>
            /// Get/set mapped Id
            /// </summary>
            public int MappedId 
            {
                get { return this.mappedId; }
                set { this.mappedId = value; }
            }

            /// <summary>
            /// Get/set mapped metata data field name
            /// </summary>
            public string FieldName
            {
                get { return this.name; }
                set { this.name = value; }
            }

            /// <summary>
            /// Constructor
            /// </summary>
            public OPOutlookFieldMap()
            {
            }

            /// <summary>
            /// Overloaded constructor
            /// </summary>
            /// <param name="name">Metadata field name</param>
            /// <param name="mappedId">Mapped ID</param>
            public OPOutlookFieldMap(string name, int mappedId)
            {
                this.name = name;
                this.mappedId = mappedId;
            }

            /// <summary>
            /// Get lookup field mapping
            /// </summary>
            /// <param name="settings">User settings</param>
            /// <param name="fieldsNames">List of lookup fields names</param>
            /// <returns>List of lookup fields</returns>
            public static OPOutlookFieldMap[] GetEmailFieldMap(WAMUserSettings settings, string[] fieldsNames)
            {
                List<OPOutlookFieldMap> fieldMaps = new List<OPOutlookFieldMap>();
                foreach (String fieldName in fieldsNames)
                {
                    string emailField = settings.GetMessageImportField(fieldName);
                    int fieldId;
                    // Names whose mapped setting is not an integer are skipped. The result can
                    // therefore be shorter than fieldsNames, though it keeps the input order.
                    if (Int32.TryParse(emailField, out fieldId))
                    {
                        fieldMaps.Add(new OPOutlookFieldMap(fieldName, fieldId));
                    }
                }

                return fieldMaps.ToArray();
            }
        }
        #endregion

        #region Public classes

        /// <summary>
        /// Table field information in an entry template
        /// </summary>
        public class OPTableField
        {
            /// <summary>
            /// Name of the table field
            /// </summary>
            private string name;

            /// <summary>
            /// Group Id
            /// </summary>
            private int groupId;

            /// <summary>
            /// Get/set group Id
            /// </summary>
            public int GroupId 
            {
                get { return this.groupId; }
                set { this.groupId = value; }
            }

            /// <summary>
            /// Name of the table field
            /// </summary>
            public string Name 
            {
                get { return this.name; }
                set { this.name = value; }
            }
        }

        #endregion
        #region Public Classes

        /// <summary>
        /// An Office Plugin Template
        /// </summary>
        public partial class OPTemplate
        {
            private int id = -1;
            private string name = string.Empty;
            private OPField[] fields = new OPField[] { };
            private OPTableField[] tableFields = new OPTableField[] { };
            private string[] requiredFields = new String[] { };

            /// <summary>
            /// Id
            /// </summary>
            public int Id 
            {
                get { return this.id; }
                set { this.id = value; }
            }

            /// <summary>
            /// Name
            /// </summary>
            public String Name 
            {
                get { return this.name; }
                set { this.name = value; }
            }

            /// <summary>
            /// Metadata fields of a template corresponding to the repository template
            /// </summary>
            public OPField[] Fields 
            {
                get { return this.fields; }
                set { this.fields = value; }
            }

            /// <summary>
            /// List of metadata table fields corresponding in an entry template definition
            /// </summary>
            public OPTableField[] Groups 
            {
                get { return this.tableFields; }
                set { this.tableFields = value; }
            }

            /// <summary>
            /// List of required fields
            /// </summary>
            public String[] RequiredFields 
            {
                get { return this.requiredFields; }
                set { this.requiredFields = value; }
            }

            /// <summary>
            /// Constructor
            /// </summary>
            public OPTemplate() { }

            /// <summary>
            /// Overloaded Constructor
            /// </summary>
            /// <param name="id">Template Id</param>
            /// <param name="name">Template name</param>
            public OPTemplate(int id, String name)
            {
                this.id = id;
                this.name = name;
            }

            #region "Static Methods"

            /// <summary>
            /// Get the list of required field from a template-form logic rule
            /// </summary>
            /// <param name="rule">Form logic rule</param>
            /// <param name="fieldData">List of field data</param>
            /// <returns></returns>
            private static List<String> GetFormFieldList(FormLogicRuleInfo rule, FieldValueCollection fieldData)
            {
                List<String> fields = new List<String>();

                // Disposing the reader here releases it even if reading throws.
                using (LfDataReader reader = rule.GetDataReader(fieldData))
                {
                    long count = reader.FieldCount;

                    // A reader with no columns yields an empty list, because only column 0 is
                    // read.
                    if (count >= 1)
                    {
                        while (reader.Read())
                        {
                            // Only the first column of each row is taken as a field name.
                            string fieldName = Convert.ToString(reader[0]);
                            if (fieldName != null)
                            {
                                fields.Add(fieldName);
                            }
                        }
                    }
                }

                return fields;
            }

            /// <summary>
            /// Retrieve all available templates
            /// </summary>
            /// <param name="session">user session</param>
            /// <returns>List of repository templates</returns>
            public static OPTemplate[] RetrieveAllTemplates(Session session)
            {
                // Only id and name are copied, so Fields, Groups and RequiredFields stay empty
                // arrays.
                return Template.EnumAll(false, session).Select(lfTemplate => new OPTemplate(lfTemplate.Id, lfTemplate.Name)).ToArray();
            }
            #endregion
        }
        #endregion
    }// end office methods class
}// end name space
