/*
 * Authenticates websocket clients by API key. ParseMessage takes the "key" property from the
 * client's JSON, and Authenticate asks the key folder whether that key exists. Malformed JSON
 * yields an empty key and a missing property yields null, and either is passed to Exists as-is.
 */
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;


namespace Codice.CM.Server.WebSockets
{
    public class AuthenticateClient
    {
        public AuthenticateClient(string apiKeyStoragePath)
        {
            mKeysFolder = new ConnApiKeyFolder(apiKeyStoragePath);
        }

        public static Data ParseMessage(string message)
        {
            Data data = new Data();

            data.ApiKey = JSONReader.ReadProperty(message, API_KEY);

            return data;
        }

        public bool Authenticate(Data data)
        {
            return mKeysFolder.Exists(data.ApiKey);
        }

        public class Data
        {
            public string ApiKey;
        }

        const string API_KEY = "key";

        readonly ConnApiKeyFolder mKeysFolder;
    }
}
