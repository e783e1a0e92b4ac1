/*
 * Packs a negotiation command into one byte. The low seven bits hold the Command, and the high bit
 * 0x80 marks the step that ends negotiation. SetFinishFlag sets that bit, IsDone tests it and
 * GetCommand strips it off.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public static class NegotiationCommand
    {
        public enum Command : byte {
            NoCommand,
            Error,
            MaxVersionSupportedByServer,
            SupportsCommand,
            ClientPleaseStartSsl,
            ServerActivateRetryWrite,
            ClientPleaseStartLz4,
            Ok,
            /// <summary>
            /// Shares the value 7 with Ok, so GetCommand returns the same value for both names.
            /// </summary>
            ServerActivateZip = Ok,
        };

        private const byte OK_DONE_NEGOTIATION_COMMAND = 0x80;
        private const byte CLEAN_OK_DONE = 0x7f;

        public static bool IsDone(byte command)
        {
            return ((command & OK_DONE_NEGOTIATION_COMMAND) == OK_DONE_NEGOTIATION_COMMAND);
        }

        public static Command GetCommand(byte command)
        {
            byte cleanFinishCommand = (byte)(command & CLEAN_OK_DONE);
            return (Command)cleanFinishCommand;
        }

        public static bool IsValid(byte command)
        {
            if (command < 0)
                return false;

            if (command > (byte)Command.ServerActivateRetryWrite)
                return false;

            return true;
        }

        public static byte SetFinishFlag(Command cmd)
        {
            // For example, Ok (7) gives 0x87; IsDone(0x87) is true and GetCommand(0x87) returns 7.
            return (byte)(OK_DONE_NEGOTIATION_COMMAND | ((byte)cmd));
        }
    }
}
