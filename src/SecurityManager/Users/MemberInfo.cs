using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace SecurityManager.Users
{
  /// <summary>
  /// Snapshot of one identity's groups taken at CreationDate; every access to the groups list locks
  /// this instance.
  /// </summary>
  internal class MemberInfo
  {
    /// <summary>
    /// Returns a copy so callers can iterate without holding the lock.
    /// </summary>
    internal List<SEID> GetGroupsClone()
    {
      lock (this)
      {
        return new List<SEID>(mGroups);
      }
    }

    internal bool ContainsGroup(SEID group)
    {
      lock (this)
      {
        return mGroups.Contains(group);
      }
    }

    internal bool HasSameGroups(MemberInfo member)
    {
      // The copy is compared after this lock is released, so two members comparing each
      // other never wait on each other's lock.
      return CheckSameGroups.AreSameGroups(GetGroupsClone(), member);
    }

    internal SEID Seid
    {
      get { return mSeid; }
    }

    internal DateTime CreationDate
    {
      get { return mCreationDate; }
    }

    internal MemberInfo(SEID seid, IList<SEID> groups)
    {
      mCreationDate = DateTime.Now;
      mSeid = seid;
      mGroups = groups;
    }

    static class CheckSameGroups
    {
      /// <summary>
      /// Order-insensitive comparison, and null counts as empty, so null and an empty list are
      /// equal. Duplicates can make lists of equal length but different content compare equal, for
      /// example [A, A] and [A, B].
      /// </summary>
      internal static bool AreSameGroups(
        IList<SEID> groups, MemberInfo member)
      {
        if (IsEmptyGroupsList(groups))
          return IsEmptyGroupsList(member.mGroups);

        if (IsEmptyGroupsList(member.mGroups))
          return false;

        if (groups.Count != member.mGroups.Count)
          return false;

        foreach (SEID group in groups)
        {
          // Goes through ContainsGroup, which takes the other member's lock; this one's is not
          // held.
          if (!member.ContainsGroup(group))
            return false;
        }

        return true;
      }

      static bool IsEmptyGroupsList(IList<SEID> groups)
      {
        return groups == null || groups.Count == 0;
      }
    }

    SEID mSeid;
    IList<SEID> mGroups;
    DateTime mCreationDate;
  }
}
