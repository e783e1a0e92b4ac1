/*
 * Reads and rewrites a plain-text users file in which each non-blank line is "name:password". The
 * password part holds the one-way cipher produced by User.ToString or DoChangePassword. Every
 * operation rescans the file from the top, so nothing is cached and each call sees the file as it
 * currently is on disk. Edits go through FileOperations, which deletes or replaces a whole line
 * matched by its exact text. A line that does not split into exactly two parts on ':' makes the
 * lookups throw UP_CORRUPT_USER_INFO.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Server.UpProvider
{
  public static class ManageUser
  {
    ///////////////////////////////
    //  public methods
    /////////////////////////////

    internal static List<string> GetUsers(string pattern, string usersFile)
    {
      List<string> users = new List<string>();
      using (StreamReader reader = FileOperations.BuildStreamReader(usersFile))
      {
        string sLine;
        while ((sLine = reader.ReadLine()) != null)
        {
          // Ignore blank lines (this also handles Windows's trailing newlines).
          if (string.IsNullOrEmpty(sLine)) continue;
          string sUserName = GetUserNameFormUserLine(sLine);
          if (string.IsNullOrEmpty(sUserName)) continue;
          // An empty or null pattern lists every user. Otherwise the match is a case-sensitive
          // substring test; for example, "an" matches both "ann" and "dan".
          if (string.IsNullOrEmpty(pattern) || sUserName.IndexOf(pattern) != -1)
          {
            users.Add(sUserName);
          }
        }
      }
      return users;
    }

    internal static void CreateUser(User user, string usersFile)
    {
      // Duplicates are rejected before anything is written. FindUser matches case-sensitively, so
      // "Bob" and "bob" are treated as different users.
      if (FindUser(user.UserName, usersFile) != null)
      {
        throw new CmException("UP_USER_ALREADY_EXISTS", user.UserName);
      }

      using (StreamWriter writer = FileOperations.BuildStreamWriter(usersFile, true))
      {
        // Make sure we append a newline if there are currently users.
        if (writer.BaseStream.Position != 0)
            writer.Write(writer.NewLine);

        // No newline follows the entry; the next CreateUser writes the separator before its own
        // entry.
        writer.Write(user.ToString());
      }
    }

    public static void DeleteUser(string userName, string usersFile)
    {
      string sUserLineToDelete = FindUser(userName, usersFile);
      if (sUserLineToDelete == null)
      {
        throw new CmException("UP_USER_NOT_EXISTS", userName);
      }

      // The exact line text found above is what FileOperations removes.
      FileOperations.DeleteLineFromFile(sUserLineToDelete, usersFile);
    }

    public static void RenameUser(string oldName, string newName, string usersFile)
    {
      // The new name is checked first, so a clash fails before the old line is looked up or the
      // file is changed.
      if (FindUser(newName, usersFile) != null)
      {
        throw new CmException("UP_USER_ALREADY_EXISTS", newName);
      }

      string userLine = FindUser(oldName, usersFile);
      if (userLine == null)
      {
        throw new CmException("UP_USER_NOT_EXISTS", oldName);
      }

      // A valid line holds exactly one ':', so the only "oldName:" match is the name field. For
      // example, "ann:X" renamed to "anna" becomes "anna:X".
      string newLine = userLine.Replace(oldName + ":", newName + ":");
      FileOperations.ReplaceLineInFile(userLine, newLine, usersFile);
    }

    internal static bool CheckUserPassword(string userName, string password, string usersFile)
    {
      string sUserToCheck = FindUser(userName, usersFile); 
      if (sUserToCheck == null)
      {
        throw new CmException("UP_USER_NOT_EXISTS", userName);
      }

      // The argument is compared unchanged with the stored field, so callers must pass it in the
      // same form as stored.
      return CheckPasswordOnUserLine(sUserToCheck, password);
    }

    internal static void ResetUserPassword(string userName, string newPassword, string usersFile)
    {
      string sUserLineToChange = FindUser(userName, usersFile);
      if (sUserLineToChange == null)
      {
        throw new CmException("UP_USER_NOT_EXISTS", userName);
      }

      // Unlike ChangeUserPassword, a reset does not verify the old password.
      DoChangePassword(sUserLineToChange, newPassword, usersFile);
    }

    internal static void ChangeUserPassword(string userName, string oldPassword,
      string newPassword, string usersFile)
    {
      string sUserLineToChange = FindUser(userName, usersFile);
      if (sUserLineToChange == null)
      {
        throw new CmException("UP_USER_NOT_EXISTS", userName);
      }

      if (!CheckPasswordOnUserLine(sUserLineToChange, oldPassword))
      {
        throw new CmException("UP_INVALID_PASSWORD");
      }

      DoChangePassword(sUserLineToChange, newPassword, usersFile);
    }

    public static bool UsersAreEmpty(string usersFile)
    {
        using (StreamReader reader = FileOperations.BuildStreamReader(usersFile))
        {
            string sLine;
            while ((sLine = reader.ReadLine()) != null)
            {
                // Any non-blank line counts as a user, even a malformed one, because nothing is
                // parsed here.
                if (!string.IsNullOrEmpty(sLine))
                {
                    return false;
                }
            }
            return true;
        }
    }

    public static string FindUser(string userName, string usersFile)
    {
      using (StreamReader reader = FileOperations.BuildStreamReader(usersFile))
      {
        string sLine;
        while ((sLine = reader.ReadLine()) != null)
        {
            // Blank lines are skipped before parsing because GetUserInfo would throw on them. The
            // name comparison is exact and case-sensitive.
            if (!string.IsNullOrEmpty(sLine) &&
                string.Compare(GetUserNameFormUserLine(sLine),
                               userName,
                               false) == 0)
          {
            return sLine;
          }
        }
      }
      return null;
    }

    ///////////////////////////////
    //  private & internal methods
    /////////////////////////////

    internal static string GetPasswordFromUserLine(string userLine)
    {
      return GetUserInfo(userLine, true/*bGetPassword*/);
    }

    static string GetUserNameFormUserLine(string userLine)
    {
      return GetUserInfo(userLine, false/*bGetPassword*/);
    }

    static string GetUserInfo(string userLine, bool getPassword)
    {
      string[] sInfo = userLine.Split(":".ToCharArray());
      // For example, "ann:abc" gives {"ann", "abc"}, while "ann" or "a:b:c" throws.
      if (sInfo.Length != 2)
      {
        throw new CmException("UP_CORRUPT_USER_INFO", userLine);
      }

      if (getPassword)
      {
        return sInfo[1];
      }

      return sInfo[0];
    }

    static bool CheckPasswordOnUserLine(string userLine, string passwordToCheck)
    {
      string sPasswordEncripted = GetPasswordFromUserLine(userLine);
      // This compares the stored field directly with the argument; no ciphering is applied here.
      return string.Compare(sPasswordEncripted, passwordToCheck) == 0;
    }

    static void DoChangePassword(string userLine, string password, string usersFile)
    {
      bool bIsFIPSCompliant = ServerConf.Get().IsFIPSCompliant();
      // The stored cipher is swapped for the cipher of the new password. It is made in the same
      // FIPS mode that User.ToString uses, so the line keeps a consistent format.
      string newUserLine = userLine.Replace(
          GetPasswordFromUserLine(userLine),
          CryptoServices.GetOneWayCipherPassword(password,bIsFIPSCompliant));
      FileOperations.ReplaceLineInFile(userLine, newUserLine, usersFile);
    }
  }
}
