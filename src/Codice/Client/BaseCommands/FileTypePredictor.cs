/*
 * Guesses whether a file is binary by reading it through an 8192-byte pooled buffer and
 * BinaryStreamDetector, timing each call under timerIsBinaryTypePredictor.
 */
using System;
using System.IO;

using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.Client.BaseCommands
{
    internal static class FileTypePredictor
    {
        internal static bool IsBinary(string filePath)
        {
            int timesStarted = Environment.TickCount;
            var buffer = FlexibleBufferPool.Shared.
                TakeBufferUsingConfiguredWaitTime(8192);
            try
            {
                using (var fileStream = File.Open(
                           filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return BinaryStreamDetector.IsBinary(fileStream, buffer);
                }
            }
            catch {
                // Any failure, such as a file that cannot be opened, counts as binary.
                return true;
            }
            finally {
                // This runs on every path, so the buffer goes back to the pool and the timer is
                // recorded even after an error.
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerIsBinaryTypePredictor, timesStarted);
            }
        }
    }
}
