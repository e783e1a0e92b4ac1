/*
 * Adds an organization from metadata already on disk at sourcePath. It needs the file-system
 * datalayer and rejects a name that is already registered. It then stores the metadata, registers
 * the name under the id and tries to delete the source directory.
 */
using Codice.CM.Common;
using Codice.LogWrapper;
using System;

namespace Codice.CM.Server
{
    internal static class AddOrganization
    {
        internal static void WithId(uint id, string organizationName, string sourcePath)
        {
            DatalayerFs.FsDatalayer fsDatalayer = Codice.CM.Data.Datalayer.Fs();

            if (fsDatalayer == null)
                throw new Exception(
                    "Cannot add organizations when not using a Jet backend");

            if (RegisterOrganization.Exists(organizationName))
                throw new Exception(
                    string.Format(
                        "The organization '{0}' already exists",
                        organizationName));

            fsDatalayer.AddOrganizationMetadata(id, sourcePath);
            RegisterOrganization.WithId(id, organizationName);

            try
            {
                // A failed delete only logs a warning. The organization stays added and the
                // directory may remain on disk.
                System.IO.Directory.Delete(sourcePath, true);
            }
            catch
            {
                mLog.WarnFormat(
                    "Could not remove {0} after adding organization '{1}' with ID {2}",
                    sourcePath,
                    organizationName,
                    id);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("AddOrganization");
    }
}
