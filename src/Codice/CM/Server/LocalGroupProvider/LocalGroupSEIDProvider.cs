/*
 * Exposes the operating system's own users and groups as SEIDs. The constructor picks either the
 * Windows or the POSIX pair of helpers from the platform the runtime reports, and it stores the
 * working mode. Lookups of users, groups and memberships go straight to the group helper along
 * with that mode. Converting between names and SEIDs happens here. In name mode the SEID data is
 * the bare name; in name+ID mode it is "name:id", with the ID taken from the SEID helper.
 * Configuration, password checks, refresh and stop do nothing.
 */
using System;

using Codice.CM.Common;
using Codice.CM.SEIDInfo;

namespace Codice.CM.Server.LocalGroupProvider
{
  public class LocalGroupSEIDProvider : ISEIDProvider
  {
    /////////////////////////////////////////////////////
    // Public methods
    /////////////////////////////////////////////////////
    public LocalGroupSEIDProvider(SEIDWorkingMode mode)
    {
      // All Windows Server related operating systems will return PlatformID.Win32NT
      //
      // Refer to http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpref/html/frlrfsystemenvironmentclassosversiontopic.asp
      OperatingSystem os = Environment.OSVersion;
      // Any of these four Windows platform IDs selects the Windows helpers. Every other value,
      // such as Unix or MacOSX, takes the POSIX branch.
      if((os.Platform == PlatformID.Win32NT) ||
         (os.Platform == PlatformID.Win32S) ||
         (os.Platform == PlatformID.Win32Windows) ||
         (os.Platform == PlatformID.WinCE))
      {
          mGroupInfoObject = new Codice.CM.Server.GroupInfo.WinServerGroupInfo();
          mSEIDInfo = new WinSEIDInfo();
      }
      else
      {
          // POSIX
          mGroupInfoObject = new Codice.CM.Server.GroupInfo.UnixServerGroupInfo();
          mSEIDInfo = new UnixSEIDInfo();
      }

      // The mode is fixed for the provider's lifetime. It is passed to every forwarded lookup and
      // also picks the format used by the SEID/name conversions below.
      mWorkingMode = mode;
    }

    /////////////////////////////////////////////////////
    // Interface implementation
    /////////////////////////////////////////////////////
    SecurityMember[] ISEIDProvider.GetUsers(string pattern)
    {
        return mGroupInfoObject.GetUsers(pattern, mWorkingMode);
    }

    SecurityMember[] ISEIDProvider.GetGroups(string pattern)
    {
        return mGroupInfoObject.GetGroups(pattern, mWorkingMode);
    }

    SEID ISEIDProvider.GetKnownSEID(SEID seid)
    {
        return mGroupInfoObject.GetKnownSEID(seid, mWorkingMode);
    }

    SecurityMember[] ISEIDProvider.GetSecurityMembers(string pattern)
    {
        return mGroupInfoObject.GetSecurityMembers(pattern, mWorkingMode);
    }

    SEID[] ISEIDProvider.GetSEIDGroups(SEID seid)
    {
        return mGroupInfoObject.GetSEIDGroups(seid, mWorkingMode);
    }

    SecurityMember ISEIDProvider.GetSecurityMemberFromName(string name)
    {
        return mGroupInfoObject.GetSecurityMemberFromName(name, mWorkingMode);
    }

    void ISEIDProvider.ConfigureProvider(string parameters)
    {
        return;
    }

    SEID ISEIDProvider.GetSEIDFromName(string name, bool bIsGroup)
    {
      string sSeidInfo = null;

      // A mode other than these two leaves sSeidInfo null, and that null is still passed to the
      // SEID constructor.
      switch (mWorkingMode)
      {
          case SEIDWorkingMode.NameWorkingMode:
              sSeidInfo = name;
              break;

          case SEIDWorkingMode.NameIDWorkingMode:
              /* For Win32 working mode is name+id*/
              sSeidInfo = GetIDStringForNameIDMode(name, bIsGroup);
              // GetIDStringForNameIDMode turns an empty ID into null, so this single check returns
              // null whenever the ID lookup for the name yields nothing.
              if (sSeidInfo == null || sSeidInfo == string.Empty)
              {
                  return null;
              }

              // For example, name "alice" whose lookup gives ID "1001" produces SEID data
              // "alice:1001".
              sSeidInfo = string.Format("{0}:{1}", name, sSeidInfo);

              break;
      }

      return new SEID(sSeidInfo, bIsGroup);
    }

    string ISEIDProvider.GetNameFromSEID(SEID seid)
    {
      switch (mWorkingMode)
      {
          case SEIDWorkingMode.NameWorkingMode:
              return seid.Data;

          case SEIDWorkingMode.NameIDWorkingMode:
              try
              {
                  // Splitting on ':' and keeping the first piece reverses the "name:id" format.
                  // Data with no colon comes back whole, and if the split throws, the raw data is
                  // returned instead.
                  string[] sUserInfo = seid.Data.Split(":".ToCharArray());
                  return sUserInfo[0];
              }
              catch (Exception)
              {
                  return seid.Data;
              }

          default:
              // Unlike GetSEIDFromName, an unhandled mode here throws rather than continuing.
              throw new CmException("INVALID_WORKING_MODE_WINSEID", mWorkingMode.ToString());
      }
    }

    void ISEIDProvider.CheckPassword(SEID seidToCheck, SEID validSeid)
    {
      return;
    }

    SEID ISEIDProvider.GetSEID(string user, string password)
    {
      // The password argument is not used. The SEID is built from the user name alone, as a user
      // SEID.
      return ((ISEIDProvider)this).GetSEIDFromName(user, false/*bIsGroup*/);
    }

    void ISEIDProvider.Refresh()
    {
      return;
    }

    void ISEIDProvider.Stop()
    {
      return;
    }

    string GetIDStringForNameIDMode(string name, bool bIsGroup)
    {
        string id = bIsGroup ? mSEIDInfo.GetGroupIDFromName(name) : mSEIDInfo.GetUserIDFromName(name);
        // Both null and empty IDs become null, so callers need only one test.
        return string.IsNullOrEmpty(id) ? null : id; //normalize
    }

    private SEIDWorkingMode mWorkingMode;
    private ISEIDInfo mSEIDInfo;
    private Codice.CM.Server.GroupInfo.IGroupInfo mGroupInfoObject;
  }
}
