using System;
using System.Collections.Generic;
using System.Linq;
using Obnevio.RepositoryAccess;
using Obnevio.Workflow.BusinessProcess.Security;

namespace Obnevio.WebAccessMobile.Util
{
    /// <summary>
    /// Gives the business-process security evaluator what it asks of the repository, through the
    /// session of the logged-in user: the groups that user belongs to.
    /// </summary>
    public class ObnevioSDK84 : ISecurityPolicyContext
    {
        private readonly Session session;

        public ObnevioSDK84(Session session)
        {
            this.session = session;
        }

        /// <summary>
        /// The groups of the session's user; no groups for any other trustee, whose memberships the
        /// session cannot read.
        /// </summary>
        public IEnumerable<string> GetGroupSids(string trusteeSid)
        {
            if (!string.Equals(trusteeSid, session.UserIdentity.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return Enumerable.Empty<string>();
            }
            return session.GetGroupIdentities().Select(sid => sid.ToString()).ToList();
        }
    }
}
