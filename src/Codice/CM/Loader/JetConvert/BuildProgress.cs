/*
 * Builds the single status line shown on the console during the upload: the dumper's repository
 * progress, the uploader's blob count and the elapsed time. Each line is written after a carriage
 * return over the previous one. The static mLastLineLength remembers the last length so that a
 * shorter line is padded with spaces to erase leftovers. Every line is then cut to the usable
 * console width.
 */
using System;

namespace Codice.CM.Loader.JetConvert
{
    internal static class BuildProgress
    {
        internal static string For(
            JetToCloudBlobs.Status dumperStatus, int processedUploads, 
            System.Diagnostics.Stopwatch elapsed)
        {
            int maxWidth = ConsoleUtils.GetMaxConsoleWidth(2);

            // A stopped stopwatch is read as the uploader having finished; the caller stops it
            // only after the upload wait returns.
            string text = string.Format("{0} | {1} | Time elapsed: {2:hh\\:mm\\:ss}",
                GetStatusForDumper(dumperStatus),
                GetStatusForUploader(
                    processedUploads, dumperStatus.TotalBlobs, 
                    dumperStatus.HasFinished, !elapsed.IsRunning),
                elapsed.Elapsed);

            text = AddPaddingToCoverPreviousLine(maxWidth, text);

            if (text.Length > maxWidth)
                text = text.Substring(0, maxWidth);

            mLastLineLength = text.Length;

            return text;
        }

        static string GetStatusForDumper(JetToCloudBlobs.Status dumperStatus)
        {
            return string.Format(
                "{0}/{1} repos - {2} {3}",
                dumperStatus.CurrentRepNumber,
                dumperStatus.TotalRepNumber,
                dumperStatus.CurrentPhase,
                dumperStatus.HasFinished ? string.Empty : 
                    string.Format("('{0}' repo)", dumperStatus.CurrentRep));
        }

        static string GetStatusForUploader(
            int processedUploads,
            int totalBlobsCount,
            bool dumperHasFinished,
            bool uploaderHasFinished)
        {
            if (uploaderHasFinished)
                return string.Format("Upload to cloud storage - Finished {0}/{1} blobs",
                    processedUploads, totalBlobsCount);

            // A total of zero means the dumper has not counted any blobs yet. While the dumper
            // still runs, the total keeps growing, hence the Calculating suffix.
            string calculate = totalBlobsCount == 0 ? "Calculating" :
                string.Format("{0}/{1} blobs {2}",
                processedUploads, totalBlobsCount,
                dumperHasFinished ? string.Empty : "(Calculating...)");

            return string.Format(
                "Uploading to cloud storage {0}", calculate);
        }

        static string AddPaddingToCoverPreviousLine(
            int consoleWidth, string message)
        {
            if (message.Length >= mLastLineLength)
                return message;

            // Pads only up to the old length, never past the console: last 60, new 45 and width 78
            // give 15 spaces, while width 50 gives 5.
            int available = Math.Min(mLastLineLength, consoleWidth);
            int padding = available - message.Length;

            if (padding <= 0)
                return message;

            return message + new string(' ', padding);
        }

        static class ConsoleUtils
        {
            internal static int GetMaxConsoleWidth(int padding)
            {
                // Narrow windows fall back to 80: a width of 11 minus padding 2 is 9, which is at
                // most 10, so 80 is used.
                int result = Console.WindowWidth - padding;
                return result <= MIN_CONSOLE_WIDTH ?
                     DEFAULT_CONSOLE_WIDTH : result;
            }

            const int MIN_CONSOLE_WIDTH = 10;
            const int DEFAULT_CONSOLE_WIDTH = 80;
        }

        static int mLastLineLength = 0;
    }
}
