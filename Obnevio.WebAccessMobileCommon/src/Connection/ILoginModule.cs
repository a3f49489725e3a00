using System.Web;
using System.Xml;

namespace Obnevio.WebAccessMobileCommon.Connection
{
    /// <summary>
    /// define the interface of login module
    /// </summary>
    public interface ILoginModule
    {
        /// <summary>
        /// To set the login module definition
        /// </summary>
        /// <param name="definition">the login definition</param>
        void SetDefinition(XmlNode definition);

        /// <summary>
        /// To handle aciton before login
        /// </summary>
        /// <param name="server">Name of the server</param>
        /// <param name="repository">Name of the repository</param>
        /// <param name="httpRequest">the Http request</param>
        /// <param name="username">user name</param>
        /// <param name="password">password</param>
        /// <param name="context">The object to save context info</param>
        /// <returns>True if succeed</returns>
        bool OnBeforeLogin(string server, string repository, HttpRequest httpRequest, ref string username, ref string password, out object context);

        /// <summary>
        /// The action after login
        /// </summary>
        /// <param name="server">Name of the server</param>
        /// <param name="repository">Name of the repository</param>
        /// <param name="username">user name</param>
        /// <param name="context">Then context</param>
        void OnAfterLogin(string server, string repository, string username, object context);
    }
}
