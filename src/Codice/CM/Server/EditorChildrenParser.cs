/*
 * Parses a space-separated text command that adds or removes a directory child, exposing the
 * parsed fields as read-only properties. The constructor chooses the add or remove form by the
 * query's leading text, splits it on spaces and, only when the token count matches that form,
 * reads each token through a helper for its prefix. Any query of another shape keeps the defaults:
 * IsAdd false, both ids -1, an empty name and fsprotection -2.
 */
namespace Codice.CM.Server
{
    public class EditorChildrenParser
    {
        public bool IsAdd
        {
            get { return mbIsAdd; }
        }

        public long RevId
        {
            get { return mRevId; }
        }

        public long DirRevId
        {
            get { return mDirRevId; }
        }

        public string Name
        {
            get { return mName; }
        }

        public int FsProtection
        {
            get { return mFsProtection; }
        }

        /// <summary>
        /// A null query throws NullReferenceException from StartsWith. The add test is
        /// case-sensitive and is tried before the remove test.
        /// </summary>
        public EditorChildrenParser(string query)
        {
            if (IsAddQueryChildren(query))
            {
                AddQueryChildrenParser(query);
                return;
            }

            if (IsRemoveQueryChildren(query))
            {
                RemoveQueryChildrenParser(query);
                return;
            }
        }

        bool IsAddQueryChildren(string query)
        {
            return query.StartsWith(ADD_PREFIX);
        }

        bool IsRemoveQueryChildren(string query)
        {
            return query.StartsWith(REMOVE_PREFIX);
        }

        /// <summary>
        /// Example: "add dirrevid:10 revid:42 name:foo.c fsprotection:420" splits into five tokens,
        /// giving DirRevId 10, RevId 42, Name "foo.c" and FsProtection 420. Repeated spaces are
        /// dropped by RemoveEmptyEntries. A name containing a space produces extra tokens, and the
        /// whole add is ignored.
        /// </summary>
        void AddQueryChildrenParser(string query)
        {
            char[] separator = { ' ' };
            string[] parameters = query.Split(
                separator, System.StringSplitOptions.RemoveEmptyEntries);
            if (parameters.Length != 5)
                return;

            // mbIsAdd is set only after the count check, so a malformed add query still reads as
            // not an add.
            mbIsAdd = true;
            mDirRevId = GetDirRevId(parameters[1]);
            mRevId = GetRevId(parameters[2]);
            mName = GetName(parameters[3]);
            mFsProtection = GetFsProtection(parameters[4]);
        }

        /// <summary>
        /// Expects exactly three tokens, as in "remove dirrevid:10 revid:42"; FsProtection keeps
        /// its default of -2.
        /// </summary>
        void RemoveQueryChildrenParser(string query)
        {
            char[] separator = { ' ' };
            string[] parameters = query.Split(
                separator, System.StringSplitOptions.RemoveEmptyEntries);
            if (parameters.Length != 3)
                return;

            mbIsAdd = false;
            mDirRevId = GetDirRevId(parameters[1]);
            mRevId = GetRevId(parameters[2]);
            mName = GetName(parameters[2]);
        }

        /// <summary>
        /// The prefix match ignores case, so "DirRevId:7" works, but the rest must parse as Int64.
        /// A missing prefix and a parse failure both return -1, the same as a literal
        /// "dirrevid:-1".
        /// </summary>
        long GetDirRevId(string dirRevIdSpec)
        {
            if (!dirRevIdSpec.ToLower().StartsWith(DIRREVID_PREFIX))
                return UNKNOWN_ID;

            try
            {
                return System.Convert.ToInt64(dirRevIdSpec.Remove(0, DIRREVID_PREFIX.Length));
            }
            catch
            {
                return UNKNOWN_ID;
            }
        }

        long GetRevId(string revIdSpec)
        {
            if (!revIdSpec.ToLower().StartsWith(REVID_PREFIX))
                return UNKNOWN_ID;

            try
            {
                return System.Convert.ToInt64(revIdSpec.Remove(0, REVID_PREFIX.Length));
            }
            catch
            {
                return UNKNOWN_ID;
            }
        }

        /// <summary>
        /// Returns null, not the empty-string default, when the prefix is missing; the text after
        /// the prefix keeps its original case.
        /// </summary>
        string GetName(string nameSpec)
        {
            if (!nameSpec.ToLower().StartsWith(NAME_PREFIX))
                return null;

            try
            {
                return nameSpec.Remove(0, NAME_PREFIX.Length);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Any parse failure returns -2, the same value as a token without the prefix.
        /// </summary>
        int GetFsProtection(string fsProtectionSpec)
        {
            if (!fsProtectionSpec.ToLower().StartsWith(FSPROTECTION_PREFIX))
                return FSPROTECTION_UNDEFINED;

            try
            {
                return System.Convert.ToInt32(fsProtectionSpec.Remove(
                    0, FSPROTECTION_PREFIX.Length));
            }
            catch
            {
                return FSPROTECTION_UNDEFINED;
            }
        }

        /// <summary>
        /// Each field keeps these defaults unless a parse with the right token count sets it.
        /// </summary>
        bool mbIsAdd = false;
        long mRevId = UNKNOWN_ID;
        long mDirRevId = UNKNOWN_ID;
        string mName = string.Empty;
        int mFsProtection = FSPROTECTION_UNDEFINED;

        const long UNKNOWN_ID = -1;
        const int FSPROTECTION_UNDEFINED = -2;

        const string ADD_PREFIX = "add";
        const string REMOVE_PREFIX = "remove";
        const string DIRREVID_PREFIX = "dirrevid:";
        const string REVID_PREFIX = "revid:";
        const string NAME_PREFIX="name:";
        const string FSPROTECTION_PREFIX = "fsprotection:";
    }
}
