/*
 * Turns "lb:" spec text into a MarkerSpec in three steps: prefix check, label name, then
 * repository from the whole spec; any failing step gives null.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class MarkerSpecGenerator
    {
        /// <summary>
        /// Reads "lb:name@repspec"; an empty label name makes the spec invalid.
        /// </summary>
        internal static MarkerSpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer)
        {
            if (!SpecPreffixChecker.Check(
                    bForcePreffix,
                    SpecPreffix.MARKER,
                    ref spec))
                return null;

            MarkerSpec result = new MarkerSpec();

            result.markerName = ExtractSpecString.Extract(spec, SpecPreffix.MARKER);

            // The result object is built before the name is known and is discarded when Extract
            // returns null.
            if (result.markerName == null)
                return null;

            result.repSpec = ExtractRepSpecFromSpec.Extract(
                spec, defaultRepSpec, defaultServer);

            return result;
        }
    }
}
