using System;
using System.Diagnostics;
using System.IO;

using Tests.Server;

namespace Tests.Replication
{
    /// <summary>
    /// The entry point of the test assembly. With the argument "server" it starts a TestServer
    /// in this process, writes its port and serves until its input closes: the server keeps its
    /// configuration and datalayer in static state, so a second server needs a process of its own.
    /// Without arguments it does nothing, as the generated entry point of the test SDK.
    /// </summary>
    internal class ServerProcess : IDisposable
    {
        static void Main(string[] args)
        {
            if (args.Length != 1 || args[0] != "server")
                return;

            using (TestServer server = new TestServer())
            {
                Console.WriteLine(PORT + server.Port);
                Console.In.ReadToEnd();
            }
        }

        internal ServerProcess()
        {
            ProcessStartInfo info = new ProcessStartInfo(
                Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet");
            info.ArgumentList.Add(typeof(ServerProcess).Assembly.Location);
            info.ArgumentList.Add("server");
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.UseShellExecute = false;

            mProcess = Process.Start(info);

            string line;
            while ((line = mProcess.StandardOutput.ReadLine()) != null && !line.StartsWith(PORT)) { }
            if (line == null)
                throw new IOException("The server process ended before it listened");
            Port = int.Parse(line.Substring(PORT.Length));
            mProcess.StandardOutput.ReadToEndAsync();
        }

        internal readonly int Port;

        public void Dispose()
        {
            mProcess.StandardInput.Close();
            if (!mProcess.WaitForExit(30000))
                mProcess.Kill();
            mProcess.Dispose();
        }

        readonly Process mProcess;
        const string PORT = "port=";
    }
}
