/*
 * Answers the help shell command with one tab-indented line per shell command, printed in the
 * order of the Print calls and followed by status 0. The text is static, so a new command shows up
 * here only once both its constant and its Print call are added.
 */
using System;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    static class HelpCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                printer.Print(FORMAT_GC_INFO);
                printer.Print(FORMAT_PROC_INFO);
                printer.Print(FORMAT_GC);
                printer.Print(FORMAT_GC_COLLECT);
                printer.Print(FORMAT_GC_COMPACT);
                printer.Print(FORMAT_GC_FLAVUR);
                printer.Print(FORMAT_STATS);
                printer.Print(FORMAT_CLEAN_CACHES);
                printer.Print(FORMAT_SHOW_CACHES);
                printer.Print(FORMAT_PERFCOUNTERS);
                printer.Print(FORMAT_METHODLIST);
                printer.Print(FORMAT_CONNS);
                printer.Print(FORMAT_NETPAUSE);
                printer.Print(FORMAT_NETRESTART);
                printer.Print(FORMAT_SHUTDOWN);
                printer.Print(FORMAT_HTOP);
                printer.Print(FORMAT_RELOAD_USERS);
                printer.Print(FORMAT_CREATE_ORGANIZATION);
                printer.Print(FORMAT_BACKUP);
            }
            finally
            {
                printer.WriteCommandResult(STATUS_OK);
            }
        }

        const int STATUS_OK = 0;

        /// <summary>
        /// Each constant starts with a tab and names the command word in quotes, followed by its
        /// arguments where it takes any.
        /// </summary>
        const string FORMAT_GC_INFO = "\t'gcinfo' shows info about garbage collection";
        const string FORMAT_PROC_INFO = "\t'procinfo' shows process info";
        const string FORMAT_GC = "\t'gc' runs garbage collector";
        const string FORMAT_GC_COLLECT = "\t'collect' runs GC.Collect";
        const string FORMAT_GC_COMPACT = "\t'gccompact' runs garbage collector compacting memory";
        const string FORMAT_GC_FLAVUR = "\t'gcflavor' show gc flavor";
        const string FORMAT_STATS = "\t'stats' shows network stats";
        const string FORMAT_CLEAN_CACHES = "\t'cleancaches' cleans all caches";
        const string FORMAT_SHOW_CACHES = "\t'showcaches' shows info about all caches";
        const string FORMAT_PERFCOUNTERS = "\t'perfcounters' shows the available perf counters";
        const string FORMAT_METHODLIST = "\t'showmethodlist' shows active requests";
        const string FORMAT_CONNS = "\t'conns' shows all network connections";
        const string FORMAT_NETPAUSE =
            "\t'netpause' pauses the network connections - current connections are broken and new ones rejected";
        const string FORMAT_NETRESTART = "\t'netrestart' restarts the network connections";
        /// <summary>
        /// Describes the sequence ServerShutdown.PrepareForShutdown follows: pause accepting
        /// connections, then wait for running calls.
        /// </summary>
        const string FORMAT_SHUTDOWN =
            "\t'shutdown' performs a controlled stop, first stops accepting new requests, then waits for all requests to finish";
        const string FORMAT_HTOP = "\t'htop' shows an interactive GUI with performance info. Available for cm shell only)";
        /// <summary>
        /// The optional organization argument is in square brackets, unlike the required ones in
        /// angle brackets below.
        /// </summary>
        const string FORMAT_RELOAD_USERS = "\t'reloadusers [organization]' reload users/groups in the SEIDProvider. Specify an organization name for cloud2 servers";
        /// <summary>
        /// Argument order matches CreateOrganizationCommand's parser: name, then id, then owner.
        /// </summary>
        const string FORMAT_CREATE_ORGANIZATION = "\t'createorganization <org_name> <org_id> <org_owner>' creates a new organization with specified required parameters.";
        /// <summary>
        /// Organization then repository, matching the two positional words BackupCommand parses.
        /// </summary>
        const string FORMAT_BACKUP = "\t'backup organization rep' executes a backup for the given organization and repository (experimental, cloud bucket settings required)";
    }
}
