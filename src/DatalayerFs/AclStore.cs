/*
 * Persists access control lists into memory-mapped storage files and keeps the ACL and ACL-id
 * caches in step with what was written. The creator object's type picks the target: server and
 * repositories-trigger creators use organization-wide files and sequences, and all other creators
 * use files and sequences of their own repository. Creating an ACL writes a row, its entries and
 * its inheritance entries. Updating one rewrites the creator, removes the old entries and writes
 * new ones. When the creator's repository has an explicit transaction open, rows go to the
 * transaction files through TransactionWriter, and a repository-object ACL is handed to the
 * transaction instead of being put in the caches.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Data;

using DatalayerFs.Serializers;
using DatalayerFs.Transactions;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;

namespace DatalayerFs
{
  internal class AclStore : IAclStore
  {
    internal AclStore(
      ISequences sequences,
      StorageFiles storageFiles,
      ExplicitTransactions transactions,
      SeidCache seidCache,
      SeidActivator seidActivator,
      AclCache aclCache,
      AclIdCache aclIdCache,
      ILockPerOrganization seidCreationLock,
      IGetOrganizationId getOrganizationId)
    {
      mSequences = sequences;
      mStorageFiles = storageFiles;
      mTransactions = transactions;
      mSeidCache = seidCache;
      mSeidActivator = seidActivator;
      mAclCache = aclCache;
      mAclIdCache = aclIdCache;
      mSeidCreationLock = seidCreationLock;
      mGetOrganizationId = getOrganizationId;
    }

    /// <summary>
    /// Rewrites an existing ACL in place and keeps its AclId. Only the creator field of the ACL row
    /// changes. The entry and inheritance rows are replaced wholesale, and new rows get freshly
    /// reserved ids.
    /// </summary>
    void IAclStore.UpdateAcl(Acl acl)
    {
      uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

      UpdateAclCreator(orgId, acl);
      // This must run before the new rows are written, because it removes every row matching the
      // ACL id and would otherwise also remove the rows just created.
      DeleteAclInheritanceAndEntries(orgId, acl);
      CreateAclEntries(orgId, (int)acl.AclId, acl.Entries, acl.CreatorObject);
      CreateAclInheritedEntries(orgId, (int)acl.AclId, acl.Inheritance, acl.CreatorObject);
      UpdateAclCache(orgId, acl);
    }

    void IAclStore.CreateAcl(Acl acl)
    {
      uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

      // When acl.AclId is -1, CreateAcl assigns a new id to the Acl object, so UpdateAclCache
      // below sees the assigned id rather than -1.
      int aclId = CreateAcl(orgId, acl);
      CreateAclEntries(orgId, aclId, acl.Entries, acl.CreatorObject);
      CreateAclInheritedEntries(orgId, aclId, acl.Inheritance, acl.CreatorObject);
      UpdateAclCache(orgId, acl);
    }

    /// <summary>
    /// Looks for the object in each fixed-size object file in turn and updates the first file that
    /// holds it. If no file has it, the secured paths file is tried. When the object is not found
    /// anywhere, nothing is written and the cache is left as it was.
    /// </summary>
    void IAclStore.UpdateRepObjectAcl(RepId repId, long objId, long aclId)
    {
      uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
      var files = RepositoryAclObjects.GetFiles(orgId, repId, mStorageFiles);

      // fileType indexes both files and RepositoryAclObjects.StructSizes, so the two arrays must
      // list file kinds in the same order.
      for (int fileType = 0; fileType < files.Length; fileType++)
      {
        if (TryUpdateAclId(objId, aclId, RepositoryAclObjects.StructSizes[fileType], files[fileType]))
        {
          mAclIdCache.UpdateRepositoryObjectAclId(orgId, repId, (int)objId, (int)aclId);
          return;
        }
      }

      if (!TryUpdateSecuredPathAclId(orgId, repId, objId, aclId))
        return;

      mAclIdCache.UpdateRepositoryObjectAclId(orgId, repId, (int)objId, (int)aclId);
    }

    void IAclStore.UpdateTriggerAcl(long triggerId, long aclId)
    {
      uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

      // Triggers always live in the organization-wide triggers file, so no transaction check is
      // made here.
      TriggerWriter.UpdateAcl((int)triggerId, (int)aclId, mStorageFiles.GetRepositoriesTriggersFile(orgId));
      mAclIdCache.UpdateTriggerAclId(orgId, (int)triggerId, (int)aclId);
    }

    void IAclStore.CleanRepositoriesAclCache()
    {
      uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

      mAclCache.ClearRepositoriesCache(orgId);
      mAclIdCache.ClearRepositoriesCache(orgId);
    }

    void IAclStore.CleanAclCache(RepId repId)
    {
      uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

      // Only the ACL-id cache of this repository is cleared; cached ACL contents stay.
      mAclIdCache.ClearRepositoryCache(orgId, repId);
    }

    void IAclStore.CleanAclCachesForTesting()
    {
      uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

      mAclCache.ClearAllForTesting(orgId);
      mAclIdCache.ClearAllForTesting(orgId);
    }

    /// <summary>
    /// Finds the offsets of all rows whose ACL id matches, then removes them in one call. An ACL
    /// with no entries leaves the file unchanged.
    /// </summary>
    internal static void DeleteAclEntries(int aclId, IMemoryMappedStorageFile file)
    {
      var csids = AclEntryReader.ReadOffsets(new FindByAclEntryAclId(aclId), file);

      ObjectRemover.DeleteMany(csids, file);
    }

    internal static void DeleteAclInheritedEntries(int aclId, IMemoryMappedStorageFile file)
    {
      var csids = AclInheritanceEntryReader.ReadOffsets(new FindByAclInheritanceEntryAclId(aclId), file);

      ObjectRemover.DeleteMany(csids, file);
    }

    /// <summary>
    /// An AclId of -1 means no id has been assigned yet. The new id comes from the
    /// repositories-wide sequence or from the creator repository's ACL sequence, and it is stored
    /// back into acl.AclId.
    /// </summary>
    int CreateAcl(uint orgId, Acl acl)
    {
      if (acl.AclId == -1)
        acl.AclId = GetNewAclId(orgId, acl.CreatorObject);

      var aclRow = new AclRow();
      aclRow.Id = (int)acl.AclId;
      // Server and repository creators have no object id and are stored as -1 (see
      // GetObjIdFromSOT).
      aclRow.CreatorId = GetObjIdFromSOT(acl.CreatorObject);

      if (IsExplicitTransaction(acl.CreatorObject))
      {
        TransactionWriter.WriteAcl(ref aclRow, mTransactions.Files);
        return aclRow.Id;
      }

      AclWriter.Write(ref aclRow, GetAclFile(orgId, acl.CreatorObject));

      return aclRow.Id;
    }

    void CreateAclEntries(uint orgId, int aclId, AclEntry[] aclEntries, SOT creatorObject)
    {
      // A null or empty entry list writes nothing and reserves no ids.
      if (aclEntries == null || aclEntries.Length == 0)
        return;

      // Reserves one id per entry in a single sequence call; only the first id is passed to the
      // writers. Ids are reserved even when the rows go to the transaction files.
      int startId = GetNewSecurityObjectIds(orgId, creatorObject, aclEntries.Length);

      int[] seidIds = GetAclEntrySeidIds(orgId, aclEntries, creatorObject);

      if (IsExplicitTransaction(creatorObject))
      {
        TransactionWriter.WriteAclEntries(aclId, startId, aclEntries, seidIds, mTransactions.Files);
        return;
      }

      AclEntryWriter.Write(aclId, startId, aclEntries, seidIds, GetAclEntriesFile(orgId, creatorObject));
    }

    /// <summary>
    /// Maps each entry's Seid to a stored numeric id, creating it if absent, with DontForce. The
    /// result is parallel to aclEntries: seidIds[i] belongs to aclEntries[i]. A fresh SeidStore
    /// shares this store's caches, sequences and per-organization creation lock.
    /// </summary>
    int[] GetAclEntrySeidIds(uint orgId, AclEntry[] aclEntries, SOT creatorObject)
    {
      int[] seidIds = new int[aclEntries.Length];

      SeidStore seidStore = new SeidStore(
        mSequences, mStorageFiles, mSeidCache, mSeidActivator, mSeidCreationLock, mGetOrganizationId);

      if (IsRepositoriesObject(creatorObject))
      {
        for (int i = 0; i < aclEntries.Length; i++)
          seidIds[i] = seidStore.GetOrCreateRepositoriesSeid(orgId, aclEntries[i].Seid, UserCreationControl.Active.DontForce);

        return seidIds;
      }

      RepId repId = GetObjectRepId(creatorObject);

      for (int i = 0; i < aclEntries.Length; i++)
        seidIds[i] = seidStore.GetOrCreateSeid(orgId, repId, aclEntries[i].Seid, UserCreationControl.Active.DontForce);

      return seidIds;
    }

    void CreateAclInheritedEntries(
      uint orgId,
      int aclId,
      AclInheritanceEntry[] aclInheritanceEntries,
      SOT creatorObject)
    {
      if (aclInheritanceEntries == null || aclInheritanceEntries.Length == 0)
        return;

      int startId = GetNewSecurityObjectIds(orgId, creatorObject, aclInheritanceEntries.Length);

      if (IsExplicitTransaction(creatorObject))
      {
        TransactionWriter.WriteAclInheritanceEntries(
          aclId, startId, aclInheritanceEntries, mTransactions.Files);

        return;
      }

      AclInheritanceEntryWriter.Write(
        aclId,
        startId,
        aclInheritanceEntries,
        GetAclInheritanceEntriesFile(orgId, creatorObject));
    }

    void UpdateAclCreator(uint orgId, Acl acl)
    {
      int creatorId = GetObjIdFromSOT(acl.CreatorObject);

      if (IsExplicitTransaction(acl.CreatorObject))
        TransactionWriter.WriteAclUpdate((int)acl.AclId, creatorId, mTransactions.Files);
      else
        AclWriter.UpdateCreator((int)acl.AclId, creatorId, GetAclFile(orgId, acl.CreatorObject));
    }

    /// <summary>
    /// Inside an explicit transaction the existing entry and inheritance rows are not deleted by
    /// this method.
    /// </summary>
    void DeleteAclInheritanceAndEntries(uint orgId, Acl acl)
    {
      if (IsExplicitTransaction(acl.CreatorObject))
        return;

      DeleteAclEntries((int)acl.AclId, GetAclEntriesFile(orgId, acl.CreatorObject));
      DeleteAclInheritedEntries((int)acl.AclId, GetAclInheritanceEntriesFile(orgId, acl.CreatorObject));
    }

    /// <summary>
    /// Server and repositories-trigger creators always return false, because transactions are never
    /// used for organization-wide objects. For other creators the answer depends on whether their
    /// repository has an explicit transaction.
    /// </summary>
    bool IsExplicitTransaction(SOT creatorObject)
    {
      //Not allowed transaction on repositories
      if (IsRepositoriesObject(creatorObject))
        return false;

      return mTransactions.IsExplicitTransactionOnRep(GetObjectRepId(creatorObject));
    }

    int GetNewAclId(uint orgId, SOT creatorObject)
    {
      if (IsRepositoriesObject(creatorObject))
        return mSequences.GetNextRepositoriesObjectId();

      return mSequences.GetNextRepositoryAclId(orgId, GetObjectRepId(creatorObject));
    }

    int GetNewSecurityObjectIds(uint orgId, SOT creatorObject, int count)
    {
      if (IsRepositoriesObject(creatorObject))
        return mSequences.GetNextRepositoriesObjectIds(count);

      return mSequences.GetNextRepositoryObjectIds(orgId, GetObjectRepId(creatorObject), count);
    }

    IMemoryMappedStorageFile GetAclEntriesFile(uint orgId, SOT creatorObject)
    {
      if (IsRepositoriesObject(creatorObject))
        return mStorageFiles.GetRepositoriesAclEntryFile(orgId);

      return mStorageFiles.GetRepositoryAclEntryFile(orgId, GetObjectRepId(creatorObject));
    }

    IMemoryMappedStorageFile GetAclFile(uint orgId, SOT creatorObject)
    {
      if (IsRepositoriesObject(creatorObject))
        return mStorageFiles.GetRepositoriesAclFile(orgId);

      return mStorageFiles.GetRepositoryAclFile(orgId, GetObjectRepId(creatorObject));
    }

    IMemoryMappedStorageFile GetAclInheritanceEntriesFile(uint orgId, SOT creatorObject)
    {
      if (IsRepositoriesObject(creatorObject))
        return mStorageFiles.GetRepositoriesAclInheritanceEntryFile(orgId);

      return mStorageFiles.GetRepositoryAclInheritanceEntryFile(orgId, GetObjectRepId(creatorObject));
    }

    /// <summary>
    /// Any creator that is neither SOTRepository nor SOTRepObject makes the cast throw
    /// InvalidCastException. Callers reach this only after IsRepositoriesObject has returned false.
    /// </summary>
    static RepId GetObjectRepId(SOT creatorObject)
    {
      if (creatorObject is SOTRepository)
        return ((SOTRepository)creatorObject).RepId;

      return ((SOTRepObject)creatorObject).RepId;
    }

    /// <summary>
    /// These two creator kinds are stored organization-wide rather than in a repository.
    /// </summary>
    static bool IsRepositoriesObject(SOT creatorObject)
    {
      return (creatorObject is SOTRepositoryServer || creatorObject is SOTRepositoriesTrigger);
    }

    bool TryUpdateAclId(long objId, long aclId, int structSize, IMemoryMappedStorageFile file)
    {
      // A return value of -1 means the object has no record in this file.
      long recordOffset = AclObjectReader.ReadOffset((int)objId, structSize, file);

      if (recordOffset == -1)
        return false;

      AclObjectWriter.UpdateObjectAcl(recordOffset, (int)aclId, file);
      return true;
    }

    bool TryUpdateSecuredPathAclId(uint orgId, RepId repId, long objId, long aclId)
    {
      LockedStorageFile securedPathsFile = mStorageFiles.GetRepositorySecuredPathsFile(orgId, repId);

      SecuredPathRow row = SecuredPathReader.ReadFirst(
        new FindBySecuredPathId((int)objId), securedPathsFile);

      // An empty row means no secured path has this id.
      if (SecuredPathRow.IsEmpty(ref row))
        return false;

      row.AclId = (int)aclId;

      SecuredPathWriter.Update(ref row, securedPathsFile);
      return true;
    }

    /// <summary>
    /// Chooses which caches to refresh by the creator type, in this order. Only repository objects
    /// check for an explicit transaction; a transacted ACL is registered with the transaction and
    /// both caches are left untouched. An unsupported creator type throws NotSupportedException
    /// after its rows have already been written.
    /// </summary>
    void UpdateAclCache(uint orgId, Acl acl)
    {
      if (acl.CreatorObject is SOTRepObject)
      {
        SOTRepObject sot = (SOTRepObject)acl.CreatorObject;

        if (mTransactions.IsExplicitTransactionOnRep(sot.RepId))
        {
          mTransactions.AddTransactedAcl(acl);
          return;
        }

        mAclIdCache.UpdateRepositoryObjectAclId(orgId, sot.RepId, (int)sot.ObjId, (int)acl.AclId);
        mAclCache.UpdateRepositoryAcl(orgId, sot.RepId, acl);
        return;
      }

      if (acl.CreatorObject is SOTRepository)
      {
        RepId repId = ((SOTRepository)acl.CreatorObject).RepId;

        mAclIdCache.UpdateRepositoryAclId(orgId, repId, (int)acl.AclId);
        mAclCache.UpdateRepositoryAcl(orgId, repId, acl);
        return;
      }

      if (acl.CreatorObject is SOTRepositoryServer)
      {
        mAclCache.UpdateRepositoriesAcl(orgId, acl);
        mAclIdCache.UpdateRepositoryServerAclId(orgId, (int)acl.AclId);
        return;
      }

      if (acl.CreatorObject is SOTRepositoriesTrigger)
      {
        mAclCache.UpdateRepositoriesAcl(orgId, acl);
        mAclIdCache.UpdateTriggerAclId(orgId, (int)((SOTRepositoriesTrigger)acl.CreatorObject).ObjId, (int)acl.AclId);
        return;
      }

      throw new NotSupportedException(string.Format("Not suppoted Sot {0}", acl.CreatorObject));
    }

    /// <summary>
    /// Returns the id stored as the ACL creator. Server and repository creators give -1, and
    /// trigger and repository-object creators give their ObjId cast to int. Any other type fails
    /// the final cast.
    /// </summary>
    static int GetObjIdFromSOT(SOT obj)
    {
      if (obj is SOTRepositoryServer)
        return -1;

      if (obj is SOTRepository)
        return -1;

      if (obj is SOTTrigger)
        return (int)((SOTTrigger)obj).ObjId;

      return (int)((SOTRepObject)obj).ObjId;
    }

    /// <summary>
    /// All dependencies come from the constructor and are never reassigned.
    /// </summary>
    readonly StorageFiles mStorageFiles;
    readonly ExplicitTransactions mTransactions;
    readonly ISequences mSequences;
    readonly SeidCache mSeidCache;
    readonly SeidActivator mSeidActivator;
    readonly AclCache mAclCache;
    readonly AclIdCache mAclIdCache;

    readonly ILockPerOrganization mSeidCreationLock;
    readonly IGetOrganizationId mGetOrganizationId;
  }
}
