namespace Obnevio.WebAccessMobile.Util
{
    /// <summary>
    /// A business process as the client sees it: what it is called, whether the user may start or
    /// view it, and the script that enables it for a given entry.
    /// </summary>
    public class WAMBusinessProcess
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public object Instructions { get; set; }
        public int IconIndex { get; set; }
        public int RequiredAccessRights { get; set; }
        public bool IsRetired { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsFavorite { get; set; }
        public bool CanStart { get; set; }
        public bool CanView { get; set; }

        /// <summary>
        /// JavaScript function of one entry that tells the client whether the process can start.
        /// </summary>
        public string enableFunc { get; set; }
    }
}
