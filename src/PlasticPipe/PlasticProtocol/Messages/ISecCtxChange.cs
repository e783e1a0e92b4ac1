/*
 * A context-change message that carries a security context, which is set together with the import
 * author.
 */
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public interface ISecCtxChange : ICtxChangeMsg
    {
        CmCallContext.SecurityContext GetSecurityCtx();

        string GetImportAuthor();

        void SetSecurityCtx(CmCallContext.SecurityContext ctx, string importAuthor);
    }
}
