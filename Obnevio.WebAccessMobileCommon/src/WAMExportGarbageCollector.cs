using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Web.Util;

namespace Obnevio.WebAccessMobileCommon
{
    /// <summary>
    /// Arbitrary resource cleanup service.  Any timestamped resource can be registered with this
    /// and it will only allow it to be deleted after the timestamp has elapsed.
    /// </summary>
    internal class WAMExportGarbageCollector : IDisposable
    {
        Timer m_cleanupTimer;
        private Dictionary<object, MapVal> m_resources = new Dictionary<object, MapVal>();
        private object m_listLock = new object();

        /// <summary>
        /// Constructor.  Registers the cleanupTimer to start.
        /// </summary>
        public WAMExportGarbageCollector()
        {
            // A due time of 0 runs the first check at once, then every 60000 ms, so cleanup can
            // lag an expiration by up to a minute.
            m_cleanupTimer = new Timer(TimeCallback, null, 0, 1000 * 60); // every 1 minute
        }

        /// <summary>
        /// Registers an identifier, timestamp and callback to be called after the timestamp has elapsed.
        /// </summary>
        /// <param name="identifier">The unique identifier for the block of resources</param>
        /// <param name="expiration">The timestamp that the callback will wait for before being called.</param>
        /// <param name="callback">The callback to delete the server resources</param>
        public void RegisterResource(object identifier, DateTime expiration, Func<object, bool> callback)
        {
            using (new Web.Util.LockWrapper(m_listLock))
            {
                // Re-registering an identifier replaces its expiration and callback rather than
                // adding a second entry.
                m_resources[identifier] = new MapVal(expiration, callback);
            }
        }

        /// <summary>
        /// Called by a timer background thread to check for and remove expired items.
        /// </summary>
        /// <param name="unused"></param>
        private void TimeCallback(object unused)
        {
            List<KeyValuePair<object, MapVal>> resourcesToDelete;

            using (new LockWrapper(m_listLock))
            {
                DateTime now = DateTime.Now;
                // Strictly earlier than local DateTime.Now, so the expiration should be in local
                // time; an entry expiring exactly now waits for a later tick.
                resourcesToDelete = m_resources.Where(entry => (entry.Value.Expiration < now)).ToList();
            }

            // Callbacks run on the snapshot after the lock block ends, so a slow callback doesn't
            // hold the lock while it works.
            foreach (var resource in resourcesToDelete)
            {
                bool shouldRemove = true;
                // An entry with a null callback is dropped without any call.
                if (resource.Value.Callback != null)
                {
                    try
                    {
                        // The callback must return true for it to be safe to remove the tracking key value pair
                        shouldRemove = resource.Value.Callback.Invoke(resource.Key);
                    }
                    catch (Exception ex)
                    {
                        // Should catch so that the rest of the resources will be cleaned up
                        // Since the error was somewhere in the callback, it was not able to properly remove the tracking KVP
                        shouldRemove = false;
                    }
                }
                using (new LockWrapper(m_listLock))
                {
                    // If the callback returned false or threw, the entry stays and is retried on
                    // the next tick.
                    if (shouldRemove)
                    {
                        m_resources.Remove(resource.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Disposes this timer.
        /// </summary>
        /// <remarks>
        /// Care should be taken when calling this, because when the timer is destroyed
        /// and it's callback calls the client's callback on any remaining items in it's
        /// list, and this information might not necessarily still be needed by the client
        /// after this object has been disposed.
        /// </remarks>
        public void Dispose()
        {
            // Kill the timer first, so no callbacks happen when we clean up the list
            m_cleanupTimer.Dispose();
            m_cleanupTimer = null;

            Dictionary<object, MapVal> resources;
            using (new Web.Util.LockWrapper(m_listLock))
            {
                // Swapping in a new dictionary under the lock means registrations made after this
                // point are not called here.
                resources = m_resources;
                m_resources = new Dictionary<object, MapVal>();
            }

            // Call all the callbacks.  The client is free to ignore these since
            // the data may have expired anyway, and this object is about to be deleted.
            foreach (var resource in resources)
            {
                // Every remaining entry is called whether or not it has expired, and its return
                // value is ignored.
                try
                {
                    resource.Value.Callback(resource.Key);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Private tuple class combining a timestamp and a callback.
        /// </summary>
        private class MapVal
        {
            /// <summary>
            /// If this time passes while the data is still registered here, the
            /// callback will be called to remove the data.
            /// </summary>
            public readonly DateTime Expiration;

            /// <summary>
            /// This will be called to remove the data after the expiration.
            /// </summary>
            public readonly Func<object, bool> Callback;

            /// <summary>
            /// Constructor.  Just assigns parameters to members.
            /// </summary>
            /// <param name="expiration"></param>
            /// <param name="callback"></param>
            public MapVal(DateTime expiration, Func<object, bool> callback)
            {
                Expiration = expiration;
                Callback = callback;
            }
        }
    }
}
