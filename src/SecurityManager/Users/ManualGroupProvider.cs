/*
 * Serves users and groups from an in-memory table that callers fill by hand, with one instance
 * shared by the whole process. Each registered SEID maps to a list of its direct groups. Listing
 * and lookup scan that table, and group queries follow membership through nested groups. It offers
 * no password login: GetSEID throws and CheckPassword, Refresh and Stop do nothing.
 */
using System;
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager.Users
{
  public class ManualGroupProvider : ISEIDProvider
  {
    /// <summary>
    /// The first call creates the instance, and later calls return that same object, so every
    /// caller reads and changes one shared table.
    /// </summary>
    public static ManualGroupProvider Get()
    {
      if (mInstance == null)
        mInstance = new ManualGroupProvider();

      return mInstance;
    }

    /// <summary>
    /// Key is a member SEID and value is an ArrayList of its direct groups. Groups added through
    /// AddSEIDToGroup also become keys with empty lists, so GetKnownSEID and GetGroups report them.
    /// </summary>
    private Hashtable mRelations = new Hashtable();

    private static ManualGroupProvider mInstance;

    public void Clear()
    {
      mRelations.Clear();
    }

    /// <summary>
    /// Registering an existing SEID again keeps its current group list untouched.
    /// </summary>
    public void AddSEID(SEID member)
    {
      if (!mRelations.ContainsKey(member))
        mRelations.Add(member, new ArrayList());
    }

    /// <summary>
    /// Works whether or not the member was registered first: a missing member gets a new list.
    /// </summary>
    public void AddSEIDToGroup(SEID member, SEID group)
    {
      ArrayList memberGroups = mRelations[member] as ArrayList;
      if (memberGroups == null)
      {
        memberGroups = new ArrayList();
        mRelations[member] = memberGroups;
      }

      memberGroups.Add(group);

      if (!mRelations.ContainsKey(group))
        mRelations.Add(group, new ArrayList());
    }

    #region ISEIDProvider Members

    string ISEIDProvider.GetNameFromSEID(SEID seid)
    {
      return seid.Data;
    }

    /// <summary>
    /// The pattern is a substring test, so "dev" matches "devteam", and an empty pattern matches
    /// every user.
    /// </summary>
    SecurityMember[] ISEIDProvider.GetUsers(string pattern)
    {
      ArrayList users = new ArrayList();

      foreach(SEID key in mRelations.Keys)
      {
        if (key.IsGroup)
          continue;

        if (key.Data.IndexOf(pattern) > -1)
          users.Add(new SecurityMember(key.Data, false));
      }

      return (SecurityMember[]) users.ToArray(typeof(SecurityMember));
    }

    SecurityMember[] ISEIDProvider.GetGroups(string pattern)
    {
      ArrayList groups = new ArrayList();

      foreach(SEID key in mRelations.Keys)
      {
        if (!key.IsGroup)
          continue;

        if (key.Data.IndexOf(pattern) > -1)
          groups.Add(new SecurityMember(key.Data, true));
      }

      return (SecurityMember[]) groups.ToArray(typeof(SecurityMember));
    }

    SEID ISEIDProvider.GetKnownSEID(SEID seid)
    {
      if (mRelations.ContainsKey(seid))
        return seid;

      return null;
    }

    SecurityMember[] ISEIDProvider.GetSecurityMembers(string pattern)
    {
      ArrayList securityMembers = new ArrayList();

      foreach (SEID key in mRelations.Keys)
      {
        if (key.Data.IndexOf(pattern) > -1)
          securityMembers.Add(new SecurityMember(key.Data, key.IsGroup));
      }

      return (SecurityMember[])securityMembers.ToArray(typeof(SecurityMember));
    }

    /// <summary>
    /// Walks membership with a stack. For example, if alice is in dev and dev is in eng, the result
    /// is [dev, eng]. A group already collected is not pushed again, so cycles end. The starting
    /// SEID appears only if a group in its chain lists it back.
    /// </summary>
    SEID[] ISEIDProvider.GetSEIDGroups(SEID seid)
    {
      ArrayList groups = new ArrayList();

      Stack groupsToBrowse = new Stack();
      groupsToBrowse.Push(seid);

      while (groupsToBrowse.Count > 0)
      {
        SEID toProcess = groupsToBrowse.Pop() as SEID;

        ArrayList memberGroups = mRelations[toProcess] as ArrayList;
        if ((memberGroups == null) || (memberGroups.Count == 0))
          continue;

        foreach (SEID group in memberGroups)
        {
          if (!groups.Contains(group))
          {
            groups.Add(group);

            if (!groupsToBrowse.Contains(group))
              groupsToBrowse.Push(group);
          }
        }
      }

      return (SEID[])groups.ToArray(typeof(SEID));
    }

    void ISEIDProvider.ConfigureProvider(string parameters)
    {
    }

    /// <summary>
    /// Builds a SEID from the name without checking that it was ever registered.
    /// </summary>
    SEID ISEIDProvider.GetSEIDFromName(string name, bool bIsGroup)
    {
      return new SEID(name, bIsGroup);
    }

    /// <summary>
    /// The name must match exactly, and the result's user or group kind comes from the stored key.
    /// </summary>
    SecurityMember ISEIDProvider.GetSecurityMemberFromName(string name)
    {
      foreach (SEID key in mRelations.Keys)
      {
        if (key.Data.Equals(name))
          return new SecurityMember(key.Data, key.IsGroup);
      }

      return null;
    }

    void ISEIDProvider.CheckPassword(SEID seidToCheck, SEID validSeid)
    {
    }

    SEID ISEIDProvider.GetSEID(string user, string password)
    {
      throw new NotSupportedException();
    }

    void ISEIDProvider.Refresh()
    {
    }

    void ISEIDProvider.Stop()
    {
    }

    #endregion
  }
}
