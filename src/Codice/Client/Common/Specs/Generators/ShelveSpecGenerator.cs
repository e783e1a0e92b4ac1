/*
 * Turns "sh:" spec text into a ShelveSpec by checking the prefix, parsing the shelve number, then
 * resolving the repository from the whole spec, or gives null at the first failure.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class ShelveSpecGenerator
    {
        /// <summary>
        /// Reads "sh:number@repspec"; a shelve number that is not a number makes the spec invalid.
        /// </summary>
        internal static ShelveSpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer)
        {
            if (!SpecPreffixChecker.Check(
                    bForcePreffix,
                    SpecPreffix.SHELVE,
                    ref spec))
                return null;

            long shNumber;
            // Extract's result goes straight into TryParse, which returns false for null as well
            // as for non-numbers; "sh:7@repo" gives shNumber 7.
            if (!long.TryParse(
                    ExtractSpecString.Extract(spec, SpecPreffix.SHELVE), out shNumber))
                return null;

            ShelveSpec result = new ShelveSpec();
            result.shNumber = shNumber;

            result.repSpec = ExtractRepSpecFromSpec.Extract(
                spec, defaultRepSpec, defaultServer);

            return result;
        }
    }
}
