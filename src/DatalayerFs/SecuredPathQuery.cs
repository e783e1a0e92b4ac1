/*
 * Answers secured-path read requests for the current organization from the repository's
 * secured-paths storage file. Each interface method resolves the organization id on every call,
 * then either reads all rows and converts each one to a SecuredPathInfo through the seid cache, or
 * reads the first row matching an id. The list-based queries always load the full list first and
 * hand it to SecuredPathInfoFilter for narrowing in memory. FindExtendedSecuredPaths instead turns
 * a generic condition into a row filter, builds extended infos and attaches branch names. No
 * result lists are kept between calls.
 */
using System.Collections.Generic;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Data.Security;
using Codice.CM.Server;
using SecuredPathReader = DatalayerFs.Serializers.SecuredPathReader;
using SeidCache = DatalayerFs.Caches.SeidCache;

namespace DatalayerFs
{
    /// <summary>
    /// Handles secured paths requests.
    /// </summary>
    internal class SecuredPathQuery : ISecuredPathQuery
    {
      /// <summary>
      /// Only stores the shared storage files, seid cache and organization-id source; nothing is
      /// read until a query method runs.
      /// </summary>
      internal SecuredPathQuery(
          StorageFiles storageFiles,
          SeidCache seidCache,
          IGetOrganizationId getOrganizationId)
      {
          mStorageFiles = storageFiles;
          mSeidCache = seidCache;
          mGetOrganizationId = getOrganizationId;
      }

      /// <summary>
      /// Returns every secured path of the repository, in the order SecuredPathReader.ReadAll
      /// yields the rows.
      /// </summary>
      IList<SecuredPathInfo> ISecuredPathQuery.GetAllSecuredPaths(
         RepId repId)
      {
          return GetAllSecuredPaths(
              Organizations.GetOrganizationId(mGetOrganizationId),
              repId,
              mStorageFiles,
              mSeidCache);
      }

      IList<SecuredPathInfo> ISecuredPathQuery.GetSecuredPath(
          RepId repId,
          string path,
          string tag)
      {
          // All rows are loaded and converted before filtering, so the cost grows with the size of
          // the whole file rather than with the number of matches.
          List<SecuredPathInfo> securedPaths = GetAllSecuredPaths(
              Organizations.GetOrganizationId(mGetOrganizationId),
              repId,
              mStorageFiles,
              mSeidCache);

          return SecuredPathInfoFilter.GetSecuredPaths(
              path, tag, false, securedPaths);
      }

      IList<SecuredPathInfo> ISecuredPathQuery.GetRelatedSecuredPaths(
          RepId repId,
          long branchId,
          bool bIgnoreCase,
          string path)
      {
          List<SecuredPathInfo> securedPaths = GetAllSecuredPaths(
              Organizations.GetOrganizationId(mGetOrganizationId),
              repId,
              mStorageFiles,
              mSeidCache);

          // Same load-then-filter pattern; the branch id, case flag and path are all passed on to
          // the filter together with the full list.
          return SecuredPathInfoFilter.GetRelatedSecuredPaths(
              branchId, bIgnoreCase, path, securedPaths);
      }

      IList<SecuredPathInfo> ISecuredPathQuery.GetRelatedSecuredPaths(
          RepId repId,
          long branchId)
      {
          List<SecuredPathInfo> securedPaths = GetAllSecuredPaths(
              Organizations.GetOrganizationId(mGetOrganizationId),
              repId,
              mStorageFiles,
              mSeidCache);

          return SecuredPathInfoFilter.GetRelatedSecuredPaths(
              branchId, securedPaths);
      }

      /// <summary>
      /// LoadSecuredPath and GetSecuredPath by id have identical bodies; both return null when no
      /// row carries the id.
      /// </summary>
      SecuredPathInfo ISecuredPathQuery.LoadSecuredPath(
          RepId repId,
          long securePathId)
      {
          return GetSecuredPath(
              Organizations.GetOrganizationId(mGetOrganizationId),
              repId,
              (int)securePathId,
              mStorageFiles,
              mSeidCache);
      }

      SecuredPathInfo ISecuredPathQuery.GetSecuredPath(
          RepId repId,
          long securePathId)
      {
          return GetSecuredPath(
              Organizations.GetOrganizationId(mGetOrganizationId),
              repId,
              (int)securePathId,
              mStorageFiles,
              mSeidCache);
      }

      internal List<ExtendedSecuredPathInfo> FindExtendedSecuredPaths(
         uint orgId,
         RepId repId,
         GenericCondition genericCondition,
         BranchNameResolver.IDataProvider branchNameProvider)
      {
          // The delegate closes over orgId and repId and is invoked for each predicate in the
          // generic condition to build the matching secured-path row condition.
          IFindCondition<SecuredPathRow> findCondition = GenericConditionBuilder<SecuredPathRow>.BuildFindCondition(
              genericCondition, delegate(Predicate predicate)
              {
                  return SecuredPathFindConditionBuilder.BuildFromPredicate(
                      orgId, repId, predicate, mStorageFiles);
              });

          // Unlike GetAllSecuredPaths, only rows accepted by the built condition are read.
          List<SecuredPathRow> rows =
              SecuredPathReader.Read(findCondition,
                  mStorageFiles.GetRepositorySecuredPathsFile(orgId, repId));

          List<ExtendedSecuredPathInfo> securedPathInfos =
              SecuredPathInfoBuilder.BuildSecuredPathInfoList<ExtendedSecuredPathInfo>(
                  orgId, repId, rows, mSeidCache);

          // Branch names are resolved after all infos exist so that every branch id is looked up
          // in a single resolver call.
          SolveAllBranchNames(repId, securedPathInfos, branchNameProvider);

          return securedPathInfos;
      }

      static void SolveAllBranchNames(
          RepId repId,
          List<ExtendedSecuredPathInfo> securedPaths,
          BranchNameResolver.IDataProvider branchNameProvider)
      {
          // Ids from all secured paths are concatenated as they are, so an id shared by several
          // paths appears more than once in the request.
          List<long> brIds = new List<long>();
          foreach (ExtendedSecuredPathInfo securedPath in securedPaths)
          {
              brIds.AddRange(securedPath.BrIds);
          }

          Dictionary<long, string> branchNames =
              Codice.CM.Data.BranchNameResolver.GetFullBranchNamesByBrId(
                  repId, brIds, branchNameProvider);

          foreach (ExtendedSecuredPathInfo securedPath in securedPaths)
          {
              SolveAllBranchNames(securedPath, branchNames);
          }
      }

      static void SolveAllBranchNames(
          ExtendedSecuredPathInfo securedPath,
          Dictionary<long, string> branchNames)
      {
          // BrNames is filled as an array parallel to BrIds, index for index.
          securedPath.BrNames = new string[securedPath.BrIds.Length];

          bool anyBranchDeleted = false;
          for (int i = 0; i < securedPath.BrIds.Length; i++)
          {
              string brName;
              // An id with no entry in the resolved map gets a null placeholder and marks the path
              // for compaction below.
              if (!branchNames.TryGetValue(securedPath.BrIds[i], out brName))
              {
                  brName = null;
                  anyBranchDeleted = true;
              }

              securedPath.BrNames[i] = brName;
          }

          // Common case: every id resolved, so both arrays are kept unchanged.
          if (!anyBranchDeleted)
          {
              return;
          }

          // Removes unresolved entries while keeping the two arrays aligned; for BrIds [3, 7, 9]
          // where only 7 has no name, the result is BrIds [3, 9] with their two names.
          List<long> brIds = new List<long>();
          List<string> brNames = new List<string>();

          for (int i = 0; i < securedPath.BrNames.Length; i++)
          {
              string brName = securedPath.BrNames[i];
              if (brName == null)
              {
                  continue;
              }

              brNames.Add(brName);
              brIds.Add(securedPath.BrIds[i]);
          }

          securedPath.BrIds = brIds.ToArray();
          securedPath.BrNames = brNames.ToArray();
      }

        static List<SecuredPathInfo> GetAllSecuredPaths(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<SecuredPathRow> securedPathRows =
                SecuredPathReader.ReadAll(
                    storageFiles.GetRepositorySecuredPathsFile(orgId, repId));

            List<SecuredPathInfo> securedPaths = new List<SecuredPathInfo>();

            for (int i = 0; i < securedPathRows.Count; i++)
            {
                SecuredPathRow row = securedPathRows[i];

                // The row is passed by ref to the builder; one info is added per row, so the
                // result count equals the row count.
                securedPaths.Add(
                    SecuredPathInfoBuilder.BuildSecuredPathInfo<SecuredPathInfo>(
                        orgId, repId, ref row, seidCache));
            }

            return securedPaths;
        }

        static SecuredPathInfo GetSecuredPath(
            uint orgId,
            RepId repId,
            int securedPathId,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            SecuredPathRow securedPathRow =
                SecuredPathReader.ReadFirst(
                    new FindBySecuredPathId(securedPathId),
                    storageFiles.GetRepositorySecuredPathsFile(orgId, repId));

            // ReadFirst signals "no match" by returning the SecuredPathRow.Empty sentinel, which
            // is turned into a null result here.
            if (securedPathRow.Equals(SecuredPathRow.Empty))
            {
                return null;
            }

            return SecuredPathInfoBuilder.BuildSecuredPathInfo<SecuredPathInfo>(
                orgId, repId, ref securedPathRow, seidCache);
        }

        /// <summary>
        /// Set once in the constructor and shared by all queries.
        /// </summary>
        StorageFiles mStorageFiles;
        SeidCache mSeidCache;
        IGetOrganizationId mGetOrganizationId;
    }
}
