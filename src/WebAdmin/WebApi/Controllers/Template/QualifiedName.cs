/*
 * Builds and splits dot-separated names for nested template entries, where a null parent marks a
 * top-level entry.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Controllers.Template
{
    static class QualifiedName
    {
        internal static string GetQualifiedName(string parentQualifiedName, string name)
        {
            if (parentQualifiedName == null)
                return name;

            return parentQualifiedName + SEPARATOR + name;
        }

        /// <summary>
        /// Returns everything after the last dot, or the whole name when there is no dot, so a.b.c
        /// gives c.
        /// </summary>
        internal static string GetName(string qualifiedName)
        {
            int lastSeparatorIndex = qualifiedName.LastIndexOf(SEPARATOR);

            if (lastSeparatorIndex == -1)
                return qualifiedName;

            return qualifiedName.Substring(lastSeparatorIndex + 1);
        }

        /// <summary>
        /// Lists the name and all its ancestors from the top down by inserting each parent in
        /// front, so a.b.c gives a, a.b, a.b.c.
        /// </summary>
        internal static List<string> GetHierarchicalQualifiedNames(string qualifiedName)
        {
            List<string> hierarchicalNames = new List<string>();

            while (qualifiedName != null)
            {
                hierarchicalNames.Insert(0, qualifiedName);
                qualifiedName = GetParentQualifiedName(qualifiedName);
            }

            return hierarchicalNames;
        }

        static string GetParentQualifiedName(string qualifiedName)
        {
            int lastSeparatorIndex = qualifiedName.LastIndexOf(SEPARATOR);

            // A name with no dot is top-level, and the null returned here ends the walk in
            // GetHierarchicalQualifiedNames.
            if (lastSeparatorIndex == -1)
                return null;

            return qualifiedName.Substring(0, lastSeparatorIndex);
        }

        const string SEPARATOR = ".";
    }
}
