using System.Web;
using System.Web.SessionState;

namespace Obnevio.WebAccessMobile
{
    /// <summary>
    /// Session ids for Web.config's sessionState: a request whose session is not in the store keeps
    /// the id its cookie carries, as ASP.NET does for cookie sessions. Mono's session module never
    /// stores a session that a read-only handler (every handler here) starts, so without this each
    /// call would get a new id, and the state kept under the id would be lost between calls.
    /// </summary>
    public class KeptSessionIDManager : SessionIDManager
    {
        public override string CreateSessionID(HttpContext context)
        {
            return GetSessionID(context) ?? base.CreateSessionID(context);
        }
    }
}
