/*
 * Builds a BranchSpec from text such as 'br:main@rep', with the same prefix handling and
 * repository extraction as AttributeSpecGenerator. The name is then made to start with '/', so
 * 'br:main' gives '/main'.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class BranchSpecGenerator
    {
        internal static BranchSpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer)
        {
            if (!SpecPreffixChecker.Check(
                    bForcePreffix,
                    "br:",
                    ref spec))
                return null;

            BranchSpec result = new BranchSpec();

            result.repSpec = ExtractRepSpecFromSpec.Extract(
                spec, defaultRepSpec, defaultServer);

            result.brName = ExtractSpecString.Extract(spec, "br:");

            // Also returned when no name precedes the '@', as in 'br:@rep', because the regex
            // needs at least one character.
            if (result.brName == null)
                return null;

            if (!result.brName.StartsWith("/"))
                result.brName = "/" + result.brName;

            return result;
        }
    }
}
