/*
 * Authenticates a cloud request from its HTTP context and returns a boolean.
 */
using Microsoft.AspNetCore.Http;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IAuthenticatePlasticCloudRequest
    {
        bool FromContext(HttpContext httpContext);
    }
}
