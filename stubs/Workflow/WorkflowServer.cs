// Stands in for the workflow server that runs business processes on a repository. It cannot be had
// here; this replacement runs in the process and keeps, per repository name, the business
// processes defined on it (read from BusinessProcesses.xml at first use) and what it is asked: each
// started process with its journal, and each reported business-process audit event. It runs no
// step of a process. It answers only at an address on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Obnevio.RepositoryAccess;
using Obnevio.Workflow.BusinessProcess;
using Obnevio.Workflow.BusinessProcess.Messages;

namespace Obnevio.RepositoryAccess.Workflow
{
    internal static class WorkflowServer
    {
        /// <summary>Every read and change holds this lock.</summary>
        internal static readonly object Sync = new object();

        private static Dictionary<string, WorkflowRepository> repositories;

        /// <summary>What the server keeps for the repository of that name (case-insensitive); empty for an unknown name.</summary>
        internal static WorkflowRepository Get(string repositoryName)
        {
            lock (Sync)
            {
                Load();
                WorkflowRepository repo;
                if (repositoryName == null || !repositories.TryGetValue(repositoryName, out repo))
                    repositories[repositoryName ?? ""] = repo = new WorkflowRepository();
                return repo;
            }
        }

        internal static WorkflowRepository Get(Session session)
        {
            return Get(session.Repository.Name);
        }

        /// <summary>Whether a workflow server address names this machine.</summary>
        internal static bool IsThisMachine(string server)
        {
            if (string.IsNullOrEmpty(server))
                return false;
            Uri uri;
            string host = Uri.TryCreate(server, UriKind.Absolute, out uri) ? uri.Host : server.Split(':')[0];
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip))
                return IPAddress.IsLoopback(ip);
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        private static void Load()
        {
            if (repositories != null)
                return;
            var all = new Dictionary<string, WorkflowRepository>(StringComparer.OrdinalIgnoreCase);
            using (Stream s = typeof(WorkflowServer).Assembly.GetManifestResourceStream("Obnevio.Workflow.BusinessProcesses.xml"))
            {
                foreach (XElement r in XDocument.Load(s).Root.Elements("repository"))
                {
                    var repo = new WorkflowRepository();
                    foreach (XElement p in r.Elements("process"))
                    {
                        var info = new BusinessProcessInfo(
                            (int)p.Attribute("id"), (string)p.Attribute("name"), (int?)p.Attribute("flags") ?? 0,
                            Inner(p.Element("StartingInstructions")), Inner(p.Element("SecurityPolicy")), repo);
                        repo.Processes[info.Id] = info;
                        repo.UserInstructions[info.Id] = Inner(p.Element("UserInstructions"));
                    }
                    all[(string)r.Attribute("name")] = repo;
                }
            }
            repositories = all;
        }

        private static string Inner(XElement e)
        {
            return e == null ? null : e.ToString(SaveOptions.DisableFormatting);
        }
    }

    /// <summary>What the workflow server keeps for one repository.</summary>
    internal sealed class WorkflowRepository
    {
        internal readonly Dictionary<int, BusinessProcessInfo> Processes = new Dictionary<int, BusinessProcessInfo>();
        internal readonly Dictionary<int, string> UserInstructions = new Dictionary<int, string>();
        internal readonly List<BusinessProcessEntityInfo> Instances = new List<BusinessProcessEntityInfo>();
        internal readonly List<AuditRecord> AuditLog = new List<AuditRecord>();

        internal BusinessProcessInfo Process(int id)
        {
            BusinessProcessInfo info;
            if (!Processes.TryGetValue(id, out info))
                throw new ObnevioRepositoryException(9001, "The business process " + id + " does not exist.");
            return info;
        }

        /// <summary>Starts a process on an entry: keeps the new instance and journals its start.</summary>
        internal BusinessProcessEntityInfo Start(BusinessProcessInfo process, StartingWorkflowInformation startInfo)
        {
            DateTime now = DateTime.Now;
            string entryName = string.IsNullOrEmpty(startInfo.FullPath)
                ? process.Name
                : startInfo.FullPath.TrimEnd('\\').Split('\\').Last();
            var instance = new BusinessProcessEntityInfo(Instances.Count + 1, process.Id, startInfo.EntryID, entryName,
                now, UserInstructions[process.Id], startInfo.InitiatorName);
            Instances.Add(instance);
            instance.JournalEntries.Add(new JournalEntry(1, JournalMessageFactory.StatusUpdateSchema,
                JournalMessageFactory.StatusUpdateText("", instance.Status), now.ToUniversalTime()));
            return instance;
        }

        internal sealed class AuditRecord
        {
            internal int ProcessId;
            internal int EntryId;
            internal string UserName;
            internal DateTime Time;
        }
    }
}
