/*
 * Resolves host names to one IPv4 address and caches the result per host name, ignoring case. It
 * also defines a default socket timeout and a SocketException subtype that carries a readable
 * message. Resolve serves cached addresses and otherwise resolves outside the lock, so a slow DNS
 * lookup doesn't block other hosts, and two threads may resolve the same host at once. IpChanged
 * resolves an already cached host again and replaces the cached address when it differs.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace PlasticPipe.Client
{
    public sealed class DefaultSocketConnectionTimeout { public const int Milliseconds = 3000; }

    public class DnsResolveNameToIp
    {
        /// <summary>
        /// Keeps the SocketError code through the base constructor while Message returns the custom
        /// text.
        /// </summary>
        public class PlasticDnsSocketException : SocketException
        {
            internal PlasticDnsSocketException(string message, SocketError error) : base((int)error)
            {
                mMessage = message;
            }

            string mMessage;

            public override string Message
            {
                get { return mMessage; }
            }
        }

        /// <summary>
        /// Failed resolutions throw and are not cached, so the next call for that host tries DNS
        /// again.
        /// </summary>
        public IPAddress Resolve(string host)
        {
            IPAddress ret;

            lock (mResolved)
            {
                if (mResolved.TryGetValue(host, out ret))
                    return ret;
            }

            ret = DoResolve(host);

            lock (mResolved)
            {
                // If another thread stored this host first, its entry is kept, though this call
                // still returns its own result.
                if (!mResolved.ContainsKey(host))
                    mResolved.Add(host, ret);
            }

            return ret;
        }

        /// <summary>
        /// Returns false for a host never resolved, for a DNS socket failure (logged), or when the
        /// address is unchanged. Other exceptions from DoResolve, such as a host with no IPv4
        /// address, reach the caller.
        /// </summary>
        public bool IpChanged(string host)
        {
            IPAddress previousIp;

            lock (mResolved)
            {
                if (!mResolved.TryGetValue(host, out previousIp))
                    return false;
            }

            IPAddress currentIp;

            try
            {
                currentIp = DoResolve(host);
            } catch(PlasticDnsSocketException ex)
            {
                mLog.WarnFormat("Can't resolve again DNS for host {0}. {1}", host, ex.Message);
                return false;
            }

            if (currentIp.Equals(previousIp))
                return false;

            lock(mResolved)
            {
                mResolved[host] = currentIp;
            }

            return true;
        }

        /// <summary>
        /// An IP literal, IPv6 included, is returned as parsed with no DNS query. A name is looked
        /// up with Dns.GetHostEntry and the first IPv4 address in the list is taken, so a host with
        /// only IPv6 addresses throws.
        /// </summary>
        static IPAddress DoResolve(string host)
        {
            IPAddress ret;
            if (IPAddress.TryParse(host, out ret))
                return ret;

            // TickCount is used only to log the elapsed milliseconds.
            int start = Environment.TickCount;

            IPHostEntry ipHostInfo;
            try
            {
                ipHostInfo = Dns.GetHostEntry(host);
            }
            catch (SocketException sockexc)
            {
                mLog.ErrorFormat("Can't obtain DNS entry for {0}. {1}", host, sockexc.Message);
                throw new PlasticDnsSocketException(
                    string.Format("Can't resolve DNS entry for {0}", host), sockexc.SocketErrorCode);
            }

            if (ipHostInfo.AddressList.Length == 0)
                throw new Exception("Can't get an IP for" + host);

            foreach(IPAddress ipAddress in ipHostInfo.AddressList)
            {
                // Always IPv4 for now
                if(ipAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    ret = ipAddress;
                    break;
                }
            }

            mLog.DebugFormat("DNS resolve {0} -> {1} took {2} ms",
                host, ret, Environment.TickCount - start);

            if (ret == null)
                throw new Exception("Can't get a valid IP for " + host);

            return ret;
        }

        static readonly ILog mLog = LogManager.GetLogger("ConnectionCreator");
        Dictionary<string, IPAddress> mResolved =
            new Dictionary<string, IPAddress>(StringComparer.OrdinalIgnoreCase);
    }
}
