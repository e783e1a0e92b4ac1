/*
 * Carries a call's context over the network: transaction, machine, organization, security context,
 * credentials, client version strings and import author. Initialize sets all of them. Afterwards
 * transaction, security context, credentials and import author remain settable, and the others are
 * read-only.
 */
using System;

using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public interface ICmCallContextMessage : INetworkMessage
    {
        void SetVersion(byte version);

        void Initialize(
            Guid currentTransaction,
            string machineName,
            string organization,
            CmCallContext.SecurityContext securityCtx,
            Credentials userCredentials,
            string version,
            short fullVersion,
            string importAuthor);

        Guid CurrentTransaction { get; set; }

        CmCallContext.SecurityContext SecurityCtx { get; set; }

        Credentials UserCredentials { get; set; }

        string Organization { get; }

        string MachineName { get; }

        string Version { get; }

        short FullVersion { get; }

        string ImportAuthor { get; set; }
    }
}
