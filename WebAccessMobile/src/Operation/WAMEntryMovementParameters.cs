/*
 * Carries the inputs for an entry move as settable properties; the import cancel path fills it
 * with DeleteOrigin true and TgtFolderID -1.
 */
using Obnevio.WebAccessMobile.Listings;


namespace Obnevio.WebAccessMobile.Operation
{
    public class WAMEntryMovementParameters
    {
        public int[] EntryIDs { get; set; }

        public int TgtFolderID { get; set; }

        public Obnevio.WebAccessMobile.Listings.ListSortingType Lsort { get; set; }

        public bool AllowAutoRename { get; set; }

        public bool DeleteOrigin { get; set; }

        public int AuditReasonID { get; set; }

        public string AuditComment { get; set; }
    }
}
