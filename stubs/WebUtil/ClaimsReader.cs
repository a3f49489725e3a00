// Stands in for Web.Util.Cloud of the shared web library (not shipped): reads the claims of the
// signed-in cloud user. The stand-in takes them from the request's ClaimsPrincipal; the forms
// servers the user may reach are the values of the claims of type FormsClaimType.
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Web;

namespace Web.Util.Cloud
{
    public static class ClaimsReader
    {
        public static CloudClaims GetCurrentClaims()
        {
            var principal = (HttpContext.Current?.User ?? Thread.CurrentPrincipal) as ClaimsPrincipal;
            return new CloudClaims(principal?.Claims ?? Enumerable.Empty<Claim>());
        }
    }

    public class CloudClaims
    {
        public const string FormsClaimType = "forms";

        private readonly List<Claim> m_claims;

        public CloudClaims(IEnumerable<Claim> claims)
        {
            m_claims = claims.ToList();
        }

        public IEnumerable<string> GetForms()
        {
            return m_claims.Where(c => c.Type == FormsClaimType).Select(c => c.Value).ToList();
        }
    }
}
