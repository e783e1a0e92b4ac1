/*
 * Serializable record pairing a replication source with a RepId and a package flag.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicationOperationInfo
    {
        public ReplicationSourceInfo Source;

        public RepId RepId;
        public bool bPackage;
    }
}
