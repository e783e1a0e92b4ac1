/*
 * Puts an optional secondary user and group provider behind the ISEIDProvider interface,
 * forwarding each call to it. When no secondary provider was given, calls answer null, an empty
 * string or an empty array. Most lookups catch any exception from the secondary provider, log the
 * message at info and the stack at debug, and return that same empty result, so a failing
 * secondary source looks like a miss. ConfigureProvider, CheckPassword and Refresh do not catch,
 * so their exceptions reach the caller. The main provider is used only in GetSEIDGroups, to turn a
 * SEID into a name.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
  public class AdditionalProviderWrapper : ISEIDProvider
  {
    /// <summary>
    /// Either argument may be null. A null secondary provider turns every operation into a no-op or
    /// an empty result, and mMainProvider is only dereferenced after that check, in GetSEIDGroups.
    /// </summary>
    public AdditionalProviderWrapper(ISEIDProvider mainProvider, ISEIDProvider additionalProvider)
    {
      mMainProvider = mainProvider;
      mAdditionalProvider = additionalProvider;
    }

    /// <summary>
    /// Builds an ordered union: all of x, including its own duplicates, then the items of y not
    /// already present by default equality. For example, x {a, b, a} and y {b, c} give {a, b, a,
    /// c}. A null x acts as empty, and a null y returns a copy of x. Each Contains scans the
    /// growing list, so the cost grows with the product of the lengths.
    /// </summary>
    public static T[] MergeArrays<T>(T[] x, T[] y)
    {
      var z = x != null ? new List<T>(x) : new List<T>();
      if (y == null)
        return z.ToArray();
      foreach (var item in y)
      {
        if (!z.Contains(item))
          z.Add(item);
      }
      return z.ToArray();
    }

    //ISEIDProvider implementation

    void ISEIDProvider.ConfigureProvider(string parameters)
    {
      if (mAdditionalProvider == null)
        return;
      mAdditionalProvider.ConfigureProvider(parameters);
    }

    SEID ISEIDProvider.GetKnownSEID(SEID seid)
    {
      if (mAdditionalProvider == null)
        return null;
      try
      {
        return mAdditionalProvider.GetKnownSEID(seid);
      } catch (Exception ex)
      {
        log.InfoFormat("The additional UP provider returned an exception when asking for a known SEID from {0}: {1}", seid.Data, ex.Message);
        log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
        return null;
      }
    }

    SEID[] ISEIDProvider.GetSEIDGroups(SEID seid)
    {
      if (mAdditionalProvider == null)
        return new SEID[] { };
      try
      {
        // The main provider resolves the incoming SEID to a name, which is rebuilt into a SEID
        // with the same group flag so the secondary provider can match it by name. Exceptions from
        // either provider land in the catch below.
        return mAdditionalProvider.GetSEIDGroups(new SEID(mMainProvider.GetNameFromSEID(seid), seid.IsGroup));
      }
      catch (Exception ex)
      {
        log.InfoFormat("The additional UP provider returned an exception retrieving groups for a SEID {0}: {1}", seid.Data, ex.Message);
        log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
        return new SEID[] { };
      }
    }

    SEID ISEIDProvider.GetSEIDFromName(string name, bool bIsGroup)
    {
      if (mAdditionalProvider == null)
        return null;
      try
      {
        return mAdditionalProvider.GetSEIDFromName(name, bIsGroup);
      }
      catch (Exception ex)
      {
        log.InfoFormat("The additional UP provider returned an exception retrieving a SEID from name '{0}': {1}", name, ex.Message);
        log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
        return null;
      }
    }

    string ISEIDProvider.GetNameFromSEID(SEID seid)
    {
      if (mAdditionalProvider == null)
        return string.Empty;
      try
      {
        return mAdditionalProvider.GetNameFromSEID(seid);
      }
      catch (Exception ex)
      {
        log.InfoFormat("The additional UP provider returned an exception retrieving the name from SEID '{0}': {1}", seid.Data, ex.Message);
        log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
        return string.Empty;
      }
    }

    SecurityMember[] ISEIDProvider.GetSecurityMembers(string pattern)
    {
      if (mAdditionalProvider == null)
        return new SecurityMember[] { };
      try
      {
        return mAdditionalProvider.GetSecurityMembers(pattern);
      }
      catch (Exception ex)
      {
        log.InfoFormat("The additional UP provider returned an exception retrieving security members after pattern '{0}': {1}", pattern, ex.Message);
        log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
        return new SecurityMember[] { };
      }
    }

    SecurityMember[] ISEIDProvider.GetUsers(string pattern)
    {
      if (mAdditionalProvider == null)
        return new SecurityMember[] { };
      try
      {
        return mAdditionalProvider.GetUsers(pattern);
      }
      catch (Exception ex)
      {
        log.InfoFormat("The additional UP provider returned an exception retrieving users after pattern '{0}': {1}", pattern, ex.Message);
        log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
        return new SecurityMember[] { };
      }
    }

    SecurityMember[] ISEIDProvider.GetGroups(string pattern)
    {
      if (mAdditionalProvider == null)
        return null;
      try
      {
        return mAdditionalProvider.GetGroups(pattern);
      }
      catch (Exception ex)
      {
        log.InfoFormat("The additional UP provider returned an exception retrieving groups after pattern '{0}': {1}", pattern, ex.Message);
        log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
        return new SecurityMember[] { };
      }
    }

    SecurityMember ISEIDProvider.GetSecurityMemberFromName(string name)
    {
      if (mAdditionalProvider == null)
        return null;
      try
      {
        return mAdditionalProvider.GetSecurityMemberFromName(name);
      }
      catch (Exception ex)
      {
        log.InfoFormat("The additional UP provider returned an exception retrieving a security members from name '{0}': {1}", name, ex.Message);
        log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
        return null;
      }
    }

    void ISEIDProvider.CheckPassword(SEID seidToCheck, SEID validSeid)
    {
      if (mAdditionalProvider == null)
        return;
      // No try here, so an exception from the secondary provider propagates to the caller.
      mAdditionalProvider.CheckPassword(seidToCheck, validSeid);
    }

    SEID ISEIDProvider.GetSEID(string user, string password)
    {
      if (mAdditionalProvider == null)
        return null;
      try
      {
        return mAdditionalProvider.GetSEID(user, password);
      }
      catch (Exception ex)
      {
        log.InfoFormat("The additional UP provider returned an exception retrieving a SEID for name '{0}': {1}", user, ex.Message);
        log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
        return null;
      }
    }

    void ISEIDProvider.Refresh()
    {
      if (mAdditionalProvider == null)
        return;
      mAdditionalProvider.Refresh();
    }

    void ISEIDProvider.Stop()
    {
      // Not necessary, additional UPs do not act as master, so they are not responsible of primary user recovery
    }

    ISEIDProvider mMainProvider;
    ISEIDProvider mAdditionalProvider;

    private static readonly ILog log = LogManager.GetLogger("LdapProvider");
  }
}
