using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class RevIdUserRevSpecGenerator
    {
        /// <summary>
        /// Builds a spec from the parts RevSpecParser splits "rev:revid:number@repspec" into: the
        /// body "revid:number" and the repository spec text, empty for the default one.
        /// </summary>
        internal static RevIdUserRevSpec Gen(
            string body,
            string repspec,
            RepositorySpec defaultRepSpec,
            string defaultServer)
        {
            string revId = ExtractSpecString.ExtractId(body, SpecPreffix.REVID);

            if (revId == null)
                return null;

            RevIdUserRevSpec result = new RevIdUserRevSpec();
            result.RevisionId = long.Parse(revId);
            result.repSpec = RevSpecRepository.Get(repspec, defaultRepSpec, defaultServer);

            return result;
        }
    }

    internal static class RevSpecRepository
    {
        internal static RepositorySpec Get(
            string repspec,
            RepositorySpec defaultRepSpec,
            string defaultServer)
        {
            if (string.IsNullOrEmpty(repspec))
                return defaultRepSpec;

            return RepositorySpecGenerator.Gen(false, repspec, defaultServer);
        }
    }
}
