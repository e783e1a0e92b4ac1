/*
 * A context-change message that carries the new transaction's Guid.
 */
using System;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public interface ITransactionCtxChange : ICtxChangeMsg
    {
        Guid GetTransactionId();

        void SetTransactionId(Guid trId);
    }
}
