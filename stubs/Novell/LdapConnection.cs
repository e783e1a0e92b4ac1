// Stands in for Novell.Directory.Ldap.LdapConnection (Novell LDAP client API, not served by any
// registry). Only the members the LDAP provider calls; the work is handed on to
// System.DirectoryServices.Protocols.
using System;
using System.Net;
using System.Net.Sockets;

using Protocols = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    /// <summary>
    /// A connection to one LDAP server: Connect opens it, Bind authenticates it, Search reads
    /// entries under a base DN.
    /// </summary>
    public class LdapConnection
    {
        public const int SCOPE_SUB = 2;
        public const int SECURE_PORT = 636;

        public bool SecureSocketLayer { get; set; }

        public bool Connected { get { return mConnection != null; } }

        /// <summary>
        /// True after a bind with a DN; an anonymous bind leaves it false, as in the Novell API.
        /// </summary>
        public bool Bound { get { return mbBound; } }

        /// <summary>
        /// Opens a socket to the server so an unreachable host fails here, as it does in the
        /// Novell API; the LDAP session itself is set up on the first bind.
        /// </summary>
        public void Connect(string host, int port)
        {
            Disconnect();

            try
            {
                using (TcpClient probe = new TcpClient())
                    probe.Connect(host, port);
            }
            catch (SocketException e)
            {
                throw new LdapException(e.Message, LdapException.CONNECT_ERROR, null, e);
            }

            Protocols.LdapConnection conn = new Protocols.LdapConnection(
                new Protocols.LdapDirectoryIdentifier(host, port, true, false));
            conn.SessionOptions.ProtocolVersion = 3;
            conn.SessionOptions.SecureSocketLayer = SecureSocketLayer;
            conn.SessionOptions.ReferralChasing = Protocols.ReferralChasingOptions.None;

            mConnection = conn;
        }

        /// <summary>
        /// A null DN binds anonymously; otherwise a simple bind with the DN and password.
        /// </summary>
        public void Bind(string dn, string passwd, LdapConstraints cons)
        {
            Protocols.LdapConnection conn = GetConnection();

            mbBound = false;

            ApplyTimeLimit(conn, cons);

            try
            {
                if (string.IsNullOrEmpty(dn))
                {
                    conn.Credential = null;
                    conn.AuthType = Protocols.AuthType.Anonymous;
                    conn.Bind();
                }
                else
                {
                    conn.AuthType = Protocols.AuthType.Basic;
                    conn.Bind(new NetworkCredential(dn, passwd ?? string.Empty));
                }
            }
            catch (Exception e)
            {
                throw LdapException.From(e);
            }

            mbBound = !string.IsNullOrEmpty(dn);
        }

        /// <summary>
        /// Runs the search and returns its entries; a referral or an error the server sent after
        /// some entries is thrown by Next when it is reached, as in the Novell API.
        /// </summary>
        public ILdapSearchResults Search(
            string searchBase, int scope, string filter, string[] attrs,
            bool typesOnly, LdapSearchConstraints cons)
        {
            Protocols.LdapConnection conn = GetConnection();

            Protocols.SearchRequest request = new Protocols.SearchRequest(
                searchBase, filter, (Protocols.SearchScope)scope, attrs);
            request.TypesOnly = typesOnly;

            if (cons != null)
            {
                request.SizeLimit = cons.MaxResults;
                if (cons.TimeLimit > 0)
                    request.TimeLimit = TimeSpan.FromMilliseconds(cons.TimeLimit);
            }

            ApplyTimeLimit(conn, cons);

            try
            {
                return new LdapSearchResults(
                    (Protocols.SearchResponse)conn.SendRequest(request), null);
            }
            catch (Protocols.DirectoryOperationException e)
            {
                return new LdapSearchResults(
                    e.Response as Protocols.SearchResponse, LdapException.From(e));
            }
            catch (Exception e)
            {
                throw LdapException.From(e);
            }
        }

        public void Disconnect()
        {
            if (mConnection == null)
                return;

            mConnection.Dispose();
            mConnection = null;
            mbBound = false;
        }

        Protocols.LdapConnection GetConnection()
        {
            if (mConnection == null)
                throw new LdapException("Not connected", LdapException.CONNECT_ERROR, null);

            return mConnection;
        }

        static void ApplyTimeLimit(Protocols.LdapConnection conn, LdapConstraints cons)
        {
            if (cons != null && cons.TimeLimit > 0)
                conn.Timeout = TimeSpan.FromMilliseconds(cons.TimeLimit);
        }

        Protocols.LdapConnection mConnection;
        bool mbBound;
    }
}
