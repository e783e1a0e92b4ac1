/*
 * Keeps one UTC timestamp in a file as its tick count. Each Read or Write opens the file, creating
 * it if absent, then holds an in-process lock and a FileMutex lock on the stream around the single
 * read or write of the value. An empty file reads as one second past DateTime.MinValue, a failed
 * read returns DateTime.MinValue, and write failures are logged rather than thrown.
 */
using System;
using System.IO;

using Codice.CM.Common.Serialization;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class FileTimestamp
    {
        readonly string mFilePath;
        readonly object mLock = new object();

        public FileTimestamp(string path)
        {
            mFilePath = path;
        }

        public DateTime Read()
        {
            // the lock isn't necessary, but it's better to prevent read if there's a
            // write in progress in the same process.
            using (var stream = new FileStream(
                mFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                lock (mLock)
                {
                    FileMutex.Lock(stream);
                    try
                    {
                        return ReadDateTime(stream, mFilePath);
                    }
                    finally
                    {
                        FileMutex.UnLock(stream);
                    }
                }
            }
        }

        public void Write(DateTime utcNow)
        {
            lock (mLock)
            {
                using (var stream = new FileStream(
                    mFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // Monitor locks are reentrant, so taking mLock again inside the outer lock
                    // re-enters on the same thread instead of blocking.
                    lock (mLock)
                    {
                        FileMutex.Lock(stream);
                        try
                        {
                            WriteDateTime(stream, utcNow, mFilePath);
                        }
                        finally
                        {
                            FileMutex.UnLock(stream);
                        }
                    }
                }
            }
        }

        static DateTime ReadDateTime(FileStream stream, string filePath)
        {
            // A zero-length file, as OpenOrCreate leaves it on first use, gives MinValue plus one
            // second, which differs from the MinValue returned when the read fails.
            if (stream.Length == 0)
                return DateTime.MinValue.AddSeconds(1);

            PlasticBinaryReader reader = new PlasticBinaryReader(stream);
            try
            {
                // The stored ticks carry no DateTimeKind, so the value is always marked Utc on the
                // way back.
                return new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to read timestamp of file '{0}': {1}",
                    filePath, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", 
                    Environment.NewLine, ex.StackTrace);
                return DateTime.MinValue;
            }
            finally
            {
                reader.Close(true);
            }
        }

        static void WriteDateTime(FileStream stream, DateTime utcNow, string filePath)
        {

            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            try
            {
                // The stream was just opened at offset 0, so the eight bytes overwrite the
                // previous value in place; only Ticks is kept, and Read marks it Utc whatever kind
                // utcNow had.
                writer.WriteInt64(utcNow.Ticks);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to update timestamp of file '{0}' to {1:s}: {2}",
                    filePath, utcNow, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", 
                    Environment.NewLine, ex.StackTrace);
            }
            finally
            {
                writer.Close();
            }
        }

        static ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
