using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Web;
using Obnevio.RepositoryAccess;
using Obnevio.Workflow.BusinessProcess;
using Obnevio.Workflow.BusinessProcess.Security;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// Whether a trustee may start or view a business process of the repository, evaluated once
    /// per process and trustee from the process's security policy and then kept with the other
    /// caches of the repository.
    /// </summary>
    public class BusinessProcessPermissionCache
    {
        private readonly ConcurrentDictionary<string, Tuple<bool, SecurityPolicyToken>> m_startRights =
            new ConcurrentDictionary<string, Tuple<bool, SecurityPolicyToken>>();
        private readonly ConcurrentDictionary<string, bool> m_viewRights = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Whether the trustee may start the process; the token holds the entry rights a start
        /// needs.
        /// </summary>
        public bool HasStartRights(int id, SecurityPolicyEvaluator evaluator, string trusteeName, Session session, out SecurityPolicyToken rightsToken)
        {
            Tuple<bool, SecurityPolicyToken> rights = m_startRights.GetOrAdd(Key(id, trusteeName), key =>
            {
                SecurityPolicyToken token;
                bool canStart = evaluator.CanStart(GetPolicy(id, session), trusteeName, out token);
                return Tuple.Create(canStart, token);
            });
            rightsToken = rights.Item2;
            return rights.Item1;
        }

        public bool HasViewRights(int id, SecurityPolicyEvaluator evaluator, string trusteeName, Session session)
        {
            return m_viewRights.GetOrAdd(Key(id, trusteeName), key => evaluator.CanView(GetPolicy(id, session), trusteeName));
        }

        private static SecurityPolicyDocument GetPolicy(int id, Session session)
        {
            BusinessProcessInfo process = BusinessProcessCache.GetCache(HttpContext.Current?.Application, session, session.Repository.Name)
                .GetAllBusinessProcesses()
                .First(bp => bp.Id == id);
            SecurityPolicyDocument policy = new SecurityPolicyDocument();
            policy.LoadXml(process.SecurityPolicy);
            return policy;
        }

        private static string Key(int id, string trusteeName)
        {
            return id + "/" + trusteeName;
        }
    }
}
