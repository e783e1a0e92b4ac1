/*
 * Resolves security identifiers (SEIDs) to names and back, and answers user, group, login and
 * administrator questions for one organization. Most calls go straight to a UserInfoLoader built
 * in the constructor. Name lookups first handle the built-in "everybody" and "owner" identities,
 * so those never reach the loader. Stop forwards shutdown to the loader.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

using SecurityManager.Users;

namespace SecurityManager
{
  public class User : INameFromSeid
  {
    public UserInfoLoader UserInfoLoader
    {
      get { return mUserInfoLoader; }
    }

    /// <summary>
    /// The working mode is read from serverConf once here and cached; GetWorkingMode returns this
    /// copy, so later configuration changes are not picked up.
    /// </summary>
    internal User(string organization, UserInfoLoader.InactiveSeidChecker checkInactive, ServerConf serverConf)
    {
      mUserInfoLoader = new UserInfoLoader(organization, checkInactive, serverConf);
      mWorkingMode = serverConf.GetSEIDWorkingMode();
    }

    internal void Stop()
    {
      mUserInfoLoader.Stop();
    }

    /// <summary>
    /// The "everybody" identity matches either its full Data string or its short name, and "owner"
    /// matches its fixed name; both return the shared constant SEIDs without asking the loader.
    /// </summary>
    public SEID GetSEIDFromName(string name, bool bIsGroup)
    {
      if (name.Equals(SEIDConsts.EVERYBODY_SEID.Data) ||
          name.Equals(SEIDConsts.EVERYBODY_SEID_SHORT_NAME))
        return SEIDConsts.EVERYBODY_SEID;
      if (name.Equals(SEIDConsts.OWNER_SEID_NAME))
        return SEIDConsts.OWNER_SEID;

      return mUserInfoLoader.GetSEIDFromName(name, bIsGroup);
    }

    /// <summary>
    /// A null seid yields an empty string instead of an exception. "Everybody" maps to its short
    /// name, which GetSEIDFromName also accepts, so name and SEID convert back and forth for the
    /// built-ins.
    /// </summary>
    public string GetNameFromSeid(SEID seid)
    {
      if (seid == null)
        return string.Empty;

      if (seid.Equals(SEIDConsts.EVERYBODY_SEID))
        return SEIDConsts.EVERYBODY_SEID_SHORT_NAME;
      if (seid.Equals(SEIDConsts.OWNER_SEID))
        return SEIDConsts.OWNER_SEID_NAME;

      return mUserInfoLoader.GetNameFromSEID(seid);
    }

    /// <summary>
    /// Returns false only when the call context has no user; any rejection has to come from
    /// CheckUserCanLogin itself, so true means that check returned normally.
    /// </summary>
    internal bool CheckConnection()
    {
      SEID user = CmCallContext.Current.GetUser();
      if (user == null)
        return false;

      mUserInfoLoader.CheckUserCanLogin(user);

      return true;
    }

    internal SEIDWorkingMode GetWorkingMode()
    {
      return mWorkingMode;
    }

    internal void CheckUserCanLogin(SEID seid)
    {
      mUserInfoLoader.CheckUserCanLogin(seid);
    }

    internal System.Collections.Generic.IList<SEID> GetSeidGroups(SEID seid)
    {
      return mUserInfoLoader.GetSEIDGroups(seid);
    }

    internal SecurityMember[] GetSecurityMembers(string pattern)
    {
      return mUserInfoLoader.GetSecurityMembers(pattern);
    }

    public SecurityMember[] GetUsers(string pattern)
    {
      return mUserInfoLoader.GetUsers(pattern); 
    }

    internal SecurityMember[] GetGroups(string pattern)
    {
      return mUserInfoLoader.GetGroups(pattern);
    }

    internal SecurityMember GetSecurityMemberFromName(string name)
    {
      return mUserInfoLoader.GetSecurityMemberFromName(name);
    }

    public SEID GetSeid(string user, string password)
    {
      return mUserInfoLoader.GetSEID(user, password);
    }

    public void ReloadGroupInfo()
    {
      mUserInfoLoader.Refresh();
    }

    public void ReloadUserFromProvider(SEID seid)
    {
      mUserInfoLoader.ReloadUserFromProvider(seid);
    }

    /// <summary>
    /// Tube SEIDs and SEIDs the loader knows pass silently; every other SEID ends in an exception.
    /// If resolving a readable name for the message fails, the raw Data string is used so the
    /// unknown-member error is still raised.
    /// </summary>
    internal void CheckIsKnownSeid(SEID seid)
    {
      if (UserInfoLoader.IsTubeSeid(seid))
        return;

      if (mUserInfoLoader.IsKnownSEID(seid))
        return;

      string name = string.Empty;
      try
      {
        name = GetNameFromSeid(seid);
      }
      catch
      {
        name = seid.Data;
      }

      throw new CmException(
        "SECURITY_USER_GROUP_UNKNOWN",
        new object[] { name });
    }

    /// <summary>
    /// The administrator is fetched from the repository server owner query on every call rather
    /// than cached.
    /// </summary>
    internal bool IsAdministrator(SEID seid)
    {
      SEID administrator = GetAdministrator();
      return mUserInfoLoader.IsAdministrator(seid, administrator);
    }

    internal bool IsOwner(SEID objOwner, SEID owner)
    {
      return mUserInfoLoader.IsOwner(objOwner, owner);
    }

    SEID GetAdministrator()
    {
      return DataQueryFactory.GetOwnerQuery().GetRepositoryServerOwner();
    }

    SEIDWorkingMode mWorkingMode;
    UserInfoLoader mUserInfoLoader;
  }
}
