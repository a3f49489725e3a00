/*
 * Serves PDF previews in three steps, selected by the "step" argument of a JSON request body. Step
 * 1 copies a document, or one of its versions, from the repository into a temp file named from the
 * session id, repository name and document id. If that PDF is not encrypted, step 1 optimises it
 * with Aspose.Pdf into a "_optimized" file and deletes the copy. Step 2 reopens the same copy with
 * a password, optimises it, and reports whether the password worked. Step 3 streams a file from
 * the temp directory by name and honours a Range header. GetDocumentContent fills the shared
 * fields, and ExportFile then drains them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using Aspose.Pdf;
using Aspose.Pdf.Facades;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.Base;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Configuration = Obnevio.WebAccessMobileConfig.Configuration;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileResources;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
  public class FileDownloadHandler : BaseWAIHttpHandler, IReadOnlySessionState, IRequiresSessionState
  {
    /// <summary>
    /// Returned under "d" by steps 1 and 2. LinearizedFilePath is a bare file name, not a full
    /// path; step 3 accepts such a name as its "path" parameter.
    /// </summary>
    [Serializable]
    public class PDFStreamResponse
    {
      public bool IsPasswdProtected { get; set; }
      public bool IsPasswordCorrect { get; set; }
      public string LinearizedFilePath { get; set; }
    }


    public bool IsReusable
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// Set by GetDocumentContent and consumed by ExportFile, which needs them to be populated
    /// first.
    /// </summary>
    protected IDocumentContents _doc;
    protected ObnevioReadStream stream;
    protected long totalSize;
    protected string MimeType;
    protected string Extension;

    /// <summary>
    /// A "version" request value above 0 selects that stored version; a missing value or 0 selects
    /// the current content. For example, version=3 reads version 3 through VersionHistoryCache. A
    /// non-numeric value makes Int32.Parse throw.
    /// </summary>
    protected void GetDocumentContent(HttpContext context, int docId, WAMRepository repo)
    {
      int verNum = Int32.Parse(context.Request["version"] ?? "0");
      _doc = repo.OpenEntries.GetEntry(docId, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as DocumentInfo;
      if (verNum > 0)
      {
        var version = repo.VersionHistoryCache.GetVersion(_doc as DocumentInfo, verNum);
        string fileExt;
        // The extension returned through fileExt is not used.
        stream = version.ReadEdoc(out fileExt);
        totalSize = version.ElecDocumentSize;
        MimeType = version.MimeType;
        Extension = version.Extension;
      }
      else
      {
        string fileExt;
        stream = (_doc as DocumentInfo).ReadEdoc(out fileExt);
        totalSize = (_doc as DocumentInfo).ElecDocumentSize;
        MimeType = (_doc as DocumentInfo).MimeType;
        Extension = (_doc as DocumentInfo).Extension;
      }
    }

    /// <summary>
    /// Copies the opened content stream to filePath in 64 KB chunks. Returns false when no document
    /// has been loaded, or after logging a copy error.
    /// </summary>
    protected bool ExportFile(string filePath)
    {
      if (_doc == null)
        return false;

      long readSize = 0;

      // The path is registered before the file is created, so it stays tracked even if the copy
      // fails partway.
      TempFileManager.AddPath(filePath);
      FileStream fs = File.Create(filePath);
      BinaryWriter bw = new BinaryWriter(fs);

      try
      {
        byte[] buffer = new byte[1024 * 64];
        int size = 0;
        while ((size = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
          bw.Write(buffer, 0, size);
          bw.Flush();
          readSize = readSize + size;
        }
        stream.Close();
      }
      catch (Exception e)
      {
        AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Service, null);
        return false;
      }
      finally
      {
        // Runs on success and on failure alike, so both the source stream and the file are closed
        // either way.
        stream.Close();
        bw.Close();

      }
      return true;
    }

    public override void ProcessRequest(HttpContext context)
    {
      var request = context.Request;
      var response = context.Response;
      int docId = -1;
      // With no args object, the step stays 3, which is the only step that needs no repository.
      int step = 3;
      string repoName = string.Empty;
      string pdfpassword = string.Empty;
      string fileName = string.Empty;
      string origPath = string.Empty;
      string OptimizedPath = string.Empty;
      bool success = true;
      byte[] bodyBytes = new byte[request.ContentLength];
      JavaScriptSerializer jscript = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue - 3 };

      request.InputStream.Read(bodyBytes, 0, request.ContentLength);

      string reqBody = Encoding.UTF8.GetString(bodyBytes);
      Dictionary<string, object> reqObj = jscript.Deserialize<Dictionary<string, object>>(reqBody);
      Dictionary<string, object> args = reqObj?["args"] as Dictionary<string, object>;

      if (args != null)
      {
        // JavaScriptSerializer produces int for integral JSON numbers, so these casts succeed only
        // when step and docId are sent as numbers.
        step = (int)args["step"];
        docId = (int)args["docId"];
        repoName = args["repoName"] as string;
        pdfpassword = args["pdfPassword"] as string;
      }

      // Steps 1 and 2 fall back to the repository the session is logged into.
      if (string.IsNullOrEmpty(repoName) && step != 3)
      {
        repoName = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session).ConnectionManager.GetLoggedInRepositoryName();
      }

      if (string.IsNullOrEmpty(repoName) && step != 3)
      {
        // Error 9067 is raised when neither the request nor the session names a repository.
        throw new ObnevioRepositoryException(9067, StringTable.GetString("SESSION_TIMEOUT"));
      }

      switch (step)
      {
        case 1:
        {
          response.ContentType = "application/json";
          // For example, session "abc", repository "Docs" and document 42 give "abc_Docs_42", and
          // the optimised name becomes "abc_Docs_42_optimized". Path.GetFileName strips any
          // directory part of the repository name.
          fileName = HttpContext.Current.Session.SessionID + "_" + Path.GetFileName(repoName) + "_" + docId;
          origPath = Configuration.Instance.GetTempDirectoryPath() + "\\" + fileName;
          OptimizedPath = fileName + "_optimized";
          var path = Configuration.Instance.GetTempDirectoryPath() + "\\" + OptimizedPath;
          var output = new PDFStreamResponse();

          // Check If Converted Document is available to Cache, if not create by downloadng document
          // And Linearize the Documnent
          if (!File.Exists(path))
          {
            // A copy left by an earlier step 1 on an encrypted file is reused rather than
            // downloaded again.
            if (!File.Exists(origPath))
            {
              WebAccessMobileSession wamSess = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
              WAMRepository repo = wamSess.ConnectionManager.GetRepositoryByName(repoName, false, "", "");

              GetDocumentContent(context, docId, repo);
              success = ExportFile(origPath);
            }

            if (success)
            {
              PdfFileInfo pdfInfo = new PdfFileInfo(origPath);
              output.IsPasswdProtected = pdfInfo.IsEncrypted;
              output.IsPasswordCorrect = false;
              output.LinearizedFilePath = string.Empty;

              // An encrypted copy is left on disk for step 2, and the client receives
              // IsPasswdProtected true with an empty path.
              if (!pdfInfo.IsEncrypted)
              {
                var pdfDoc = new Aspose.Pdf.Document(origPath);
                pdfDoc.Optimize();
                pdfDoc.Save(path);
                // Records the optimised file against the session id in TempFileManager.
                TempFileManager.AddTempPDFPath(path, HttpContext.Current.Session.SessionID);
                output.LinearizedFilePath = OptimizedPath;
                // delete Origianl version 
                File.Delete(origPath);
              }
            }
          }
          else // Document is available is Cache, skip retrieving/converting
          {
            var pdfInfo = new PdfFileInfo(path);
            // A cached optimised file is reported as not password-protected, even when step 2
            // produced it.
            output.IsPasswdProtected = false;
            output.IsPasswordCorrect = false;
            output.LinearizedFilePath = OptimizedPath;
          }

          if (success)
          {
            response.Write(jscript.Serialize(new Dictionary<string, object> { { "d", output } }));
          }
          else
          {
            // On failure the error is only logged, and no JSON body is written.
            string msg = string.Format("Retrieving PDF with id:{0} from repository '{1}' failed.", docId.ToString(), repoName);
            AppServerLogger.LogError(msg, AppServerLogger.ErrorType.Service, WAMLoggingOptions.LogLevel.Critical);
          }
          break;
        }
        case 2:
        {
          response.ContentType = "application/json";
          fileName = HttpContext.Current.Session.SessionID + "_" + Path.GetFileName(repoName) + "_" + docId;
          // Step 2 depends on the unoptimised copy that step 1 left behind; the name is rebuilt
          // the same way.
          origPath = Configuration.Instance.GetTempDirectoryPath() + "\\" + fileName;

          // Decrypt Document using pdf password with Aspose
          PDFStreamResponse output;
          try
          {
            OptimizedPath = fileName + "_optimized";
            var path = Configuration.Instance.GetTempDirectoryPath() + "\\" + OptimizedPath;
            var pdfDoc = new Aspose.Pdf.Document(origPath, pdfpassword);
            pdfDoc.Optimize();
            pdfDoc.Save(path);
            TempFileManager.AddTempPDFPath(path, HttpContext.Current.Session.SessionID);
            // delete Origianl version 
            File.Delete(origPath);
          }
          catch (Exception exception)
          {
            // A wrong password is recognised only by this exact exception message. It yields
            // IsPasswdProtected true with IsPasswordCorrect false, and the break leaves the switch
            // from inside the catch.
            if (string.Equals(exception.Message, "Invalid password"))
            {
              output = new PDFStreamResponse
              {
                IsPasswdProtected = true,
                IsPasswordCorrect = false,
                LinearizedFilePath = string.Empty
              };

              response.Write(jscript.Serialize(new Dictionary<string, object> { { "d", output } }));
              break;
            }
            else
            {
              // Any other failure is logged and rethrown.
              AppServerLogger.LogException(exception, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Service, null);
              throw;
            }
          }

          // Preview sucess/ Password Ok
          output = new PDFStreamResponse
          {
            IsPasswdProtected = true,
            IsPasswordCorrect = true,
            LinearizedFilePath = OptimizedPath
          };
          // Reached only after a successful decrypt and save, which is also after the copy has
          // been deleted.
          response.Write(jscript.Serialize(new Dictionary<string, object> { { "d", output } }));
          break;
        }
        case 3:
        {
          string fileNamepath = "";
          // Path.GetFileName keeps only the last name component, so a value such as
          // "..\x\file.pdf" resolves to "file.pdf" inside the temp directory.
          fileNamepath = Path.GetFileName(request?["path"] ?? string.Empty);
          var path = Configuration.Instance.GetTempDirectoryPath() + "\\" + fileNamepath;

          try
          {
            // The reader is used only to learn the file length and to seek; the bytes themselves
            // are sent by WriteFile.
            using (var streamReader = new StreamReader(path))
            {
              string rangeHeader = request.Headers["Range"];
              long fileSize = streamReader.BaseStream.Length;
              response.AddHeader("Accept-Ranges", "bytes");
              long start = 0;
              long end;
              long contentLength;

              if (!string.IsNullOrEmpty(rangeHeader))
              {
                response.StatusCode = (int)HttpStatusCode.PartialContent;
                // For example, "bytes=100-199" gives start 100 and end 199, which is 100 bytes.
                // "bytes=500-" ends at fileSize-1. "bytes=-500" is read as start 0 and end 500.
                string[] split = rangeHeader.Split(Convert.ToChar("="))[1].Split(Convert.ToChar("-"));
                if (split[0] == "")
                {
                  start = 0;
                  end = Convert.ToInt64(split[1]);
                }
                else
                {
                  start = Convert.ToInt64(split[0]);
                  end = split.Length > 1 && split[1] != "" ? Convert.ToInt64(split[1]) : fileSize - 1;
                }
                if (start < 0 || end > fileSize - 1)
                {
                  // An out-of-range request gets status 416; the exception is then logged and
                  // rethrown by the catch below.
                  response.StatusCode = (int)HttpStatusCode.RequestedRangeNotSatisfiable;
                  throw new ArgumentOutOfRangeException();
                }
                // length is end-start+1 because end is actually just the last byte
                //		request begin at 0 end at 17000, so the content length is actually 17001
                contentLength = end - start + 1;
                response.ContentType = "application/octet-stream";
                response.AddHeader("Content-Range", $"bytes {start}-{end}/{fileSize}");
              }
              else
              {
                // A full reply still carries a Content-Range header covering the whole file.
                response.StatusCode = (int)HttpStatusCode.OK;
                start = 0;
                end = fileSize - 1;
                contentLength = end - start + 1;
                response.ContentType = "application/pdf";
                response.AddHeader("Content-Range", $"bytes {start}-{end}/{fileSize}");
              }
              // seek the begin of the file stream
              // if part of the stream is already downloaded. This moves the stream to the beginning of non-downloaded part.
              var seek = streamReader.BaseStream.Seek(start, SeekOrigin.Begin);
              // Seek returns the new position, which equals start, so exactly contentLength bytes
              // beginning at start are sent.
              response.WriteFile(path, seek, contentLength);
            } // using
          }
          catch (Exception e)
          {
            AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Service, null);
            throw;
          }
          break;
        }
      }

      return;
    }
  }
}
