/*
 * Serves the mobile client's landing page. ProcessRequest routes on the request's PathInfo to one
 * of two endpoints: one returns raw icon bytes and the other returns the button list as JSON. Any
 * other path gets a 404. Both endpoints write nothing unless the landing page is enabled in the
 * configuration. Failures reading configuration or files are logged rather than thrown, so the
 * client gets an empty icon or an empty button list instead of an error page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.SessionState;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileConfig.Configurations;
using Newtonsoft.Json;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
    /// <summary>
    /// Data Handler for Landing Page used by mobile client
    /// </summary>
    public class AppLandingPageHandler : IHttpHandler, IRequiresSessionState, IReadOnlySessionState
    {
        /// <summary>
        /// True lets the runtime reuse one instance across requests. That works because the handler
        /// keeps no per-request fields and reads everything from HttpContext.Current.
        /// </summary>
        public bool IsReusable { get{return true;} }

        public void ProcessRequest(HttpContext context)
        {
            string requestPath = HttpContext.Current.Request.PathInfo;
            // The comparison ignores case, so "/getbuttonicon" also matches. It is made against
            // the whole PathInfo, so any extra trailing segment falls through to the 404 branch.
            if (requestPath.Equals("/GetButtonIcon", StringComparison.InvariantCultureIgnoreCase))
            {
                GetButtonIconFromId();
            }
            else if (requestPath.Equals("/GetButtonStructure", StringComparison.InvariantCultureIgnoreCase))
            {
                GetButtonStructure();
            }
            else
            {
                HttpContext.Current.Response.StatusCode = 404;
                HttpContext.Current.Response.Status = "404 Page Not Found";
            }
        }

        /// <summary>
        /// Looks up the file path configured for the button id, sets the content type from that
        /// path's extension, then writes the file bytes. A missing or empty id writes nothing and
        /// leaves the default status.
        /// </summary>
        public void GetButtonIconFromId()
        {
            if (Configuration.Instance.GetConfiguration().AppLandingPageSettings.Enabled)
            {
                string id = HttpContext.Current.Request.Params.Get("id");
                if (!String.IsNullOrEmpty(id))
                {
                    HttpResponse response = HttpContext.Current.Response;
                    byte[] iconData;
                    try
                    {
                        string iconPath = Configuration.Instance.GetConfiguration().AppLandingPageSettings.GetPathFromButtonId(id);
                        string fileExtension = Path.GetExtension(iconPath);
                        // If only the file read below fails, this content type stays on the empty
                        // response.
                        response.ContentType = MimeTypeUtil.GetMimeType(fileExtension);
                       
                        iconData = File.ReadAllBytes(iconPath);
                    }
                    catch (Exception ex)
                    {
                        // An unknown id or an unreadable file gives an empty body rather than an
                        // error status.
                        iconData = new byte[0];
                        AppServerLogger.LogException(ex);
                    }
                    // Mono's response stream refuses an empty write (ASP.NET writes nothing).
                    if (iconData.Length > 0)
                    {
                        response.BinaryWrite(iconData);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the configured buttons as JSON wrapped under a single "d" key, for example
        /// {"d":[...]}. If reading the configuration throws, the list stays empty and the body is
        /// {"d":[]}.
        /// </summary>
        public void GetButtonStructure()
        {
            if (Configuration.Instance.GetConfiguration().AppLandingPageSettings.Enabled)
            {
                var buttonStructure = new List<CustomizedButton>();
                try
                {
                    buttonStructure = Configuration.Instance.GetConfiguration().AppLandingPageSettings.ButtonStructure;
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex);
                }

                HttpResponse response = HttpContext.Current.Response;
                response.ContentType = "application/json";
                var wrapper = new Dictionary<string,object>();
                wrapper.Add("d", buttonStructure);
                var responseString = JsonConvert.SerializeObject(wrapper);
                response.Write(responseString);
            }
        }
    }
}
