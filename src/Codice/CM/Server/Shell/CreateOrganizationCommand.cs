/*
 * Creates an organization with a caller-chosen numeric id from a shell command of the form name,
 * id, owner. Arguments are checked before the try block, so bad input prints the usage text with
 * status 1 without calling CreateOrganization. An exception from creation prints its message with
 * status 1, and success prints OK with status 0.
 */
using System;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal class CreateOrganizationCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);

            // Splits on tabs and spaces and ignores runs of them; for example 'org1 42 owner1'
            // yields name org1, id 42 and owner owner1.
            string[] args = line.ExtraInfo.Trim().Split(
                new char[] { '\t', ' ' },
                StringSplitOptions.RemoveEmptyEntries);

            uint orgId;
            if (args.Length != PARAMETERS ||
                !uint.TryParse(args[ID], out orgId))
            {
                printer.Print(USAGE);
                printer.WriteCommandResult(STATUS_ERROR);
                return;
            }

            string orgName = args[NAME];
            string orgOwner = args[OWNER];

            try
            {
                CreateOrganization.WithId(orgId, orgName, orgOwner);
                printer.Print(OK);
                printer.WriteCommandResult(STATUS_OK);
            }
            catch (Exception ex)
            {
                printer.Print(ERROR + ex.Message);
                printer.WriteCommandResult(STATUS_ERROR);
            }
        }

        const int STATUS_OK = 0;
        const int STATUS_ERROR = 1;

        const int PARAMETERS = 3;

        const int NAME = 0;
        const int ID = 1;
        const int OWNER = 2;

        const string OK = "OK";
        const string ERROR = "Error: ";

        const string USAGE = "FAILED. Usage: createorganization <NAME> <ID> <OWNER>";
    }
}
