using System.Web;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// Makes the cookies the server sends: scoped to the application's path and, when the request
    /// came over HTTPS, sent back only over HTTPS. The caller sets the expiry.
    /// </summary>
    public static class HttpCookieFactory
    {
        public static HttpCookie GetCookie(HttpRequest request, string name, string value)
        {
            return GetCookie(request, name, value, false);
        }

        /// <summary>
        /// With httpOnly the cookie is not readable by the page's scripts.
        /// </summary>
        public static HttpCookie GetCookie(HttpRequest request, string name, string value, bool httpOnly)
        {
            HttpCookie cookie = new HttpCookie(name, value);
            cookie.HttpOnly = httpOnly;
            cookie.Secure = request.IsSecureConnection;
            if (!string.IsNullOrEmpty(request.ApplicationPath))
            {
                cookie.Path = request.ApplicationPath;
            }
            return cookie;
        }
    }
}
