/*
 * Names what changed in a call context, stored in one byte.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public enum ChangeInCallContext : byte
    {
        TransactionChanged,
        SecurityCtxChanged,
        CredentialsChanged
    }
}
