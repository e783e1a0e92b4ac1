/*
 * Decides whether the proxy accepts a server certificate by matching it against a whitelist file
 * in the server directory. The file is read again on every check. Its lines are trimmed,
 * upper-cased and deduplicated, and blank lines and lines starting with '#' are dropped. A new or
 * changed certificate is accepted without being added to the store when its host name is listed,
 * or when its subject is "CN=" followed by a listed name. Otherwise the certificate is cancelled.
 * A host-name mismatch is allowed only when the server's host name is listed.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;
using PlasticPipe.Certificates;

namespace Codice.CM.PlasticCacheServer
{
    class WhitelistServerCertificateChecker : IChannelCertificateUI
    {
        CertOperationResult IChannelCertificateUI.AcceptNewServerCertificate(PlasticCertInfo serverCertificate)
        {
            if (ShouldAcceptCertificate(serverCertificate))
                return CertOperationResult.DoNotAddToStore;

            return CertOperationResult.Cancel;
        }

        CertOperationResult IChannelCertificateUI.AcceptChangedServerCertificate(PlasticCertInfo serverCertificate)
        {
            if (ShouldAcceptCertificate(serverCertificate))
                return CertOperationResult.DoNotAddToStore;

            return CertOperationResult.Cancel;
        }

        bool IChannelCertificateUI.AcceptInvalidHostname(string certHostname, string serverHostname)
        {
            // A null server host name is passed as null, and the list never holds null entries, so
            // this returns false.
            return ReadWhitelist().Contains(serverHostname?.ToUpperInvariant());
        }

        List<string> ReadWhitelist()
        {
            var list = new List<String>();
            string trustedServersPath = Path.Combine(ServerPath.Get(), TRUSTED_SERVERS_CONF);
            try
            {
                foreach (string listLine in File.ReadAllLines(trustedServersPath))
                {
                    string line = listLine.Trim().ToUpperInvariant();
                    if (IsValidWhitelistLine(line) && !list.Contains(line))
                    {
                        list.Add(line);
                    }
                }
            }
            catch (Exception exception)
            {
                mLog.ErrorFormat("Unable to read server whitelist from file '{0}': {1}", trustedServersPath, exception.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, exception.StackTrace);
            }
            return list;
        }

        bool IsValidWhitelistLine(string line)
        {
            return !string.IsNullOrEmpty(line) && !line.StartsWith(COMMENT_START);
        }

        bool ShouldAcceptCertificate(PlasticCertInfo serverCertificate)
        {
            List<string> whitelist = ReadWhitelist();
            if (whitelist.Count == 0)
                return false;

            // A null certificate host name becomes an empty string, and valid whitelist lines are
            // never empty, so the check falls through to the subject comparison.
            string serverCertificateHostname =
                serverCertificate.Hostname == null ? string.Empty : serverCertificate.Hostname.ToUpperInvariant();
            if (whitelist.Contains(serverCertificateHostname))
                return true;

            string serverCertificateSubject = serverCertificate.Subject.ToUpperInvariant();
            foreach (var whitelistLine in whitelist)
            {
                // The subject must equal "CN=" plus the name exactly; for example, HOST1 matches
                // "CN=HOST1" but not "CN=HOST1, O=X".
                if (COMMON_NAME + whitelistLine == serverCertificateSubject)
                    return true;
            }

            return false;
        }

        const string TRUSTED_SERVERS_CONF = "plasticcached.trustedservers.conf";
        const string COMMENT_START = "#";
        const string COMMON_NAME = "CN=";

        static readonly ILog mLog = LogManager.GetLogger("CertificateChecker");
    }
}
