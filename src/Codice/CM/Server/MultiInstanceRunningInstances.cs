/*
 * Tracks which server instances share a run folder by giving each one a file named after its port
 * and holding a one-byte lock on that file for as long as the instance stays registered. Build
 * creates the folder and the object. RegisterCurrentInstance creates and locks this instance's
 * file, and UnregisterCurrentInstance releases and deletes it. The listing methods probe every
 * other file by trying to take the same lock: if the lock fails, its owner still holds it; if the
 * lock succeeds, the file is stale and is deleted. A single monitor keeps registration and these
 * scans from running at the same time.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;

using Codice.Utils;

namespace Codice.CM.Server
{
    public class MultiInstanceRunningInstances
    {
        public string InstancesFolder { get { return mInstancesFolder; } }

        /// <summary>
        /// Uses the shared run folder and makes sure it exists before returning, so later directory
        /// listings do not fail on a missing folder.
        /// </summary>
        public static MultiInstanceRunningInstances Build()
        {
            MultiInstanceRunningInstances result = new MultiInstanceRunningInstances(
                ShareFolder.Get().GetRunFolder());

            EnsureDirectoryExists.Create(result.mInstancesFolder);

            return result;
        }

        public MultiInstanceRunningInstances(string folder)
        {
            mInstancesFolder = folder;
        }

        /// <summary>
        /// Registering again first releases and deletes the previous file, so this object has at
        /// most one locked port file at a time. A negative port leaves the object unregistered. For
        /// port 8087 the file is &lt;folder&gt;/8087, and byte 0 stays locked until the stream is
        /// released.
        /// </summary>
        public void RegisterCurrentInstance(int port)
        {
            lock (mSyncLock)
            {
                if (mCurrentInstanceStream != null)
                    UnregisterCurrentInstance();

                if (port < 0)
                    return;

                mCurrentInstanceFilePath = Path.Combine(
                    mInstancesFolder, port.ToString());

                mCurrentInstanceStream = BuildInstanceStream(mCurrentInstanceFilePath);
                // This lock is the signal that IsInstanceRunning probes from other processes, and
                // it lasts only while this stream stays open.
                mCurrentInstanceStream.Lock(0, 1);
            }
        }

        /// <summary>
        /// Releases the lock before deleting the file by path. When nothing was ever registered,
        /// the path is null and the delete finds no file to remove.
        /// </summary>
        public void UnregisterCurrentInstance()
        {
            lock (mSyncLock)
            {
                if (mCurrentInstanceStream != null)
                {
                    ReleaseStream(mCurrentInstanceStream);
                    mCurrentInstanceStream = null;
                }

                DeleteInstanceFile(mCurrentInstanceFilePath);
            }
        }

        /// <summary>
        /// Returns a host:port string for every other file whose lock is held. Files that fail the
        /// probe are deleted, including names that don't parse as a port. Example: a locked file
        /// named 9095 yields localhost:9095.
        /// </summary>
        public List<string> GetOtherAvailableServerInstanceUrls()
        {
            // The listing is taken before the monitor is entered, so files created or removed
            // during the scan may be seen as they were at listing time.
            string[] instanceFiles = Directory.GetFiles(mInstancesFolder);

            List<string> instancesUrls = new List<string>();

            lock (mSyncLock)
            {
                foreach (string instanceFilePath in instanceFiles)
                {
                    // This instance's own file is skipped so that it is neither reported nor
                    // deleted.
                    if (IsSamePath(instanceFilePath, mCurrentInstanceFilePath))
                        continue;

                    string instanceUrl;
                    if (TryGetRunningInstanceUrl(instanceFilePath, out instanceUrl))
                        instancesUrls.Add(instanceUrl);
                    else
                        DeleteInstanceFile(instanceFilePath);
                }
            }

            return instancesUrls;
        }

        /// <summary>
        /// Counts this instance plus every other file whose lock is still held, deleting stale
        /// files along the way. With no other files the result is 1.
        /// </summary>
        public int GetRunningInstances()
        {
            string[] instanceFiles = Directory.GetFiles(mInstancesFolder);

            int aliveInstances = 1; // Self instance

            lock (mSyncLock)
            {
                foreach (string instanceFilePath in instanceFiles)
                {
                    // This instance's own file is skipped because the starting value of 1 already
                    // counts it, and it must not be deleted.
                    if (IsSamePath(instanceFilePath, mCurrentInstanceFilePath))
                        continue;

                    bool isAlive = IsInstanceRunning(instanceFilePath);

                    if (isAlive)
                        aliveInstances++;
                    else
                        DeleteInstanceFile(instanceFilePath);
                }
            }

            return aliveInstances;
        }

        /// <summary>
        /// Closes the stream and drops the lock but, unlike UnregisterCurrentInstance, leaves the
        /// file in place, so other instances then see it as stale.
        /// </summary>
        public void ReleaseStreamForTesting()
        {
            lock (mSyncLock)
            {
                if (mCurrentInstanceStream == null)
                    return;

                ReleaseStream(mCurrentInstanceStream);
                mCurrentInstanceStream = null;
            }
        }

        /// <summary>
        /// Any exception, such as a file name that isn't a number, yields false, which makes the
        /// callers delete that file.
        /// </summary>
        static bool TryGetRunningInstanceUrl(string instanceFilePath, out string instanceUrl)
        {
            instanceUrl = null;

            try
            {
                if (!IsInstanceRunning(instanceFilePath))
                    return false;

                int port = ReadPort(instanceFilePath);

                instanceUrl = "localhost:" + port;

                return true;
            }
            catch
            {
                return false;
            }
        }

        static FileStream BuildInstanceStream(string intanceFilePath)
        {
            return new FileStream(
                intanceFilePath, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.Delete | FileShare.ReadWrite);
        }

        /// <summary>
        /// Close runs in the finally block, so the stream is closed even when Unlock throws.
        /// </summary>
        static void ReleaseStream(FileStream stream)
        {
            try
            {
                stream.Unlock(0, 1);
            }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// A failed delete is rethrown only if the file still exists. A file that another process
        /// removed in the meantime is treated as deleted.
        /// </summary>
        static void DeleteInstanceFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return;

                File.Delete(path);
            }
            catch
            {
                if (!File.Exists(path))
                    return;

                throw;
            }
        }

        /// <summary>
        /// Tests liveness by trying to lock byte 0: an IOException from Lock means another holder
        /// has it. If the lock is obtained, it is released at once and the file counts as stale. If
        /// the file cannot be opened at all, the result is whether it still exists: an existing but
        /// unopenable file counts as running, and a vanished one does not.
        /// </summary>
        static bool IsInstanceRunning(string intanceFilePath)
        {
            try
            {
                using (FileStream stream = new FileStream(
                    intanceFilePath, FileMode.Open,
                    FileAccess.ReadWrite, FileShare.Delete | FileShare.ReadWrite))
                {
                    try
                    {
                        stream.Lock(0, 1);
                    }
                    catch (IOException)
                    {
                        // If we cannot acquire the lock it means that someone
                        // else (the running instance) is holding it.
                        return true;
                    }

                    stream.Unlock(0, 1);

                    return false;
                }
            }
            catch
            {
                return File.Exists(intanceFilePath);
            }
        }

        static int ReadPort(string instanceFilePath)
        {
            string fileName = Path.GetFileName(instanceFilePath);

            return int.Parse(fileName);
        }

        /// <summary>
        /// Compares paths ignoring case on Windows and exactly elsewhere. A null current path,
        /// meaning nothing is registered, never matches.
        /// </summary>
        static bool IsSamePath(string instanceFilePath, string currentInstanceFilePath)
        {
            if (currentInstanceFilePath == null)
                return false;

            if (PlatformIdentifier.IsWindows())
                return currentInstanceFilePath.Equals(
                    instanceFilePath, StringComparison.OrdinalIgnoreCase);

            return currentInstanceFilePath.Equals(instanceFilePath, StringComparison.Ordinal);
        }

        volatile string mCurrentInstanceFilePath;
        volatile FileStream mCurrentInstanceStream;

        readonly object mSyncLock = new object();
        readonly string mInstancesFolder;
    }
}
