/*
 * Runs an external process and gathers its standard output and error on background threads.
 * Process events turn each received line, plus a newline, into bytes and write them into one of
 * two in-memory streams; a null line marks that stream's end. Reader threads decode those streams
 * back into lines and append them to string builders. When a file is named and no duplicate
 * pattern is given, output is copied into the file instead. Callers construct the object, call
 * Start, wait for exit, then call GetOutput and GetError, which first wait for the reader threads;
 * Close releases the process.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.Utils
{
    internal class ProcessWithAsyncReader
    {
        /// <summary>
        /// With bNotOutput set, nothing is redirected and no reader threads or buffers exist, so
        /// GetOutput and GetError return empty strings.
        /// </summary>
        internal ProcessWithAsyncReader(
            string[] command, string path, bool bNotOutput,
            string regexForDuplicates, string outputFile, string input)
        {
            mInput = input;
            mbNoOutput = bNotOutput;
            mProcess = ThreadRunner.GetCommonProcess(command, path);

            if (!mbNoOutput)
            {
                mProcess.StartInfo.UseShellExecute = false;
                mProcess.StartInfo.RedirectStandardOutput = true;
                mProcess.StartInfo.RedirectStandardError = true;
                // Stdin is redirected only when non-empty input text was given; Start writes it
                // and closes the pipe.
                mProcess.StartInfo.RedirectStandardInput = HasInput();

                mMemoryOutput = new BlockingStream();
                mMemoryError = new BlockingStream();

                mOutput = new StringBuilder();
                mError = new StringBuilder();

                mRegexForDuplicates = regexForDuplicates;

                // A duplicate pattern takes priority over an output file, because duplicate
                // checking happens only in the line reader.
                if (mRegexForDuplicates != null
                    || outputFile == null
                    || outputFile == string.Empty)
                {
                    mOutReaderThread = new Thread(ReadOutput);
                }
                else
                {
                    mOutFile = File.CreateText(outputFile);
                    mOutReaderThread = new Thread(ReadToFile);
                }

                // Background threads cannot keep the application alive if a reader never finishes.
                mOutReaderThread.IsBackground = true;

                mErrReaderThread = new Thread(ReadError);
                mErrReaderThread.IsBackground = true;

                mProcess.OutputDataReceived += ReadOutputHandler;
                mProcess.ErrorDataReceived += ReadErrorHandler;
            }
        }

        /// <summary>
        /// Asynchronous line reading must begin after the process starts; the reader threads are
        /// started last and consume what the handlers buffer.
        /// </summary>
        internal void Start()
        {
            mProcess.Start();

            if (!mbNoOutput)
            {
                mProcess.BeginOutputReadLine();
                mProcess.BeginErrorReadLine();
            }

            if (HasInput())
            {
                StreamWriter writer = GetEncodedWriter(mProcess.StandardInput);
                writer.Write(mInput);
                writer.Flush();
                // Closing stdin after writing signals end of input to the child.
                writer.Close();
            }

            if (mOutReaderThread != null)
                mOutReaderThread.Start();

            if (mErrReaderThread != null)
                mErrReaderThread.Start();
        }

        internal int WaitForExit()
        {
            mProcess.WaitForExit();

            return mProcess.ExitCode;
        }

        /// <summary>
        /// Reads ExitCode even if the timeout elapsed before the process ended.
        /// </summary>
        internal int WaitForExit(int milliseconds)
        {
            mProcess.WaitForExit(milliseconds);
            return mProcess.ExitCode;
        }

        internal void Close()
        {
            mProcess.Close();
        }

        /// <summary>
        /// Waits at most 10 seconds for the output reader. Returns empty when output went to a file
        /// or was not captured, null when captured output was empty, else the text.
        /// </summary>
        internal string GetOutput()
        {
            if (mOutReaderThread != null && mOutReaderThread.IsAlive)
                mOutReaderThread.Join(MAX_TIME_WAITING_READERS);

            if (mOutFile != null || mOutput == null)
                return string.Empty;

            return mOutput.Length == 0 ? null : mOutput.ToString();
        }

        /// <summary>
        /// Waits at most 10 seconds for the error reader; returns empty when errors were not
        /// captured.
        /// </summary>
        internal string GetError()
        {
            if (mErrReaderThread != null && mErrReaderThread.IsAlive)
                mErrReaderThread.Join(MAX_TIME_WAITING_READERS);

            if (mError == null)
                return string.Empty;

            return mError.ToString();
        }

        /// <summary>
        /// Re-adds the newline that line-based events strip; empty lines still produce a newline.
        /// </summary>
        void ReadOutputHandler(Object proc, DataReceivedEventArgs outLine)
        {
            if (outLine.Data != null)
            {
                Encoding encoding = Encoding.Default;

                if (!string.IsNullOrEmpty(outLine.Data))
                {
                    byte[] data = encoding.GetBytes(outLine.Data);
                    mMemoryOutput.Write(data, 0, data.Length);
                }

                byte[] dataEnd = encoding.GetBytes(Environment.NewLine);
                mMemoryOutput.Write(dataEnd, 0, dataEnd.Length);
            }
            else
            {
                // Null Data is the end-of-output event, so the buffer is marked ended, letting the
                // reader's ReadLine eventually return null.
                mMemoryOutput.SetEndOfStream();
            }
        }

        void ReadErrorHandler(Object proc, DataReceivedEventArgs outLine)
        {
            if (outLine.Data != null)
            {
                Encoding encoding = Encoding.Default;
                if (!string.IsNullOrEmpty(outLine.Data))
                {
                    byte[] data = encoding.GetBytes(outLine.Data);
                    mMemoryError.Write(data, 0, data.Length);
                }

                byte[] dataEnd = encoding.GetBytes(Environment.NewLine);
                mMemoryError.Write(dataEnd, 0, dataEnd.Length);
            }
            else
            {
                mMemoryError.SetEndOfStream();
            }
        }

        void ReadOutput()
        {
            Read(mOutput, mMemoryOutput, mRegexForDuplicates != null);
        }

        void ReadError()
        {
            Read(mError, mMemoryError, false);
        }

        /// <summary>
        /// Loops until ReadLine reports end of stream; any exception is logged and ends reading,
        /// leaving what was collected so far in the builder.
        /// </summary>
        void Read(StringBuilder builder, BlockingStream stream,
            bool bCheckDuplicates)
        {
            StreamReader reader = GetEncodedReader(stream);

            ArrayList searchForDuplicates = new ArrayList();

            try
            {
                while (ReadLine(builder, reader, bCheckDuplicates, searchForDuplicates))
                    ; // keep reading the standard output while it is opened
            }
            catch (Exception ex)
            {
                mLog.Error("There was an error reading from the proc reader:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns false at end of stream, otherwise stores the line with a newline and returns
        /// true.
        /// </summary>
        bool ReadLine(StringBuilder builder, StreamReader reader,
            bool bCheckDuplicates, ArrayList baseSearchForDuplicates)
        {
            string outLine = null;

            outLine = reader.ReadLine();

            if (outLine == null)
                return false;

            if (bCheckDuplicates)
                CheckForDuplicates(outLine, baseSearchForDuplicates);

            builder.Append(outLine);
            builder.Append(Environment.NewLine);

            return true;
        }

        /// <summary>
        /// Remembers every line matching the pattern; when a matching line appears a second time
        /// the process is killed, and a failure to kill is ignored.
        /// </summary>
        void CheckForDuplicates(string line, ArrayList baseSearchForDuplicates)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(line, mRegexForDuplicates))
            {
                if (baseSearchForDuplicates.Contains(line))
                {
                    try
                    {
                        // end process: there's most probably a login request
                        mProcess.Kill();
                    }
                    catch (Exception)
                    {
                    }
                }

                baseSearchForDuplicates.Add(line);
            }
        }

        StreamReader GetEncodedReader(BlockingStream reader)
        {
            Encoding encoding = GetDefaultEncoding();
            return new StreamReader(reader, encoding);
        }

        StreamWriter GetEncodedWriter(StreamWriter writer)
        {
            Encoding encoding = GetDefaultEncoding();
            return new StreamWriter(writer.BaseStream, encoding);
        }

        /// <summary>
        /// Uses the system default code page on Windows and UTF-8 on other platforms, for both
        /// reading the buffers and writing stdin.
        /// </summary>
        Encoding GetDefaultEncoding()
        {
            if (PlatformIdentifier.IsWindows())
                return Encoding.Default;

            return Encoding.UTF8;
        }

        /// <summary>
        /// Copies decoded output into the file in 1 MB character blocks; the file is closed even if
        /// reading throws.
        /// </summary>
        void ReadToFile()
        {
            try
            {
                StreamReader reader = GetEncodedReader(mMemoryOutput);

                char[] buf = new char[MAX_BUF_SIZE];
                while (true)
                {
                    int lenRead = 0;

                    // A full block means more may be waiting, so reading repeats at once; a short
                    // block ends the burst.
                    do
                    {
                        lenRead = reader.ReadBlock(buf, 0, buf.Length);
                        mOutFile.Write(buf, 0, lenRead);
                    }
                    while (lenRead == MAX_BUF_SIZE);

                    // Zero characters read means the stream has ended; otherwise it sleeps 10 ms
                    // before polling again.
                    if (lenRead == 0)
                        return;

                    Thread.Sleep(10);
                }
            }
            finally
            {
                mOutFile.Close();
            }
        }

        bool HasInput()
        {
            return mInput != null && mInput != string.Empty;
        }

        BlockingStream mMemoryOutput;
        BlockingStream mMemoryError;
        Thread mOutReaderThread;
        Thread mErrReaderThread;
        StringBuilder mOutput;
        StringBuilder mError;
        StreamWriter mOutFile;
        bool mbNoOutput;
        string mRegexForDuplicates;
        Process mProcess;
        string mInput;

        /// <summary>
        /// Compared with the count from ReadBlock, which fills at most buf.Length characters.
        /// </summary>
        const long MAX_BUF_SIZE = 1024 * 1024; // 1 megabyte
        /// <summary>
        /// Milliseconds GetOutput and GetError wait for a reader thread.
        /// </summary>
        const int MAX_TIME_WAITING_READERS = 10000;

        static readonly ILog mLog = LogManager.GetLogger("CmdRunner");
    }
}
