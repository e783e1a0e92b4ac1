/*
 * Parses mapping values of the form "<git url> -> <spec> [writable:<bool>]
 * [relativeserver:<bool>]" into GitRepositoryMapping objects. GetRepositoryMappings parses each
 * value in turn and rejects a value whose Git URL already appears among those parsed in the same
 * call. The left side becomes a Repository. The first whitespace-separated token on the right
 * becomes the PlasticRepository spec through RepositorySpecGenerator, and the optional flags
 * default to false.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common.Specs.Generators;

namespace Codice.Client.BaseCommands.Sync.Settings.Git.Parsers
{
    public static class GitRepositoryMappingParser
    {
        public static List<GitRepositoryMapping> GetRepositoryMappings(
            List<string> values)
        {
            List<GitRepositoryMapping> result = new List<GitRepositoryMapping>();

            foreach (string value in values)
            {
                GitRepositoryMapping repMapping = GetRepositoryMapping(value);

                string error;
                // URLs compare with exact, case-sensitive equality, so a difference in case or a
                // trailing slash counts as a different repository.
                if (IsAlreadyDefined(repMapping, result, out error))
                    throw new Exception(error);

                result.Add(repMapping);
            }

            return result;
        }

        internal static bool IsRepositoryMapping(string value)
        {
            // An arrow at index 0, with no Git URL before it, does not count as a mapping.
            return value.IndexOf(SEPARATOR) > 0;
        }

        static GitRepositoryMapping GetRepositoryMapping(string value)
        {
            // RemoveEmptyEntries works with the count check: "a -> b" gives two parts, while "a
            // ->" gives one and "a -> b -> c" gives three, and both of those are rejected.
            string[] values = value.Split(
                new string[] { SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);

            if (values.Length != 2)
            {
                throw new Exception(String.Format(
                    "Invalid specification for the repository mapping: {0}",
                    value));
            }

            GitRepositoryMapping result = new GitRepositoryMapping();

            result.GitRepository = new Repository(values[0].Trim());

            // Splitting on spaces and tabs means "writable: true" becomes the tokens "writable:"
            // and "true", so the flag value reads as empty and stays false.
            string[] plasticValues = values[1].Split(
                new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (plasticValues.Length == 0)
            {
                throw new Exception(String.Format(
                    "Invalid specification for the plastic repository mapping: {0}",
                    value));
            }

            string repServer = null;

            result.PlasticRepository = RepositorySpecGenerator.Gen(
                false,
                plasticValues[0].Trim(),
                repServer);

            // The return values are ignored, so a missing, empty or unparsable flag leaves the
            // field false.
            TryGetPlasticRepositoryFieldValue(
                plasticValues, WRITABLE_PREFIX, out result.bIsWritable);

            TryGetPlasticRepositoryFieldValue(
                plasticValues, RELATIVE_SERVER_PREFIX, out result.bIsRelativeServer);

            return result;
        }

        static bool TryGetPlasticRepositoryFieldValue(
            string[] fields, string prefix, out bool result)
        {
            result = false;
            foreach (string field in fields)
            {
                // Only the first token with the prefix counts, and the spec token is scanned too;
                // Boolean.TryParse ignores case, so "writable:TRUE" sets true.
                if (!field.StartsWith(prefix))
                    continue;

                string boolValueString = field.Substring(prefix.Length).Trim();
                if (String.IsNullOrEmpty(boolValueString))
                    return false;

                return Boolean.TryParse(boolValueString, out result);
            }

            return false;
        }

        static bool IsAlreadyDefined(GitRepositoryMapping mapping,
            List<GitRepositoryMapping> result, out string errorMessage)
        {
            foreach (GitRepositoryMapping repMapping in result)
            {
                if (!repMapping.GitRepository.Url.Equals(mapping.GitRepository.Url))
                    continue;

                errorMessage = String.Format("The git repository {0} " +
                    "is already defined.", mapping.GitRepository.Url);
                return true;
            }

            errorMessage = null;
            return false;
        }

        const string SEPARATOR = "->";
        const string WRITABLE_PREFIX = "writable:";
        const string RELATIVE_SERVER_PREFIX = "relativeserver:";
    }
}
