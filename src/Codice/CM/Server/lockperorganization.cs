using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Server
{
    /// <summary>
    /// Locks are not designed to be reentrant. Releases don't count for the number of releases, rather they just release the lock.
    /// Trying to release the lock more than once will throw an exception because you shouldn't have released it in the first place.
    /// Can be used in both single instance and multi-instance servers.
    /// To use in a multi-instance server all instances must share the locks.
    /// </summary>
    public static class LockPerOrganization
    {
        /// <summary>
        /// Returns the lock to be used, depending on the server we're in, SingleInstance or MultiInstance
        /// </summary>
        public static ILockPerOrganization Build(string name)
        {
            // The choice is made once per call to Build; the returned object keeps its mode even
            // if configuration changes later.
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                return BuildForMultiInstance(name, ShareFolder.Get());
            }

            return BuildForSingleInstance();
        }

        public static ILockPerOrganization BuildForSingleInstance()
        {
            return new StandardLockPerOrganization();
        }

        public static ILockPerOrganization BuildForMultiInstance(string name, ShareFolder shareFolder)
        {
            return new MultiInstanceLockPerOrganization(name, shareFolder);
        }

        class StandardLockPerOrganization : ILockPerOrganization
        {
            /// <summary>
            /// One lock per organization id, created on first use and kept for the life of this
            /// object; entries are never removed.
            /// </summary>
            private readonly Dictionary<uint, ILock> mMultiInstanceLocksCache = new Dictionary<uint, ILock>();

            void ILockPerOrganization.Acquire(uint orgId)
            {
                GetOrBuild(orgId).Acquire();
            }

            void ILockPerOrganization.Release(uint orgId)
            {
                // Release also goes through GetOrBuild, so releasing an organization never
                // acquired creates a fresh lock and releases it.
                GetOrBuild(orgId).Release();
            }

            private ILock GetOrBuild(uint orgId)
            {
                // The dictionary is shared by all threads, so lookup and insert must happen under
                // one lock; otherwise two threads could each build a lock for the same
                // organization and stop excluding each other.
                lock (mMultiInstanceLocksCache)
                {
                    if (!mMultiInstanceLocksCache.TryGetValue(orgId, out var theLock))
                    {
                        theLock = new StandardMemoryLock();
                        mMultiInstanceLocksCache.Add(orgId, theLock);
                    }

                    return theLock;
                }
            }
        }

        class MultiInstanceLockPerOrganization : ILockPerOrganization
        {
            private readonly ShareFolder mShareFolder;
            private readonly string mName;
            private readonly Dictionary<uint, ILock> mMultiInstanceLocksCache = new Dictionary<uint, ILock>();
        
            internal MultiInstanceLockPerOrganization(string name, ShareFolder shareFolder)
            {
                mName = name;
                mShareFolder = shareFolder;
            }

            void ILockPerOrganization.Acquire(uint orgId)
            {
                GetOrBuild(orgId).Acquire();
            }

            void ILockPerOrganization.Release(uint orgId)
            {
                GetOrBuild(orgId).Release();
            }

            /// <summary>
            /// Same cache rule as the single-instance variant: one lock object per organization
            /// within this process, built lazily under the dictionary lock.
            /// </summary>
            private ILock GetOrBuild(uint orgId)
            {
                lock (mMultiInstanceLocksCache)
                {
                    if (!mMultiInstanceLocksCache.TryGetValue(orgId, out var theLock))
                    {
                        // The path comes from the organization id and the name, so every instance
                        // sharing the folder with the same name ends up contending on the same
                        // lock path.
                        theLock = new MultiInstanceLock(mShareFolder.GetOrganizationLockPathForObject(orgId, mName));
                        mMultiInstanceLocksCache.Add(orgId, theLock);
                    }

                    return theLock;
                }
            }
        }
    }
}
