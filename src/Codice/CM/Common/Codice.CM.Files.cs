/*
 * Declares two serializable data carriers: a workspace record that holds its selector as raw bytes
 * plus a type code, and a diff result that pairs differences with revision merge changes.
 */
using System;
using System.Xml.Serialization;

using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Filter;
using Codice.CM.Common.Triggers;
using Codice.Utils;
using Codice.Client.Common;
using Codice.CM.Common.Mount;

namespace Codice.CM.Common
{
    [Serializable]
    public sealed class OldWorkspace
    {
        public long ObjId;
        public long FIdOwner;

        public string Name;

        public byte[] SelectorData;

        public short SelectorType;

        public string ClientMachine;
        public string ClientPath;
    }

    [Serializable]
    public class DiffResult
    {
        public DifferenceArray Diffs;
        public SerializedRevisionMerges MergeChanges;
    }
}
