/*
 * Partial ISEIDProvider class whose constructor and ConfigureProvider both ignore their arguments
 * and have empty bodies.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.AzureProvider
{
    public partial class AzureUPProvider : ISEIDProvider
    {
        public AzureUPProvider(string organization)
        {
        }


        public void ConfigureProvider(string parameters)
        {
        }
    }
}
