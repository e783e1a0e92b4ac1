/*
 * Pairs a PlasticServer with an object URI and a method-retry flag, and builds URL strings from
 * them. Protocol, Host, Port and IsTube are read from the server on each access, so they always
 * reflect what that server object currently reports.
 */
using PlasticPipe.Client;
using PlasticPipe.Server;
namespace PlasticPipe.Remoting
{
    public class PlasticUrl
    {
        PlasticServer mPlasticServer;
        string mObjectUri;

        bool mMethodRetry;

        public string Protocol
        {
            get { return mPlasticServer.Protocol; }
        }

        public string Host
        {
            get { return mPlasticServer.Host; }
        }

        public int Port
        {
            get { return mPlasticServer.Port; }
        }

        public string ObjectUri
        {
            get { return mObjectUri; }
        }

        public bool IsTube
        {
            get { return mPlasticServer.IsTube; }
        }

        public bool MethodRetry
        {
            get { return mMethodRetry; }
        }

        public PlasticUrl(PlasticServer plasticServer, string objectUri, bool bMethodRetry)
        {
            mPlasticServer = plasticServer;
            mObjectUri = objectUri;
            mMethodRetry = bMethodRetry;
        }

        public PlasticServer GetPlasticServer()
        {
            return mPlasticServer;
        }

        public override string ToString()
        {
            return string.Format("{0}/{1}",
                mPlasticServer.FullFormedUrl, ObjectUri);
        }

        public string ToStringReplacingServer(PlasticServer server)
        {
            // Same format as ToString but with the given server's base; the server held by this
            // instance is left unchanged.
            return string.Format("{0}/{1}",
               server.FullFormedUrl, ObjectUri);
        }

        public string GetMethodRetryUrl()
        {
            return GetPlasticServer().FullFormedUrl + "/retry/"
                + ObjectUri;
        }

        public static string GetFullFormedUrl(PlasticServer server, string protocol)
        {
            if (!server.IsTube)
                return string.Format("{0}://{1}:{2}", protocol, server.Host, server.Port);

            return string.Format("{0}://tube:{1}", protocol, server.Host);
        }
    }
}
