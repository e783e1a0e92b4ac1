using Codice.CM.Common;

namespace Codice.CM.Server
{
    /// <summary>
    /// Configuration error carrying a message id and format arguments for the base CmException.
    /// </summary>
    internal class ServerConfCmException : CmException
    {
        public ServerConfCmException(string messageId, params object[] param)
            : base(messageId, param)
        {
        }
    }
}
