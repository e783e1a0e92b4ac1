/*
 * Resolves an author name, or failing that the committer, to a SEID and sets it as the author on
 * the current call context. The name is stripped of apostrophes and of any prefix up to a
 * backslash before lookup. CleanAuthor clears the author again.
 */
using System;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Import
{
    internal class Credentialization
    {
        internal Credentialization()
        {
        }

        internal void SetAuthor(string author, string committer)
        {
            SEID seid = GetAuthor(author, committer);

            if (seid == null)
                return;

            CmCallContext.Current.SetAuthor(seid.Data);
        }

        internal void CleanAuthor()
        {
            CmCallContext.Current.CleanAuthor();
        }

        SEID GetAuthor(string author, string committer)
        {
            string authorWithoutInvalidChars = CleanInvalidCharacters(author);
            try
            {
                // An author that is empty after cleaning falls back to the cleaned committer, and
                // an empty committer falls back to the current user's SEID.
                if (authorWithoutInvalidChars == string.Empty)
                {
                    authorWithoutInvalidChars = CleanInvalidCharacters(committer);

                    if (committer == string.Empty)
                        return UserInfo.Get().GetCurrentSEID();
                }

                authorWithoutInvalidChars = RemoveWindowsDomainIfNeeded(authorWithoutInvalidChars);

                SEID result = UserInfo.Get().GetSeidFromNameOnDefaultServer(
                    authorWithoutInvalidChars, false);

                // A name not known on the default server still yields a SEID built from the name
                // itself.
                if (result == null)
                    result = new SEID(authorWithoutInvalidChars, false);

                return result;
            }
            catch (Exception ex)
            {
                // Failures are logged and return null, which makes SetAuthor leave the author
                // unchanged.
                mLog.WarnFormat("Error getting user {0}. {1}", authorWithoutInvalidChars, ex.Message);
                return null;
            }
        }

        string CleanInvalidCharacters(string user)
        {
            return user.Replace("'", string.Empty);
        }

        string RemoveWindowsDomainIfNeeded(string user)
        {
            int indexOfWindowsDomainSeparator = user.LastIndexOf('\\');

            if (indexOfWindowsDomainSeparator == -1)
                return user;

            return user.Substring(indexOfWindowsDomainSeparator + 1);
        }

        static readonly ILog mLog = LogManager.GetLogger("import");
    }
}
