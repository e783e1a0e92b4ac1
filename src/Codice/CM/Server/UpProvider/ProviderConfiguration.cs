/*
 * Locates users.conf and groups.conf in the directory of the executing assembly. The Get methods
 * create an empty file when none exists, so callers can open it straight away; the testing
 * variants only build the path. A permission failure while creating a file is rethrown as
 * CANT_READ_OR_CREATE_FILE.
 */
using System;
using System.IO;
using System.Reflection;

using Codice.CM.Common;

namespace Codice.CM.Server.UpProvider
{
  public class ProviderConfiguration
  {
    private const string USERS_FILE_NAME = "users.conf";
    private const string GROUPS_FILE_NAME = "groups.conf";

    static string GetExecutingAssemblyPath(){
      // Location is the path of the assembly file, and its directory is the base for both config
      // files.
      return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }

    public static string GetUsersFilePathForTesting()
    {
      return Path.Combine(GetExecutingAssemblyPath(), USERS_FILE_NAME);
    }

    public static string GetGroupsFilePathForTesting()
    {
      return Path.Combine(GetExecutingAssemblyPath(), GROUPS_FILE_NAME);
    }

    public static string GetUsersFile()
    {
      string sUsersFileToUse = Path.Combine(GetExecutingAssemblyPath(),
        USERS_FILE_NAME);

      if (!File.Exists(sUsersFileToUse))
      {
        CreateEmptyFile(sUsersFileToUse);
      }

      return sUsersFileToUse;
    }

    public static string GetGroupsFile()
    {
      string sGroupsFileToUse = Path.Combine(GetExecutingAssemblyPath(),
        GROUPS_FILE_NAME);

      if (!File.Exists(sGroupsFileToUse))
      {
        CreateEmptyFile(sGroupsFileToUse);
      }

      return sGroupsFileToUse;
    }

    static void CreateEmptyFile(string fileName)
    {
      StreamWriter writer = null;
      try
      {
        // This runs only when the file is absent. Closing the writer at once leaves a zero-length
        // file for readers to find.
        writer = File.CreateText(fileName);
      }
      catch (UnauthorizedAccessException)
      {
        throw new CmException("CANT_READ_OR_CREATE_FILE", fileName);
      }
      finally
      {
        if (writer != null) writer.Close();
      }
    }
  }
}
