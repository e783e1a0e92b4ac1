/*
 * Computes a revision's direct ancestors from a data provider: its parent, then its merge sources.
 * Every annotate graph walk shares this step.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Annotate
{
    public class RevisionAncestorsCalculator
    {
        public interface IDataProvider
        {
            RevisionInfo GetRevision(long revId);
            List<long> GetMergeSources(long revId);
        }

        internal static IList<RevisionInfo> GetRevisionAncestors(
            RevisionInfo revInfo, IDataProvider dataProvider)
        {
            IList<RevisionInfo> result = new List<RevisionInfo>();

            // The parent comes first, then the merge sources in the provider's order. Example:
            // revision 9 with parent 8 and merge sources [5, 9, 42], where 42 is unknown, gives
            // [8, 5].
            RevisionInfo parent = dataProvider.GetRevision(revInfo.ParentId);

            if (parent != null)
                result.Add(parent);

            List<long> mergeSources = dataProvider.GetMergeSources(revInfo.Id);

            // A null list means the provider has no merge entry for this revision, so only the
            // parent is returned.
            if (mergeSources == null)
                return result;

            foreach (long mergeSourceRevId in mergeSources)
            {
                // could happen it was merged to itself
                if (mergeSourceRevId == revInfo.Id)
                    continue;

                RevisionInfo mergeRevInfo = dataProvider.GetRevision(mergeSourceRevId);

                if (mergeRevInfo == null)
                    continue;

                result.Add(mergeRevInfo);
            }

            return result;
        }
    }
}
