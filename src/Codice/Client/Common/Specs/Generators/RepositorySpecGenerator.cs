using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class RepositorySpecGenerator
    {
        /// <summary>
        /// Reads "rep:name@server"; the prefix may be left out unless forced. With no server the
        /// default one is taken. An empty name gives null.
        /// </summary>
        internal static RepositorySpec Gen(
            bool bForcePreffix,
            string spec,
            string defaultServer)
        {
            if (!SpecPreffixChecker.Check(
                    bForcePreffix,
                    "rep:",
                    ref spec))
                return null;

            RepositorySpec result = new RepositorySpec();

            result.Name = ExtractSpecString.Extract(spec, "rep:");

            if (result.Name == null)
                return null;

            int i = spec.IndexOf("@");

            result.Server = i < 0 ? defaultServer : spec.Substring(i + 1);

            return result;
        }
    }
}
