/*
 * Prepares, without starting, a windowless process whose input, output and error streams are all
 * redirected, so the caller can talk to it through pipes.
 */
using System.Diagnostics;
using Codice.Utils;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// ProcessBuilder
    /// </summary>
    internal static class ProcessBuilder
    {
        internal static Process Build (
            string cmd,
            string workingdir,
            string arguments)
        {
            Process process = new Process ();

            process.StartInfo.FileName = cmd;
            process.StartInfo.WorkingDirectory = workingdir;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardError = true;
            // Stream redirection requires shell execution to be off.
            process.StartInfo.UseShellExecute = false;
            // MONO_PATH is emptied for the child, so it does not take the parent's Mono assembly
            // search path.
            process.StartInfo.EnvironmentVariables ["MONO_PATH"] = string.Empty;

            return process;
        }
    }
}
