using System;
using System.Collections.Generic;

namespace Codice.CM.Common
{
    /// <summary>
    /// Texts by key for the chosen culture. Only English has a table, which other cultures
    /// read too, and it holds only the texts the code names literally; any other key (the
    /// exception message ids) gives the key itself.
    /// </summary>
    public static class Localization
    {
        /// <summary>
        /// Sets the culture id ("en", "es"); null or empty means English.
        /// </summary>
        public static void Init(string cultureId)
        {
            mCultureId = string.IsNullOrEmpty(cultureId) ? DEFAULT_CULTURE_ID : cultureId;
        }

        public static string GetString(string key)
        {
            string result;
            TryGetString(key, out result);
            return result;
        }

        /// <summary>
        /// False only for a null or empty key; a key without a text gives the key.
        /// </summary>
        public static bool TryGetString(string key, out string text)
        {
            if (string.IsNullOrEmpty(key))
            {
                text = key;
                return false;
            }

            Dictionary<string, string> table;
            if (!mTables.TryGetValue(mCultureId, out table))
                table = mTables[DEFAULT_CULTURE_ID];

            if (!table.TryGetValue(key, out text))
                text = key;

            return true;
        }

        /// <summary>
        /// The readable names of the cultures that Init takes.
        /// </summary>
        public static string[] GetAvailableCultures()
        {
            string[] result = new string[mCultures.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = mCultures[i * 2 + 1];
            return result;
        }

        /// <summary>
        /// The id of a culture given by its readable name; any other text is returned as it is.
        /// </summary>
        public static string GetCultureId(string readableCulture)
        {
            for (int i = 0; i < mCultures.Length; i += 2)
            {
                if (mCultures[i + 1].Equals(readableCulture, StringComparison.OrdinalIgnoreCase))
                    return mCultures[i];
            }

            return readableCulture;
        }

        /// <summary>
        /// An exception message that is a message key gives its text; any other is kept.
        /// </summary>
        public static string GetCorrectExceptionMessage(string message)
        {
            return GetString(message);
        }

        const string DEFAULT_CULTURE_ID = "en";

        static string mCultureId = DEFAULT_CULTURE_ID;

        // id, readable name
        static readonly string[] mCultures = new string[] {
            "en", "English",
            "es", "Spanish" };

        static readonly Dictionary<string, string> mEnglish = new Dictionary<string, string>()
        {
            { "SERVER_NOT_CONFIGURED",
                "The server is not configured. Run 'configure' to set the language and the users authentication mode." },
            { "EVERYBODY_KEY", "Everybody" },
            { "NOT_GROUPED_USERS_KEY", "Not grouped users" },
            { "OWNER_KEY", "Owner" },
            { "OBJECT_NOT_FOUND_BY_ID", "The object with id {0} does not exist." },
            { "ERROR_IMPORTING_COMMIT", "Error importing commit {0}: {1}" },
            { "BISYNC_AUTO_LINKED_COMMENT_FORMAT", "Linked to {0}" },
            { "BISYNC_COMMIT_DISCARDED", "Commit {0} is already synchronized; it is discarded." },
            { "BISYNC_COMMIT_NOT_FOUND", "Commit {0} not found." },
            { "BISYNC_FOREIGN_TREE_NOT_RETRIEVED", "The tree of commit {0} could not be retrieved." },
            { "BISYNC_TAG_CANNOT_BE_APPLIED", "Tag {0} cannot be applied: commit {1} is not synchronized." },
            { "BISYNC_TREE_NOT_RETRIEVED", "The tree of changeset {0} could not be retrieved." },
            { "BISYNC_WRONG_BRANCH_NAME", "Wrong branch name." },
            { "BISYNC_WRONG_FILE_FORMAT", "Wrong format in file {0}: line '{1}'." },
            { "BEFORE_TRIGGER_FAILED", "The operation was stopped by a before-trigger. {1}" },
            { "AFTER_TRIGGER_FAILED", "After-triggers failed: {0}" },
        };

        static readonly Dictionary<string, Dictionary<string, string>> mTables =
            new Dictionary<string, Dictionary<string, string>>()
            {
                { DEFAULT_CULTURE_ID, mEnglish },
            };
    }
}
