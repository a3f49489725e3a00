using System.Web.SessionState;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    [System.Serializable]
    public struct ImportEntryCacheID
    {
        /// <summary>
        /// Chaining to this() zero-initialises the struct so its auto-properties can be assigned
        /// here.
        /// </summary>
        public ImportEntryCacheID(string deviceID, string repo) : this()
        {
            DeviceID = deviceID;
            Repo = repo;
        }
        public string DeviceID { get; set;}
        public string Repo { get; set; }
        
        public override string ToString()
        {
            return $"ImportEntryCacheID, deviceID: {DeviceID}";
        }
        public override bool Equals(object obj)
        {
            // The type test makes null or another type return false instead of failing the cast.
            return obj is ImportEntryCacheID && this == (ImportEntryCacheID)obj;
        }
        /// <summary>
        /// Get hashcode code from DeviceID
        /// </summary>
        public override int GetHashCode()
        {
            // A default instance, like the one inside Invalid, has a null DeviceID, so hashing
            // needs DeviceID set. Repo stays out to agree with ==.
            return DeviceID.GetHashCode();
        }
        /// <summary>
        /// Comapre if ImportEntryCacheID x is equal to y.
        /// It only compare DeviceID
        /// </summary>
        /// <returns>true if DeviceID is equal.</returns>
        public static bool operator ==(ImportEntryCacheID x, ImportEntryCacheID y)
        {
            return x.DeviceID == y.DeviceID;
        }
        /// <summary>
        /// Comapre if ImportEntryCacheID x is not equal to y.
        /// It only compare DeviceID
        /// </summary>
        /// <returns>false if DeviceID is equal.</returns>
        public static bool operator !=(ImportEntryCacheID x, ImportEntryCacheID y)
        {
            return !(x == y);
        }
    }

    public struct ImportJobID
    {
        int lfDocID;
        ImportEntryCacheID importEntryCacheID;
        HttpSessionState session;
        /// <summary>
        /// Unique identifier for an import job.
        /// </summary>
        public ImportJobID(ImportEntryCacheID importEntryCacheID, int lfDocID, HttpSessionState Session)
        {
            this.lfDocID = lfDocID;
            this.importEntryCacheID = importEntryCacheID;
            this.session = Session;
        }
        /// <summary>
        /// The session that started this import job.
        /// </summary>
        public HttpSessionState Session
        {
            get { return session; }
        }
        /// <summary>
        /// The document id of the page whose image is being imported.
        /// </summary>
        public int LFDocID
        {
            get { return lfDocID; }
        }
        /// <summary>
        /// ID used for logging.
        /// </summary>
        public string ToAsyncJobID()
        {
            return "ImportJobID " + importEntryCacheID.DeviceID + " " + LFDocID;
        }
        /// <summary>
        /// ID used to identify import entry in cache. This is unique to a repository and device.
        /// </summary>
        public ImportEntryCacheID ImportEntryCacheID
        {
            get { return importEntryCacheID; }
        }
        /// <summary>
        /// ID used to identify invalid import job.
        /// </summary>
        public static ImportJobID Invalid
        {
            // Only the doc ID of -1 and a null DeviceID mark this value, so any job built with
            // both compares equal to it.
            get { return new ImportJobID(new ImportEntryCacheID(), -1, null); }
        }
        public override bool Equals(object obj)
        {
            return obj is ImportJobID && this == (ImportJobID)obj;
        }
        /// <summary>
        /// Session is not compared, so one device and document started from two sessions count as
        /// one job. Because the device comparison ignores Repo, the same document number in two
        /// repositories on one device also matches.
        /// </summary>
        public static bool operator ==(ImportJobID x, ImportJobID y)
        {
            return x.ImportEntryCacheID == y.ImportEntryCacheID &&
                   x.LFDocID == y.LFDocID;
        }
        public static bool operator !=(ImportJobID x, ImportJobID y)
        {
            return !(x == y);
        }
    }
}
