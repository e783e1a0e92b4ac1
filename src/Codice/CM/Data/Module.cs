/*
 * Parses slash-separated module names. For example, "repo/a/b/mod" gives RepoName "repo",
 * ModuleName "mod" and ModuleParents [a, b], and GetParentRepo rebuilds "repo/a/b".
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    public class Module
    {
        public string RepoName;
        public string ModuleName;
        public List<string> ModuleParents;

        public static Module FromString(string moduleName)
        {
            // A name without a slash yields a single part, so RepoName and ModuleName are both the
            // whole string and ModuleParents stays null.
            string[] path = moduleName.Split('/', StringSplitOptions.None);
            Module module = new Module();

            module.RepoName = path[0];
            module.ModuleName = path[path.Length-1];

            // Two parts, as in "repo/mod", leave ModuleParents null, so GetParentRepo returns just
            // "repo".
            if (path.Length > 2)
            {
                module.ModuleParents = new List<string>();

                for (int i=1; i<path.Length-1;i++)
                {
                    module.ModuleParents.Add(path[i]);
                }
            }

            return module;
        }

        public string GetParentRepo()
        {
            string parentRepo = RepoName;

            if (ModuleParents == null)
                return parentRepo;

            foreach (string parent in ModuleParents)
            {
                parentRepo += "/" + parent;
            }

            return parentRepo;
        }

        /// <summary>
        /// Any slash counts, including a leading or trailing one.
        /// </summary>
        public static bool IsModule(string repositoryName)
        {
            return repositoryName.Contains("/");
        }
    }
}
