/*
 * Maps names to symmetric keys and survives binary serialization: the formatter rebuilds it
 * through the protected constructor, and Contains checks names, not the stored keys.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace KeysLib
{
    /* Symmetric keys by name */
    [Serializable]
    public class KeysCollection : Dictionary<string, SymmetricKey>
    {
        public KeysCollection()
        {
        }

        protected KeysCollection(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public bool Contains(string strName)
        {
            return ContainsKey(strName);
        }
    }
}
