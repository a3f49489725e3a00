// Stands in for the records-management values of the repository client library
// (Obnevio.RepositoryAccess.Records): how a record is retained and disposed of.
namespace Obnevio.RepositoryAccess.Records
{
    /// <summary>How long a record is kept.</summary>
    public enum RetentionType
    {
        None, Permanent, Time, Event, TimeAndEvent,
    }

    /// <summary>What happens to a record at the end of its retention.</summary>
    public enum DispositionType
    {
        None, Destroy, Accession,
    }
}
