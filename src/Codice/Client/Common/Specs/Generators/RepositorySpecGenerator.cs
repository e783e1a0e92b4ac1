using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class RepositorySpecGenerator
    {
        /// <summary>
        /// Reads "rep:name@server". The server is everything after the first '@', so
        /// "repo@org@cloud" names the server "org@cloud"; without one the default server is used.
        /// An empty name makes the spec invalid.
        /// </summary>
        internal static RepositorySpec Gen(
            bool bForcePreffix,
            string spec,
            string defaultServer)
        {
            if (!SpecPreffixChecker.Check(
                    bForcePreffix,
                    SpecPreffix.REP,
                    ref spec))
                return null;

            string body = spec.Substring(SpecPreffix.REP.Length);

            int i = body.IndexOf("@");

            RepositorySpec result = new RepositorySpec();
            result.Name = i < 0 ? body : body.Substring(0, i);
            result.Server = i < 0 ? defaultServer : body.Substring(i + 1);

            if (string.IsNullOrEmpty(result.Name))
                return null;

            return result;
        }
    }
}
