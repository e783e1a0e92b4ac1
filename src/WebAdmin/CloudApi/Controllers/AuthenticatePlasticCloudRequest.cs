/*
 * Accepts a request only when the cloud token in the server security configuration is set and the
 * request carries a cloud key header equal to it. The configuration is read and parsed again on
 * every call.
 */
using Codice.LogWrapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Codice.CM.Server;
using Codice.CM.Server.CloudProvider;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Models;
namespace WebAdmin.CloudApi.Controllers
{
class AuthenticatePlasticCloudRequest : IAuthenticatePlasticCloudRequest
{
bool IAuthenticatePlasticCloudRequest.FromContext(HttpContext httpContext)
{
    CloudSecurityInfo csInfo = CloudSecurityInfo.Parse(
        ServerConf.Get().GetSecurityConfig());

    if (string.IsNullOrEmpty(csInfo.Token))
    {
        mLog.Warn(
            "Cloud 2 token isn't defined in server.conf SecurityConfig. " +
            "Denying access.");

        return false;
    }

    StringValues plasticCloudKey;
    if (!httpContext.Request.Headers.TryGetValue(
        PLASTIC_SCM_CLOUD_KEY, out plasticCloudKey))
    {
        return false;
    }

    // StringValues equality with the token is exact and case-sensitive, and a header sent with
    // several values does not match.
    return plasticCloudKey == csInfo.Token;
}
        private const string PLASTIC_SCM_CLOUD_KEY = "PlasticSCM-Cloud-Key";
        private static readonly ILog mLog = LogManager.GetLogger("PlasticScmDotComRequest");
}
}
