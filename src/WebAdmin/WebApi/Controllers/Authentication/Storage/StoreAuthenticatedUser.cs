/*
 * Records web logins in the user file and turns stored entries back into usable credentials. Store
 * gives an unknown name a new id and returns the existing id when the ciphered password is
 * unchanged. Otherwise it rewrites the password and revokes all of that user's refresh tokens. The
 * class-wide lock serialises these read-modify-write steps and the lookups.
 */
using Codice.CM.Server;
using Codice.Utils;

namespace WebAdmin.WebApi.Controllers.Authentication.Storage
{
    internal static class StoreAuthenticatedUser
    {
        internal class Data
        {
            public readonly int Id;
            public readonly string Name;
            /// <summary>
            /// Held as clear text so that refresh can log the user in again with it.
            /// </summary>
            public readonly string PlainPassword;

            public Data(int id, string name, string plainPassword)
            {
                Id = id;
                Name = name;
                PlainPassword = plainPassword;
            }
        }

        internal static int Store(
            string userName, string plainPassword)
        {
            return Store(
                userName,
                plainPassword,
                UserStorage.GetUsersFile(),
                UserStorage.GetUserIdFile(),
                RefreshTokenStorage.GetTokensFilePath());
        }

        internal static int Store(
            string userName,
            string plainPassword,
            string usersFile,
            string userIdFile,
            string tokensFile)
        {
            // Ciphered before taking the lock and compared as ciphered text, so a match relies on
            // the cipher giving the same output for the same password.
            string cipheredPassword = CryptoServices.GetCipherPassword(plainPassword);

            lock (mLock)
            {
                UserStorage.Data user = UserStorage.GetUserByName(userName, usersFile);

                if (user == null)
                {
                    int newUserId = UserStorage.GetNextUserId(userIdFile);

                    UserStorage.AppendNewUser(
                        newUserId, userName, cipheredPassword, usersFile);

                    return newUserId;
                }

                if (user.CipheredPassword == cipheredPassword)
                {
                    return user.Id;
                }

                UserStorage.RewriteUserPassword(user.Id, cipheredPassword, usersFile);
                // Refresh tokens issued under the old password are removed, so refresh stops
                // working for them.
                RefreshTokenStorage.RemoveUserTokens(user.Id, tokensFile);

                return user.Id;
            }
        }

        internal static Data GetUserById(int userId, string usersFile)
        {
            lock(mLock)
            {
                UserStorage.Data user = UserStorage.GetUserById(userId, usersFile);

                if (user == null)
                    return null;

                return new Data(
                    user.Id, user.Name, CryptoServices.GetClearPassword(user.CipheredPassword));
            }
        }

        static object mLock = new object();
    }
}
