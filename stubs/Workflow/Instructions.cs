// Stands in for the business-process instruction documents (Obnevio.Workflow.BusinessProcess.Instructions):
// the starting instructions of a process (the workflow server it starts on, its icon, the text and
// parameter form shown before a start, and the filter of the entries it may start on), and the
// per-step user instructions of a running instance. A start goes to the workflow server stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Workflow;
using Obnevio.Workflow.BusinessProcess.Filters;

namespace Obnevio.Workflow.BusinessProcess.Instructions
{
    public interface IStartingInstructionsDocument
    {
        /// <summary>Whether the entry passes every filter of the instructions.</summary>
        bool MatchesEntryFilterEx(EntryFilterData filterData);
    }

    /// <summary>
    /// Starting instructions, for example
    /// <c>&lt;StartingInstructions server="localhost" iconIndex="2" startingParameterFormUrl=""&gt;&lt;Instructions&gt;text&lt;/Instructions&gt;
    /// &lt;EntryFilter entryTypes="Documents DocumentShortcuts" template="Invoice" extensions="pdf tif" pathPrefix="\Invoices" minPages="1" /&gt;&lt;/StartingInstructions&gt;</c>.
    /// Every filter attribute may be left out; one left out lets every entry pass.
    /// </summary>
    public sealed class StartingInstructionsDocument : IStartingInstructionsDocument
    {
        private string _server;
        private List<EntryTypeChoices> _entryTypes = new List<EntryTypeChoices>();
        private string _template;
        private List<string> _extensions = new List<string>();
        private string _pathPrefix;
        private int? _minPages;

        public string Instructions { get; private set; }
        public int IconIndex { get; private set; }
        public string StartingParameterFormURL { get; private set; }

        public void LoadXml(string startInstructions)
        {
            if (string.IsNullOrEmpty(startInstructions))
                return;
            XElement root = XElement.Parse(startInstructions);
            _server = (string)root.Attribute("server");
            IconIndex = (int?)root.Attribute("iconIndex") ?? 0;
            StartingParameterFormURL = (string)root.Attribute("startingParameterFormUrl");
            Instructions = (string)root.Element("Instructions") ?? "";
            XElement filter = root.Element("EntryFilter");
            if (filter == null)
                return;
            _entryTypes = Words((string)filter.Attribute("entryTypes")).Select(w => (EntryTypeChoices)Enum.Parse(typeof(EntryTypeChoices), w)).ToList();
            _template = (string)filter.Attribute("template");
            _extensions = Words((string)filter.Attribute("extensions")).ToList();
            _pathPrefix = (string)filter.Attribute("pathPrefix");
            _minPages = (int?)filter.Attribute("minPages");
        }

        public bool MatchesEntryFilterEx(EntryFilterData filterData)
        {
            return (_entryTypes.Count == 0 || _entryTypes.Contains(filterData.EntryType))
                && (string.IsNullOrEmpty(_template) || string.Equals(_template, filterData.EntryTemplateName, StringComparison.OrdinalIgnoreCase))
                && (_extensions.Count == 0 || _extensions.Contains(filterData.Extension ?? "", StringComparer.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(_pathPrefix) || (filterData.EntryFullPath ?? "").StartsWith(_pathPrefix, StringComparison.OrdinalIgnoreCase))
                && (!_minPages.HasValue || filterData.PageCount >= _minPages.Value);
        }

        /// <summary>
        /// The same filter as a JavaScript function of an entry object that carries the members of
        /// <see cref="EntryFilterData"/> (EntryType as the choice's name).
        /// </summary>
        public string CompileFiltersToJavaScript()
        {
            var tests = new List<string> { "true" };
            if (_entryTypes.Count > 0)
                tests.Add("[" + string.Join(",", _entryTypes.Select(t => Js(t.ToString()))) + "].indexOf(entry.EntryType) >= 0");
            if (!string.IsNullOrEmpty(_template))
                tests.Add("(entry.EntryTemplateName || '').toLowerCase() === " + Js(_template.ToLowerInvariant()));
            if (_extensions.Count > 0)
                tests.Add("[" + string.Join(",", _extensions.Select(e => Js(e.ToLowerInvariant()))) + "].indexOf((entry.Extension || '').toLowerCase()) >= 0");
            if (!string.IsNullOrEmpty(_pathPrefix))
                tests.Add("(entry.EntryFullPath || '').toLowerCase().indexOf(" + Js(_pathPrefix.ToLowerInvariant()) + ") === 0");
            if (_minPages.HasValue)
                tests.Add("entry.PageCount >= " + _minPages.Value);
            return "function(entry) { return " + string.Join(" && ", tests) + "; }";
        }

        /// <summary>Asks the workflow server named by the instructions to start the process on the entry.</summary>
        public StartWorkflowResponse StartWorkflow(StartingWorkflowInformation startInfo, string[] parameterNames, object[] parameterValues)
        {
            if (!WorkflowServer.IsThisMachine(_server))
                return new StartWorkflowResponse(ResponseErrorCode.ServerNotFound, "No workflow server answers at '" + _server + "'.");
            lock (WorkflowServer.Sync)
            {
                WorkflowRepository repository = WorkflowServer.Get(startInfo.ObnevioRepository);
                BusinessProcessInfo process;
                if (!repository.Processes.TryGetValue(startInfo.BusinessProcessId, out process))
                    return new StartWorkflowResponse(ResponseErrorCode.BusinessProcessNotFound,
                        "The repository '" + startInfo.ObnevioRepository + "' has no business process " + startInfo.BusinessProcessId + ".");
                repository.Start(process, startInfo);
            }
            return new StartWorkflowResponse(ResponseErrorCode.Success, null);
        }

        private static IEnumerable<string> Words(string list)
        {
            return (list ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Js(string value)
        {
            return HttpUtility.JavaScriptStringEncode(value, true);
        }
    }

    /// <summary>The instructions of one step of a process, and whom the step is assigned to.</summary>
    public sealed class StepInstructions
    {
        internal StepInstructions(long stepId, long parentStepId, string stepName, string instructions, List<string> assignedTo)
        {
            StepId = stepId;
            ParentStepId = parentStepId;
            StepName = stepName;
            Instructions = instructions;
            AssignedTo = assignedTo;
        }

        public long StepId { get; }
        /// <summary>The step this one is part of (0 for a top-level step).</summary>
        public long ParentStepId { get; }
        public string StepName { get; }
        public string Instructions { get; }
        /// <summary>Trustee names the step is assigned to; empty when it is assigned to nobody in particular.</summary>
        public IReadOnlyCollection<string> AssignedTo { get; }
    }

    /// <summary>
    /// User instructions, for example <c>&lt;UserInstructions&gt;&lt;Step id="1" parent="0" name="Review" assignedTo="jdoe"&gt;text&lt;/Step&gt;&lt;/UserInstructions&gt;</c>.
    /// </summary>
    public sealed class UserInstructionsDocument
    {
        public IEnumerable<StepInstructions> Instructions { get; private set; } = new List<StepInstructions>();

        public void LoadXml(string userInstructions)
        {
            if (string.IsNullOrEmpty(userInstructions))
                return;
            Instructions = XElement.Parse(userInstructions).Elements("Step").Select(s => new StepInstructions(
                (long)s.Attribute("id"), (long?)s.Attribute("parent") ?? 0, (string)s.Attribute("name"), s.Value,
                ((string)s.Attribute("assignedTo") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).ToList())).ToList();
        }
    }
}
