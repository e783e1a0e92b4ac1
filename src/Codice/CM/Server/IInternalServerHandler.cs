/*
 * Runs a server-side check-in for merge-to operations, using a serialized changed tree, a check-in
 * source and a trigger transaction Guid, and returns a CheckInResult.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.Utils;

namespace Codice.CM.Server
{
    public interface IInternalServerHandler
    {    
        CheckInResult InternalCheckInForServerMergeTo(
            RepId repId,
            long brId,
            SerializedTreeChangedNode changedTree,
            CheckinSource ciSource,
            Guid triggerTransaction);
    }
}
