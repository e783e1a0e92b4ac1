/*
 * Supplies the key that signs and checks tokens, read once from a server-side file and cached for
 * the life of the process. The first call creates the file with a new Guid string when it is
 * missing. Double-checked locking on volatile fields makes concurrent first calls read the file
 * only once.
 */
using System;
using System.IO;

using Codice.CM.Server;

namespace WebAdmin.WebApi.Controllers.Authentication.Storage
{
    internal static class SecretToken
    {
        internal static string Get()
        {
            if (mbInitialized)
                return mSecretKey;

            lock (mLock)
            {
                if (mbInitialized)
                    return mSecretKey;

                string secretKeyFile = Path.Combine(
                    ServerPath.Get(), "webui.secret.conf");

                CreateIfNotExists(secretKeyFile);

                mSecretKey = System.IO.File.ReadAllText(secretKeyFile).Trim();
                mbInitialized = true;

                return mSecretKey;
            }
        }

        static void CreateIfNotExists(string keyFile)
        {
            if (File.Exists(keyFile))
                return;

            File.WriteAllText(keyFile, Guid.NewGuid().ToString());
        }

        static volatile string mSecretKey;
        static volatile bool mbInitialized = false;

        static object mLock = new object();
    }
}
