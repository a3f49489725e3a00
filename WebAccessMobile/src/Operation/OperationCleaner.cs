/*
 * Removes expired asynchronous operations from two places: the in-process table of started
 * operations and the WebOperation dictionary in web storage. Each callback has its own interlocked
 * flag, so an overlapping call returns at once instead of running twice. Expiry compares the
 * current UTC time with each operation's StatusForStorage.ExpireTime. Expired keys are collected
 * first and removed afterwards, so no collection changes while it is being enumerated.
 */
using Obnevio.WebAccessMobileConfig.Configurations;

namespace Obnevio.WebAccessMobile.Operation
{
    using System;
    using System.Collections;
    using Obnevio.WebAccess.WebStorage;
    using System.Collections.Generic;
    using System.Runtime.Serialization.Json;
    using System.Threading;
    using System.Web;
    using Obnevio.RepositoryAccess;
    using Obnevio.WebAccessMobile.Helper;
    using Obnevio.WebAccessMobileCommon.Util;
    using Newtonsoft.Json;


    public class OperationCleaner
    {
        /// <summary>
        /// Holds 0 when idle and 1 while CleanupInprocCallback runs; Interlocked.Exchange returns
        /// the old value, so a second caller sees 1 and leaves.
        /// </summary>
        private static int _inprocCleanupCallbackRunning = 0;
        /// <summary>
        /// Same role as the flag above, for CleanupOperationCallback.
        /// </summary>
        private static int operationCleanupCallbackRunning = 0;

        /// <summary>
        /// The interlocked flag makes a call return at once while another call is still running.
        /// The flag is reset also when the body throws.
        /// </summary>
        public static void CleanupInprocCallback()
        {
            if (Interlocked.Exchange(ref _inprocCleanupCallbackRunning, 1) != 0)
            {
                return;
            }
            try
            {
                DateTime timeNow = DateTime.Now.ToUniversalTime();
                IEnumerator<KeyValuePair<string, WAMAsynchronousOperation>> iterator = WAMAsynchronousOperation.GetInprocStartedOpEnumerator();
                List<string> expiredOps = new List<string>();
                while (iterator.MoveNext())
                {
                    // Reading StatusForStorage builds a full status for each operation; for an
                    // import operation this also regenerates its error text.
                    if (timeNow > iterator.Current.Value.StatusForStorage.ExpireTime)
                    {
                        expiredOps.Add(iterator.Current.Key);
                    }
                }

                foreach (string opToken in expiredOps)
                {
                    WAMAsynchronousOperation op;
                    WAMAsynchronousOperation.DeleteInprocStartedOperaton(opToken, out op);
                }
            }
            finally
            {
                Interlocked.Exchange(ref _inprocCleanupCallbackRunning, 0);
            }
        }

        public static void CleanupOperationCallback()
        {
            if (Interlocked.Exchange(ref operationCleanupCallbackRunning, 1) != 0)
            {
                return;
            }
            try
            {
                DateTime timeNow = DateTime.Now.ToUniversalTime();
                // The dictionary is read under the fixed storage key "<global>" rather than a
                // session ID.
                IDictionary<string, WAMAsynchronousOperation> operations = WebStorageUtil.GetWebStorage("<global>").GetDictionary<WAMAsynchronousOperation>("WebOperation", true);
                List<string> expiredOps = new List<string>();
                foreach (WAMAsynchronousOperation operation in operations.Values)
                {
                    if (timeNow > operation.StatusForStorage.ExpireTime)
                    {
                        expiredOps.Add(operation.Token);
                    }
                }

                for (int i = 0; i < expiredOps.Count; i++)
                {
                    try
                    {
                        operations.Remove(expiredOps[i]);
                    }
                    catch (KeyNotFoundException)
                    {
                        //It is fine if it tries to remove an expired operation that is no longer in the queue.
                    }

                    // In persistent storage mode each removal is followed by a 50 ms pause, so
                    // removing 20 expired operations takes at least one second.
                    if (WebStorageUtil.PersistentStorageMode())
                    {
                        System.Threading.Thread.Sleep(50);
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref operationCleanupCallbackRunning, 0);
            }
        }
    }
}
