/*
 * Hands out fresh call context and change messages behind their interfaces, so callers never name
 * the concrete classes, including the internal credentials message. Each call returns a new object
 * with default fields.
 */
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CallCtxMessageObjCreator : ICallCtxMsgObjCreator
    {
        ICmCallContextMessage ICallCtxMsgObjCreator.CreateCtxMsg()
        { return new CmCallContextMessage(); }

        ITransactionCtxChange ICallCtxMsgObjCreator.CreateTransCtxChangeMsg()
        { return new CmCallContextChangeInCurrentTransactionMessage(); }

        ISecCtxChange ICallCtxMsgObjCreator.CreateSecurityCtxChangeMsg()
        { return new CmCallContextChangeInSecurityCtxMessage(); }

        ICredsCtxChange ICallCtxMsgObjCreator.CreateCredsCtxChangeMsg()
        { return new CmCallContextChangeInCredentialsMessage(); }
    }
}
