// Stands in for the business-process security policies (Obnevio.Workflow.BusinessProcess.Security):
// a policy lists trustees by security identifier with the right to start and to view the process and
// the entry rights a start needs; the evaluator decides for a trustee, with the trustee's groups
// found through the repository by the caller's ISecurityPolicyContext.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.Workflow.BusinessProcess.Security
{
    /// <summary>What the evaluator asks of the repository.</summary>
    public interface ISecurityPolicyContext
    {
        /// <summary>The security identifiers of the groups the trustee belongs to.</summary>
        IEnumerable<string> GetGroupSids(string trusteeSid);
    }

    /// <summary>
    /// A policy, for example <c>&lt;SecurityPolicy&gt;&lt;Trustee sid="S-1-1-0" start="true" view="true" entryRights="BrsRea" /&gt;&lt;/SecurityPolicy&gt;</c>.
    /// S-1-1-0 (everyone) applies to every trustee. A process without a policy grants nothing.
    /// </summary>
    public sealed class SecurityPolicyDocument
    {
        internal List<Grant> Grants { get; } = new List<Grant>();

        public void LoadXml(string securityPolicy)
        {
            Grants.Clear();
            if (string.IsNullOrEmpty(securityPolicy))
                return;
            foreach (XElement t in XElement.Parse(securityPolicy).Elements("Trustee"))
                Grants.Add(new Grant
                {
                    Sid = (string)t.Attribute("sid"),
                    Start = (bool?)t.Attribute("start") ?? false,
                    View = (bool?)t.Attribute("view") ?? false,
                    EntryRights = (string)t.Attribute("entryRights") ?? ""
                });
        }

        internal sealed class Grant
        {
            internal string Sid;
            internal bool Start;
            internal bool View;
            internal string EntryRights;
        }
    }

    /// <summary>The entry rights a start of the process needs, as consecutive three-letter codes.</summary>
    public sealed class SecurityPolicyToken
    {
        public string EntryRightsString { get; set; }
    }

    public sealed class SecurityPolicyEvaluator
    {
        private const string Everyone = "S-1-1-0";
        private readonly ISecurityPolicyContext _context;

        public SecurityPolicyEvaluator(ISecurityPolicyContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Whether the trustee may start the process; the token then carries the entry rights of
        /// every grant that lets the trustee start (each code once).
        /// </summary>
        public bool CanStart(SecurityPolicyDocument policy, string trusteeSid, out SecurityPolicyToken token)
        {
            var grants = Applying(policy, trusteeSid).Where(g => g.Start).ToList();
            token = null;
            if (grants.Count == 0)
                return false;
            var codes = new List<string>();
            foreach (var g in grants)
                for (int i = 0; i + 3 <= g.EntryRights.Length; i += 3)
                    if (!codes.Contains(g.EntryRights.Substring(i, 3)))
                        codes.Add(g.EntryRights.Substring(i, 3));
            token = new SecurityPolicyToken { EntryRightsString = string.Concat(codes) };
            return true;
        }

        public bool CanView(SecurityPolicyDocument policy, string trusteeSid)
        {
            return Applying(policy, trusteeSid).Any(g => g.View);
        }

        private IEnumerable<SecurityPolicyDocument.Grant> Applying(SecurityPolicyDocument policy, string trusteeSid)
        {
            var sids = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Everyone, trusteeSid };
            if (policy.Grants.Any(g => !sids.Contains(g.Sid)))
                sids.UnionWith(_context.GetGroupSids(trusteeSid));
            return policy.Grants.Where(g => sids.Contains(g.Sid));
        }
    }
}
