/*
 * Creates the call-context message and one message object per change kind: transaction, security
 * and credentials.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public interface ICallCtxMsgObjCreator
    {
        ICmCallContextMessage CreateCtxMsg();
        ITransactionCtxChange CreateTransCtxChangeMsg();
        ISecCtxChange CreateSecurityCtxChangeMsg();
        ICredsCtxChange CreateCredsCtxChangeMsg();
    }
}
