/*
 * Streams a prepared export file to the client and then deletes it. OnInit registers BeginAsync
 * for PreRenderComplete, and BeginAsync runs MakeStream through RunActionWithReconnect; the
 * default MakeStream calls StreamFile. StreamFile checks the token with PreCheck, writes headers
 * with ProcessHeader and sends the file in 1 MB chunks. Its finally block marks the download
 * ended, deletes the file and ends the response. Protected virtual steps let subclasses change the
 * lookup, headers, naming, path and error output.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig.Util;
using Obnevio.WebAccessMobileResources;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileConfig.Configurations;
using System.Threading;
using Obnevio.RepositoryAccess;

namespace Obnevio.WebAccessMobileCommon.Pages
{
    /// <summary>
    /// Returned by BeginAsync after the work has already run on the calling thread, so it reports
    /// completion. AsyncWaitHandle throws, so nothing may wait on it.
    /// </summary>
    internal class ExportAsyncResult : IAsyncResult
    {
        public object AsyncState
        {
            get { return null; }
        }

        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get { throw new Exception(StringTable.GetString("METHOD_OR_OPERATION_NOT_IMPLEMENTED")); }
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


    [SuppressMessage("Microsoft.SingleConcreteClass", "CA1052")]
    public class GetExportFile : Page
    {

        private int CHUNK_SIZE = (1 << 20); // 1 megabytes

        protected string m_path;
        protected WAMExportServiceManager esm;

        protected WAMExportEntry iee;

        protected Token token;

        private IAsyncResult BeginAsync(Object sender, EventArgs ea, AsyncCallback cb, Object extraData)
        {
            ExportAsyncResult aResult = new ExportAsyncResult();

            // HACK: if we can not get repo name, use the logged in repository name
            string repository = string.Empty;

            // The action reads the repository request value and falls back to the session's
            // logged-in repository.
            Action work_item = () =>
            {
                repository = Request["repository"];
                if (string.IsNullOrEmpty(repository))
                {
                    repository = WebAccessMobileSession.GetSessionObject(System.Web.HttpContext.Current.Session).ConnectionManager.GetLoggedInRepositoryName();
                }
                MakeStream(repository);
            };

            try
            {
                // An exception from the reconnect wrapper or from the work is written into the
                // response as text, rather than raised.
                Obnevio.WebAccessMobileCommon.Connection.WAMConnectionManager.RunActionWithReconnect(repository, this.Context, work_item);
            }
            catch(Exception ex)
            {
                this.WriteErrMsg(ex);
            }
            return aResult;
        }

        private void EndAsync(IAsyncResult res)
        {
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // AddOnPreRenderCompleteAsync requires the page to be marked async.
            this.AddOnPreRenderCompleteAsync(new BeginEventHandler(BeginAsync), new EndEventHandler(EndAsync));
        }

        protected override void OnError(EventArgs e)
        {
            // Log error here since DocStream is in seperate thread
            ErrorHandler.Standardize(Server.GetLastError(), WAMLoggingOptions.LogLevel.Critical);
        }

        protected virtual void MakeStream(string repository)
        {
            StreamFile();
        }

        protected virtual void WriteErrMsg(Exception ex)
        {
            Response.Write(StringTable.GetString("ERROR_PROMPT") + " " + ex.Message);
        }

        protected virtual bool PreCheck()
        {
            int token_id = -1;
            bool validNumber = Int32.TryParse(Request["token"], out token_id);
            token = Token.TryParse(token_id.ToString()); 
            // A non-numeric token returns false before the export service is used. Otherwise the
            // entry must exist, and only then is the download marked started and m_path set.
            if (!validNumber) return false;

            esm = WAMExportServiceManager.Instance;
            iee = esm.GetExportEntry(token);
            if (iee == null) return false;

            esm.MarkDownloadStart(token);
            m_path = iee.FilePath;
            return true;
        }

        protected virtual void ProcessHeader(long filesize)
        {
            Response.AppendHeader("Content-Length", filesize.ToString());
            // Zip files always get application/zip; any other file uses the entry's stored MIME
            // type.
            if (iee.Extension == ".zip")
            {
                Response.ContentType = "application/zip";
            }
            else
            {
                Response.ContentType = iee.MimeType;
            }

            string fileName = this.GetFileName();
            // A non-empty nw value leaves out Content-Disposition, so the browser decides how to
            // present the file.
            if (string.IsNullOrEmpty(Request["nw"]))
            {
                // Provide the file name, encode if requested
                Response.AddHeader("Content-Disposition", StringUtil.GetContentDispositionString(fileName, Request.Browser));
            }
        }

        protected virtual void PostStream()
        {
            esm.MarkDownloadEnd(token);
        }

        protected virtual string GetFileName()
        {
            // Illegal characters are removed from both parts, so a name "Q1 report" with ".csv"
            // gives "Q1 report.csv".
            return Path.ChangeExtension(StringUtil.RemoveIllegalFileNameChar(iee.Name), StringUtil.RemoveIllegalFileNameChar(iee.Extension));
        }

        protected virtual string GetFilePath()
        {
            return iee.FilePath;
        }

        protected void StreamFile()
        {
            // On a failed PreCheck the method returns before the try block. No headers are
            // written, and PostStream, the deletion and Response.End are all skipped.
            if (!PreCheck()) return;
            FileStream fs = null;
            BinaryReader br = null;
            try
            {
                // Buffering is off and the response is cleared, so each chunk goes to the client
                // right after the headers from ProcessHeader.
                Response.Buffer = false;
                Response.BufferOutput = false;
                Response.Clear();
                Response.ClearHeaders();
                Response.ClearContent();

                using (fs = System.IO.File.Open(this.GetFilePath(), System.IO.FileMode.Open))
                {
                    using (br = new BinaryReader(fs))
                    {
                        long filesize = fs.Length;
                        this.ProcessHeader(filesize);

                        long bytesLeftOver = filesize;
                        // Example: a 2.5 MB file goes out as 1 MB, then 1 MB, then 0.5 MB. An
                        // empty file sends one empty chunk and skips the loop.
                        int amountToRead = (int)Math.Min(bytesLeftOver, CHUNK_SIZE);

                        byte[] chunk = new byte[amountToRead];
                        int len = br.Read(chunk, 0, amountToRead);
                        bytesLeftOver -= len;
                        Response.BinaryWrite(chunk);
                        while (bytesLeftOver > 0)
                        {
                            // A disconnected client ends the loop early; the finally block still
                            // runs.
                            if (!Response.IsClientConnected)
                                break;
                            Response.Flush();
                            amountToRead = (int)Math.Min(bytesLeftOver, CHUNK_SIZE);
                            if (amountToRead < CHUNK_SIZE)
                            {
                                // The last partial chunk gets a smaller array, so BinaryWrite
                                // sends only the remaining bytes.
                                chunk = new byte[amountToRead];
                            }
                            len = br.Read(chunk, 0, amountToRead);
                            bytesLeftOver -= len;
                            Response.BinaryWrite(chunk);
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException comex)
            {
                WriteErrMsg(ErrorHandler.Standardize(comex, WAMLoggingOptions.LogLevel.Critical));
            }
            catch (Exception ex)
            {
                WriteErrMsg(ex);
            }
            finally
            {
                if (br != null)
                    br.Close();
                // Runs after errors and disconnects too, so the download is always marked ended
                // once PreCheck has passed.
                PostStream();
                // Cleanup temp file; Response.End ends the request, so nothing after it runs
                System.IO.File.Delete(this.GetFilePath());
                TempFileManager.RemovePath(this.GetFilePath());
                Response.End();
            }
        }
    }
}
