// Stands in for the business-process entry filters (Obnevio.Workflow.BusinessProcess.Filters): the
// kinds of entry a process may start on, and the entry type that the filter data carries.
using Obnevio.Workflow.BusinessProcess.Filters;

namespace Obnevio.Workflow.BusinessProcess.Filters
{
    public enum EntryTypeChoices
    {
        _None,
        Documents,
        Folders,
        RecordSeries,
        DocumentShortcuts,
        FolderShortcuts
    }
}

namespace Obnevio.RepositoryAccess
{
    public partial class EntryFilterData
    {
        /// <summary>The kind of the entry, shortcuts by their target.</summary>
        public EntryTypeChoices EntryType { get; set; }
    }
}
