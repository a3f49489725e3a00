using Obnevio.Workflow.BusinessProcess;

namespace Obnevio.WebAccessMobile.Util
{
    /// <summary>
    /// The history of one business process run: its times, its milestone, the journal and the
    /// instructions of its steps.
    /// </summary>
    public class BpeInfo
    {
        public string EntityName { get; set; }
        public string ProcessName { get; set; }
        public object Milestone { get; set; }
        public string StartTime { get; set; }
        public string Duration { get; set; }
        public string AverageTime { get; set; }
        public bool IsComplete { get; set; }
        public BpeHistoryItem[] History { get; set; }
        public BpStepInstructions[] Instructions { get; set; }
    }
}
