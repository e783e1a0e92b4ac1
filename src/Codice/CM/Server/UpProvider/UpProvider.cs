/*
 * SEID provider backed by users.conf and groups.conf. Users are looked up in the users file on
 * every call through ManageUser. Groups are parsed once into UpGroupList and kept in memory until
 * Refresh reloads them. SEIDs carry the plain name as data, and user SEIDs can also carry the
 * stored password field, which CheckPassword and GetSEID compare. The factory methods differ in
 * whether membership lookups for a user first require that user to exist in the users file, and in
 * which files they point at.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using static Codice.CM.Server.UpProvider.GroupConf;
using Codice.CM.Server.UpProvider;
using Codice.CM.SEIDInfo;
using Codice.LogWrapper;

namespace Codice.CM.Server.UpProvider
{
  public class UpProvider : ISEIDProvider
  {
    /// <summary>
    /// Lazily loaded cache of parsed groups, shared by the lookups below. The lock makes the first
    /// load happen once and keeps a reader from seeing a list while it is being swapped.
    /// </summary>
    public class UpGroupList
    {
      private List<UpGroup> mUpGroups;
      private readonly object mUpGroupsLock = new object();

      internal List<string> GetGroups(string pattern, string groupsFile)
      {
        lock(mUpGroupsLock)
        {
        if (mUpGroups == null)
        {
          mUpGroups = GroupConf.ReadUpGroups.Read(groupsFile);
        }

        List<string> groups = new List<string>();
        foreach (UpGroup group in mUpGroups)
        {
          // An empty pattern lists every group; otherwise the match is a case-sensitive substring
          // test.
          if (string.IsNullOrEmpty(pattern) ||
              group.Name.IndexOf(pattern) != -1)
          {
            groups.Add(group.Name);
          }
        }
        return groups;
        }
      }

      internal bool GroupExists(string groupName, string groupsFile)
      {
        lock(mUpGroupsLock)
        {
        if (mUpGroups == null)
        {
          mUpGroups = GroupConf.ReadUpGroups.Read(groupsFile);
        }

        return mUpGroups.Find(g => g.Name == groupName) != null;
        }
      }

      public List<string> GetGroupsOf(string name, bool bIsGroup, string groupsFile)
      {
        lock(mUpGroupsLock)
        {
        if (mUpGroups == null)
        {
          mUpGroups = GroupConf.ReadUpGroups.Read(groupsFile);
        }

        // Only direct memberships are returned here: groups whose Groups list (for a group) or
        // Users list (for a user) contains the name. Nested membership is resolved by
        // GetSEIDGroups.
        if (bIsGroup)
        {
          return mUpGroups.FindAll(
              delegate(UpGroup g){
                return g.Groups != null && g.Groups.Contains(name);
              }).Select(g => g.Name).ToList();
        }

        return mUpGroups.FindAll(
            delegate(UpGroup g) {
              return g.Users != null && g.Users.Contains(name);
            }).Select(g => g.Name).ToList();
        }
      }

      internal void Reload(string groupsFile)
      {
        List<UpGroup> aux = null;

        // The file is parsed outside the lock. A failed parse is logged and leaves the previous
        // list in place, so a broken groups.conf does not empty the cache.
        try
        {
          aux = GroupConf.ReadUpGroups.Read(groupsFile);
        }
        catch(Exception ex)
        {
          mLog.ErrorFormat("Can't reload {0}. Errors {1}", groupsFile, ex.Message);
          return;
        }

        lock(mUpGroupsLock)
        {
          mUpGroups = aux;
        }
      }
    }

    public static UpProvider BuildAsMainProvider()
    {
      UpProvider prov = new UpProvider();
      // As the main provider, membership queries for a user throw UP_USER_NOT_EXISTS when the user
      // is missing from users.conf.
      prov.mbIsRequiringExistingUserNames = true;
      prov.mUsersFile = ProviderConfiguration.GetUsersFile();
      prov.mGroupsFile = ProviderConfiguration.GetGroupsFile();
      return prov;
    }

    public static UpProvider BuildAsAdditionalProvider()
    {
      UpProvider prov = new UpProvider();
      prov.mbIsRequiringExistingUserNames = false;
      prov.mUsersFile = ProviderConfiguration.GetUsersFile();
      prov.mGroupsFile = ProviderConfiguration.GetGroupsFile();
      return prov;
    }

    public static UpProvider BuildAsAdditionalProviderForTesting(string groupsFile)
    {
      UpProvider prov = new UpProvider();
      prov.mbIsRequiringExistingUserNames = false;
      // This variant uses a caller-given groups file and sets no users file. Because it is an
      // additional provider, GetMemberGroups skips the user-file check.
      prov.mUsersFile = null;
      prov.mGroupsFile = groupsFile;
      return prov;
    }

    UpGroupList mGroupList = new UpGroupList();

    private UpProvider() { }

    SecurityMember[] ISEIDProvider.GetUsers(string pattern)
    {
      IList users = UserGroupManagement.GetUsers(pattern, mUsersFile);

      SecurityMember[] securityMembers = new SecurityMember[users.Count];

      int i = 0;
      foreach (string user in users)
      {
        securityMembers[i++] = new SecurityMember(user, false);
      } 
      return securityMembers;
    }

    SecurityMember[] ISEIDProvider.GetGroups(string pattern)
    {
      List<string> groups =  mGroupList.GetGroups(pattern, mGroupsFile);

      SecurityMember[] securityMembers = new SecurityMember[groups.Count];

      int i = 0;
      foreach (string group in groups)
      {
        securityMembers[i++] = new SecurityMember(group, true);
      } 
      return securityMembers;
    }

    SecurityMember[] ISEIDProvider.GetSecurityMembers(string pattern)
    {
      // Users come first in the result, followed by groups.
      ArrayList securityMembers = new ArrayList(((ISEIDProvider)this).GetUsers(pattern));
      securityMembers.AddRange(((ISEIDProvider)this).GetGroups(pattern));

      return (SecurityMember[]) securityMembers.ToArray(typeof(SecurityMember));
    }

    SecurityMember ISEIDProvider.GetSecurityMemberFromName(string name)
    {
      // Users are checked before groups, so a name that appears in both files comes back as a
      // user.
      if (ManageUser.FindUser(name, mUsersFile) != null)
      {
        return new SecurityMember(name, false);
      }
      if (mGroupList.GroupExists(name, mGroupsFile))
      {
        return new SecurityMember(name, true);
      }
      return null;
    }

    SEID ISEIDProvider.GetKnownSEID(SEID seid)
    {
      if (seid == null) return null;
      // The password is filled so that the result can serve as the valid SEID in CheckPassword.
      return GetSEIDFromName(seid.Data, seid.IsGroup, true/*bFillPassword*/);
    }

    SEID[] ISEIDProvider.GetSEIDGroups(SEID seid)
    {
      if (seid == null) return null;

      // Direct groups come first. In main-provider mode, an unknown user throws here.
      List<string> lSeidGroups = GetMemberGroups(seid.Data, seid.IsGroup);

      if (lSeidGroups == null) return null;
      // A member with no groups gets null rather than an empty array.
      if (lSeidGroups.Count == 0) return null;

      // This is the same list object as the direct groups, so it grows in place as indirect groups
      // are found.
      List<string> lGroupFound = lSeidGroups;

      Stack stackGroup = new Stack(lGroupFound);
      // Walks up the nesting, adding each parent group once; checking lGroupFound first stops
      // cycles. For example, if a user is in A, A is in B and B is in A, popping A adds B, popping
      // B finds A already present, and the result is {A, B}.
      while (stackGroup.Count > 0)
      {
        string sGroupToDo = stackGroup.Pop() as string;

        // Find the groups this group belong to
        IList lRelatedGroups = GetMemberGroups(sGroupToDo, true/*bIsGroup*/);

        foreach (string sRelated in lRelatedGroups)
        {
          if (lGroupFound.Contains(sRelated)) continue;

          lGroupFound.Add(sRelated);

          if (!stackGroup.Contains(sRelated))
          {
            stackGroup.Push(sRelated);
          }
        }
      }

      SEID[] seidGroups = new SEID[lGroupFound.Count];

      int i = 0;
      foreach (string sGroup in lGroupFound)
      {
        seidGroups[i++] = new SEID(sGroup, true);
      }

      return seidGroups;
    }

    private List<string> GetMemberGroups(string name, bool bIsGroup)
    {
      List<string> lMemberGroups =
        mGroupList.GetGroupsOf(name, bIsGroup, mGroupsFile);

      // The check applies only to users and only for the main provider. A user missing from
      // users.conf throws here even if groups.conf lists them.
      if (mbIsRequiringExistingUserNames && !bIsGroup)
      {
        if (ManageUser.FindUser(name, mUsersFile) == null)
        {
          throw new CmException("UP_USER_NOT_EXISTS", name);
        }
      }

      return lMemberGroups;
    }

    SEID ISEIDProvider.GetSEIDFromName(string name, bool bIsGroup)
    {
      return GetSEIDFromName(name, bIsGroup, false/*bFillPassword*/);
    }

    string ISEIDProvider.GetNameFromSEID(SEID seid)
    {
      if (seid == null) return null;
      return seid.Data;
    }

    void ISEIDProvider.ConfigureProvider(string parameters)
    {
      return;
    }

    void ISEIDProvider.CheckPassword(SEID seidToCheck, SEID validSeid)
    {
      // Compares the password fields of the two SEIDs and throws with the checked name on a
      // mismatch. validSeid needs a filled password, as GetKnownSEID provides.
      if (validSeid.Password.Equals(seidToCheck.Password)) return;
      throw new CmInvalidPasswordException(seidToCheck.Data);
    }

    void ISEIDProvider.Refresh()
    {
      mGroupList.Reload(mGroupsFile);
    }

    void ISEIDProvider.Stop()
    {
      return;
    }

    public SEID GetSEID(string user, string password)
    {
      SEID seid = GetSEIDFromName(user, false/*bIsGroup*/,true/*bFillPassword*/);

      // An unknown user and a wrong password both raise the same UP_INVALID_CREDENTIALS.
      if (seid == null)
      {
        throw new CmException("UP_INVALID_CREDENTIALS");
      }

      // The argument must equal the password field exactly as stored in the users file.
      if (seid.Password.Equals(password)) return seid;

      throw new CmException("UP_INVALID_CREDENTIALS");
    }

    SEID GetSEIDFromName(string name, bool bIsGroup, bool bFillPassword)
    {
      // Group SEIDs never carry a password. User SEIDs carry an empty one unless bFillPassword is
      // set.
      if (bIsGroup)
      {
        if (!mGroupList.GroupExists(name, mGroupsFile))
        {
          return null;
        }
        return new SEID(name, true);
      }

      // Users are read from disk on each call, so edits to users.conf take effect without Refresh,
      // unlike groups.
      string userLine = ManageUser.FindUser(name, mUsersFile);

        if (userLine == null) return null;

      string password = string.Empty;
      if (bFillPassword)
      {
        password = ManageUser.GetPasswordFromUserLine(userLine);
      }

      return new SEID(name, false, password);
    }

    private bool mbIsRequiringExistingUserNames;
    private string mGroupsFile;
    private string mUsersFile;

    private static ILog mLog = LogManager.GetLogger("Security");
  }
}
