// Stands in for the shared configuration library (Obnevio.WebAccessMobileCommonConfig): the
// dispatcher that tells listeners the configuration file was saved. Listeners are held weakly, so
// a registration does not keep its object alive; a broadcast calls the registered method (no
// arguments) on each listener still alive. The namespace .Connection is imported by the Office
// service without use and holds only a marker.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Obnevio.WebAccessMobileCommonConfig
{
    public sealed class ConfigurationChangeEventDispatcher
    {
        private readonly List<KeyValuePair<WeakReference, MethodInfo>> _listeners = new List<KeyValuePair<WeakReference, MethodInfo>>();

        private ConfigurationChangeEventDispatcher() { }

        public static ConfigurationChangeEventDispatcher Instance { get; } = new ConfigurationChangeEventDispatcher();

        /// <summary>Registers <paramref name="method"/> of <paramref name="target"/>; a null method has nothing to call.</summary>
        public void AddWeakDelegate(object target, MethodInfo method)
        {
            if (method == null)
                return;
            lock (_listeners)
            {
                _listeners.Add(new KeyValuePair<WeakReference, MethodInfo>(new WeakReference(target), method));
            }
        }

        /// <summary>Calls every live listener and forgets the collected ones.</summary>
        public void BroadcastEvent()
        {
            var alive = new List<KeyValuePair<object, MethodInfo>>();
            lock (_listeners)
            {
                _listeners.RemoveAll(l => !l.Key.IsAlive);
                foreach (var listener in _listeners)
                {
                    object target = listener.Key.Target;
                    if (target != null)
                        alive.Add(new KeyValuePair<object, MethodInfo>(target, listener.Value));
                }
            }
            foreach (var listener in alive)
                listener.Value.Invoke(listener.Key, null);
        }
    }
}

namespace Obnevio.WebAccessMobileCommonConfig.Connection
{
    internal static class NamespaceMarker { }
}
