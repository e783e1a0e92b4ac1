/*
 * Pairs a lock server name with its rules; both are set once in the constructor and exposed only
 * through read-only properties.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class LockRule
    {
        public LockRule(string lockServer, string rules)
        {
            mLockServer = lockServer;
            mRules = rules;
        }

        public string LockServer
        {
            get { return mLockServer; }
        }

        public string Rules
        {
            get { return mRules; }
        }

        string mLockServer;
        string mRules;
    }
}
