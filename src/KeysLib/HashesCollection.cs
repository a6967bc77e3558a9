/*
 * A string-to-string dictionary that survives binary serialization: the protected constructor is
 * the one the formatter uses to rebuild it, and Contains looks at keys only.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace KeysLib
{
    /* Hash strings by name */
    [Serializable]
    public class HashesCollection : Dictionary<string, string>
    {
        public HashesCollection()
        {
        }

        protected HashesCollection(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public bool Contains(string strName)
        {
            return ContainsKey(strName);
        }
    }
}
