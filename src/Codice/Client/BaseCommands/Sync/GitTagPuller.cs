/*
 * Applies Git tags as Plastic markers on the changesets already mapped from their target commits.
 * For each tag it resolves the target revision, looks up its changeset in sync storage, and then
 * either warns and skips it, moves an existing marker with the same name onto that changeset, or
 * creates a new marker and records the tag mapping.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.Client.BaseCommands.Import;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Foreign;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync
{
    public static class GitTagPuller
    {
        public static void PullTags(
            RepositoryInfo repInfo,
            SyncStorage storage,
            IList<ForeignReference> tags,
            GitPuller puller)
        {
            // An empty list returns before the marker handler is fetched.
            if (tags.Count == 0)
                return;

            IMarkerHandler markerHandler = CmConnection.Get().GetMarkerHandler(repInfo.Server);

            foreach (ForeignReference tag in tags)
            {
                PullTag(repInfo.Id, storage, tag, markerHandler, puller);
            }
        }

        static void PullTag(
             RepId repId,
             SyncStorage storage,
             ForeignReference tag,
             IMarkerHandler markerHandler,
             GitPuller puller)
        {
            GitTagExtendedInfo tagExtendedInfo = puller.GetTagExtendedInfo(tag.Revision);

            // With extended info the tag's TargetSha is used; otherwise the tag revision itself is
            // taken as the commit.
            string revision = tagExtendedInfo == null ? tag.Revision : tagExtendedInfo.TargetSha;

            long cset = storage.GetChangesetMapping(revision);

            if (cset == -1)
            {
                mLog.WarnFormat(Localization.GetString("BISYNC_TAG_CANNOT_BE_APPLIED"), tag.Name, tag.Revision);
                return;
            }

            MarkerInfo existingTag = markerHandler.GetMarkerInfoByName(repId, tag.Name);

            // An existing marker with the same name is moved to the changeset; no new tag mapping
            // is saved in this case.
            if (existingTag != null)
            {
                markerHandler.MarkChangeset(repId, existingTag.Id, cset);
                return;
            }

            MarkerInfo newTag = CreateMarker(repId, tag, tagExtendedInfo, cset, markerHandler);

            storage.SaveTagMapping(newTag.Id, tag.Name, newTag.Changeset);
        }

        /// <summary>
        /// Without extended info the marker gets an empty comment and no timestamp; with it, the
        /// tag's comment and timestamp are used, and the author set on the Credentialization is
        /// cleared in finally even if creation throws.
        /// </summary>
        static MarkerInfo CreateMarker(
             RepId repId,
             ForeignReference tag,
             GitTagExtendedInfo tagExtendedInfo,
             long csetId,
             IMarkerHandler markerHandler)
        {
            MarkerInfo tagMarker = new MarkerInfo();

            tagMarker.Name = tag.Name;
            tagMarker.Comment = string.Empty;
            tagMarker.RepId = repId;
            tagMarker.Changeset = csetId;

            if (tagExtendedInfo == null)
            {
                tagMarker.Comment = string.Empty;
                return markerHandler.CreateMarker(repId, tagMarker);
            }

            tagMarker.Comment = tagExtendedInfo.Comment;

            Credentialization toSet = new Credentialization();
            toSet.SetAuthor(tagExtendedInfo.Owner, string.Empty);
            try
            {
                return markerHandler.CreateMarker(repId, tagMarker, (ulong)tagExtendedInfo.TimeStamp);
            }
            finally
            {
                toSet.CleanAuthor();
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
