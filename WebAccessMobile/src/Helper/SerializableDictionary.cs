using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obnevio.WebAccessMobile.Helper
{
    /// <summary>
    /// A dictionary that the handlers return as a JSON object and that can be kept in serialized
    /// state (the binary serializer needs the constructor below to rebuild it).
    /// </summary>
    [Serializable]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public SerializableDictionary()
        {
        }

        protected SerializableDictionary(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
