/*
 * Serializable choice of how SEID values are handled in replication: copied, translated by name,
 * or looked up in a translation table.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable()]
    public enum EnumReplicationSEIDTranslationMode
    {
        estmCopy = 0,
        estmTranslateByName = 1,
        estmUseTranslationTable = 2
    }
}
