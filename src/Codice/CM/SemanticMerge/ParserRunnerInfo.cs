/*
 * Holds the program and argument string used to start a parser runner.
 */
namespace Codice.CM.SemanticMerge
{
    public class ParserRunnerInfo
    {
        public string VirtualMachine { get; private set; }

        public string Command { get; private set; }

        public ParserRunnerInfo(string virtualMachine, string command)
        {
            VirtualMachine = virtualMachine;
            Command = command;
        }

        /// <summary>
        /// Splits a configuration line with ToolCommandParser; the program becomes VirtualMachine
        /// and the arguments become Command.
        /// </summary>
        public static ParserRunnerInfo FromConfigurationLine(string configurationLine)
        {
            ToolCommand toolCommand = ToolCommandParser.GetToolCommand(configurationLine);
            return new ParserRunnerInfo(toolCommand.Program, toolCommand.Arguments);
        }
    }
}
