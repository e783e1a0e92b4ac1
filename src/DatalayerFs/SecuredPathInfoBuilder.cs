/*
 * Converts secured path rows read from storage into SecuredPathInfo objects, or any subtype that
 * has a parameterless constructor. The list method builds one object per row, in row order,
 * through BuildSecuredPathInfo. That method copies the row fields and looks up the owner seid in
 * the seid cache for the given org and repository.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// Turns secured path rows into the secured path objects the server hands out, with the
    /// owner resolved through the seid cache.
    /// </summary>
    internal static class SecuredPathInfoBuilder
    {
        internal static List<T> BuildSecuredPathInfoList<T>(
            uint orgId, RepId repId, List<SecuredPathRow> rows, SeidCache seidCache)
            where T : SecuredPathInfo, new()
        {
            List<T> result = new List<T>(rows.Count);

            for (int i = 0; i < rows.Count; i++)
            {
                // The row is copied to a local because a list element can't be passed by ref.
                SecuredPathRow row = rows[i];
                result.Add(BuildSecuredPathInfo<T>(orgId, repId, ref row, seidCache));
            }

            return result;
        }

        internal static T BuildSecuredPathInfo<T>(
            uint orgId, RepId repId, ref SecuredPathRow row, SeidCache seidCache)
            where T : SecuredPathInfo, new()
        {
            T result = new T();
            result.Id = row.Id;
            result.RepId = repId;
            result.FIdOwner = row.OwnerId;
            result.Owner = seidCache.GetRepositorySeid(orgId, repId, row.OwnerId);
            result.FIdAcl = row.AclId;
            // The row stores the timestamp as ticks, and it is read back as a UTC DateTime.
            result.UtcTimeStamp = new DateTime(row.Timestamp, DateTimeKind.Utc);
            result.Path = row.Path;
            result.Tag = row.Tag;

            // The branch ids are copied one by one into a new long array, so the result does not
            // share the row's array.
            result.BrIds = new long[row.AffectedBranches.Length];
            for (int i = 0; i < row.AffectedBranches.Length; i++)
                result.BrIds[i] = row.AffectedBranches[i];

            return result;
        }
    }
}
