using Obnevio.WebAccessMobileResources;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// The messages of the errors that the add-on handlers report by kind.
    /// </summary>
    public static class WAMExceptionType
    {
        /// <summary>
        /// The repository named in the request is not one the server knows.
        /// </summary>
        public static string InvalidRepository
        {
            get { return StringTable.GetString("EXCEPTION_REPO_NOT_FOUND"); }
        }
    }
}
