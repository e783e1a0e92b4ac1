/*
 * Declares the bit-flag options for a check-in and the stages a check-in can report. It also
 * declares the contract for a check-in operation, which is run with parameters, can be cancelled,
 * and reports its current status through GetCheckinStatus.
 */
using System;

using Codice.Client.BaseCommands;
using Codice.Client.Common.Threading;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Client.Commands.TransformerRule;
using Codice.Client.Commands.Mount;
using Codice.LogWrapper;

namespace Codice.Client.Commands.CheckIn
{
    /// <summary>
    /// Each value is a distinct bit, so options combine with bitwise OR. For example, Forced |
    /// Recurse is 1 + 32 = 33.
    /// </summary>
    [Flags]
    public enum CheckinFlags
    {
        None = 0,
        Forced = 1,
        ForceKeepWritable = 2,
        ProcessSymlinks = 8,
        Full = 16,
        Recurse = 32,
        MachineReadable = 64,
        Silent = 128,
        Shelve = 256,
    }

    public enum EnumCheckinStatus
    {
        eciStarting,
        eciGeneratingData,
        eciValidating,
        eciUploading,
        eciConfirming,
        eciRestoringFilePermissions,
        eciCancelling,
        eciFinished,
        eciPreStart
    }

    public interface ICheckinOperation
    {
        CheckinResult Run(CheckinParams checkinParams);

        void Cancel();

        CheckinStatus GetCheckinStatus();
    }
}
