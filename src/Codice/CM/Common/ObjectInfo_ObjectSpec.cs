using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Basic structure for object specifications
    /// </summary>
    [Serializable]
    public class ObjectSpec
    {
    }

    /// <summary>
    /// Repository specification 
    /// </summary>
    [Serializable]
    public class RepositorySpec : ObjectSpec
    {
        /// <summary>
        /// Server where the repository is stored
        /// </summary>
        public string Server;

        /// <summary>
        /// Repository name
        /// </summary>
        public string Name;

        /// <summary>
        /// Compare two repository specifications
        /// </summary>
        /// <param name="obj">Other object which is compared against this instance</param>
        /// <returns>
        /// <c>true</c>, If obj is a repository specification and both instances have the same repository name and server.
        /// <c>false</c>, In any other case.
        /// </returns>
        public override bool Equals(object obj)
        {
            // The reference check is a fast path and also makes an object equal to itself.
            if ((object)this == obj)
            {
                return true;
            }

            RepositorySpec repository = obj as RepositorySpec;
            if (repository == null)
            {
                return false;
            }

            // Names are compared exactly and with case; servers are compared through
            // ServerLocator, which may treat different names as the same server.
            return (repository.Name == Name && IsSameServer(repository.Server));
        }

        public override string ToString()
        {
            return Name + "@" + Server;
        }

        /// <summary>
        /// Compare between a repository specification with its info
        /// </summary>
        /// <param name="repInfo">Repository info</param>
        /// <returns>
        /// <c>true</c>, If both contain the same repository name and server.
        /// <c>false</c>, In any other case.
        /// </returns>
        public bool EqualsToRepInfo(RepositoryInfo repInfo)
        {
            if (repInfo == null)
            {
                return false;
            }

            return Name == repInfo.Name && IsSameServer(repInfo.Server);
        }

        /// <summary>
        /// Get the hash code for the repository
        /// </summary>
        /// <returns>hash code</returns>
        public override int GetHashCode()
        {
            // The hash uses only the name, since Equals may match different server strings.
            return (Name ?? string.Empty).GetHashCode();
        }

        bool IsSameServer(string server)
        {
            // Compares this spec's server with the given one through the shared locator.
            return ServerLocator.Get().AreSameServer(Server, server);
        }
    }

    /// <summary>
    /// Repository object specification
    /// </summary>
    [Serializable]
    public class RepObjectSpec : ObjectSpec
    {
        /// <summary>
        /// Repository specification
        /// </summary>
        public RepositorySpec repSpec;
    }
    /// <summary>
    /// Repository base revision specification
    /// </summary>
    [Serializable]
    public class BaseRevSpec : RepObjectSpec
    {
    }
    /// <summary>
    /// Repository revision specification
    /// </summary>
    [Serializable]
    public class RevSpec : BaseRevSpec
    {
        /// <summary>
        /// The item ID for the revision specification (if known; optional)
        /// </summary>
        public long itemId = -1;

        /// <summary>
        /// The changeset number for the revision specification (if known; optional)
        /// </summary>
        public long changesetNumber = -1;

        /// <summary>
        /// The full path of the revision specification (if known; optional)
        /// </summary>
        public string cmPath;

        /// <summary>
        /// The label name for the revision specification (if known; optional)
        /// </summary>
        public string lbName;

        /// <summary>
        /// The branch name for the revision specification (if known; optional)
        /// </summary>
        public string brName;
    }
    /// <summary>
    /// Handling CmPath using IgnoreCase convention;
    /// The whole repository is Ignore case is prefixed with [ignorecase].
    /// </summary>
    public static class IgnoreCaseRevSpecPath
    {
        /// <summary>
        /// check if path is using the IgnorecaseRevSpec convention
        /// </summary>
        /// <param name="path"></param>
        public static bool IsIgnoreCasePath(string path)
        {
            // Prefix matching is ordinal and case-sensitive, so only the exact lowercase prefix is
            // recognized. A null path throws.
            return path.StartsWith(IGNORE_CASE_PREFFIX, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Remove the ignorecase path preffix 
        /// </summary>
        /// <param name="path"></param>
        public static string CleanIgnoreCasePath(string path)
        {
            // The prefix is not checked; the caller must have confirmed it with IsIgnoreCasePath,
            // or real path text will be cut off.
            return path.Substring(IGNORE_CASE_PREFFIX.Length);
        }

        /// <summary>
        /// Add to path the ignore case convention
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string ConvertToIgnoreCasePath(string path)
        {
            // Adding the prefix twice is not prevented. For example "/a" becomes "[ignorecase]/a".
            return IGNORE_CASE_PREFFIX + path;
        }

        const string IGNORE_CASE_PREFFIX = "[ignorecase]";
    }
}
