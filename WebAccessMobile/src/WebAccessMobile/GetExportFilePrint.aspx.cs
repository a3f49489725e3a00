/*
 * Builds a print download of a repository document. The export type, repository and document come
 * from the query string, MobileExport writes the requested pages to a temporary file, and the
 * inherited StreamFile sends that file. MakeStream loads the document through the inherited
 * GetDocumentContent, then replaces its MIME type and extension with ones that match the export
 * type before ExportFile runs. Progress goes to the in-process PseudoOperation named by the token
 * query value: page by page during export, then 100 once MakeStream ends, whether or not it
 * succeeded. No audit event is raised.
 */
namespace Obnevio.WebAccessMobile.WebAccessMobile
{
  using System;
using Obnevio.DocumentServices;
  using Obnevio.RepositoryAccess;
  using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile.Operation;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig.Util;
using System.IO;
using System.Runtime.CompilerServices;
  using System.Threading;

  using System.Web;
  using System.Web.SessionState;
  using System.Web.Script.Serialization;


  /// <summary>
  /// Class for downloading a document export for printing.
  /// </summary>
  public class GetExportFilePrint : GetExportFileEdoc
  {
    #region Fields

    /// <summary>
    /// Stores the export type
    /// </summary>
    private int _exportType;
    /// <summary>
    /// Separate from the base class's private field of the same name; MakeStream sets it and
    /// ExportFile reads it.
    /// </summary>
    private string repository;
    #endregion  
    #region override abstract/virtual methods

    /// <summary>
    /// override to initialize document before checking out query paramenters
    /// </summary>
    /// <param name="repo">name of repository</param>
    protected override void MakeStream(string repo)
    {
      try
      {
        // A missing or non-numeric type falls back to TIFF.
        if (!int.TryParse(this.Request["type"], out _exportType))
          this._exportType = (int)ExportType.TIFF;

        // An empty repository parameter falls back to the repository the session is logged into.
        repository = this.Request["repository"];
        WebAccessMobileSession sessionObject = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
        if (string.IsNullOrEmpty(repository))
        {
          repository = sessionObject.ConnectionManager.GetLoggedInRepositoryName();
        }

        int documentId = Int32.Parse(this.Request["docId"]);
         
        // Fills _doc, the size, the MIME type and the extension; the latter two are overwritten by
        // the switch below.
        this.GetDocumentContent(documentId, sessionObject.ConnectionManager.GetRepositoryByName(repository, false,"",""));
       

        // Set the mime type and extension from the export type.
        switch (this._exportType)
        {
          // Any value other than TEXT or PDF, including unknown numbers, gets TIFF, matching
          // ExportFile, which uses Native format for everything except TEXT.
          case (int)ExportType.TEXT:
            this.MimeType = "text/plain";
            // Path.ChangeExtension in GetFileName accepts a leading dot, so a document named
            // report becomes report.txt.
            this.Extension = ".txt";
            break;
          case (int)ExportType.PDF:
            this.MimeType = "application/pdf";
            this.Extension = ".pdf";
            break;
          default:
            this.MimeType = "image/tiff";
            this.Extension = ".tif";
            break;
        }

        // A fresh random name in the temp directory; ExportFile writes the export there and
        // StreamFile reads it back through GetFilePath.
        m_path = System.IO.Path.Combine(Obnevio.WebAccessMobileConfig.Configuration.Instance.GetTempDirectoryPath(), System.IO.Path.GetRandomFileName());

        if (ExportFile())
        {
          StreamFile();
        }
      }
      finally
      {
        // Runs even when the export throws, so a waiting client still sees the operation finish.
        PseudoOperation operation = this.GetPseudoOperation(this.Request["token"]);
        if (operation != null)
        {
          operation.Progress = 100;
        }
      }
    }

    /// <summary>
    /// don't need to do anything for an export print
    /// </summary>
    protected override void CreateAuditEvent(string repository)
    {
      //override for the print 
    }

    /// <summary>
    /// read data from view stream, export image 
    /// </summary>
    protected override bool ExportFile()
    {
      int documentId = int.Parse(this.Request["docId"]);
      int compressionQuality;
      if (!Int32.TryParse(this.Request["compressionQuality"], out compressionQuality))
      {
        // A missing or non-numeric quality means 100.
        compressionQuality = 100;
      }
      // create mobile exporter.
      using (MobileExport exporter = new MobileExport(repository, documentId, this.Session))
      {
        DocumentPageFormat format = (ExportType)_exportType == ExportType.TEXT ? DocumentPageFormat.Text : DocumentPageFormat.Native;
        bool combineToPdf = ((ExportType)_exportType) == ExportType.PDF;
        exporter.ExportPage(repository,
                            this.Request["pageId"],
                            m_path,
                            format,
                            combineToPdf,
                            _doc.GetStatistics().TextPageCount,
                            compressionQuality,
                            (object sender, PageExportedEventArgs e) =>
                            {
                              PseudoOperation operation = this.GetPseudoOperation(this.Request["token"]);
                              if (operation != null)
                              {
                                // A fraction of the page count: page index 2 of 8 reports 0.25.
                                operation.Progress = (double)e.PageIndex / e.PageCount;
                              }
                            }, // Callback.
                            int.Parse(this.Request["version"] ?? "0"));
      }

      // Returns true regardless of outcome; a failed export surfaces only as an exception.
      return true;
    }
    /// <summary>
    /// Returns null for a null token, for a token with no started in-process operation, or for an
    /// operation that is not a PseudoOperation.
    /// </summary>
    private PseudoOperation GetPseudoOperation(string token)
    {
      WAMAsynchronousOperation operation;
      if (token != null && WAMAsynchronousOperation.GetInprocStartedOperation(token, out operation))
        return operation as PseudoOperation;
      return null;
    }
    #endregion
  }

  /// <summary>
  /// An IAsyncResult that always reports completed and completed synchronously, with null state.
  /// </summary>
  internal class ExportAsyncResult : IAsyncResult
  {
    public object AsyncState
    {
      get { return null; }
    }

    public WaitHandle AsyncWaitHandle
    {
      // Asking for a wait handle always throws, with a message taken from the string table.
      get { throw new Exception(Obnevio.WebAccessMobileResources.StringTable.GetString("METHOD_OR_OPERATION_NOT_IMPLEMENTED")); }
    }

    public bool CompletedSynchronously
    {
      get { return true; }
    }

    public bool IsCompleted
    {
      get { return true; }
    }
  }
}
