/*
 * Serializable record for a repository: its name, its owner as both a SEID and an id, and its
 * module ids.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    [Serializable]
    public sealed class Repository : DataObjectBase
    {
        public string Name;
        public SEID Owner;
        public long FIdOwner;
        public uint ModuleId;
        public uint ParentModuleId;
    }
}
