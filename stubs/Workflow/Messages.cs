// Stands in for the business-process journal messages (Obnevio.Workflow.BusinessProcess.Messages):
// a journal entry's text is read back into a step message or a status-update message. The workflow
// server stand-in writes them as small XML elements, <Step .../> and <StatusUpdate .../>.
using System;
using System.Globalization;
using System.Xml.Linq;

namespace Obnevio.Workflow.BusinessProcess.Messages
{
    public enum EntityMessageType
    {
        Step,
        StatusUpdate
    }

    /// <summary>A journal message of a process instance.</summary>
    public abstract class BusinessProcessMessage
    {
        protected BusinessProcessMessage(EntityMessageType type, DateTime journalTimeStamp)
        {
            Type = type;
            JournalTimeStamp = journalTimeStamp;
        }

        public EntityMessageType Type { get; }
        /// <summary>When the message was journaled (UTC).</summary>
        public DateTime JournalTimeStamp { get; }
    }

    public interface IEntityStepMessage
    {
        string StepName { get; }
        DateTime StartTime { get; }
        DateTime EndTime { get; }
        bool HasEndTime { get; }
        /// <summary>Average run time of this step, in seconds.</summary>
        double StepAverage { get; }
        string ResolutionMessage { get; }
    }

    public interface IStatusUpdateMessage
    {
        string OldStatus { get; }
        string NewStatus { get; }
    }

    internal sealed class EntityStepMessage : BusinessProcessMessage, IEntityStepMessage
    {
        internal EntityStepMessage(XElement step, DateTime timeStamp) : base(EntityMessageType.Step, timeStamp)
        {
            StepName = (string)step.Attribute("name");
            StartTime = (DateTime)step.Attribute("start");
            DateTime? end = (DateTime?)step.Attribute("end");
            HasEndTime = end.HasValue;
            EndTime = end ?? default(DateTime);
            StepAverage = (double?)step.Attribute("average") ?? 0;
            ResolutionMessage = (string)step.Attribute("resolution");
        }

        public string StepName { get; }
        public DateTime StartTime { get; }
        public DateTime EndTime { get; }
        public bool HasEndTime { get; }
        public double StepAverage { get; }
        public string ResolutionMessage { get; }
    }

    internal sealed class StatusUpdateMessage : BusinessProcessMessage, IStatusUpdateMessage
    {
        internal StatusUpdateMessage(XElement update, DateTime timeStamp) : base(EntityMessageType.StatusUpdate, timeStamp)
        {
            OldStatus = (string)update.Attribute("old");
            NewStatus = (string)update.Attribute("new");
        }

        public string OldStatus { get; }
        public string NewStatus { get; }
    }

    public sealed class JournalMessageFactory
    {
        internal const string StepSchema = "Step";
        internal const string StatusUpdateSchema = "StatusUpdate";

        /// <summary>Reads a journal entry's text as the message its schema names.</summary>
        public BusinessProcessMessage ConstructMessage(string schema, string text, DateTime timeStamp, int id, bool throwOnUnknown)
        {
            XElement element = XElement.Parse(text);
            switch (schema)
            {
                case StepSchema:
                    return new EntityStepMessage(element, timeStamp);
                case StatusUpdateSchema:
                    return new StatusUpdateMessage(element, timeStamp);
                default:
                    if (!throwOnUnknown)
                        return null;
                    throw new NotSupportedException("Journal entry " + id.ToString(CultureInfo.InvariantCulture) + " has the unknown schema '" + schema + "'.");
            }
        }

        internal static string StatusUpdateText(string oldStatus, string newStatus)
        {
            return new XElement(StatusUpdateSchema, new XAttribute("old", oldStatus ?? ""), new XAttribute("new", newStatus ?? "")).ToString();
        }
    }
}
