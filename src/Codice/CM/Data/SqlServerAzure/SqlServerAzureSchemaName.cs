/*
 * Builds and parses Azure SQL schema names for organizations and repositories. The repositories
 * schema is the organization plus _repositories; a repository schema is the organization, _rep_,
 * the repository id and, for a module, an underscore and the module id. GetSchemaInfo reverses
 * this, returning RepId.Invalid for the repositories schema, or null when the name does not fit.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Data.SqlServerAzure
{
    public static class SqlServerAzureSchemaName
    {
        public class SchemaInfo
        {
            public string Organization;
            public RepId RepositoryId = RepId.Invalid;

            public bool IsRepositoriesSchema()
            {
                return RepositoryId.Equals(RepId.Invalid);
            }
        }

        public static string GetRepositoriesSchemaName(string organization)
        {
            return organization + REPOSITORIES_SCHEMA_SUFFIX;
        }

        public static string GetRepositorySchemaName(
            string organization,
            RepId repId)
        {
            // Example: organization acme and repository 7 give acme_rep_7; module 3 of it gives
            // acme_rep_7_3.
            string repSchema = organization +
                REPOSITORY_SCHEMA_REP_ID_SEPARATOR +
                repId.Id;

            if (!repId.IsModule())
                return repSchema;

            return repSchema + REPOSITORY_SCHEMA_MODULE_ID_SEPARATOR + repId.ModuleId;
        }

        // locate the info based on '_repositories' and '_rep_' markers
        public static SchemaInfo GetSchemaInfo(string schema)
        {
            // A name ending in _repositories always takes this branch, even if it also contains
            // _rep_.
            if (schema.EndsWith(REPOSITORIES_SCHEMA_SUFFIX))
                return GetRepositoriesSchemaInfo(schema);

            return GetRepositorySchemaInfo(schema);
        }

        public static string GetRepositorySchemaPrefix(string organization)
        {
            return organization + REPOSITORY_SCHEMA_REP_ID_SEPARATOR;
        }

        static SchemaInfo GetRepositoriesSchemaInfo(string schema)
        {
            SchemaInfo info = new SchemaInfo();

            info.Organization = schema.Substring(0, schema.Length -
                REPOSITORIES_SCHEMA_SUFFIX.Length);

            return info;
        }

        static SchemaInfo GetRepositorySchemaInfo(string schema)
        {
            // The first _rep_ decides, so an organization containing _rep_ would be split wrongly;
            // other underscores in it are harmless since only the text after the marker is split.
            int repSchemaIdMarkerIdx = schema.IndexOf(
                REPOSITORY_SCHEMA_REP_ID_SEPARATOR);

            if (repSchemaIdMarkerIdx == -1)
                return null;

            SchemaInfo info = new SchemaInfo();
            info.Organization = schema.Substring(0, repSchemaIdMarkerIdx);

            string[] repIdStrings =
                schema.Substring(repSchemaIdMarkerIdx +
                    REPOSITORY_SCHEMA_REP_ID_SEPARATOR.Length).
                Split(REPOSITORY_SCHEMA_MODULE_ID_SEPARATOR);

            // One part means a plain repository, two a module; more, as in acme_rep_7_3_1, return
            // null.
            if (repIdStrings.Length == 0 || repIdStrings.Length > 2)
                return null;

            uint repId;
            // Ids must parse as unsigned integers, so an empty part, as in acme_rep_, or a
            // negative one returns null.
            if (!uint.TryParse(repIdStrings[0], out repId))
                return null;

            if (repIdStrings.Length == 1)
            {
                // we are in the happy "no modules path"!
                info.RepositoryId = new RepId(repId);
                return info;
            }

            uint moduleId;
            if (!uint.TryParse(repIdStrings[1], out moduleId))
                return null;

            info.RepositoryId = new RepId(repId, moduleId);
            return info;
        }

        const string REPOSITORIES_SCHEMA_SUFFIX = "_repositories";
        const string REPOSITORY_SCHEMA_REP_ID_SEPARATOR = "_rep_";
        const char REPOSITORY_SCHEMA_MODULE_ID_SEPARATOR = '_';
    }
}
