/*
 * Reuses GetChangesetsOnBranchMessage's fields and wire format under a separate type.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ResolveChangesetMessage : GetChangesetsOnBranchMessage
    {
    }
}
