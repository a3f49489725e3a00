/*
 * Handles uploads in two modes, chosen by the importToken query value. With a token, the request
 * belongs to an external import. It either redirects the client to the mobile app with the
 * import's folder, records a JSON progress report, or stores and commits each posted file and then
 * marks the import complete. Without a token, it may first take a temporary lock on the document
 * named by docId. It then stores each multipart file with WAMUploadManager.Put under the session
 * id and answers with JSON listing each file name and its token. The session's temporary PDFs are
 * cleared at the start of every request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Web.SessionState;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.Exceptions;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileResources;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obnevio.WebAccessMobile.HTTPHandlers
{
    public class UploadHandler : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        /// <summary>
        /// Resolves a repository through the session's connection manager. A null result, or an
        /// exception whose message equals the localized INVALID_OPERATION_ERROR text, becomes a
        /// MobileException of type InvalidRepository. The MobileException thrown for null is itself
        /// caught here, logged and, unless its message matches, rethrown unchanged.
        /// </summary>
        public WAMRepository GetRepositoryByName(string repository)
        {
            WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject();
            try
            {
                WAMRepository retVal = session.ConnectionManager.GetRepositoryByName(repository);

                if (retVal == null)
                {
                    throw new MobileException(ErrorSource.AddOn, WAMExceptionType.InvalidRepository);
                }
                
                return retVal;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
                if (ex.Message == StringTable.GetString("INVALID_OPERATION_ERROR"))
                {
                    throw new MobileException(ErrorSource.AddOn, WAMExceptionType.InvalidRepository);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// True lets ASP.NET reuse one instance for many requests; all request state here lives in
        /// locals, not fields.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            TempFileManager.RemoveSessionTempPDF(context.Session.SessionID);

            string externalImportTokenString = request.QueryString["importToken"];
            if (!string.IsNullOrWhiteSpace(externalImportTokenString))
            {
                // This corresponds with an external import operation
                // The client has requested to return to the Obnevio Mobile App for Field Documentation to conclude the operation.
                if (request.QueryString["action"] == "return")
                {
                    // folderId stays 1 if parsing the token or looking up the folder throws, since
                    // that failure is swallowed so the redirect still happens.
                    int folderId = 1;
                    try
                    {
                        folderId = WAMUploadManager.GetExternalImportFolderId(Token.Parse(externalImportTokenString));
                    }
                    catch (Exception) { }

                    // The import token is URI-escaped before it is placed in the app redirect next
                    // to the folder id.
                    response.Redirect(
                        string.Format(
                            "lfmobile://CISUpload/index?token={0}&folderId={1}",
                            System.Uri.EscapeDataString(externalImportTokenString),
                            folderId
                        )
                    );
                }
                else if (WAMUploadManager.CheckExternalImportFileToken(externalImportTokenString))
                {
                    // The whole content type must equal "application/json"; a value with a
                    // parameter, such as "application/json; charset=utf-8", goes to the file
                    // branch instead.
                    if (request.ContentType.Equals("application/json", StringComparison.InvariantCulture))
                    {
                        string body = "";
                        using (Stream receiveRequest = request.InputStream)
                        {
                            using (StreamReader readStream = new StreamReader(receiveRequest, Encoding.UTF8))
                            {
                                body = readStream.ReadToEnd();
                            }
                        }

                        JObject data = JsonConvert.DeserializeObject<JObject>(body);
                        string action = ((string)data["Action"]);

                        // Only the UploadProgressReport action is acted on; any other action in a
                        // JSON body is read and ignored.
                        if (action == "UploadProgressReport")
                        {
                            UploadFileProgressData payload = ((JToken) data).ToObject<UploadFileProgressData>();
                            WAMUploadManager.SetExternalImportProgress(Token.Parse(externalImportTokenString), payload);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < request.Files.Count; i++)
                        {
                            HttpPostedFile rawFile = request.Files[i];
                            // The posted file is buffered in memory, and TrimBuffer cuts the array
                            // to ContentLength before it goes to CreateFile.
                            using (MemoryStream receiveStream = new MemoryStream())
                            {
                                rawFile.InputStream.CopyTo(receiveStream);
                                Token importToken = WAMUploadManager.CreateFile(
                                    "<global>",
                                    TrimBuffer(receiveStream.ToArray(), rawFile.ContentLength),
                                    rawFile.ContentLength,
                                    rawFile.FileName,
                                    rawFile.ContentType,
                                    externalImportTokenString,
                                    TimeSpan.Zero);
                                WAMUploadManager.CommitFile(importToken, Token.Parse(externalImportTokenString));
                            }
                        }
                        // After every posted file is committed, the import is marked complete at
                        // 100 percent; this also happens when no files were posted, with FileCount
                        // 0.
                        WAMUploadManager.SetExternalImportProgress(Token.Parse(externalImportTokenString), new UploadFileProgressData
                        {
                            Complete = true,
                            Action = "UploadProgressReport",
                            TotalPercentage = 100,
                            FileCount = request.Files.Count,
                            Stage = UploadProgressStage.PreparingDocuments
                        });
                    }
                }
                else
                {
                    throw new InvalidOperationException(StringTable.GetString("ERR_IMPORT_TOKEN_INVALID"));
                }
            }
            else
            {
                WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject();

                string repository = session.ConnectionManager.GetLoggedInRepositoryName();
                string repoName = (request.QueryString["repository"] ?? repository);
                // When docId is present, the document is locked in the logged-in repository before
                // the upload is stored.
                string id = request.QueryString["docId"];
                
                try
                {
                    if (id != null)
                    {
                        Action lockAction = delegate ()
                        {
                            WAMRepository repo = GetRepositoryByName(repository);
                            EntryInfo entry = repo.OpenEntries.OpenEntry(Int32.Parse(id), Obnevio.WebAccessMobileCommon.Util.OpenOption.DiscardCached);
                            // A lock is taken only if the entry is not already locked, and it is a
                            // temporary lock on the electronic file, annotations and metadata.
                            // Lock failures are logged and do not stop the upload.
                            if (!entry.IsLocked)
                            {
                                entry.Lock(LockType.Temporary, null, null, LockExtent.ElectronicFile | LockExtent.Annotation | LockExtent.MetaData);
                            }
                        };

                        WAMConnectionManager.RunActionWithReconnect(repository, context, lockAction);
                    }
                }

                catch (Exception exc)
                {
                    AppServerLogger.LogException(exc);
                }

                LinkedList<object> retVal = new LinkedList<object>();

                // The response looks like {"d":[{"FileName":"a.pdf","Token":"…"}]}, with one
                // object per posted file in posting order.
                if (request.ContentType.StartsWith("multipart/form-data"))
                {
                    HttpFileCollection files = request.Files;
                    for (int i = 0; i < files.Count; i++)
                    {
                        HttpPostedFile f = files[i];
                        Token t = WAMUploadManager.Put(f.InputStream, f.FileName, HttpContext.Current.Session.SessionID, f.ContentType);
                        Dictionary<string, string> val = new Dictionary<string, string>() {
                            {"FileName", f.FileName},
                            {"Token", t.ToString()}
                        };

                        retVal.AddLast(val);
                    }
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    dict.Add("d", retVal);
                    response.ContentType = "application/json";
                    response.Write(JsonConvert.SerializeObject(dict));
                }
                else if (!request.ContentType.StartsWith("multipart"))
                {
                    throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Returns the buffer unchanged when it is null or not longer than length; otherwise it
        /// copies the first length bytes, so a 10-byte buffer with length 8 becomes a new 8-byte
        /// array.
        /// </summary>
        private static byte[] TrimBuffer(byte[] buffer, Int32 length)
        {
            if (buffer != null && buffer.Length > length)
            {
                byte[] tmp = new byte[length];
                Array.Copy(buffer, tmp, length);
                buffer = tmp;
            }

            return buffer;
        }
    }
}
