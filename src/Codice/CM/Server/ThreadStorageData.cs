/*
 * Holds one thread's slots: an unnamed value in a field, plus named values in a hashtable that is
 * created only when the first name is stored. A null name always selects the unnamed value.
 * Cleaning a name stores null instead of removing the key, so a cleaned slot reads back as null,
 * the same as one never set.
 */
using System;
using System.Collections;

namespace Codice.CM.Server
{
    class ThreadStorageData
    {
        internal ThreadStorageData(string name, Object data)
        {
            if (name == null)
            {
                mDefaultData = data;
                return;
            }

            mNamedData = new Hashtable();
            mNamedData.Add(name, data);
        }

        internal object GetData(string name)
        {
            if (name == null)
            {
                return mDefaultData;
            }

            if (mNamedData == null)
            {
                return null;
            }

            // An unknown name yields null from the Hashtable indexer.
            return mNamedData[name];
        }

        internal void SetData(string name, Object data)
        {
            if (name == null)
            {
                mDefaultData = data;
                return;
            }

            if (mNamedData == null)
            {
                mNamedData = new Hashtable();
            }

            mNamedData[name] = data;
        }

        internal void Clean(string name)
        {
            if (name == null)
            {
                mDefaultData = null;
                return;
            }

            if (mNamedData != null && mNamedData.Contains(name))
            {
                mNamedData[name] = null;
            }
        }

        private Object mDefaultData;
        private Hashtable mNamedData;
    }
}
