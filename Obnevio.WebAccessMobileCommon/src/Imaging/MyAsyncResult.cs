/*
 * An IAsyncResult whose properties report that work finished synchronously with no state, and
 * which carries only the HttpContext it was built with.
 */
using System;
using System.Threading;
using System.Web;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;

namespace Obnevio.WebAccessMobileCommon.Imaging
{
    internal class MyAsyncResult : IAsyncResult
    {
        public readonly HttpContext Context;

        public object AsyncState => null;

        /// <summary>
        /// Reading the wait handle throws, so callers must rely on IsCompleted and not wait on it.
        /// </summary>
        public WaitHandle AsyncWaitHandle => throw new NotSupportedException();

        public bool CompletedSynchronously => true;

        public bool IsCompleted => true;

        public MyAsyncResult(HttpContext context)
        {
            Context = context;
        }
    }
}
