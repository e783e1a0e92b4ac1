/*
 * Builds an AttributeSpec from text such as 'att:Name@rep@server'. The 'att:' prefix is added
 * unless the caller forces it to be present, and the repository comes from the text after the
 * first '@'.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class AttributeSpecGenerator
    {
        internal static AttributeSpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer)
        {
            //att:AttName@repname@cloudserver
            if (!SpecPreffixChecker.Check(
                    bForcePreffix,
                    "att:",
                    ref spec))
                return null;

            AttributeSpec result = new AttributeSpec();

            result.repSpec = ExtractRepSpecFromSpec.Extract(
                spec, defaultRepSpec, defaultServer);

            // Stays null when no character follows 'att:' before an '@', and that result is still
            // returned.
            result.Name = ExtractSpecString.Extract(spec, "att:");

            return result;
        }
    }
}
