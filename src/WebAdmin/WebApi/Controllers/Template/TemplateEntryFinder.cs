/*
 * Searches a template tree depth-first, checking parents before children and entries in list
 * order, for the first entry of a given type. It reports that entry's dot-joined qualified name.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Controllers.Template
{
    class TemplateEntryFinder
    {
        internal static bool TryGetEntryByType(List<TemplateEntry> templateEntries, string entryType, out string qualifiedName)
        {
            FindEntryByName(null, templateEntries, entryType, out qualifiedName);

            // Success is judged from the name alone, so a match whose qualified name is empty
            // counts as not found.
            return !string.IsNullOrEmpty(qualifiedName);
        }

        private static void FindEntryByName(
            string parentQualifiedName,
            List<TemplateEntry> templateEntries,
            string entryType,
            out string entryQualifiedName)
        {
            entryQualifiedName = null;

            foreach (TemplateEntry child in templateEntries)
            {
                // The qualified name is built before the type check so it can be returned on a
                // match or passed down as the parent of the children. For example, child server
                // under general gives general.server.
                string qualifiedName = QualifiedName.GetQualifiedName(parentQualifiedName, child.Name);

                if (child.Type == entryType)
                {
                    entryQualifiedName = qualifiedName;
                    return;
                }

                if (child.Items != null)
                {
                    // A match found deeper in the tree is returned at once, before a later sibling
                    // can overwrite the out parameter.
                    FindEntryByName(
                        qualifiedName,
                        child.Items,
                        entryType,
                        out entryQualifiedName);

                    if (entryQualifiedName != null)
                    {
                        return;
                    }
                }
            }
        }
    }
}
