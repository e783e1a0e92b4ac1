/*
 * Appends audit lines that are linked by hashes to one file, and reads the file's last line back.
 * Log opens the file with OpenLog, which returns the hash of the last stored line so the next
 * entry can chain to it. It then writes signed lines with SaveEntry and releases the file with
 * CloseLog; a lock guards the shared writing stream. SimpleLogEntry splits a stored line into its
 * hash and the rest, and rechecks that line against the previous hash.
 */
using System.IO;
using System.Text;

namespace Codice.Audit
{
    public class FileLoggerBackend
    {
        /// <summary>
        /// Returns null when the stream is already open, so only a call that really opens the file
        /// yields the tail hash. An empty file gives an empty string.
        /// </summary>
        public string OpenLog(string logFile)
        {
            lock (mWriterLock)
            {
                if (mWriter != null)
                    return null;

                // Allow other apps to read the file.
                mWriter = new FileStream(
                    logFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);

                // Reading the tail through the stream gives the chain its starting hash before
                // anything is written, and leaves it at the end for the appends.
                return GetLastHash();
            }
        }

        public void CloseLog()
        {
            lock (mWriterLock)
            {
                if (mWriter == null)
                    return;

                mWriter.Close();
                mWriter = null;
            }
        }

        /// <summary>
        /// Expects OpenLog to have run. Each entry becomes one UTF-8 line ending in CRLF, which the
        /// tail reader and the line-by-line validation both split on.
        /// </summary>
        public void SaveEntry(LogEntry entry)
        {
            lock (mWriterLock)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(entry.HashedEntry + "\r\n");
                mWriter.Write(bytes, 0, bytes.Length);
            }
        }

        public static string GetLastEntry(string logFile)
        {
            return GetLastLogLine(logFile);
        }

        public static string GetLastLogLine(string logFile)
        {
            // FileShare.ReadWrite is needed because the logger may already hold the file open for
            // writing.
            using (FileStream fs = new FileStream(logFile,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return GetLastLine(fs);
            }
        }

        string GetLastHash()
        {
            string lastLine = GetLastLine(mWriter);

            // An empty tail contains no space, so Parse yields null and the chain restarts from an
            // empty hash.
            SimpleLogEntry currentEntry = SimpleLogEntry.Parse(lastLine);

            if (currentEntry == null)
                return string.Empty;

            return currentEntry.Hash;
        }

        static string GetLastLine(FileStream writer)
        {
            long iLength = writer.Length;

            if (iLength == 0)
                return string.Empty;

            // Only the last 1023 bytes are read. For a 5000-byte file the seek lands at offset
            // 3977, so a last line longer than the tail cannot be recovered.
            if (iLength > MAX_LAST_LINE)
                iLength = MAX_LAST_LINE;

            writer.Seek(-iLength, SeekOrigin.End);

            byte[] bytes = new byte[iLength];

            int numBytesRead = writer.Read(bytes, 0, bytes.Length);
            writer.Seek(0, SeekOrigin.End);

            string text = Encoding.UTF8.GetString(
                bytes, 0, numBytesRead);

            // Trailing breaks are dropped first, so the search below finds the break before the
            // last line rather than the last line's own terminator.
            text = text.TrimEnd(new[] { '\r', '\n' });

            int iLastBreak = text.LastIndexOfAny(new[] { '\r', '\n' });

            // With no break left in the tail, a tail that is the whole file holds just one entry,
            // which is the last line; a cut tail yields empty and no hash is recovered.
            if (iLastBreak == -1)
                return iLength == writer.Length ? text : string.Empty;

            return text.Substring(iLastBreak + 1);
        }

        object mWriterLock = new object();

        FileStream mWriter;

        const int MAX_LAST_LINE = 1023;
    }

    public class SimpleLogEntry
    {
        public string Hash;
        public string Content;

        public static SimpleLogEntry Parse(string entryString)
        {
            SimpleLogEntry result = new SimpleLogEntry();

            // Splits at the first space only. Base64 hashes contain no spaces, so the remainder
            // keeps its own spaces; a line with no space gives null.
            string[] entryItems = entryString.Split(new[] { ' ' }, 2);

            if (entryItems.Length != 2)
                return null;

            result.Hash = entryItems[0];
            result.Content = entryItems[1];
            return result;
        }

        public static bool IsValid(ref string previousHash, string entryString)
        {
            SimpleLogEntry entry = SimpleLogEntry.Parse(entryString);

            // Rebuilds the text that Sign hashed. For the first line previousHash is empty, which
            // gives a leading space, just as GetEntryString does with an empty hash.
            string validationString = string.Format("{0} {1}",
                previousHash, entry.Content);

            string hash = LogEntry.GetHashForString(validationString);

            previousHash = entry.Hash;

            return hash == entry.Hash;
        }
    }
}
