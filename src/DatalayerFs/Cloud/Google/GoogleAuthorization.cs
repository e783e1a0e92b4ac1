/*
 * Turns a Google credential into an OAuth bearer Authorization header and sets it either on an
 * HttpClient's default headers or on a single request.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Google.Apis.Auth.OAuth2;

namespace DatalayerFs.Cloud.Google
{
    internal static class GoogleAuthorization
    {
        internal static async Task SetForHttpClientAsync(
            HttpClient client,
            GoogleCredential credentials)
        {
            // Setting it on DefaultRequestHeaders makes every later request sent through this
            // client carry the same token.
            HttpRequestHeaders headers = client.DefaultRequestHeaders;
            headers.Authorization = await BuildAuthenticationHeaderAsync(credentials);
        }

        internal static async Task SetForHttpRequestAsync(
            HttpRequestMessage request,
            GoogleCredential credentials)
        {
            HttpRequestHeaders headers = request.Headers;
            headers.Authorization = await BuildAuthenticationHeaderAsync(credentials);
        }

        static async Task<AuthenticationHeaderValue> BuildAuthenticationHeaderAsync(
            GoogleCredential credentials)
        {
            // A token is requested on each call; the cast throws if the underlying credential does
            // not implement ITokenAccess.
            string accessToken = await ((ITokenAccess)credentials.UnderlyingCredential)
                .GetAccessTokenForRequestAsync();

            return new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }
}
