/*
 * Exchanges command lines with another process through two files: this side reads commands from
 * the input file and appends replies to the output file, one serialized Line per text line. Create
 * opens both files and skips every input line stamped at or before the start-up time. It buffers
 * the first newer line in mFirstLine, which ReadLine and NewLine return before reading further.
 * LineParser converts between Line objects and the text form 'id date time command extra'.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.Server.WatchDog
{
    public class ProcessChannel : IDisposable
    {
        public class Line
        {
            public string Id;
            public DateTime Timestamp;
            public string Command;
            public string ExtraInfo;

            public Line() {}

            /// <summary>
            /// Creates an outgoing line with a fresh GUID id and the local time. Replies to a
            /// request use the parameterless constructor instead, so they can copy the request's
            /// id.
            /// </summary>
            public Line(string command, string extraInfo)
            {
                Id = Guid.NewGuid().ToString();
                Timestamp = DateTime.Now;
                Command = command;
                ExtraInfo = extraInfo;
            }
        }

        public static class LineParser
        {
            /// <summary>
            /// Returns null for an empty line, for fewer than four space-separated tokens, or for a
            /// date or time that does not parse; every case except the empty one is logged as a
            /// warning.
            /// </summary>
            public static Line Deserialize(string line)
            {
                if (string.IsNullOrEmpty(line))
                    return null;

                string[] parameters =
                    line.Split(mSeparators, StringSplitOptions.RemoveEmptyEntries);

                if (parameters.Length < MINIMUM_PARAMETERS)
                {
                    Logger.Warn("Too few parameters in line '{0}'.", line);
                    return null;
                }

                DateTime date;
                if (!DateTime.TryParse(parameters[ID_DATE], out date))
                {
                    Logger.Warn("Invalid date format for parameter '{0}' in line '{1}'.",
                        parameters[ID_DATE], line);
                    return null;
                }

                DateTime time;
                if (!DateTime.TryParse(parameters[ID_TIME], out time))
                {
                    Logger.Warn("Invalid time format for parameter '{0}' in line '{1}'.",
                        parameters[ID_TIME], line);
                    return null;
                }

                return new Line()
                {
                    Id = parameters[ID_ID],
                    Timestamp = date.Add(time.TimeOfDay),
                    Command = parameters[ID_COMMAND],
                    ExtraInfo = GetExtraInfo(parameters[ID_COMMAND], line)
                };
            }

            /// <summary>
            /// A null line serializes to an empty string; a null ExtraInfo is joined as empty,
            /// leaving a trailing space after the command.
            /// </summary>
            public static string Serialize(Line line)
            {
                if (line == null)
                    return string.Empty;

                return string.Join(WHITESPACE, new[] { line.Id,
                    line.Timestamp.ToString(DATE_FORMAT),
                    line.Timestamp.ToString(TIME_FORMAT),
                    line.Command,
                    line.ExtraInfo });
            }

            /// <summary>
            /// Takes everything after the first occurrence of the command text plus one separator
            /// character. For 'id D T backup org rep' with command 'backup' it returns 'org rep'.
            /// When the line ends at the command, the start index passes the length and an empty
            /// string is returned.
            /// </summary>
            static string GetExtraInfo(string command, string line)
            {
                int commandIdx = line.IndexOf(command);
                int extraInfoIndex = commandIdx + command.Length + 1;

                if (extraInfoIndex > line.Length)
                    return string.Empty;

                return line.Substring(extraInfoIndex);
            }

            const string WHITESPACE = " ";

            const int MINIMUM_PARAMETERS = 4;

            const int ID_ID = 0;
            const int ID_DATE = 1;
            const int ID_TIME = 2;
            const int ID_COMMAND = 3;

            const string DATE_FORMAT = "yyyy-MM-dd";
            const string TIME_FORMAT = "HH:mm:ss.fff";

            static readonly string[] mSeparators = new string[] { WHITESPACE };
        }

        public string InputPath
        {
            get { return mInputFilePath; }
        }

        public string OutputPath
        {
            get { return mOutputFilePath; }
        }

        public bool IsClosed { get { return mbIsClosed; } }

        /// <summary>
        /// Logs the error and returns null instead of throwing when either file cannot be opened;
        /// the watchdog threads' Start methods treat a null channel as nothing to run.
        /// </summary>
        public static ProcessChannel Create(
            DateTime startUpTime,
            string input, string output)
        {
            try
            {
                EnsureParentExists(input);
                EnsureParentExists(output);

                // The input is opened read-only but shared for writing, so the other process can
                // keep appending commands while this one reads.
                FileStream fsInput = new FileStream(
                    input, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);

                // Replies are appended after whatever the output file already holds, and other
                // readers may open it while it is being written.
                FileStream fsOutput = new FileStream(
                    output, FileMode.Append, FileAccess.Write, FileShare.Read);

                ProcessChannel channel = new ProcessChannel(fsInput, fsOutput);
                // Skipping stops at the first line newer than startUpTime, so commands left from
                // earlier runs are never returned to callers.
                channel.SkipUntil(startUpTime);
                return channel;
            }
            catch(Exception ex)
            {
                Logger.Error("Unable to open channel: {0}", ex.Message);
                Logger.Debug("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        ProcessChannel(FileStream input, FileStream output)
        {
            mInputFilePath = input.Name;
            mInputFile = new StreamReader(input);

            mOutputFilePath = output.Name;
            mOutputFile = new StreamWriter(output);
        }

        public void Dispose()
        {
            if (mbIsClosed)
                return;

            mInputFile.Close();
            mOutputFile.Close();
            mbIsClosed = true;
        }

        public Line ReadLine()
        {
            if (mFirstLine != null)
            {
                Line line = mFirstLine;
                mFirstLine = null;
                return line;
            }

            return LineParser.Deserialize(mInputFile.ReadLine());
        }

        /// <summary>
        /// A true result does not promise a parsed Line, because malformed text makes ReadLine
        /// return null.
        /// </summary>
        public bool NewLine()
        {
            if (mFirstLine != null)
                return true;

            return !mInputFile.EndOfStream;
        }

        /// <summary>
        /// Flushing after each line lets the other process see the reply at once.
        /// </summary>
        public void WriteLine(Line line)
        {
            mOutputFile.WriteLine(LineParser.Serialize(line));
            mOutputFile.Flush();
        }

        void SkipUntil(DateTime timestamp)
        {
            while (NewLine())
            {
                Line line = ReadLine();
                if (line != null && line.Timestamp > timestamp)
                {
                    mFirstLine = line;
                    break;
                }
            }
        }

        /// <summary>
        /// Failure to create the directory is logged, not thrown; the FileStream opened afterwards
        /// then fails and Create returns null.
        /// </summary>
        static void EnsureParentExists(string path)
        {
            string parent = Path.GetDirectoryName(path);
            if (Directory.Exists(parent))
                return;

            try
            {
                Directory.CreateDirectory(parent);
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to create directory '{0}': {1}",
                    parent, ex.Message);
                Logger.Error("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }
        }

        StreamReader mInputFile;
        string mInputFilePath;
        string mOutputFilePath;
        bool mbIsClosed;
        StreamWriter mOutputFile;
        Line mFirstLine;
    }
}
