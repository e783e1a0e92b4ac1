/*
 * Executes a trigger command and records its exit code and output for the caller. Run looks at the
 * command: text starting with the web prefix is posted as JSON to the URL that follows, and
 * anything else goes to the platform shell. Both paths block until the command or request ends,
 * then set ExitCode and Output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using Codice.Utils;

using Newtonsoft.Json;

namespace Codice.CM.Server.Triggers
{
    /// <summary>
    /// Runs one trigger command: a shell command line with the block's variables in its
    /// environment and its input on standard input, or, for a "webtrigger URL" command, an HTTP
    /// POST of the same data as JSON.
    /// </summary>
    public class TriggerProcess
    {
        public int ExitCode { get; private set; }
        public string Output { get; private set; }

        public static bool IsWebTrigger(string triggerPath)
        {
            if (string.IsNullOrEmpty(triggerPath))
                return false;

            return triggerPath.TrimStart().StartsWith(
                WEB_TRIGGER_PREFIX, StringComparison.OrdinalIgnoreCase);
        }

        internal static string GetWebTriggerUrl(string triggerPath)
        {
            return triggerPath.TrimStart().Substring(WEB_TRIGGER_PREFIX.Length).Trim();
        }

        internal void Run(
            string command,
            IDictionary<string, string> variables,
            IList input)
        {
            if (IsWebTrigger(command))
            {
                RunWebTrigger(GetWebTriggerUrl(command), variables, input);
                return;
            }

            RunShellCommand(command, variables, input);
        }

        void RunShellCommand(
            string command,
            IDictionary<string, string> variables,
            IList input)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();

            if (PlatformIdentifier.IsWindows())
            {
                startInfo.FileName = "cmd.exe";
                startInfo.ArgumentList.Add("/c");
            }
            else
            {
                startInfo.FileName = "/bin/sh";
                startInfo.ArgumentList.Add("-c");
            }

            // The whole command is one argument after /c or -c, so the shell parses any pipes and
            // redirections in it.
            startInfo.ArgumentList.Add(command);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.CreateNoWindow = true;

            foreach (KeyValuePair<string, string> variable in variables)
                startInfo.Environment[variable.Key] = variable.Value ?? string.Empty;

            using (Process process = Process.Start(startInfo))
            {
                // Both streams are drained in the background before input is written, so a child
                // that fills an output pipe can't stall while this thread still writes to it or
                // waits.
                Task<string> stdout = process.StandardOutput.ReadToEndAsync();
                Task<string> stderr = process.StandardError.ReadToEndAsync();

                try
                {
                    foreach (object line in input)
                        process.StandardInput.WriteLine(line);
                    // Closing standard input gives the command end of file after the last line.
                    process.StandardInput.Close();
                }
                catch (System.IO.IOException)
                {
                    // The command may end without reading its input.
                }

                process.WaitForExit();

                ExitCode = process.ExitCode;
                // Standard output comes first, then standard error, joined without a separator and
                // trimmed.
                Output = (stdout.Result + stderr.Result).Trim();
            }
        }

        void RunWebTrigger(
            string url,
            IDictionary<string, string> variables,
            IList input)
        {
            Dictionary<string, object> payload = new Dictionary<string, object>();
            foreach (KeyValuePair<string, string> variable in variables)
                payload[variable.Key] = variable.Value;
            // The input list goes under INPUT, replacing any variable of that name, as in
            // {"NAME":"value","INPUT":["line1"]}.
            payload["INPUT"] = input;

            string json = JsonConvert.SerializeObject(payload);

            using (StringContent content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = mHttpClient.PostAsync(url, content).Result)
            {
                Output = response.Content.ReadAsStringAsync().Result;
                // A success status maps to exit code 0 and any other to its number, so 404 gives
                // 404.
                ExitCode = response.IsSuccessStatusCode ? 0 : (int)response.StatusCode;
            }
        }

        /// <summary>
        /// One client is shared by every instance, so connections are reused across triggers.
        /// </summary>
        static readonly HttpClient mHttpClient = new HttpClient();

        const string WEB_TRIGGER_PREFIX = "webtrigger ";
    }
}
