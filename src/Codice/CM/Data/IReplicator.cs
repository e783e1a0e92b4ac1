/*
 * Controls one replication package: create it, read it back in chunks by offset and size or as a
 * file, check its status, and cancel it.
 */
using Codice.CM.Common.Replication;

namespace Codice.CM.Data
{
    public interface IReplicator
    {
        bool IsLastSegment();

        ReplicationStatus GetStatus();

        void Cancel();

        void WaitForCancel();

        void CreatePackage();

        byte[] GetPackage(long offset, int size);

        string GetPackageFile();

        /// <summary>
        /// IReplicator does not extend IDisposable, so a variable of this type cannot go in a using
        /// statement, and Dispose must be called explicitly.
        /// </summary>
        void Dispose();
    }
}
