/*
 * Turns "lnk:" spec text into a LinkEntitySpec by checking the prefix, reading the name after it,
 * then resolving the repository from the whole spec; the first failing step gives null.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class LinkEntitySpecGenerator
    {
        /// <summary>
        /// Reads "lnk:name@repspec"; an empty link name makes the spec invalid.
        /// </summary>
        internal static LinkEntitySpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer)
        {
            if (!SpecPreffixChecker.Check(
                    bForcePreffix,
                    SpecPreffix.LINK,
                    ref spec))
                return null;

            LinkEntitySpec result = new LinkEntitySpec();

            result.lnkName = ExtractSpecString.Extract(spec, SpecPreffix.LINK);

            // A null name from Extract means no name was found, and the half-filled result is
            // dropped.
            if (result.lnkName == null)
                return null;

            result.repSpec = ExtractRepSpecFromSpec.Extract(
                spec, defaultRepSpec, defaultServer);

            return result;
        }
    }
}
