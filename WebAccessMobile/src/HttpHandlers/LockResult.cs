namespace Obnevio.WebAccessMobile.HttpHandlers
{
    /// <summary>
    /// Result of check in/pessimistically lock/temporarily lock a document
    /// </summary>
    public enum LockResult
    {
        /// <summary>
        /// An error occurred when trying to check in/pessimistically lock/temporarily lock a document.
        /// </summary>
        Error = -1,
        /// <summary>
        /// Document locked.
        /// </summary>
        Locked,
        /// <summary>
        /// Document is already checked out by another user.
        /// </summary>
        AlreadyLocked,
        /// <summary>
        /// Document checked out
        /// </summary>
        Checkedout,
        /// <summary>
        /// Document is already checked out by another user.
        /// </summary>
        AlreadyCheckedOut
    }
}
