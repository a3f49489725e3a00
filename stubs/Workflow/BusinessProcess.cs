// Stands in for the business-process library (Obnevio.Workflow.BusinessProcess): the processes
// defined on a repository, their running instances ("entities") with their journals, the audit event
// of a start, and the history and step records the mobile client is sent. All of it reads and
// changes what the workflow server stand-in (WorkflowServer.cs) keeps for the session's repository.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Workflow;
using Obnevio.Workflow.BusinessProcess.Instructions;

namespace Obnevio.Workflow.BusinessProcess
{
    /// <summary>A business process defined on a repository.</summary>
    public sealed class BusinessProcessInfo
    {
        private readonly WorkflowRepository _repository;

        internal BusinessProcessInfo(int id, string name, int flags, string startInstructions, string securityPolicy, WorkflowRepository repository)
        {
            Id = id;
            Name = name;
            Flags = flags;
            StartInstructions = startInstructions;
            SecurityPolicy = securityPolicy;
            _repository = repository;
        }

        public int Id { get; }
        public string Name { get; }
        /// <summary>Disabled and retired flags of the process.</summary>
        public int Flags { get; }
        /// <summary>The starting instructions document (XML).</summary>
        public string StartInstructions { get; }
        /// <summary>The security policy document (XML).</summary>
        public string SecurityPolicy { get; }

        /// <summary>Average run time in seconds of the finished instances of this process (0 when none finished).</summary>
        public double AverageDuration
        {
            get
            {
                lock (WorkflowServer.Sync)
                {
                    var done = _repository.Instances.Where(i => i.BusinessProcessId == Id && i.EndTime != default(DateTime)).ToList();
                    return done.Count == 0 ? 0 : done.Average(i => (i.EndTime - i.StartTime).TotalSeconds);
                }
            }
        }
    }

    public static class BusinessProcess
    {
        public static BusinessProcessInfo GetInfo(int processId, Session session)
        {
            lock (WorkflowServer.Sync)
                return WorkflowServer.Get(session).Process(processId);
        }
    }

    /// <summary>The processes of one repository, kept in the application state under the repository name.</summary>
    public sealed class BusinessProcessCache
    {
        private readonly WorkflowRepository _repository;

        private BusinessProcessCache(WorkflowRepository repository)
        {
            _repository = repository;
        }

        public static BusinessProcessCache GetCache(HttpApplicationState application, Session session, string name)
        {
            string key = "BusinessProcessCache/" + name;
            var cache = application?[key] as BusinessProcessCache;
            if (cache == null)
            {
                cache = new BusinessProcessCache(WorkflowServer.Get(name));
                if (application != null)
                    application[key] = cache;
            }
            return cache;
        }

        public List<BusinessProcessInfo> GetAllBusinessProcesses()
        {
            lock (WorkflowServer.Sync)
                return _repository.Processes.Values.OrderBy(p => p.Id).ToList();
        }

        /// <summary>The process's name and the icon class of its starting instructions' icon.</summary>
        public void GetInfo(int businessProcessId, out string bpName, out string iconClass)
        {
            BusinessProcessInfo info;
            lock (WorkflowServer.Sync)
                info = _repository.Process(businessProcessId);
            var instructions = new StartingInstructionsDocument();
            instructions.LoadXml(info.StartInstructions);
            bpName = info.Name;
            iconClass = "bp-icon-" + instructions.IconIndex;
        }
    }

    /// <summary>A process running (or finished) on one entry.</summary>
    public sealed class BusinessProcessEntityInfo
    {
        internal BusinessProcessEntityInfo(int id, int businessProcessId, int entryId, string name, DateTime startTime, string userInstructions, string initiatorName)
        {
            Id = id;
            BusinessProcessId = businessProcessId;
            EntryId = entryId;
            Name = name;
            StartTime = startTime;
            UserInstructions = userInstructions;
            InitiatorName = initiatorName;
            Status = "Started";
        }

        public int Id { get; }
        public int BusinessProcessId { get; }
        internal int EntryId { get; }
        internal string InitiatorName { get; }
        internal List<JournalEntry> JournalEntries { get; } = new List<JournalEntry>();
        public string Name { get; }
        public DateTime StartTime { get; }
        /// <summary>When the instance finished; default(DateTime) while it runs.</summary>
        public DateTime EndTime { get; internal set; }
        /// <summary>The milestone the instance last reached.</summary>
        public string Status { get; internal set; }
        /// <summary>The user instructions document (XML) of the instance's steps.</summary>
        public string UserInstructions { get; }
    }

    public static class BusinessProcessEntity
    {
        public static IEnumerable<BusinessProcessEntityInfo> EnumByEntry(int entryId, Session session)
        {
            lock (WorkflowServer.Sync)
                return WorkflowServer.Get(session).Instances.Where(i => i.EntryId == entryId).ToList();
        }

        public static BusinessProcessEntityInfo GetInfo(long bpeid, Session session)
        {
            lock (WorkflowServer.Sync)
            {
                var instance = WorkflowServer.Get(session).Instances.FirstOrDefault(i => i.Id == bpeid);
                if (instance == null)
                    throw new ObnevioRepositoryException(9001, "The business process instance " + bpeid + " does not exist.");
                return instance;
            }
        }
    }

    /// <summary>The audit event of a process start, reported to the workflow server's audit log.</summary>
    public sealed class BusinessProcessAuditEvent
    {
        private readonly BusinessProcessInfo _process;
        private readonly Session _session;
        private readonly List<int> _entryIds = new List<int>();

        public BusinessProcessAuditEvent(BusinessProcessInfo bp, Session session)
        {
            _process = bp;
            _session = session;
        }

        public void AddEntry(EntryInfo entry)
        {
            _entryIds.Add(entry.Id);
        }

        public void Report()
        {
            lock (WorkflowServer.Sync)
            {
                var log = WorkflowServer.Get(_session).AuditLog;
                foreach (int entryId in _entryIds)
                    log.Add(new WorkflowRepository.AuditRecord { ProcessId = _process.Id, EntryId = entryId, UserName = _session.UserName, Time = DateTime.Now });
            }
            _entryIds.Clear();
        }
    }

    /// <summary>The journal of one process instance.</summary>
    public sealed class Journal
    {
        private readonly BusinessProcessEntityInfo _instance;

        public Journal(BusinessProcessEntityInfo bpeInfo)
        {
            _instance = bpeInfo;
        }

        public JournalEntryReader Read()
        {
            lock (WorkflowServer.Sync)
                return new JournalEntryReader(_instance.JournalEntries.ToList());
        }
    }

    public sealed class JournalEntry
    {
        internal JournalEntry(int id, string schema, string text, DateTime timeStamp)
        {
            Id = id;
            Schema = schema;
            Text = text;
            TimeStamp = timeStamp;
        }

        public int Id { get; }
        /// <summary>Which kind of message <see cref="Text"/> holds.</summary>
        public string Schema { get; }
        public string Text { get; }
        /// <summary>When the entry was written (UTC).</summary>
        public DateTime TimeStamp { get; }
    }

    /// <summary>Reads the entries of a journal one by one.</summary>
    public sealed class JournalEntryReader
    {
        private readonly List<JournalEntry> _entries;
        private int _next;

        internal JournalEntryReader(List<JournalEntry> entries)
        {
            _entries = entries;
        }

        public JournalEntry Item { get; private set; }

        public bool Read()
        {
            if (_next >= _entries.Count)
            {
                Item = null;
                return false;
            }
            Item = _entries[_next++];
            return true;
        }
    }

    /// <summary>Groups of dates by how far back they lie from today.</summary>
    public enum DateBin
    {
        Today,
        Yesterday,
        ThisWeek,
        LastWeek,
        ThisMonth,
        Older
    }

    public sealed class DateBinner
    {
        public DateBin GetBin(DateTime time)
        {
            DateTime today = DateTime.Now.Date;
            DateTime day = time.Date;
            DateTime weekStart = today.AddDays(-(int)today.DayOfWeek);
            if (day >= today) return DateBin.Today;
            if (day == today.AddDays(-1)) return DateBin.Yesterday;
            if (day >= weekStart) return DateBin.ThisWeek;
            if (day >= weekStart.AddDays(-7)) return DateBin.LastWeek;
            if (day.Year == today.Year && day.Month == today.Month) return DateBin.ThisMonth;
            return DateBin.Older;
        }
    }

    /// <summary>One line of a history record: a label and its value, or a text alone.</summary>
    public sealed class HistoryItem
    {
        public HistoryItem(string text) : this(text, null) { }

        public HistoryItem(string label, string value)
        {
            Label = label;
            Value = value;
        }

        public string Label { get; }
        public string Value { get; }
    }

    /// <summary>A journal entry as the client shows it.</summary>
    public sealed class BpeHistoryItem
    {
        public int Category { get; set; }
        public string Date { get; set; }
        public string EventTime { get; set; }
        public HistoryItem[] Status { get; set; }
    }

    /// <summary>A step's instructions as the client shows them, with its sub-steps.</summary>
    public sealed class BpStepInstructions
    {
        /// <summary>
        /// The step's text is shown when the step is assigned to nobody in particular, or to the
        /// current user or one of the user's groups.
        /// </summary>
        public BpStepInstructions(StepInstructions instr, string currentTrustee, IEnumerable<AccountReference> groups, Session session)
        {
            StepId = instr.StepId;
            ParentStepId = instr.ParentStepId;
            StepName = instr.StepName;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { currentTrustee };
            foreach (AccountReference group in groups ?? Enumerable.Empty<AccountReference>())
                names.Add(group.AccountName);
            IsAssignedToUser = instr.AssignedTo.Count == 0 || instr.AssignedTo.Any(names.Contains);
            Instructions = IsAssignedToUser ? instr.Instructions : "";
        }

        public long StepId { get; }
        public long ParentStepId { get; }
        public string StepName { get; }
        public string Instructions { get; }
        public bool IsAssignedToUser { get; }
        public List<BpStepInstructions> Children { get; } = new List<BpStepInstructions>();
    }

    /// <summary>What a start of a process on an entry is asked with.</summary>
    public sealed class StartingWorkflowInformation
    {
        public int BusinessProcessId { get; set; }
        public int EntryID { get; set; }
        public string EntryGuid { get; set; }
        public string FullPath { get; set; }
        public string InitiatorSID { get; set; }
        public string InitiatorName { get; set; }
        public string ObnevioRepository { get; set; }
        public string ObnevioRepositoryGuid { get; set; }
        public string ObnevioServer { get; set; }
        public string ApplicationName { get; set; }
    }

    public enum ResponseErrorCode
    {
        Success,
        /// <summary>No workflow server answers at the address of the starting instructions.</summary>
        ServerNotFound,
        /// <summary>The repository has no such business process.</summary>
        BusinessProcessNotFound
    }

    /// <summary>The workflow server's answer to a start.</summary>
    public sealed class StartWorkflowResponse
    {
        internal StartWorkflowResponse(ResponseErrorCode code, string message)
        {
            ResponseErrorCode = code;
            DetailedErrorMessage = message;
        }

        public ResponseErrorCode ResponseErrorCode { get; }
        public string DetailedErrorMessage { get; }
    }
}
