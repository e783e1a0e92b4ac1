/*
 * Turns changeset spec text into a ChangesetSpec or a GuidChangesetSpec, or null when the text is
 * not a valid changeset spec. The prefix is checked first, then the text after it is parsed, and
 * the repository is resolved from the whole spec last.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class ChangesetSpecGenerator
    {
        /// <summary>
        /// Reads "cs:number@repspec" or "cs:guid@repspec"; a GUID gives a GuidChangesetSpec.
        /// Anything else after the prefix makes the spec invalid.
        /// </summary>
        internal static ChangesetSpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer)
        {
            // spec is passed by ref, so later steps read the text as Check leaves it.
            if (!SpecPreffixChecker.Check(
                    bForcePreffix,
                    SpecPreffix.CHANGESET,
                    ref spec))
                return null;

            string csText = ExtractSpecString.Extract(spec, SpecPreffix.CHANGESET);

            if (csText == null)
                return null;

            ChangesetSpec result;

            long csNumber;
            Guid csGuid;
            // A number is tried before a GUID, so "cs:42" gives a plain ChangesetSpec with
            // csNumber 42.
            if (long.TryParse(csText, out csNumber))
            {
                result = new ChangesetSpec();
                result.csNumber = csNumber;
            }
            else if (Guid.TryParse(csText, out csGuid))
            {
                GuidChangesetSpec guidSpec = new GuidChangesetSpec();
                guidSpec.csGuid = csGuid;
                result = guidSpec;
            }
            else
            {
                return null;
            }

            result.repSpec = ExtractRepSpecFromSpec.Extract(
                spec, defaultRepSpec, defaultServer);

            return result;
        }
    }
}
