/*
 * Parses spec strings for a search that is scoped to one repository on one server. Each public
 * generator parses its kind of spec and throws INCORRECTSPEC when parsing fails or when the spec
 * names a different repository or server. GetObjectSpec picks the parser from the spec's prefix.
 * Revision specs go through GenRevSpec, which splits the text into parts and picks a generator
 * from the revision part.
 */
using System;

using Codice.Client.Common.Specs;
using Codice.Client.Common.Specs.Generators;
using Codice.CM.Common;
using static Codice.CM.Common.AttributeChecker;

namespace WebAdmin.WebApi.Controllers.Find
{
    class FindSpecGenerator : ISpecGenerator
    {
        internal FindSpecGenerator(string repName, string repServer)
        {
            mRepName = repName;
            mRepServer = repServer;
        }

        Codice.Client.Common.AttributeSpec ISpecGenerator.GenAttributeSpec(string spec)
        {
            Codice.Client.Common.AttributeSpec genSpec = AttributeSpecGenerator.Gen(false, spec, null, null);

            if (genSpec == null || !IsValidRepSpec(genSpec.repSpec, mRepName, mRepServer))
                throw new CmException("INCORRECTSPEC", spec);

            return genSpec;
        }

        Codice.Client.Common.BranchSpec ISpecGenerator.GenBranchSpec(string spec)
        {
            Codice.Client.Common.BranchSpec genSpec = BranchSpecGenerator.Gen(false, spec, null, null);

            if (genSpec == null || !IsValidRepSpec(genSpec.repSpec, mRepName, mRepServer))
                throw new CmException("INCORRECTSPEC", spec);

            return genSpec;
        }

        Codice.Client.Common.ItemSpec ISpecGenerator.GenItemSpec(string spec)
        {
            // Item specs are refused outright, whatever the text.
            throw new CmException("INCORRECTSPEC", spec);
        }

        Codice.Client.Common.LinkEntitySpec ISpecGenerator.GenLinkEntitySpec(string spec)
        {
            Codice.Client.Common.LinkEntitySpec genSpec = LinkEntitySpecGenerator.Gen(false, spec, null, null);

            if (genSpec == null || !IsValidRepSpec(genSpec.repSpec, mRepName, mRepServer))
                throw new CmException("INCORRECTSPEC", spec);

            return genSpec;
        }

        BaseRevSpec ISpecGenerator.GenRevSpec(string spec)
        {
            // The force-prefix flag is false here, while GetObjectSpec passes true because it only
            // reaches GenRevSpec after matching rev:.
            BaseRevSpec genSpec = GenRevSpec(false, spec);

            if (genSpec == null || !IsValidRepSpec(genSpec.repSpec, mRepName, mRepServer))
                throw new CmException("INCORRECTSPEC", spec);

            return genSpec;
        }

        ObjectSpec ISpecGenerator.GetObjectSpec(string spec)
        {
            RepObjectSpec genSpec = GenObjectSpec(spec);

            if (genSpec == null || !IsValidRepSpec(genSpec.repSpec, mRepName, mRepServer))
                throw new CmException("INCORRECTSPEC", spec);

            return genSpec;
        }

        /// <summary>
        /// Dispatches on the type prefix. Null, empty text or text with no known prefix gives null,
        /// which GetObjectSpec turns into INCORRECTSPEC. Each generator is called with true, the
        /// same flag GenRevSpec passes to the prefix check.
        /// </summary>
        private static RepObjectSpec GenObjectSpec(string spec)
        {
            if (string.IsNullOrEmpty(spec))
                return null;

            if (spec.StartsWith("br:"))
                return BranchSpecGenerator.Gen(true, spec, null, null);

            if (spec.StartsWith("cs:"))
                return ChangesetSpecGenerator.Gen(true, spec, null, null);

            if (spec.StartsWith("sh:"))
                return ShelveSpecGenerator.Gen(true, spec, null, null);

            if (spec.StartsWith("lb:"))
                return MarkerSpecGenerator.Gen(true, spec, null, null);

            if (spec.StartsWith("att:"))
                return AttributeSpecGenerator.Gen(true, spec, null, null);

            if (spec.StartsWith("rev:"))
                return GenRevSpec(true, spec);

            if (spec.StartsWith("lnk:"))
                return LinkEntitySpecGenerator.Gen(true, spec, null, null);

            return null;
        }

        private static BaseRevSpec GenRevSpec(bool bForcePreffix, string spec)
        {
            if (spec == null)
                return null;

            string currentSpec = spec;

            // Check takes the spec by ref and may rewrite it, and the parser works on whatever
            // text it leaves; a false result rejects the spec.
            if (!SpecPreffixChecker.Check(
                    bForcePreffix, "rev:", ref currentSpec))
                return null;

            string revSpec = string.Empty;
            string repSpec = string.Empty;
            string selectorSpec = string.Empty;
            string branchSpec = string.Empty;
            string extraInfoSpec = string.Empty;

            // TryParse fills the five parts; if parsing fails, the spec is rejected with null.
            if (!RevSpecParser.TryParse(currentSpec,
                    ref revSpec, ref repSpec, ref selectorSpec, ref branchSpec, ref extraInfoSpec))
                return null;

            // The revid:, itemid: and serverpath: forms of the revision part are the ones handled
            // here; anything else gives null, which the caller turns into INCORRECTSPEC. A revid:
            // spec uses only the revision and extra-info parts.
            if (revSpec.StartsWith("revid:"))
                return RevIdUserRevSpecGenerator.Gen(revSpec, extraInfoSpec, null, null);

            if (revSpec.StartsWith("itemid:"))
                return RevItemIdSpecGenerator.Gen(
                    revSpec, repSpec, selectorSpec, branchSpec, extraInfoSpec, null, null);

            if (revSpec.StartsWith("serverpath:"))
                return RevServerPathSpecGenerator.Gen(
                    revSpec, repSpec, selectorSpec, branchSpec, extraInfoSpec, null, null);

            return null;
        }

        /// <summary>
        /// A spec with no repository refers to the current one and passes. Otherwise the name must
        /// match exactly, including case, and a server, if one is given, must match ignoring case.
        /// For example, name code with server Main passes against code on main, but Code does not.
        /// </summary>
        private static bool IsValidRepSpec(
            RepositorySpec repSpec, string currentRepName, string currentServer)
        {
            if (repSpec == null)
                return true;

            if (repSpec.Name != currentRepName)
                return false;

            if (string.IsNullOrEmpty(repSpec.Server))
                return true;

            return currentServer.Equals(repSpec.Server, StringComparison.OrdinalIgnoreCase);
        }

        readonly string mRepName;
        readonly string mRepServer;
    }
}
