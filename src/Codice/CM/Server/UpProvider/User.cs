/*
 * Holds a user name and a plain password. ToString turns them into a users-file line
 * "name:cipher", ciphering the password in the FIPS mode taken from the server configuration.
 */
using Codice.Utils;

namespace Codice.CM.Server.UpProvider
{
  public class User
  {
    public User(string userName, string password)
    {
      mUserName = userName;
      mPassword = password;
    }

    public string UserName
    {
      get { return mUserName; }
      set { mUserName = value; }
    }

    public string Password
    {
      get { return mPassword; }
      set { mPassword = value; }
    }

    public override string ToString()
    {
      bool bIsFIPSCompliant = ServerConf.Get().IsFIPSCompliant();
      return mUserName + ":" + CryptoServices.GetOneWayCipherPassword(mPassword,bIsFIPSCompliant);
    }

    private string mUserName;
    private string mPassword;
  }
}
