using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Tests.Loader
{
    /// <summary>
    /// Takes the console over for a test: what is written is kept, and each thread reads the lines
    /// fed to it, as a person would type them.
    /// </summary>
    internal class ConsoleScope : IDisposable
    {
        internal ConsoleScope()
        {
            mPreviousOut = Console.Out;
            mPreviousIn = Console.In;
            mSyncOutput = TextWriter.Synchronized(mOutput);
            Console.SetOut(mSyncOutput);
            Console.SetIn(mInput);
        }

        internal string Output
        {
            // The synchronized writer locks itself on every write.
            get { lock (mSyncOutput) { return mOutput.ToString(); } }
        }

        internal void Feed(Thread reader, string line)
        {
            mInput.Lines(reader.ManagedThreadId).Enqueue(line);
        }

        /// <summary>
        /// False when the output does not hold the text within the time.
        /// </summary>
        internal bool WaitForOutput(string text, int timeoutMs)
        {
            return WaitForOutput(output => output.Contains(text), timeoutMs);
        }

        internal bool WaitForOutput(Func<string, bool> condition, int timeoutMs)
        {
            int start = Environment.TickCount;
            while (!condition(Output))
            {
                if (Environment.TickCount - start > timeoutMs)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            Console.SetOut(mPreviousOut);
            Console.SetIn(mPreviousIn);
        }

        /// <summary>
        /// Peek answers at once (-1 when nothing was fed yet), as the console loops poll it.
        /// </summary>
        class LinesByThread : TextReader
        {
            internal ConcurrentQueue<string> Lines(int threadId)
            {
                return mLines.GetOrAdd(threadId, id => new ConcurrentQueue<string>());
            }

            public override int Peek()
            {
                string line;
                if (!Lines(Thread.CurrentThread.ManagedThreadId).TryPeek(out line))
                    return -1;
                return line.Length > 0 ? line[0] : '\n';
            }

            public override string ReadLine()
            {
                string line;
                while (!Lines(Thread.CurrentThread.ManagedThreadId).TryDequeue(out line))
                    Thread.Sleep(50);
                return line;
            }

            readonly ConcurrentDictionary<int, ConcurrentQueue<string>> mLines =
                new ConcurrentDictionary<int, ConcurrentQueue<string>>();
        }

        readonly StringWriter mOutput = new StringWriter();
        readonly TextWriter mSyncOutput;
        readonly LinesByThread mInput = new LinesByThread();
        readonly TextWriter mPreviousOut;
        readonly TextReader mPreviousIn;
    }
}
