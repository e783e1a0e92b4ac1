/*
 * Flattens a profile template into the qualified names of its leaf fields. It recurses through
 * group entries, so nested fields carry their group's qualified name as their parent.
 */
using System.Collections.Generic;
using WebAdmin.WebApi.Controllers.ConfigUi;
using WebAdmin.WebApi.Controllers.Template;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    internal static class ProfileFieldNames
    {
        internal static List<string> Get(List<TemplateEntry> templateEntries)
        {
            List<string> result = new List<string>();
            FillProfileFieldNames(null, templateEntries, result);
            return result;
        }

        static void FillProfileFieldNames(
            string parentQualifiedName,
            List<TemplateEntry> templateEntries,
            List<string> profileFields)
        {
            foreach (TemplateEntry templateEntry in templateEntries)
            {
                string qualifiedName = QualifiedName.GetQualifiedName(
                    parentQualifiedName, templateEntry.Name);

                // Groups add no name of their own; only their leaf descendants are listed, each
                // qualified under the group.
                if (ConfigUIBuilder.IsGroupType(templateEntry))
                {
                    FillProfileFieldNames(qualifiedName,
                        templateEntry.Items, profileFields);
                    continue;
                }

                profileFields.Add(qualifiedName);
            }
        }
    }
}
