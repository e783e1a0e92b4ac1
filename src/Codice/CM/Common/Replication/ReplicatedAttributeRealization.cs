/*
 * Serializable record tying an attribute id to a source object and a string value.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicatedAttributeRealization : RepObjectInfo
    {
        public long AttributeId;
        public long SourceObject;
        public string Value;
    }
}
