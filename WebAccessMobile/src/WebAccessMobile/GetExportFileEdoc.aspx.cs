namespace Obnevio.WebAccessMobile.WebAccessMobile
{
  using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Audit;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Pages;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Script.Serialization;

  /// <summary>
  /// Downloads a document's electronic file, or one of its versions, by copying it to a temp file,
  /// recording a view audit event and then streaming the file.
  /// </summary>
  public class GetExportFileEdoc : GetExportFile
  {
    protected IDocumentContents _doc;
    protected ObnevioReadStream stream;
    protected long totalSize;
    protected string MimeType;
    protected string Extension;
    private string repository;

    #region override abstract/virtual methds

    /// <summary>
    /// Makes stream for getting file.
    /// </summary>
    /// <param name="repository">to use to get file from.</param>
    protected override void MakeStream(string repository)
    {
      // The repository name is kept for later lookups in this object.
      this.repository = repository;

      WebAccessMobileSession sessionObject = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
      WAMRepository repo = sessionObject.ConnectionManager.GetRepositoryByName(repository, false,"","");

      // get document from repository.
      int docId = Int32.Parse(this.Request["id"]);

      // Fills stream, size, mime type and extension; the file is streamed only when a stream was
      // obtained and copying it succeeded.
      GetDocumentContent(docId, repo);

      // make sure something is actually written to response stream.
      if (this.stream != null)
      {
        // create audit Event if needed
        if (ExportFile())
        {
          // The audit event is recorded before streaming, so it is logged even if the client stops
          // the download.
          CreateAuditEvent(repository);
          StreamFile();
        }
      }
    }

    protected virtual void GetDocumentContent(int docId, WAMRepository repo)
    {
      // A missing or zero version means the current electronic file; any positive value selects
      // that version from the version history cache.
      int version = int.Parse(Request["version"] ?? "0");

      // get document stream and size.
      this._doc = repo.OpenEntries.GetEntry(docId, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as Obnevio.RepositoryAccess.DocumentInfo;
      // The as cast gives null for entries that are not DocumentInfo, and ExportFile then returns
      // false.
      if (version > 0)
      {
        DocumentVersion docVersion = repo.VersionHistoryCache.GetVersion(this._doc as DocumentInfo, version);
        string txt;
        this.stream = docVersion.ReadEdoc(out txt);
        this.totalSize = docVersion.ElecDocumentSize;
        this.MimeType = docVersion.MimeType;
        this.Extension = docVersion.Extension;
      }
      else
      {
        string mimeType;
        this.stream = (this._doc as DocumentInfo).ReadEdoc(out mimeType);
        this.totalSize = (this._doc as DocumentInfo).ElecDocumentSize;
        this.MimeType = (this._doc as DocumentInfo).MimeType;
        this.Extension = (this._doc as DocumentInfo).Extension;
      }
    }

    /// <summary>
    /// Write Error message to the current response.
    /// </summary>
    /// <param name="ex">exception to be used to create json message obj.</param>
    protected override void WriteErrMsg(System.Exception ex)
    {
      Dictionary<string, object> errMsgJsonObj = new Dictionary<string, object>();
      Base.BaseWAIHttpHandler.AddExceptionInfo(ex, errMsgJsonObj);

      HttpResponse response = this.Context.Response;
      response.ContentType = "application/json";

      JavaScriptSerializer javascriptSer = new JavaScriptSerializer();
      string json = javascriptSer.Serialize(errMsgJsonObj);

      response.Write(json);
    }

    /// <summary>
    /// create audit event for view function
    /// </summary>
    protected virtual void CreateAuditEvent(string repository)
    {
      WebAccessMobileSession sessionObject = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
      WAMRepository repo = sessionObject.ConnectionManager.GetRepositoryByName(repository, false,"","");
      // Report the view event to audit trail only when the document is successfully retrieved.
      if (!repo.Session.SuccessAuditMask.HasFlag(AuditClasses.View))
      {
        return;
      }

      AuditEvent auditEvent = new AuditEvent(AuditEventType.View, repo.Session);
      auditEvent.EntryId = (this._doc as DocumentInfo).Id;

      // populates variables needed to pass into Audit DLL.
      byte[] payload = this.Request.BinaryRead(this.Request.ContentLength);
      // The request body is decoded as UTF-16 two bytes at a time. An odd trailing byte is
      // dropped, so a 5-byte body gives 2 characters.
      char[] chars = new char[this.Request.ContentLength / 2];
      for (int i = 0; i < chars.Length; i++)
      {
        chars[i] = BitConverter.ToChar(payload, i * 2);
      }
      string mergedField = new string(chars);
      string reasonId = this.Request["r"];

      // See if we have a saved reasonid.
      if (reasonId == null)
      {
        return;
      }

      int auditReasonId = int.Parse(this.Request["r"]);

      using (AuditReasonReader auditReasonReader = Auditing.GetAuditReasons(repo.Session.UserName, AuditEventType.View, repo.Session))
      {
        foreach (IAuditReason reason in auditReasonReader)
        {
          // The event is reported only when r matches one of the user's view audit reasons; an id
          // that matches none reports nothing.
          if (reason.Id == auditReasonId)
          {
            auditEvent.AuditReasonId = reason.Id;
            auditEvent.ReportAuditEvent();
            return;
          }
        }
      }
    }

    /// <summary>
    /// get the proper filename to return to caller.
    /// </summary>
    protected override string GetFileName()
    {
      // Falls back to the temp path's name when there is no document. The extension is replaced,
      // for example report.docx with pdf becomes report.pdf.
      return Path.ChangeExtension(StringUtil.RemoveIllegalFileNameChar(this._doc == null ? Path.GetFileName(this.m_path) : this._doc.GetLocalName()), 
        StringUtil.RemoveIllegalFileNameChar(this.Extension));
    }

    /// <summary>
    /// get the proper filepath to read from.
    /// </summary>
    protected override string GetFilePath()
    {
      return this.m_path;
    }
    
    /// <summary>
    /// read data from document stream, written to response stream.
    /// </summary>
    protected virtual bool ExportFile()
    {
      if (this._doc == null)
      {
        return false;
      }

      long totalDataRead = 0;

      m_path = Path.Combine(Obnevio.WebAccessMobileConfig.Configuration.Instance.GetTempDirectoryPath(), Path.GetRandomFileName());
      // The temp file is registered before it is created so that the temp file manager can track
      // it.
      TempFileManager.AddPath(m_path);

      // Get the file stream from temp path 
      FileStream file = File.Create(m_path);
      BinaryWriter writer = new BinaryWriter(file);

      try
      {
        byte[] buffer = new byte[65536];
        int bytesRead = 0;
        // Copies in 64 KB chunks until Read returns 0. The finally block closes both streams on
        // every path, including the failure path that returns false.
        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
          writer.Write(buffer, 0, bytesRead);
          writer.Flush();
          totalDataRead += bytesRead;
        }
        stream.Close();
      }
      catch (Exception ex)
      {
        AppServerLogger.LogException(ex);
        return false;
      }   
      finally
      {
        stream.Close();
        writer.Close();
      }

      return true;
     
    }

    /// <summary>
    /// return whether or not to process export based on output type.
    /// </summary>
    /// <returns></returns>
    protected override bool PreCheck()
    {
      return true;
    }

    /// <summary>
    /// process header based on output type, base on query string.
    /// </summary>
    /// <param name="filesize"></param>
    protected override void ProcessHeader(long filesize)
    {
      string contentDispositionValue = String.Format("attachment;filename=\"{0}\"", this.GetFileName());

      Response.AppendHeader("Content-Length", filesize.ToString());
      Response.AppendHeader("Content-Disposition", contentDispositionValue);

      // The stored mime type wins; only when it is empty is a type inferred from a bare extension
      // with no dot, defaulting to octet-stream.
      if (String.IsNullOrEmpty(this.MimeType))
      {
        Response.ContentType = "application/octet-stream";
        if (!string.IsNullOrEmpty(this.Extension))
        {
          if (this.Extension.ToLower() == "pdf")
            Response.ContentType = "application/pdf";
          else if (this.Extension.ToLower() == "tif")
            Response.ContentType = "image/tiff";
          else if (this.Extension.ToLower() == "bmp")
           Response.ContentType = "image/bmp";
          else if (this.Extension.ToLower() == "dib")
           Response.ContentType = "image/dib";
          else if (this.Extension.ToLower() == "gif")
           Response.ContentType = "image/gif";
          else if (this.Extension.ToLower() == "png")
            Response.ContentType = "image/png";
          else if (this.Extension.ToLower() == "jpg")
            Response.ContentType = "image/jpg";
        }
      }
      else
      {
        Response.ContentType = this.MimeType;
      }
    }
    
    /// <summary>
    /// do post stream manipulation.
    /// </summary>
    protected override void PostStream()
    {
      // DO NOTHING.       
    }

    #endregion
  }
}
