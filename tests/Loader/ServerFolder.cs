using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Server;

namespace Tests.Loader
{
    /// <summary>
    /// The configuration files of the folder the server reads them from (the folder of the server
    /// assembly). They are saved when the scope opens and put back when it closes, so a test leaves
    /// the folder as it found it.
    /// </summary>
    internal class ServerFolder : IDisposable
    {
        internal ServerFolder()
        {
            Tests.Server.TestServer.ResetAuditLog();
            foreach (string name in FILES)
            {
                string path = PathOf(name);
                mSaved[name] = File.Exists(path) ? File.ReadAllBytes(path) : null;
                File.Delete(path);
            }
        }

        internal static string PathOf(string name)
        {
            return Path.Combine(ServerPath.Get(), name);
        }

        public void Dispose()
        {
            foreach (KeyValuePair<string, byte[]> saved in mSaved)
            {
                if (saved.Value == null)
                    File.Delete(PathOf(saved.Key));
                else
                    File.WriteAllBytes(PathOf(saved.Key), saved.Value);
            }
        }

        readonly Dictionary<string, byte[]> mSaved = new Dictionary<string, byte[]>();

        static readonly string[] FILES = new string[] {
            "server.conf", "network.conf", "remoting.conf", "jet.conf", "db.conf",
            "users.conf", "groups.conf", "webadmin.conf", "plasticd.lic", "plasticd.token.lic" };
    }
}
