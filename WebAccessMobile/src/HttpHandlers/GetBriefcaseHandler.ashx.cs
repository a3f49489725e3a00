/*
 * Serves a locally stored upload back to the client as raw bytes and then removes the local copy.
 * ProcessRequest parses the JSON request body and takes the repository and file token from its
 * "args" object, falling back to the session's logged-in repository when none is given, then hands
 * the token to GetBriefcaseData. That method resolves the token to a file path through the upload
 * manager, reads the whole file and deletes the copy through DeleteEdocLocalCopy. Any failure is
 * logged and answered with an empty octet-stream body.
 */
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.Script.Serialization;
using System.Web.SessionState;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
    public class GetBriefcaseHandler : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        public bool IsReusable => true;

        /// <summary>
        /// Token.Parse runs outside the try, so a malformed token escapes to ProcessRequest's catch
        /// rather than the one here.
        /// </summary>
        private byte[] GetBriefcaseData(HttpContext context, string repository, string filetoken)
        {
            Token token = Token.Parse(filetoken);
            try
            {
                string filepath = WebAccessMobileCommon.WAMUploadManager.GetFilePath(token);
                WebAccessMobileCommon.TempFileManager.AddPath(filepath);
                byte[] fileData = File.ReadAllBytes(filepath);

                // The file is fully read into memory before the copy is removed, so the returned
                // bytes survive the deletion.
                DeleteEdocLocalCopy(token);

                return fileData;
            }
            catch (Exception ex)
            {
                WebAccessMobileCommon.Util.AppServerLogger.LogException(ex);
                // The copy is removed on failure as well; a null return gives an empty reply.
                DeleteEdocLocalCopy(token);
                return null;
            }
        }

        private void DeleteEdocLocalCopy(Token filetoken)
        {
            if (filetoken != null)
            {
                WebAccessMobileCommon.WAMUploadManager.RemoveFile(filetoken);
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            HttpContext.Current = context;
            var request = context.Request;
            var inputStreamBuffer = new byte[request.ContentLength];
            byte[] data = null;
            // The limit is raised close to Int32.MaxValue so a large body is not rejected by the
            // serializer's smaller default.
            var js = new JavaScriptSerializer() { MaxJsonLength = 2147483644 };
            try
            {
                request.InputStream.Read(inputStreamBuffer, 0, request.ContentLength);
                string paramsString = System.Text.Encoding.UTF8.GetString(inputStreamBuffer);

                var openParams = js.Deserialize<Dictionary<string, object>>(paramsString);
                
                // A missing "args" key throws, which the catch below logs; a value that is not a
                // JSON object becomes null through "as" and hits the bad-request check.
                var args = openParams["args"] as Dictionary<string, object>;

                if (args == null)
                {
                    throw new Exception(WebAccessMobileResources.StringTable.GetErrorString("EIC_BAD_REQUEST"));
                }

                var repoName = args["repository"] as string;

                if (String.IsNullOrWhiteSpace(repoName))
                {
                    var session = WebAccessMobileSession.GetSessionObject(context.Session);
                    repoName = session.ConnectionManager.GetLoggedInRepositoryName();
                    if (string.IsNullOrWhiteSpace(repoName))
                    {
                        repoName = session.ConnectionManager.GetLoggedInRepositoryName();
                    }
                }

                // ToString accepts the token whether the JSON gave it as a string or a number; a
                // missing key throws and ends in an empty reply.
                var filetoken = args["filetoken"].ToString();

                data = GetBriefcaseData(context, repoName, filetoken);
            }
            catch (Exception ex)
            {
                data = new byte[0];
                WebAccessMobileCommon.Util.AppServerLogger.LogException(ex);
            }

            var response = context?.Response;
            response.ContentType = "application/octet-stream";
            response.Expires = 0;
            response.Buffer = false;
            // Mono's response stream refuses an empty write (ASP.NET writes nothing).
            if (data != null && data.Length > 0)
            {
                response.BinaryWrite(data);
            }
        }
    }
}
