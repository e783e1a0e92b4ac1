/*
 * Turns the text after the first '@' of a spec into a repository spec through
 * RepositorySpecGenerator, without forcing a prefix. A spec with no '@' returns the given default
 * unchanged.
 */
using Codice.CM.Common;
using Codice.Client.Common.Specs.Generators;

namespace Codice.Client.Common.Specs
{
    internal static class ExtractRepSpecFromSpec
    {
        internal static RepositorySpec Extract(
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer)
        {
            int i = spec.IndexOf("@");

            if (i < 0)
                return defaultRepSpec;

            string strRepSpec = spec.Substring(i + 1);

            return RepositorySpecGenerator.Gen(false, strRepSpec, defaultServer);
        }
    }
}
