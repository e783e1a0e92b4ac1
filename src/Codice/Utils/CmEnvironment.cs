/*
 * Returns the machine name, or OverridenMachineName instead when that field is set, and the
 * current user name.
 */
using System;

namespace Codice.Utils
{
  public static class CmEnvironment
  {
    public static string OverridenMachineName = null;

    public static string MachineName
    {
      get
      {
        if (OverridenMachineName != null)
        {
          return OverridenMachineName;
        }
        return Environment.MachineName;
      }
    }

    public static string UserName
    {
      get { return Environment.UserName; }
    }
  }
}
