/*
 * Returns file contents for a JSON POST whose "args" object names either a file token or a
 * document, page and attachment id. ProcessRequest parses the body into the protected fields.
 * WriteFileData then reads the bytes from the upload manager or the repository and updates the
 * name and type. ProcessRequest finally writes the headers and the bytes. Any exception is logged
 * and produces an empty body, carrying whatever mime type was gathered so far or octet-stream.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileResources;
using Obnevio.WebAccessMobileCommon;
using System.Web.Script.Serialization;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
    /// <summary>
    /// Acts as a Data proxy for returning file contents given a token or an attachment id and document id
    /// </summary>
    public class GetAttachmentFileHandler
        : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        /// <summary>
        /// Each read from an attachment stream takes up to 1,048,576 bytes. A 2.5 MB attachment
        /// therefore takes three reads, plus one read returning 0 that ends the loop.
        /// </summary>
        private const int DATA_CHUNK_SIZE = 1048576; // 1024 B * 1024 = 1MB
        /// <summary>
        /// Set only on the token path. When it is non-null, WriteFileData reads from the upload
        /// manager instead of the repository.
        /// </summary>
        protected Token m_token;
        protected string m_filename;
        protected string m_mimetype;
        protected string m_dbname;   // For use passing attachment ID/docid.
        /// <summary>
        /// True when the args carry a non-empty "delete" string; the stored file is then removed
        /// right after its bytes are read.
        /// </summary>
        protected bool m_delete;
        protected int m_docid;
        /// <summary>
        /// Zero when "strPageId" is absent or does not parse as a number.
        /// </summary>
        protected long m_pageId;
        protected int m_attachid;

        /// <summary>
        /// False because each request fills the instance fields, and a shared instance would carry
        /// one request's state into another.
        /// </summary>
        public bool IsReusable{get{return false;}}

        /// <summary>
        /// Deletes the local copy of the edoc contents from the temporary directory.
        /// </summary>
        private void DeleteEdocLocalCopy(Token filetoken)
        {
            if (filetoken != null)
            {
                WAMUploadManager.RemoveFile(filetoken);
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            HttpContext.Current = context;
            HttpRequest request = context.Request;
            // The body is expected to be UTF-8 JSON of the declared length.
            byte[] postData = new byte[request.ContentLength];
            byte[] bytesToReturn = null;

            // The length limit is raised far above the serializer's default so that large request
            // bodies still deserialize.
            JavaScriptSerializer jsonSerializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue - 4 };

            try
            {
                request.InputStream.Read(postData, 0, request.ContentLength);
                var postDataValue = Encoding.UTF8.GetString(postData);
                Dictionary<string, object> postBody = jsonSerializer.Deserialize<Dictionary<string, object>>(postDataValue);
                // A missing "args" key throws from the indexer, and a value that is not an object
                // gives null. Both end in the catch below with an empty response.
                Dictionary<string, object> args = postBody["args"] as Dictionary<string, object>;
                if (args == null)
                {
                    throw new Exception(StringTable.GetErrorString("EIC_BAD_REQUEST"));
                }
                string repoName = args["repository"] as string;
                // When no repository is named, the handler falls back to the repository the
                // session is logged into.
                if (String.IsNullOrWhiteSpace(repoName))
                {
                    WebAccessMobileSession wamSession = WebAccessMobileSession.GetSessionObject(context.Session);
                    repoName = wamSession.ConnectionManager.GetLoggedInRepositoryName();
                    if (String.IsNullOrWhiteSpace(repoName))
                    {
                        repoName = wamSession.ConnectionManager.GetLoggedInRepositoryName();
                    }
                }
                var fileToken = args["filetoken"] as string;
                // A non-empty "filetoken" selects the token path. Otherwise "documentId" and
                // "annotationId" must parse as integers, or the request ends with an empty body.
                if (!string.IsNullOrEmpty(fileToken))
                {
                    // Getting file from token
                    m_token = Token.Parse(fileToken);
                    m_filename = args["filename"] as string;
                    m_mimetype = args["mime"] as string;
                    // Any non-empty value counts, so even the string "false" enables deletion.
                    m_delete = !string.IsNullOrEmpty(args["delete"] as string);
                }
                else
                {
                    // Getting file from attachment ID and doc ID
                    m_dbname = repoName;
                    m_docid = int.Parse(args["documentId"] as string);
                    if (!long.TryParse(args["strPageId"] as string, out m_pageId))
                    {
                        m_pageId = 0;
                    }

                    m_attachid = int.Parse(args["annotationId"] as string);
                }

                bytesToReturn = WriteFileData();
            }
            catch (Exception ex) 
            {
                bytesToReturn = new byte[0];
                AppServerLogger.LogException(ex);
            }

            HttpResponse response = context?.Response;
            // Falls back to octet-stream when neither the args nor the data source supplied a
            // type, as after an early parse failure.
            response.ContentType = m_mimetype ?? "application/octet-stream";
            // GetHeaderFileName removes the characters that would end or escape the quoted value.
            // A null name concatenates as empty and gives filename="".
            response.Headers["Content-Disposition"] = "filename=\"" + GetHeaderFileName(m_filename) + "\"";
            response.Expires = 0;
            // Unbuffered output sends the bytes as they are written instead of collecting the
            // whole response first.
            response.Buffer = false;
            // An unknown token gives no bytes (null), as does any failure; Mono's response stream
            // refuses an empty write (ASP.NET writes nothing).
            if (bytesToReturn != null && bytesToReturn.Length > 0)
            {
                response.BinaryWrite(bytesToReturn);
            }
        }

        /// <summary>
        /// Drops control characters, double quotes and backslashes, so a"b\c.pdf becomes abc.pdf.
        /// Null or empty names come back unchanged.
        /// </summary>
        private static string GetHeaderFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (!char.IsControl(c) && c != '"' && c != '\\')
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the bytes for whichever source ProcessRequest selected. It also overwrites
        /// m_filename and m_mimetype from that source, so it must run before the response headers
        /// are written.
        /// </summary>
        private byte[] WriteFileData()
        {
            if (m_token != null)
            {
                string mimeType;
                byte[] databytes = WAMUploadManager.GetBytes(m_token, out mimeType);
                // The stored type takes precedence. The type sent in the args is kept only when
                // the store reports none.
                m_mimetype = mimeType ?? m_mimetype;
                if (m_delete)
                {
                    WAMUploadManager.RemoveFile(m_token);
                }
                return databytes;
            }

            //get attachment file data
            WAMConnectionManager cm = WAMConnectionManager.GetConnectionManager(HttpContext.Current.Session);
            // The repository session is found by the name chosen in ProcessRequest, through the
            // connection manager held in the HTTP session.
            var session = cm.GetRepositoryByName(m_dbname, false, "", "").Session;

            RepositoryAccess.AttachmentAnnotation rpe = null;
            // The cast throws when the annotation is not an attachment, and the caller's catch
            // turns that into an empty response.
            rpe = (RepositoryAccess.AttachmentAnnotation)RepositoryAccess.Annotation.GetInfo(this.m_docid, this.m_pageId, this.m_attachid, session);

            // The attachment's own name and type replace anything that came in the args.
            m_filename = rpe.FileName;
            m_mimetype = rpe.MimeType;
            MemoryStream data = new MemoryStream();
            using (RepositoryAccess.ObnevioReadStream lfReader = rpe.GetAttachmentReader())
            {
                using (BinaryWriter w = new BinaryWriter(data))
                {
                    byte[] buf = new byte[DATA_CHUNK_SIZE];
                    int read = 0;
                    // Copies until Read returns 0, writing only the count actually read on each
                    // pass.
                    while ((read = lfReader.Read(buf, 0, DATA_CHUNK_SIZE)) > 0)
                    {
                        w.Write(buf, 0, read);
                    }
                }
            }
            // ToArray still works after disposing the BinaryWriter has closed the MemoryStream.
            byte[] dataBytes = data.ToArray();
            data.Close();
            return dataBytes;
        }
    }
}
