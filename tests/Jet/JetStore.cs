using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

namespace Tests.Jet
{
    /// <summary>
    /// A Jet store in a temp folder, set up as the server sets it up: a jet.conf with the base
    /// path, no db.conf, and the datalayer initialized from them.
    /// </summary>
    internal class JetStore : IDisposable
    {
        internal readonly string JetPath;
        internal readonly SEID Owner = new SEID("jetuser", false);

        internal JetStore()
        {
            mServerDir = Path.Combine(Path.GetTempPath(), "jet-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(mServerDir);

            JetPath = Path.Combine(mServerDir, "jet");
            string jetConf = Path.Combine(mServerDir, "jet.conf");
            File.WriteAllText(jetConf, "basepath=" + JetPath + Environment.NewLine);

            // The code's own testing mode, with the user limit its testing licence sets.
            ServerConf.UnitTesting = true;
            ServerSettings.Get().SetMaxUserNumber(5);

            ServerConf.InitializeForDatalayerTesting(Path.Combine(mServerDir, "db.conf"), jetConf);
            // Reload builds the backend the config files name, whichever one another test left.
            Datalayer.Reload();

            RepositoryStoreFactory.Get().CreateRepositoriesData();
        }

        internal void Reopen()
        {
            Datalayer.CloseAllConnections();
            Datalayer.Initialize();
        }

        /// <summary>
        /// The logical length stored in the header of a storage file.
        /// </summary>
        internal static long GetStoredLength(string filePath)
        {
            using (FileStream stream = new FileStream(
                filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                stream.Seek(sizeof(short), SeekOrigin.Begin);
                return reader.ReadInt64();
            }
        }

        /// <summary>
        /// The format version stored at the start of a storage file.
        /// </summary>
        internal static short GetStoredVersion(string filePath)
        {
            using (FileStream stream = new FileStream(
                filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                return reader.ReadInt16();
            }
        }

        public void Dispose()
        {
            Datalayer.CloseAllConnections();

            try
            {
                Directory.Delete(mServerDir, true);
            }
            catch (IOException)
            {
            }
        }

        readonly string mServerDir;
    }
}
