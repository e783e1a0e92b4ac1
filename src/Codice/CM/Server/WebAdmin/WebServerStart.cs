/*
 * Builds and runs a Kestrel web host on a given port and content root, passing the two feature
 * flags to the startup class T through an in-memory configuration under the same keys Startup
 * reads. Run blocks on RunAsync until the host stops or the token is cancelled. The URL scheme and
 * Kestrel's HTTPS defaults both follow whether GetCertificate yields a certificate. Other helpers
 * read the server's network endpoints and load a PFX certificate for an endpoint, creating it
 * first when it is the default file.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Hosting;

using PlasticPipe.Certificates;

using Codice;
using Codice.LogWrapper;
using Codice.Utils;

using Codice.CM.Server.Configuration;

namespace Codice.CM.Server.WebAdmin
{
    public static class WebServerStart 
    {
        public const string StartWebAdmin = "StartWebAdmin";
        public const string StartCloudRest = "StartCloudRest";

        public static void Run<T>(
            int port,
            string root,
            bool startWebAdmin,
            bool startCloudRest,
            CancellationToken token) where T : class
        {
            // Wait blocks the calling thread, and an exception from the host reaches the caller
            // wrapped in an AggregateException.
            RunAsync<T>(
                port, 
                root, 
                startWebAdmin, 
                startCloudRest, 
                token).Wait();
        }

        public static Task RunAsync<T>(
            int port,
            string root,
            bool startWebAdmin,
            bool startCloudRest,
            CancellationToken token) where T : class
        {
            return BuildWebHost<T>(
                port, 
                root, 
                startWebAdmin, 
                startCloudRest)
                    .RunAsync(token);
        }

        static IWebHost BuildWebHost<T>(
            int port, 
            string root,
            bool startWebAdmin,
            bool startCloudRest) where T : class
        {
            X509Certificate2 certificate = GetCertificate();

            // bool.ToString gives "True" or "False", which Startup reads back with GetValue<bool>.
            var options = new Dictionary<string, string>
            {
                { StartWebAdmin, startWebAdmin.ToString() },
                { StartCloudRest, startCloudRest.ToString() },
            };

            IConfiguration config = new ConfigurationBuilder()
                .AddInMemoryCollection(options)
                .Build();

            return new WebHostBuilder()
                .UseKestrel(opts =>
                {
                    if (certificate != null)
                    {
                        opts.ConfigureHttpsDefaults(https =>
                            https.ServerCertificate = certificate);
                    }
                })
                .UseWebRoot(Path.Combine(root, "wwwroot"))
                .UseContentRoot(root)
                .UseConfiguration(config)
                .UseStartup<T>()
                .UseUrls(GetUrl(port, certificate != null))
                .Build();
        }

        static X509Certificate2 GetCertificate()
        {
            return null;
        }

        static List<Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint> GetPlasticEndpoints()
        {
            string remotingPath = ServerConf.Get().RemotingConfigFile;
            List<Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint> networkEndpoints =
                Configuration.NetworkConfiguration.Load(ServerConf.Get().NetworkConfigFile);

            // The remoting file is converted only when the network configuration gave no endpoints
            // and that file exists; otherwise the loaded list is returned as it is, possibly
            // empty.
            if (networkEndpoints.Count == 0 && File.Exists(remotingPath))
                networkEndpoints = ConvertRemotingToNetwork.FromString(File.ReadAllText(remotingPath));

            return networkEndpoints;
        }

        static X509Certificate2 LoadCertificateFromEndpoint(NetworkConfiguration.EndPoint endpoint)
        {
            if (endpoint == null)            
                return null;

            try
            {
                // An endpoint with no PFX file name falls back to the default file name, and one
                // with no stored password falls back to the default password; a stored password is
                // decrypted before use.
                string pfxPath = SelfSignedCertificate.GetFullPathForPfx(
                    string.IsNullOrEmpty(endpoint.SslPfxFile) ?
                        DEFAULT_SSL_PFX : endpoint.SslPfxFile);

                string password = string.IsNullOrEmpty(endpoint.SslPfxFilePassword) ?
                    DEFAULT_SSL_PASSWORD : CryptoServices.GetDecryptedPassword(endpoint.SslPfxFilePassword);

                if (NeedsToCreateSelfSignedCertificate(pfxPath, password))
                    SelfSignedCertificate.Create(pfxPath);

                return PfxCertificate.Load(pfxPath, password);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Unable to load certificate from '{0}': {1}",
                    endpoint.SslPfxFile, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// An empty path returns true and an existing file returns false; otherwise creation
        /// happens only for the default file name together with the default password, so a missing
        /// custom file is not replaced and the later load fails.
        /// </summary>
        static bool NeedsToCreateSelfSignedCertificate(string certPath, string password) 
        {
            if (string.IsNullOrEmpty(certPath)) 
                return true;

            if (File.Exists(certPath))
                return false;

            // do not create cert if it's a custom one not found on disk
            if (Path.GetFileName(certPath) != DEFAULT_SSL_PFX)
                return false;

            return password == DEFAULT_SSL_PASSWORD;
        }

        static string GetUrl(int port, bool isHttps)
        {
            return string.Format("http{0}://*:{1}",
                isHttps ? "s" : string.Empty,
                port);
        }

        const string DEFAULT_SSL_PFX = "ssl-certificate.pfx";
        const string DEFAULT_SSL_PASSWORD = "PFX_PASSWORD_PLACEHOLDER";

        static readonly ILog mLog = LogManager.GetLogger("WebServerStart");

    }
}
