/*
 * Reads and writes the web user file, a sequence of BinaryWriter records. Each record holds a
 * 4-byte id and two length-prefixed strings: the name, then the ciphered password. Lookups scan
 * from the start and return the first record that matches by id or by name. Appends add a record
 * at the end, and a password change copies every record through a ".tmp" file and swaps it in. A
 * separate text file holds the last id handed out.
 */
using System.IO;
using System.Threading;

using Codice.CM.Server;

namespace WebAdmin.WebApi.Controllers.Authentication.Storage
{
    internal static class UserStorage
    {
        internal class Data
        {
            public readonly int Id;
            public readonly string Name;
            public readonly string CipheredPassword;

            public Data(int id, string name, string cipheredPassword)
            {
                Id = id;
                Name = name;
                CipheredPassword = cipheredPassword;
            }
        }

        internal static Data GetUserById(int id, string file)
        {
            // A missing file means there are no users yet, which gives null rather than an error.
            if (!File.Exists(file))
                return null;

            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            using (BinaryReader br = new BinaryReader(fs))
            {
                while (fs.Position < fs.Length)
                {
                    // All three fields are read on every record even when only one is compared,
                    // because the strings vary in length and must be consumed to reach the next
                    // record.
                    int userId = br.ReadInt32();
                    string name = br.ReadString();
                    string cipheredPassword = br.ReadString();

                    if (id == userId)
                        return new Data(userId, name, cipheredPassword);
                }

                return null;
            }
        }

        internal static Data GetUserByName(string user, string file)
        {
            if (!File.Exists(file))
                return null;

            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            using (BinaryReader br = new BinaryReader(fs))
            {
                while (fs.Position < fs.Length)
                {
                    int userId = br.ReadInt32();
                    string name = br.ReadString();
                    string cipheredPassword = br.ReadString();

                    // The comparison is ordinal and case-sensitive, so "Ann" and "ann" are
                    // different users.
                    if (name == user)
                        return new Data(userId, name, cipheredPassword);
                }

                return null;
            }
        }

        internal static void AppendNewUser(
            int id, string name, string cipheredPassword, string file)
        {
            // Append mode creates the file on first use.
            using (FileStream fs = new FileStream(file, FileMode.Append, FileAccess.Write))
            using (BinaryWriter bw = new BinaryWriter(fs))
            {
                bw.Write(id);
                bw.Write(name);
                bw.Write(cipheredPassword);
            }
        }

        internal static void RewriteUserPassword(
            int userId, string newCipheredPassword, string file)
        {
            if (!File.Exists(file))
                return;

            string tempFile = file + ".tmp";

            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            using (BinaryReader br = new BinaryReader(fs))
            using (FileStream tmp = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
            using (BinaryWriter bw = new BinaryWriter(tmp))
            {
                while (fs.Position < fs.Length)
                {
                    int storedUserId = br.ReadInt32();
                    string name = br.ReadString();
                    string cipheredPassword = br.ReadString();

                    bw.Write(storedUserId);
                    bw.Write(name);

                    // Every record is copied and only the password of the matching id changes; an
                    // id with no record leaves the content as it was.
                    if (storedUserId == userId)
                        cipheredPassword = newCipheredPassword;

                    bw.Write(cipheredPassword);
                }
            }

            // File.Move does not replace an existing file, hence the delete first.
            File.Delete(file);
            File.Move(tempFile, file);
        }

        internal static int GetNextUserId(string file)
        {
            int userId = 1;

            // The file holds the last id as text; e.g. "4" yields 5, and a missing file yields 1.
            if (File.Exists(file))
                userId = int.Parse(File.ReadAllText(file).Trim()) + 1;

            // Written back before returning, so the next call continues from here even if the
            // caller never stores the user.
            File.WriteAllText(file, userId.ToString());

            return userId;
        }

        internal static string GetUsersFile()
        {
            return Path.Combine(ServerPath.Get(), "webui.users.conf");
        }

        internal static string GetUserIdFile()
        {
            return System.IO.Path.Combine(ServerPath.Get(), "webui.userid.conf");
        }

        static ReaderWriterLockSlim mLock = new ReaderWriterLockSlim();
    }
}
