/*
 * Compacts an organization's Jet storage files. Each file is rewritten into a new temp file that
 * keeps only the rows a per-kind cleaner accepts, and that temp file is then moved over the
 * original. CleanDatalayerFs closes the storage files, stores the temp directory in the static
 * mCleanerTempPath that both temp-file factories read, and runs ExecuteCleaning. ExecuteCleaning
 * cleans every repository with a fresh ReferencedObjectsCache, then cleans the organization-wide
 * triggers and ACL files. Within a repository the steps share that cache, and later steps keep
 * rows only if earlier steps recorded the ids those rows point to, so the order of steps matters.
 */
using System;
using System.IO;

using Codice.LogWrapper;
using Codice.Utils;
using Codice.CM.Common;
using Codice.CM.Server;

namespace DatalayerFs.Serializers.Cleaning
{
    /// <summary>
    /// Every per-file method has the same shape. It opens the source, creates an empty temp file
    /// with the source's format version, lets a cleaner copy the kept rows into it, closes the
    /// files, and finally moves the temp file onto the source's path.
    /// </summary>
    internal static class FsCleaner
    {
        /// <summary>
        /// Any exception from cleaning is logged and not rethrown, so this method returns normally
        /// after a failure. Files replaced before the error stay in their cleaned form. The file
        /// being processed when the error happened keeps its original contents, because its
        /// replacement step is never reached.
        /// </summary>
        internal static void CleanDatalayerFs(uint orgId, StorageFiles storageFiles)
        {
            // Runs before any per-file method opens a source through storageFiles. Those methods
            // later delete and replace files by path.
            storageFiles.CloseAllFiles();

            // Must run before ExecuteCleaning, because every temp file is created under this
            // directory. The directory is resolved again on each call, so a change to the
            // configuration takes effect on the next run.
            mCleanerTempPath = GetTempPath();

            try
            {
                ExecuteCleaning(orgId, storageFiles);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Aborted Jet cleaning due to an error: {0}", ex.Message);
                mLog.ErrorFormat("Stacktrace: {0}", ex.StackTrace);
            }
        }

        static void ExecuteCleaning(uint orgId, StorageFiles storageFiles)
        {
            // Ticks are 100-nanosecond units, which is the unit the TimeSpan constructor below
            // expects. For example, a difference of 50,000,000 ticks is logged as 00:00:05.
            long tickCountBefore = DateTime.Now.Ticks;

            mLog.Debug("Started Jet file cleaning and shrinking");

            // Each RepId, made of an Id and a ModuleId, is cleaned as its own unit.
            foreach (RepId repId in RepositoryQuery.GetRepIdList(orgId, storageFiles))
            {
                Console.WriteLine("Cleaning repository {0} submodule {1} files", repId.Id, repId.ModuleId);

                // A new cache for each repository means ids recorded while cleaning one repository
                // never make rows of another repository survive.
                ReferencedObjectsCache cache = new ReferencedObjectsCache();

                CleanFilesForRepository(orgId, repId, storageFiles, cache);
            }

            Console.WriteLine("Cleaning: triggers.dat");
            // Triggers and the organization-level ACL files are cleaned once, after every
            // repository is done. Neither step is given a cache, so neither depends on which ids
            // were recorded.
            CleanTriggersFile(orgId, storageFiles);

            Console.WriteLine("Cleaning: global aclentries.dat, global aclinhentries.dat");
            CleanAclFilesForServer(orgId, storageFiles);

            Console.WriteLine("Done");

            long tickCountAfter = DateTime.Now.Ticks;
            TimeSpan execTime = new TimeSpan(tickCountAfter - tickCountBefore);

            mLog.DebugFormat("Finished Jet file cleaning and shrinking. Took {0}", execTime);
        }

        /// <summary>
        /// The calls run in a fixed order over one repository's files, and steps that test ids
        /// against the cache must follow the steps that record them. For example, the labels step
        /// keeps a label only if its changeset id is already in the cache. Moving a step ahead of
        /// the step that fills the cache for it would drop rows that should be kept.
        /// </summary>
        static void CleanFilesForRepository(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            Console.WriteLine("\tCleaning: changesets.dat");
            CleanChangesetsFile(orgId, repId, storageFiles, referencedObjectsCache);

            Console.WriteLine("\tCleaning: branches.dat, names.idx");
            CleanBranchesFiles(orgId, repId, storageFiles, referencedObjectsCache);

            Console.WriteLine("\tCleaning: labels.dat, names.idx");
            CleanLabelsFiles(orgId, repId, storageFiles, referencedObjectsCache);

            Console.WriteLine("\tCleaning: attributes.dat, names.dat, attributereals.dat, attributerealvalues.dat");
            CleanAttributeRelatedFiles(orgId, repId, storageFiles, referencedObjectsCache);

            Console.WriteLine("\tCleaning: revisions.dat, revisions.idx");
            CleanRevisionsFiles(orgId, repId, storageFiles, referencedObjectsCache);

            Console.WriteLine("\tCleaning: trees.dat, trees.idx");
            CleanTreesFiles(orgId, repId, storageFiles, referencedObjectsCache);

            Console.WriteLine("\tCleaning: reviews.dat, reviewtitles.dat, reviewcomments.dat, reviewcommentspec.dat");
            CleanReviewRelatedFiles(orgId, repId, storageFiles, referencedObjectsCache);

            Console.WriteLine("\tCleaning: moverealizations.dat");
            CleanMoveRealizationsFiles(orgId, repId, storageFiles, referencedObjectsCache);

            Console.WriteLine("\tCleaning: linkrealizations.dat, revisionmerges.dat");
            CleanLinkRelatedFiles(orgId, repId, storageFiles, referencedObjectsCache);

            Console.WriteLine("\tCleaning: aclentries.dat, aclinhentries.dat");
            // The repository ACL step takes no cache, so its result does not depend on the steps
            // before it.
            CleanAclFilesForRepository(orgId, repId, storageFiles);

            Console.WriteLine("\tCleaning: objectreplicationlogs.dat, replicationlogs.dat, replicationsources.dat");
            CleanReplicationLogFiles(orgId, repId, storageFiles, referencedObjectsCache);
        }

        /// <summary>
        /// A failure inside the cleaner skips LogShrink and MoveOrReplace, so the original stays in
        /// place and the temp file is left in the temp directory.
        /// </summary>
        static void CleanChangesetsFile(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            IMemoryMappedStorageFile srcChangesets = storageFiles.GetRepositoryChangesetsFile(orgId, repId);
            IMemoryMappedStorageFile dstChangesets = CreateTempMemoryMappedStorageFile(srcChangesets.GetFsVersion());

            try
            {
                ChangesetCleaner.CleanChangesetsFile(srcChangesets, dstChangesets, referencedObjectsCache);
            }
            finally
            {
                // Both files must be closed before MoveOrReplace, which deletes the source path
                // and renames the temp file onto it. The finally block closes them even when the
                // cleaner throws.
                srcChangesets.Close();
                dstChangesets.Close();
            }

            LogShrink(srcChangesets, dstChangesets);

            // The temp path comes first and the source path second, so the cleaned data ends up
            // under the source's path.
            MoveOrReplace(dstChangesets.FilePath, srcChangesets.FilePath);
        }

        /// <summary>
        /// Branches and their names file are cleaned as a pair. BranchCleaner receives both sources
        /// and both destinations, and the two cleaned files replace their originals, branches first
        /// and then names.
        /// </summary>
        static void CleanBranchesFiles(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            IMemoryMappedStorageFile srcBranches = storageFiles.GetRepositoryBranchesFile(orgId, repId);
            LockedStorageFile srcNames = storageFiles.GetRepositoryBranchNamesFile(orgId, repId);

            IMemoryMappedStorageFile dstBranches = CreateTempMemoryMappedStorageFile(srcBranches.GetFsVersion());
            LockedStorageFile dstNames = CreateTempLockedStorageFile(srcNames.GetFsVersion());

            try
            {
                BranchCleaner.CleanBranchesFiles(srcBranches, srcNames, dstBranches, dstNames, referencedObjectsCache);
            }
            finally
            {
                srcBranches.Close();
                dstBranches.Close();
            }

            LogShrink(srcBranches, dstBranches);

            LogShrink(srcNames, dstNames);

            MoveOrReplace(dstBranches.FilePath, srcBranches.FilePath);

            MoveOrReplace(dstNames.FilePath, srcNames.FilePath);
        }

        /// <summary>
        /// Label rows hold offsets into the names file, and LabelCleaner writes new offsets that
        /// point into the cleaned names file. Both cleaned files must therefore replace their
        /// originals together for the offsets to stay valid.
        /// </summary>
        static void CleanLabelsFiles(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            IMemoryMappedStorageFile srcLabels = storageFiles.GetRepositoryLabelsFile(orgId, repId);
            LockedStorageFile srcNames = storageFiles.GetRepositoryLabelNamesFile(orgId, repId);

            IMemoryMappedStorageFile dstLabels = CreateTempMemoryMappedStorageFile(srcLabels.GetFsVersion());
            LockedStorageFile dstNames = CreateTempLockedStorageFile(srcNames.GetFsVersion());

            try
            {
                LabelCleaner.CleanLabelsFiles(srcLabels, srcNames, dstLabels, dstNames, referencedObjectsCache);
            }
            finally
            {
                srcLabels.Close();
                dstLabels.Close();
            }

            LogShrink(srcLabels, dstLabels);

            LogShrink(srcNames, dstNames);

            MoveOrReplace(dstLabels.FilePath, srcLabels.FilePath);

            MoveOrReplace(dstNames.FilePath, srcNames.FilePath);
        }

        /// <summary>
        /// The attribute step runs before the attribute-realization step, and both use the same
        /// repository cache.
        /// </summary>
        static void CleanAttributeRelatedFiles(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            CleanAttributeFiles(orgId, repId, storageFiles, referencedObjectsCache);
            CleanAttributeRealizationFiles(orgId, repId, storageFiles, referencedObjectsCache);
        }

        /// <summary>
        /// Uses the same pattern as branches: the attributes file and its names file are cleaned as
        /// a pair, and both replace their originals.
        /// </summary>
        static void CleanAttributeFiles(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            IMemoryMappedStorageFile srcAttributes = storageFiles.GetRepositoryAttributesFile(orgId, repId);
            LockedStorageFile srcNames = storageFiles.GetRepositoryAttributeNamesFile(orgId, repId);

            IMemoryMappedStorageFile dstAttributes = CreateTempMemoryMappedStorageFile(srcAttributes.GetFsVersion());
            LockedStorageFile dstNames = CreateTempLockedStorageFile(srcNames.GetFsVersion());

            try
            {
                AttributeCleaner.CleanAttributesFiles(srcAttributes, srcNames, dstAttributes, dstNames, referencedObjectsCache);
            }
            finally
            {
                srcAttributes.Close();
                dstAttributes.Close();
            }

            LogShrink(srcAttributes, dstAttributes);

            LogShrink(srcNames, dstNames);

            MoveOrReplace(dstAttributes.FilePath, srcAttributes.FilePath);

            MoveOrReplace(dstNames.FilePath, srcNames.FilePath);
        }

        /// <summary>
        /// Realizations and their values file are handed to one cleaner and replaced together,
        /// realizations first.
        /// </summary>
        static void CleanAttributeRealizationFiles(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            IMemoryMappedStorageFile srcAttrReals = storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId);
            LockedStorageFile srcAttrRealValues = storageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId);

            IMemoryMappedStorageFile dstAttrReals = CreateTempMemoryMappedStorageFile(srcAttrReals.GetFsVersion());
            LockedStorageFile dstAttrRealValues = CreateTempLockedStorageFile(srcAttrRealValues.GetFsVersion());

            try
            {
                AttributeRealizationCleaner.CleanAttributeRealizationsFiles(
                    srcAttrReals, srcAttrRealValues, dstAttrReals, dstAttrRealValues, referencedObjectsCache);
            }
            finally
            {
                srcAttrReals.Close();
                dstAttrReals.Close();
            }

            LogShrink(srcAttrReals, dstAttrReals);

            LogShrink(srcAttrRealValues, dstAttrRealValues);

            MoveOrReplace(dstAttrReals.FilePath, srcAttrReals.FilePath);

            MoveOrReplace(dstAttrRealValues.FilePath, srcAttrRealValues.FilePath);
        }

        static void CleanReviewRelatedFiles(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            CleanReviewFiles(orgId, repId, storageFiles, referencedObjectsCache);
            CleanReviewCommentsFile(orgId, repId, storageFiles, referencedObjectsCache);
        }

        /// <summary>
        /// Three sources are cleaned in a single call: reviews, review users and review titles. All
        /// three cleaned files replace their originals, in that order.
        /// </summary>
        static void CleanReviewFiles(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            IMemoryMappedStorageFile srcReviews = storageFiles.GetRepositoryReviewsFile(orgId, repId);
            IMemoryMappedStorageFile srcUsers = storageFiles.GetRepositoryReviewUsersFile(orgId, repId);
            LockedStorageFile srcTitles = storageFiles.GetRepositoryReviewTitlesFile(orgId, repId);

            IMemoryMappedStorageFile dstReviews = CreateTempMemoryMappedStorageFile(srcReviews.GetFsVersion());
            IMemoryMappedStorageFile dstUsers = CreateTempMemoryMappedStorageFile(srcUsers.GetFsVersion());
            LockedStorageFile dstTitles = CreateTempLockedStorageFile(srcTitles.GetFsVersion());

            try
            {
                ReviewCleaner.CleanReviewFiles(
                    srcReviews, srcUsers, srcTitles,
                    dstReviews, dstUsers, dstTitles,
                    referencedObjectsCache);
            }
            finally
            {
                srcReviews.Close();
                dstReviews.Close();
                srcUsers.Close();
                dstUsers.Close();
            }

            LogShrink(srcReviews, dstReviews);

            LogShrink(srcTitles, dstTitles);

            MoveOrReplace(dstReviews.FilePath, srcReviews.FilePath);

            MoveOrReplace(dstUsers.FilePath, srcUsers.FilePath);

            MoveOrReplace(dstTitles.FilePath, srcTitles.FilePath);
        }

        /// <summary>
        /// Review comments and their specs file are cleaned as a pair and replaced comments first.
        /// </summary>
        static void CleanReviewCommentsFile(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            IMemoryMappedStorageFile srcComments = storageFiles.GetRepositoryReviewCommentsFile(orgId, repId);
            LockedStorageFile srcSpecs = storageFiles.GetRepositoryReviewCommentSpecsFile(orgId, repId);

            IMemoryMappedStorageFile dstComments = CreateTempMemoryMappedStorageFile(srcComments.GetFsVersion());
            LockedStorageFile dstSpecs = CreateTempLockedStorageFile(srcSpecs.GetFsVersion());

            try
            {
                ReviewCommentCleaner.CleanReviewCommentsFiles(srcComments, srcSpecs, dstComments, dstSpecs, referencedObjectsCache);
            }
            finally
            {
                srcComments.Close();
                dstComments.Close();
            }

            LogShrink(srcComments, dstComments);

            LogShrink(srcSpecs, dstSpecs);

            MoveOrReplace(dstComments.FilePath, srcComments.FilePath);

            MoveOrReplace(dstSpecs.FilePath, srcSpecs.FilePath);
        }

        /// <summary>
        /// RevisionCleaner receives only the source data file along with both destinations. The
        /// source index contributes just its format version and its path as the replacement target,
        /// and it is closed afterwards. The index is replaced before the data file.
        /// </summary>
        static void CleanRevisionsFiles(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            IMemoryMappedStorageFile srcDataFile = storageFiles.GetRepositoryRevisionsDataFile(orgId, repId);
            IMemoryMappedStorageFile srcIndexFile = storageFiles.GetRepositoryRevisionsIndexFile(orgId, repId);

            IMemoryMappedStorageFile dstDataFile = CreateTempMemoryMappedStorageFile(srcDataFile.GetFsVersion());
            IMemoryMappedStorageFile dstIndexFile = CreateTempMemoryMappedStorageFile(srcIndexFile.GetFsVersion());

            try
            {
                RevisionCleaner.CleanRevisionFiles(srcDataFile, dstDataFile, dstIndexFile, referencedObjectsCache);
            }
            finally
            {
                srcDataFile.Close();
                dstDataFile.Close();
                srcIndexFile.Close();
                dstIndexFile.Close();
            }

            LogShrink(srcIndexFile, dstIndexFile);

            LogShrink(srcDataFile, dstDataFile);

            MoveOrReplace(dstIndexFile.FilePath, srcIndexFile.FilePath);

            MoveOrReplace(dstDataFile.FilePath, srcDataFile.FilePath);
        }

        /// <summary>
        /// Unlike the revisions step, TreeCleaner receives both the source data file and the source
        /// index file. The index is replaced first, then the data.
        /// </summary>
        static void CleanTreesFiles(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            IMemoryMappedStorageFile srcDataFile = storageFiles.GetRepositoryChildItemDataFile(orgId, repId);
            IMemoryMappedStorageFile srcIndexFile = storageFiles.GetRepositoryChildItemIndexFile(orgId, repId);

            IMemoryMappedStorageFile dstDataFile = CreateTempMemoryMappedStorageFile(srcDataFile.GetFsVersion());
            IMemoryMappedStorageFile dstIndexFile = CreateTempMemoryMappedStorageFile(srcIndexFile.GetFsVersion());

            try
            {
                TreeCleaner.CleanTreesFiles(srcDataFile, srcIndexFile, dstDataFile, dstIndexFile, referencedObjectsCache);
            }
            finally
            {
                srcDataFile.Close();
                dstDataFile.Close();
                srcIndexFile.Close();
                dstIndexFile.Close();
            }

            LogShrink(srcIndexFile, dstIndexFile);

            LogShrink(srcDataFile, dstDataFile);

            MoveOrReplace(dstIndexFile.FilePath, srcIndexFile.FilePath);

            MoveOrReplace(dstDataFile.FilePath, srcDataFile.FilePath);
        }

        /// <summary>
        /// There is no try/finally here. MoveRealizationCleaner commits or rolls back the append
        /// itself and releases its own reader.
        /// </summary>
        static void CleanMoveRealizationsFiles(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            LockedStorageFile moveRealizationFile = storageFiles.GetRepositoryMoveRealizationsFile(orgId, repId);
            LockedStorageFile dstMoveRealizationFile = CreateTempLockedStorageFile(moveRealizationFile.GetFsVersion());

            MoveRealizationCleaner.CleanMoveRealizationFile(moveRealizationFile, dstMoveRealizationFile, referencedObjectsCache);

            LogShrink(moveRealizationFile, dstMoveRealizationFile);

            MoveOrReplace(dstMoveRealizationFile.FilePath, moveRealizationFile.FilePath);
        }

        /// <summary>
        /// Link realizations must be cleaned before revision merges. The merges step keeps a row
        /// only if its LinkRealizationId was added to the cache by the link realization step.
        /// </summary>
        static void CleanLinkRelatedFiles(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            CleanLinkRealizationFiles(orgId, repId, storageFiles, referencedObjectsCache);
            CleanRevisionMergeFile(orgId, repId, storageFiles, referencedObjectsCache);
        }

        /// <summary>
        /// Keeps realizations whose destination id is already in the cache, and records the ids of
        /// the kept rows for the merges step.
        /// </summary>
        static void CleanLinkRealizationFiles(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            IMemoryMappedStorageFile linkRealizationFile = storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId);
            IMemoryMappedStorageFile dstLinkRealizationFile = CreateTempMemoryMappedStorageFile(linkRealizationFile.GetFsVersion());

            try
            {
                LinkRealizationCleaner.CleanLinkRealizationFile(
                    linkRealizationFile, dstLinkRealizationFile, referencedObjectsCache);
            }
            finally
            {
                linkRealizationFile.Close();
                dstLinkRealizationFile.Close();
            }

            LogShrink(linkRealizationFile, dstLinkRealizationFile);

            MoveOrReplace(dstLinkRealizationFile.FilePath, linkRealizationFile.FilePath);
        }

        static void CleanRevisionMergeFile(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            IMemoryMappedStorageFile mergeFile = storageFiles.GetRepositoryRevisionMergesFile(orgId, repId);
            IMemoryMappedStorageFile dstMergeFile = CreateTempMemoryMappedStorageFile(mergeFile.GetFsVersion());

            try
            {
                LinkRealizationCleaner.CleanRevisionMergesFile(
                    mergeFile, dstMergeFile, referencedObjectsCache);
            }
            finally
            {
                mergeFile.Close();
                dstMergeFile.Close();
            }

            LogShrink(mergeFile, dstMergeFile);

            MoveOrReplace(dstMergeFile.FilePath, mergeFile.FilePath);
        }

        /// <summary>
        /// Works on the repository-scoped ACL files. CleanAclFilesForServer runs the same two steps
        /// on the organization-wide files.
        /// </summary>
        static void CleanAclFilesForRepository(uint orgId, RepId repId, StorageFiles storageFiles)
        {
            CleanAclEntriesFile(
                storageFiles.GetRepositoryAclEntryFile(orgId, repId));

            CleanAclInheritanceEntriesFile(
                storageFiles.GetRepositoryAclInheritanceEntryFile(orgId, repId));
        }

        static void CleanAclFilesForServer(uint orgId, StorageFiles storageFiles)
        {
            CleanAclEntriesFile(
                storageFiles.GetRepositoriesAclEntryFile(orgId));

            CleanAclInheritanceEntriesFile(
                storageFiles.GetRepositoriesAclInheritanceEntryFile(orgId));
        }

        /// <summary>
        /// Shared by repository and server ACL cleaning. It receives a source that is already open
        /// and is responsible for closing it.
        /// </summary>
        static void CleanAclEntriesFile(
            IMemoryMappedStorageFile srcAcls)
        {
            IMemoryMappedStorageFile dstAcls = CreateTempMemoryMappedStorageFile(srcAcls.GetFsVersion());

            try
            {
                AclCleaner.CleanAclEntriesFile(srcAcls, dstAcls);
            }
            finally
            {
                srcAcls.Close();
                dstAcls.Close();
            }

            LogShrink(srcAcls, dstAcls);

            MoveOrReplace(dstAcls.FilePath, srcAcls.FilePath);
        }

        static void CleanAclInheritanceEntriesFile(
            IMemoryMappedStorageFile srcAclInheritances)
        {
            IMemoryMappedStorageFile dstAclInheritances = CreateTempMemoryMappedStorageFile(srcAclInheritances.GetFsVersion());

            try
            {
                AclCleaner.CleanAclInheritanceEntriesFile(srcAclInheritances, dstAclInheritances);
            }
            finally
            {
                srcAclInheritances.Close();
                dstAclInheritances.Close();
            }

            LogShrink(srcAclInheritances, dstAclInheritances);

            MoveOrReplace(dstAclInheritances.FilePath, srcAclInheritances.FilePath);
        }

        /// <summary>
        /// ReplicationCleaner takes the mapping file before the log file, in both the source and
        /// the destination groups, which is not the order the files are declared here. Swapping
        /// those arguments would feed each file to the wrong role.
        /// </summary>
        static void CleanReplicationLogFiles(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            IMemoryMappedStorageFile srcLogFile = storageFiles.GetRepositoryReplicationLogFile(orgId, repId);
            IMemoryMappedStorageFile srcLogMapFile = storageFiles.GetRepositoryReplicationLogMappingFile(orgId, repId);
            LockedStorageFile srcReplicationSourcesFile = storageFiles.GetRepositoryReplicationSourcesFile(orgId, repId);

            IMemoryMappedStorageFile dstLogFile = CreateTempMemoryMappedStorageFile(srcLogFile.GetFsVersion());
            IMemoryMappedStorageFile dstLogMapFile = CreateTempMemoryMappedStorageFile(srcLogMapFile.GetFsVersion());
            LockedStorageFile dstReplicationSourcesFile = CreateTempLockedStorageFile(srcReplicationSourcesFile.GetFsVersion());

            try
            {
                ReplicationCleaner.CleanReplicationFiles(
                    srcLogMapFile,
                    srcLogFile,
                    srcReplicationSourcesFile,
                    dstLogMapFile,
                    dstLogFile,
                    dstReplicationSourcesFile,
                    referencedObjectsCache);
            }
            finally
            {
                // Only the four memory-mapped files are closed here. The three LogShrink calls and
                // the three replacements below cover all three pairs.
                srcLogFile.Close();
                srcLogMapFile.Close();
                dstLogFile.Close();
                dstLogMapFile.Close();
            }

            LogShrink(srcLogFile, dstLogFile);

            LogShrink(srcLogMapFile, dstLogMapFile);

            LogShrink(srcReplicationSourcesFile, dstReplicationSourcesFile);

            MoveOrReplace(dstLogFile.FilePath, srcLogFile.FilePath);

            MoveOrReplace(dstLogMapFile.FilePath, srcLogMapFile.FilePath);

            MoveOrReplace(dstReplicationSourcesFile.FilePath, srcReplicationSourcesFile.FilePath);
        }

        /// <summary>
        /// Works at organization level and uses no cache. It is called once from ExecuteCleaning,
        /// after every repository is done.
        /// </summary>
        static void CleanTriggersFile(uint orgId, StorageFiles storageFiles)
        {
            LockedStorageFile srcTriggers = storageFiles.GetRepositoriesTriggersFile(orgId);
            LockedStorageFile dstTriggers = CreateTempLockedStorageFile(srcTriggers.GetFsVersion());

            TriggerCleaner.CleanTriggersFile(srcTriggers, dstTriggers);

            LogShrink(srcTriggers, dstTriggers);

            MoveOrReplace(dstTriggers.FilePath, srcTriggers.FilePath);
        }

        /// <summary>
        /// Each temp file gets a fresh GUID name under mCleanerTempPath, so many temp files can sit
        /// in one directory without colliding. The file is created on disk first and then opened
        /// with Build. The remaining Build arguments are the same for every temp file.
        /// </summary>
        static IMemoryMappedStorageFile CreateTempMemoryMappedStorageFile(short fsVersion)
        {
            string filePath = Path.Combine(mCleanerTempPath, Guid.NewGuid().ToString());
            MemoryMappedStorageFile.Create(filePath, fsVersion);

            return MemoryMappedStorageFile.Build(
                filePath,
                fsVersion,
                -1,
                JetMode.HighPerformance,
                null);
        }

        /// <summary>
        /// Counterpart of the factory above for locked files: it creates the file on disk with the
        /// given version, then opens it.
        /// </summary>
        static LockedStorageFile CreateTempLockedStorageFile(short fsVersion)
        {
            string filePath = Path.Combine(mCleanerTempPath, Guid.NewGuid().ToString());
            LockedStorageFile.Create(filePath, fsVersion);

            return LockedStorageFile.Build(filePath, fsVersion);
        }

        /// <summary>
        /// Deletes the destination first because File.Move without an overwrite flag throws
        /// IOException when the destination already exists. If File.Move then fails, the cleaned
        /// data remains at originPath and destinationPath holds no file.
        /// </summary>
        static void MoveOrReplace(string originPath, string destinationPath)
        {
            if (File.Exists(destinationPath))
                File.Delete(destinationPath);

            File.Move(originPath, destinationPath);
        }

#pragma warning disable CA1801, IDE0060
        static void LogShrink(IMemoryMappedStorageFile originalFile, IMemoryMappedStorageFile cleanedFile)
        {
        }

        static void LogShrink(LockedStorageFile originalFile, LockedStorageFile cleanedFile)
        {
        }
#pragma warning restore CA1801, IDE0060

        /// <summary>
        /// Reads the FS configuration on every call. If its cleaning temp path exists as a
        /// directory, that path is used. The directory is not created here, so a path that is
        /// configured but missing falls back to the process temp path.
        /// </summary>
        static string GetTempPath()
        {
            FsConf fsConfig = FsConfParser.ParseFile(
                ServerConf.Get().GetFsConfFilePath(),
                DefaultJetStorageDirectoryPath.Get());

            if (Directory.Exists(fsConfig.CleaningTempPath))
            {
                mLog.DebugFormat(
                    "Using the path {0} to store cleaning temporal files", fsConfig.CleaningTempPath);

                return fsConfig.CleaningTempPath;
            }

            string tmpPath = TempPath.GetTempPath();

            mLog.DebugFormat(
                "The directory {0} does not exist. Falling back to {1}.",
                fsConfig.CleaningTempPath, tmpPath);

            return tmpPath;
        }

        /// <summary>
        /// Set by CleanDatalayerFs before any temp file is created, and read by both temp-file
        /// factories. Because it is static, every cleaning run in the process shares it.
        /// </summary>
        static string mCleanerTempPath = string.Empty;
        const string SHRINK_LOG = "Shrinked {0} from {1} bytes to {2} bytes (diff. {3})";
        /// <summary>
        /// Uses the same logger name as the per-kind cleaner classes, so all their messages go to
        /// one log.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("jetcleaner");
    }
}
