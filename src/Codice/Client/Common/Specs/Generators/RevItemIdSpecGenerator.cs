using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class RevItemIdSpecGenerator
    {
        /// <summary>
        /// Builds a spec from the parts RevSpecParser splits "rev:itemid:number#br:|lb:|cs:...@repspec"
        /// into. The item is only found inside a branch, label or changeset, so a spec without one
        /// is invalid.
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
            string itemId = ExtractSpecString.ExtractId(body, SpecPreffix.ITEMID);

            if (itemId == null)
                return null;

            RevSpec result = RevSpecBuilder.Build(
                brName, lbName, csNumber, repspec, defaultRepSpec, defaultServer);

            if (result == null)
                return null;

            result.itemId = long.Parse(itemId);
            return result;
        }
    }

    internal static class RevSpecBuilder
    {
        /// <summary>
        /// Fills the revision context (branch, label or changeset, and repository) of a RevSpec;
        /// null when none is given or the changeset number is not a number.
        /// </summary>
        internal static RevSpec Build(
            string brName,
            string lbName,
            string csNumber,
            string repspec,
            RepositorySpec defaultRepSpec,
            string defaultServer)
        {
            if (!HasEspecificRevisionInfo.Check(brName, lbName, csNumber))
                return null;

            long changesetNumber;
            if (!IdParser.TryParse(csNumber, out changesetNumber))
                return null;

            RevSpec result = new RevSpec();
            result.changesetNumber = changesetNumber;
            result.brName = brName;
            result.lbName = lbName;
            result.repSpec = RevSpecRepository.Get(repspec, defaultRepSpec, defaultServer);
            return result;
        }
    }
}
