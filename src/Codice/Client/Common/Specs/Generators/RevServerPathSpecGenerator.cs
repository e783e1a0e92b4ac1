using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class RevServerPathSpecGenerator
    {
        /// <summary>
        /// Builds a spec from the parts RevSpecParser splits
        /// "rev:serverpath:/path#br:|lb:|cs:...@repspec" into; the path is the repository path
        /// after "serverpath:".
        /// </summary>
        internal static RevSpec Gen(
            string body,
            string brName,
            string lbName,
            string csNumber,
            string repspec,
            RepositorySpec defaultRepSpec,
            string defaultServer)
        {
            if (!body.StartsWith(SpecPreffix.SERVERPATH))
                return null;

            RevSpec result = RevSpecBuilder.Build(
                brName, lbName, csNumber, repspec, defaultRepSpec, defaultServer);

            if (result == null)
                return null;

            result.cmPath = body.Substring(SpecPreffix.SERVERPATH.Length);
            return result;
        }
    }
}
