/*
 * Base page that records browser-specific doctype and meta tag markup during init, and marks each
 * response as non-cacheable during load. Derived pages read the markup through the two read-only
 * properties and get the headers by calling base.OnLoad.
 */
using System;
using System.Web;
using Obnevio.WebAccessMobileConfig.Util;
using System.Diagnostics.CodeAnalysis;

namespace Obnevio.WebAccessMobileCommon.Pages
{
    public class ExpiringPage : System.Web.UI.Page
    {
        #region Browser detection

        private string m_docTypeOuterHTML;
        private string m_metaTagOuterHTML;

        public string DocTypeOuterHTML
        {
            get { return m_docTypeOuterHTML; }
        }

        public string MetaTagOuterHTML
        {
            get { return m_metaTagOuterHTML; }
        }

        override protected void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Both values are read once per request from BrowserInformation and stay null until
            // OnInit runs.
            BrowserInformation myBrowserInfo = new BrowserInformation(Request);
            m_metaTagOuterHTML = myBrowserInfo.MetaTag;
            m_docTypeOuterHTML = myBrowserInfo.DoctypeTag;
        }

        #endregion Browser detection

        /// <summary>
        /// Sets cache policy to prevent page caching.
        /// </summary>
        /// <param name="e"></param>
        override protected void OnLoad(EventArgs e)
        {
            // The headers are set before base.OnLoad, so they are in place before Load handlers
            // run. Expiring now, no-store and a zero proxy max-age together keep both browsers and
            // proxies from reusing the response.
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.Cache.SetExpires(DateTime.Now);
            Response.Cache.SetNoStore();
            Response.Cache.SetProxyMaxAge(new TimeSpan(0));
            base.OnLoad(e);
        }
    }
}
