/*
 * Turns URL strings into PlasticUrl values, each holding a server, an optional object URI and a
 * retry marker. The server part is parsed by the given BuildPlasticServer. Results are cached per
 * exact URL string, and so are failures, stored as null so a bad URL is not parsed again.
 * ParseAndGetServer also checks that the protocol matches and returns the server's full URL with
 * the object URI.
 */
using System;
using System.Collections.Generic;

namespace PlasticPipe.Remoting
{
    public class BuildPlasticUrl
    {
        public BuildPlasticUrl(BuildPlasticServer buildPlasticServer)
        {
            mBuildPlasticServer = buildPlasticServer;
        }

        internal string ParseAndGetServer(
            string expectedProtocol,
            string url, out string objectUri)
        {
            objectUri = null;

            PlasticUrl parsedUrl = FromString(url);

            if (parsedUrl == null)
                return null;

            // On a protocol mismatch the result is null and objectUri stays null.
            if (expectedProtocol.CompareTo(parsedUrl.Protocol) != 0)
                return null;

            objectUri = parsedUrl.ObjectUri;
            return parsedUrl.GetPlasticServer().FullFormedUrl;
        }

        public PlasticUrl FromString(string url)
        {
            PlasticUrl result;
            // A cached null is returned as a miss-free null, so earlier failures answer without
            // reparsing.
            if (mPlasticUrlCache.TryGet(url, out result))
                return result;

            if (url == null)
                throw new ArgumentNullException("url");

            string protocol = BuildPlasticServer.ParseProcotol(url);
            string urlAfterProtocol = BuildPlasticServer.SafeExtractProtocol(url, protocol);
            // The first '/' after the protocol splits the server part from the object path; -1
            // means there is no object part.
            int uriStart = urlAfterProtocol.IndexOf('/');

            PlasticServer plasticServer = ParsePlasticServer(
                url, uriStart, protocol, mBuildPlasticServer);

            if (plasticServer == null || plasticServer == PlasticServer.Invalid)
            {
                mPlasticUrlCache.Set(url, null);
                return null;
            }

            // With no slash the whole URL is the server and the object URI is null.
            if (uriStart < 0)
            {
                result = new PlasticUrl(plasticServer, null, false);
                mPlasticUrlCache.Set(url, result);
                return result;
            }

            string rest = urlAfterProtocol.Substring(uriStart + 1);
            string[] subdirs = rest.Split('/');

            // A single segment is the object URI with retry off; "host/" gives an empty object
            // URI.
            if (subdirs.Length == 1)
            {
                result = new PlasticUrl(plasticServer, subdirs[0], false);
                mPlasticUrlCache.Set(url, result);
                return result;
            }

            // Example: "host:8087/retry/obj" has uriStart 9, rest "retry/obj" and segments
            // ["retry","obj"], giving object URI "obj" with retry on. Segments after the second
            // are ignored.
            if (subdirs[0] == "retry")
            {
                result = new PlasticUrl(plasticServer, subdirs[1], true);
                mPlasticUrlCache.Set(url, result);
                return result;
            }

            // Two or more segments without a leading "retry" are cached as invalid.
            mPlasticUrlCache.Set(url, null);
            return null;
        }

        static PlasticServer ParsePlasticServer(
           string url, int uriStart, string protocol, BuildPlasticServer buildPlasticServer)
        {
            if (uriStart < 0)
                return buildPlasticServer.FromString(url);

            // uriStart indexes the text after the protocol, so the protocol length and "://" are
            // added to map it into url. For example, with protocol "tcp" and uriStart 9, the
            // server part is the first 9 + 3 + 3 = 15 characters.
            int uriWithoutObjectLength = uriStart;

            if (protocol != null)
                uriWithoutObjectLength += protocol.Length + "://".Length;

            string rawServer = url.Substring(0, uriWithoutObjectLength);

            return buildPlasticServer.FromString(rawServer);
        }

        BuildPlasticServer mBuildPlasticServer;
        PlasticUrlCache mPlasticUrlCache = new PlasticUrlCache();

        // Access to the cache is locked so that it can be used
        // from several threads at once.
        public class PlasticUrlCache
        {
            internal bool TryGet(string url, out PlasticUrl result)
            {
                result = null;

                // A null dictionary means caching is off: lookups always miss and Set stores
                // nothing.
                if (mCachedUrls == null)
                    return false;

                lock (mCachedUrls)
                {
                    return mCachedUrls.TryGetValue(url, out result);
                }
            }

            internal void Set(string url, PlasticUrl value)
            {
                if (mCachedUrls == null)
                    return;

                lock (mCachedUrls)
                {
                    // The first value stored for a URL wins; later Sets for the same key are
                    // ignored.
                    if (mCachedUrls.ContainsKey(url))
                        return;

                    mCachedUrls.Add(url, value);
                }
            }

            public void DisableForTesting()
            {
                // From here on this instance parses every URL afresh.
                mCachedUrls = null;
            }

            Dictionary<string, PlasticUrl> mCachedUrls =
                new Dictionary<string, PlasticUrl>();
        }
    }
}
