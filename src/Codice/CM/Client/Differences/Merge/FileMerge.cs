namespace Codice.CM.Client.Differences.Merge
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Class that provides methods to generated merges and obtain contict resolutions.
    /// </summary>
    public class FileMerge
    {
        /// <summary>
        /// Generates the conflicts from two sets of differences.
        /// </summary>
        /// <param name="srcDifferences">Differences between the base version and the source version.</param>
        /// <param name="dstDifferences">Differences between the base version and the destination version.</param>
        /// <param name="type">The way in which the merge will be generated.</param>
        /// <param name="bSplitConflicBlock">In false: Splits the conflict in the way if it were a diff2dirs.</param>
        /// <returns>A collection of conflits.</returns>
        public static ConflictCollection GenerateFileMerge(
            DiffCollection srcDifferences,
            DiffCollection dstDifferences,
            MergeResolutionType type, bool bSplitConflicBlock)
        {
            // The merge is performed after obtaining the block differences that would permit to discover if two TextBlocks to
            // be merged have some lines in common.
            ArrayList srcDifferencesBlock =
                FileDiff.GenerateDifferencesBlock(srcDifferences);
            // Both sides are grouped into blocks the same way, so that blocks from source and
            // destination can be compared by their base positions.
            ArrayList dstDifferencesBlock =
                FileDiff.GenerateDifferencesBlock(dstDifferences);

            // The work goes to the block overload, which also handles null or empty inputs.
            return GenerateFileMerge(
                srcDifferencesBlock,
                dstDifferencesBlock,
                type, bSplitConflicBlock);
        }

        /// <summary>
        /// Generates the conflicts from two groups of differences blocks.
        /// </summary>
        /// <param name="srcDifferencesBlock">Differences between the base version and the source version.</param>
        /// <param name="dstDifferencesBlock">Differences between the base version and the destination version.</param>
        /// <param name="type">The way in which the merge will be generated.</param>
        /// <param name="bSplitConflicBlock">In false: Splits the conflict in the way if it were a diff2dirs.</param>
        /// <returns>A collection of conflits.</returns>
        public static ConflictCollection GenerateFileMerge(
            ArrayList srcDifferencesBlock,
            ArrayList dstDifferencesBlock,
            MergeResolutionType type, bool bSplitConflicBlock)
        {
            // With no differences on either side there is nothing to merge, so the result is an
            // empty collection with zero conflicts needing the user.
            if ((srcDifferencesBlock == null || srcDifferencesBlock.Count == 0)
                && (dstDifferencesBlock == null || dstDifferencesBlock.Count == 0))
            {
                // Both arraylists are empty.
                return new ConflictCollection();
            }

            // Only the destination changed, so every block becomes an automatic conflict that
            // carries only destination changes.
            if (srcDifferencesBlock == null || srcDifferencesBlock.Count == 0)
            {
                // The block to be merged is empty, only in the destination.
                ConflictCollection destinationConflicts =
                    GenerateConflictsFromOne(dstDifferencesBlock, false);
                // OnlySrc means the destination changes are not taken on their own, so each of
                // these conflicts is counted as one the user must resolve.
                if(type.Equals(MergeResolutionType.OnlySrc))
                    destinationConflicts.NumNotAutomaticConflicts = destinationConflicts.Conflicts.Count;
                return destinationConflicts;
            }

            // Only the source changed; this mirrors the destination-only case above.
            if (dstDifferencesBlock == null || dstDifferencesBlock.Count == 0)
            {
                // The block to be merged is empty, only in the source.
                ConflictCollection sourceConflicts = 
                    GenerateConflictsFromOne(srcDifferencesBlock, true);               

                // OnlyDst counts source-only conflicts as needing the user, for the same reason
                // OnlySrc does for destination-only ones.
                if(type.Equals(MergeResolutionType.OnlyDst))
                {
                    sourceConflicts.NumNotAutomaticConflicts = sourceConflicts.Conflicts.Count;
                }
                return sourceConflicts;
            }

            // Both arraylists have differences.
            ConflictCollection conflicts = GenerateConflictsFromBoth(
                srcDifferencesBlock, dstDifferencesBlock, bSplitConflicBlock);

            // These three types never resolve anything automatically. Every conflict counts as not
            // automatic, even where both sides hold the same change, and ResolveConflicts is never
            // reached.
            if (type.Equals(MergeResolutionType.OnlyOne)
                || type.Equals(MergeResolutionType.OnlyDst)
                || type.Equals(MergeResolutionType.OnlySrc))
            {
                // This replaces the count kept by AddConflictFromBoth with the total number of
                // conflicts.
                conflicts.NumNotAutomaticConflicts = conflicts.Conflicts.Count;
                return conflicts;
            }

            // Only Forced tries to split conflicts that are not automatic into resolved pieces.
            // Any other type leaves them as they were grouped.
            if (type.Equals(MergeResolutionType.Forced)
                && conflicts.NumNotAutomaticConflicts > 0)
            {
                // ResolveConflicts changes the list in place and lowers NumNotAutomaticConflicts
                // by one for each conflict it resolves.
                ResolveConflicts(ref conflicts);
            }
            return conflicts;
        }

        /// <summary>
        /// Generates the conflicts from one part (source or destination) of the differences between
        /// the base version and the other version.
        /// The first version evaluated has not block conflicts because no version is shown in the
        /// block conflict pane and do not need any user resolution.
        /// </summary>
        /// <param name="differencesBlock">The differences between the base version and the other version.</param>
        /// <param name="source">True if the block is in the source. False if the block is in the destination.</param>
        /// <returns>The conflicts obtained from the differences between the base version and
        /// the version evaluated (source or destination).</returns>
        public static ConflictCollection GenerateConflictsFromOne(ArrayList differencesBlock, bool source)
        {
            // An empty or missing list gives an empty collection. A null list throws in the
            // foreach.
            ConflictCollection conflicts = new ConflictCollection();

            // There is one automatic conflict per block, so the caller gets back exactly as many
            // conflicts as blocks, in the same order.
            foreach (DifferencesBlock blockToBeMerged in differencesBlock)
            {
                // The block goes in the source slot when source is true, and in the destination
                // slot when it is false.
                if (source)//ORIGEN
                    AddAutomaticConflict(
                        blockToBeMerged, null,
                        blockToBeMerged.InitialBasePosition, blockToBeMerged.EndBasePosition,
                        ref conflicts);
                else
                    AddAutomaticConflict(
                        null, blockToBeMerged,
                        blockToBeMerged.InitialBasePosition, blockToBeMerged.EndBasePosition,
                        ref conflicts);
            }
            // NumNotAutomaticConflicts is never raised here, because single-side changes never
            // need the user.
            return conflicts;
        }
        
        /// <summary>
        /// Generates the conflicts from two sets of differences (source and destination).
        /// </summary>
        /// <param name="srcDifferencesBlock">Differences between the base version and the source version.</param>
        /// <param name="dstDifferencesBlock">Differences between the base version and the destination version.</param>
        /// <param name="bSplitConflicBlock">True, if the tool shows the text-block-conflict panel</param>
        /// <returns>A collection of conflits.</returns>
        public static ConflictCollection GenerateConflictsFromBoth(
            ArrayList srcDifferencesBlock,
            ArrayList dstDifferencesBlock,
            bool bSplitConflicBlock)
        {
            // Both block lists are assumed to be ordered by base position. The walk moves forward
            // through them in step, like a merge of two sorted lists.
            ConflictCollection conflicts = new ConflictCollection();

            // The block index for source and destination are initialized.
            int indexSrcBlock = 0;
            // Each index points at the next block to read. It is moved on only when the current
            // block has been put into a group.
            int indexDstBlock = 0;

            // Variables to store the blocks being compared.
            DifferencesBlock srcBlock = null;
            // A null block means that side has run out. GetDifferencesBlock returns null once its
            // index passes the end.
            DifferencesBlock dstBlock = null;

            // Variables to store the current possible conflict
            List<DifferencesBlock> srcBlocks = new List<DifferencesBlock>();
            // These lists hold the blocks of the group being built. When a group is closed, new
            // lists are made, because AddConflict keeps references to the old ones.
            List<DifferencesBlock> dstBlocks = new List<DifferencesBlock>();

            // Starting with both flags true makes the first pass read the first block from each
            // side.
            bool getNextSrcBlock = true;
            // The loop ends only when neither side has taken a block in a pass, which means both
            // lists are used up.
            bool getNextDstBlock = true;

            // Iterate until all the differences have been merged.
            do
            {
                // The diff evaluated is different for each version (source and destination), and
                // it is obtained from each ArrayList of source and destination differences.
                if (getNextSrcBlock)
                {
                    // The flag is cleared as the block is read. It is set again only when that
                    // block has been put into a group.
                    getNextSrcBlock = false;
                    // The post-increment reads index n and leaves the index at n + 1 for the next
                    // read.
                    srcBlock = GetDifferencesBlock(srcDifferencesBlock, indexSrcBlock++);
                }

                // A block that could not be put into a group is kept and tried again on the next
                // pass.
                if (getNextDstBlock)
                {
                    getNextDstBlock = false;
                    // This side stays on the same block until that block is placed in srcBlocks or
                    // dstBlocks.
                    dstBlock = GetDifferencesBlock(dstDifferencesBlock, indexDstBlock++);
                }

                // Checks if a block is within the block range considered a conflict, and in which case
                // it is added to the conflict itself.
                if (IsBlockInCurrentConflict(
                            srcBlock, dstBlocks, bSplitConflicBlock))
                {
                    // The block in the source is in the conflict for destination blocks.
                    srcBlocks.Add(srcBlock);
                    // The source block is tested against the destination group, so a source block
                    // joins only when it overlaps or touches destination blocks already in the
                    // group.
                    getNextSrcBlock = true;
                }

                // This check runs after the source one, so a source block added just before can
                // already pull the destination block into the group.
                if (IsBlockInCurrentConflict(
                    dstBlock, srcBlocks, bSplitConflicBlock))
                {
                    // The block in the destination is in the conflict for source blocks.
                    dstBlocks.Add(dstBlock);
                    // When both blocks join in one pass, both sides move forward together.
                    getNextDstBlock = true;
                }

                // Neither block joined the group, so the group can be closed. The block that
                // starts first then begins a new group.
                if (!getNextSrcBlock && !getNextDstBlock)
                {
                    // Finding a conflicts is something recurrent for blocks. When an block needs 
                    // another block to be the conflict, the next conflicts is considered a conflict.
                    // In this way, block conflicts could be merged.
                    // This patter can also happen not in a consecutive manner, since a diff block
                    // could come after another block diff has been analyzed and left out in processing
                    // time from another block.
                    if (srcBlocks.Count > 0 || dstBlocks.Count > 0)
                    {
                        // The conflict between source and destination blocks (or other side) can obtained
                        // and added to the list of conflicts.
                        AddConflict(srcBlocks, dstBlocks, conflicts);
                        // New lists are needed here, because calling Clear would also empty the
                        // lists the new conflict now holds.
                        srcBlocks = new List<DifferencesBlock>();
                        // The destination list is replaced at the same time, so the next group
                        // starts with both sides empty.
                        dstBlocks = new List<DifferencesBlock>();
                    }

                    // The block with the probability to start below in the conflict is
                    // discovered to start to search for the next conflict.
                    if (srcBlock != null || dstBlock != null)
                    {
                        // One side cannot be null, so when the considered block is one and when one is
                        // even added to the conflict, then the other block is the next be compared.
                        if (srcBlock == null)
                        {
                            // The source has run out, so the destination block starts a group of
                            // its own. The next pass adds it as a destination-only conflict unless
                            // a later block joins it.
                            dstBlocks.Add(dstBlock);
                            // Reading the next destination block keeps the loop going until this
                            // side is also used up.
                            getNextDstBlock = true;
                        }
                        else if (dstBlock == null)
                        {
                            // The destination has run out, so the source block starts a group of
                            // its own in the same way.
                            srcBlocks.Add(srcBlock);
                            // The loop keeps running while source blocks are left.
                            getNextSrcBlock = true;
                        }
                        else
                        {
                            // The block with the lower base position starts the new group, which
                            // keeps the groups ordered by base position.
                            if (IsBlockStartingBeforeThan(srcBlock, dstBlock))
                            {
                                // The source block starts the group. The destination block is
                                // tried again on the next pass, where it may join this group.
                                srcBlocks.Add(srcBlock);
                                getNextSrcBlock = true;
                            }
                            else if (IsBlockStartingBeforeThan(dstBlock, srcBlock))
                            {
                                // The destination block starts the group. The source block is kept
                                // for the next pass.
                                dstBlocks.Add(dstBlock);
                                getNextDstBlock = true;
                            }
                            else
                            {
                                // Both blocks start at the same line. Both lists will consider both blocks.
                                srcBlocks.Add(srcBlock);
                                // Both sides start at the same base line and neither counts as
                                // first, so both open the group together.
                                dstBlocks.Add(dstBlock);
                                // Both sides move forward, because both blocks have now been used.
                                getNextSrcBlock = true;
                                // Setting this flag keeps the loop running even when no more
                                // blocks are left.
                                getNextDstBlock = true;
                            }
                        }
                    }
                }
            }
            while (getNextSrcBlock || getNextDstBlock);

            // If the last block contained some differences, it is added as a block.            
            if (srcBlocks.Count > 0 || dstBlocks.Count > 0)
            {
                // The last group is still open when the loop ends, so it has to be added here or
                // it would be lost.
                AddConflict(srcBlocks, dstBlocks, conflicts);
            }

            // NumNotAutomaticConflicts counts only the groups with blocks from both sides that
            // AddConflictFromBoth could not treat as the same change.
            return conflicts;
        }

        /// <summary>
        /// This orders blocks by base position. When two blocks start on the same line, a block
        /// whose first difference is an Added one counts as later.
        /// </summary>
        private static bool IsBlockStartingBeforeThan(
            DifferencesBlock block, DifferencesBlock blockToCompare)
        {
            // If this block starts further down the base, it is not first.
            if (block.InitialBasePosition > blockToCompare.InitialBasePosition)
                return false;

            // If this block starts higher up the base, it is first no matter what kind of
            // differences it holds.
            if (block.InitialBasePosition < blockToCompare.InitialBasePosition)
                return true;

            // Both blocks start at the same  line.
            // A block could not have empty differences.
            if(block.Differences[0].DiffType == DifferenceType.Added)
                return false;

            // At the same start, this block is first only when the other block opens with an Added
            // difference. When both open with Added, neither is first, and the caller then treats
            // them as equal.
            return blockToCompare.Differences[0].DiffType == DifferenceType.Added;
        }

        /// <summary>
        /// Gets a differences block from an existing block group.
        /// </summary>
        /// <param name="differencesBlock">The differences block list.</param>
        /// <param name="blockIndex">The requested index of block.</param>
        /// <returns>A differences block from the list. Null if there is not block.</returns>
        private static DifferencesBlock GetDifferencesBlock(
            ArrayList differencesBlock, int blockIndex)
        {
            // An index at or past the end gives null, and the caller reads null as that side being
            // used up.
            return blockIndex < differencesBlock.Count ?
                differencesBlock[blockIndex] as DifferencesBlock : null;
        }

        /// <summary>
        /// Determines the closuring of a block within a conflict.
        /// </summary>
        /// <param name="block">Block to calculate the conflict be there.</param>
        /// <param name="blocksInCurrrentConflict">The block group in current conflict.</param>
        /// <param name="bSplitConflicBlock">In false: Splits the conflict.</param>
        /// <returns>True if the block should be in the conflict. Otherwise false.</returns>
        private static bool IsBlockInCurrentConflict(
            DifferencesBlock block, List<DifferencesBlock> blocksInCurrrentConflict, bool bSplitConflicBlock)
        {
            // If there is no block or conflicts, then the block will not be part of a possible current one.
            if (block == null || blocksInCurrrentConflict.Count == 0)
                return false;

            // If it is a big block inside a conflict, it should be inside the conflict.
            DifferencesBlock lastBlockInCurrentConflict =
                blocksInCurrrentConflict[blocksInCurrrentConflict.Count - 1];
 
            // A block that starts before the end of the last block in the group overlaps it, so it
            // belongs to the group.
            if (block.InitialBasePosition < lastBlockInCurrentConflict.EndBasePosition)
                return true;

            // The block starts after the group ends. It can join only if it is right next to the
            // group and is not being split off.
            if (block.InitialBasePosition > lastBlockInCurrentConflict.EndBasePosition)
            {
                // nbi block starts at a higher position.
                if (bSplitConflicBlock)//quiere un par de bloques independientes, no es conflicto.
                    return false;

                // For example, if the group ends at line 10, a block starting at line 12 leaves a
                // gap and starts a new conflict. A block at line 11 goes on to the checks below.
                if (block.InitialBasePosition > lastBlockInCurrentConflict.EndBasePosition + 1)
                    return false;

                // nbi block starts at next line. If the block finished with an empty diff and the
                // new block contains empty diffs, the current conflict will be used.
                ItemDiff lastDiffInCurrentConflict =
                    lastBlockInCurrentConflict.Differences[
                        lastBlockInCurrentConflict.Differences.Count - 1];

                // A block right next to the group joins only when the group ends with an Added
                // difference.
                if (lastDiffInCurrentConflict.DiffType != DifferenceType.Added)
                    return false;

                // Two additions side by side are kept as separate conflicts.
                if(block.Differences[0].DiffType == DifferenceType.Added)
                    return false;

                // A group that ends with blank-line additions does not take in the next block.
                return !IsEmptyAddedBlock(lastBlockInCurrentConflict);
            }

            // Both blocks start at the same position.

            if (IsEmptyAddedBlock(block))
                return false;

            // Unless splitting is asked for, any block that is not blank-only and starts exactly
            // where the group ends joins the group.
            if(!bSplitConflicBlock)//no quiere conflictos en bloques, mezcla, es ocnflicto
                return true;

            // When splitting, a block at the same position joins only if it does not open with an
            // addition.
            return block.Differences[0].DiffType != DifferenceType.Added;
        }

        /// <summary>
        /// Determines if a DifferenceBlock only contains empty additions.
        /// </summary>
        /// <param name="differencesBlock">The block with the differences.</param>
        /// <returns>True if the block only contains empty additions.</returns>
        private static bool IsEmptyAddedBlock(DifferencesBlock differencesBlock)
        {
            // This is true only for a block made entirely of Added lines that are blank, and it is
            // also true for a block with no differences at all.
            foreach (ItemDiff diff in differencesBlock.Differences)
            {
                if (diff.DiffType != DifferenceType.Added)
                    return false;
                // This assumes every Added difference holds an IDiffLine as NewData. Any other
                // type makes the cast throw.
                if (!IsEmptyLine(((IDiffLine)diff.NewData).Content))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Determines if a line is empty (contains only white spaces or tabs).
        /// </summary>
        private static bool IsEmptyLine(string line)
        {
            // Trim removes all Unicode white space, so the line counts as empty if it has no other
            // characters.
            return line.Trim() == string.Empty;
        }

        /// <summary>
        /// Adds a block group conflict.
        /// </summary>
        /// <param name="srcBlocks">List of blocks in a conflict which belong to source.</param>
        /// <param name="dstBlocks">List of blocks in a conflict which belong to destination.</param>
        /// <param name="conflicts">ConflicCollection where the list of conflicts will be added.</param>
        private static void AddConflict(
            List<DifferencesBlock> srcBlocks, List<DifferencesBlock> dstBlocks, ConflictCollection conflicts)
        {
            // A group with blocks on one side only becomes an automatic conflict for that side.
            if (srcBlocks.Count == 0)
            {
                // source is empty, so all destination blocks are a source added block group conflict.
                AddConflictFromOne(dstBlocks, conflicts, false);
                return;
            }

            // The source-only group mirrors the destination-only case above.
            if (dstBlocks.Count == 0)
            {
                // destination is empty, so all source blocks are a destination added block group conflict.
                AddConflictFromOne(srcBlocks, conflicts, true);
                return;
            }

            // Both srcBlocks and dstBlocks
            AddConflictFromBoth(srcBlocks, dstBlocks, conflicts);
        }

        /// <summary>
        /// Adds a block group conflict from a list of diff block considering only differences
        /// of one of the versions (source or destination).
        /// </summary>
        /// <param name="blocks">List of blocks in a conflict.</param>
        /// <param name="conflicts">ConflicCollection where the list of conflicts will be added.</param>
        /// <param name="isSourceContributor">True if the block contributor is the source;
        /// otherwise false.</param>
        private static void AddConflictFromOne(
            List<DifferencesBlock> blocks, 
            ConflictCollection conflicts,
            bool isSourceContributor)
        {
            // The exception's message is passed as the parameter name, because this constructor
            // takes only that argument.
            if (blocks == null || conflicts == null)
                throw new ArgumentNullException("Neither the blocks nor the conflicts can be null.");

            // The conflict's base range comes from the first block only. For a group of several
            // blocks, the conflict covers only the range of that first block.
            DifferencesBlock block = blocks[0];

            // Each conflict gets its own copy of the block list in a new ArrayList.
            FileConflict conflict;
            // The blocks go in the source slot or the destination slot, depending on which side
            // they came from.
            if (isSourceContributor)
            {
                // The source blocks go in the source slot, the destination slot stays null, and
                // the conflict is automatic.
                conflict = new FileConflict(
                    new ArrayList(blocks), null,
                    block.InitialBasePosition, block.EndBasePosition,
                    FileConflictTypes.Automatic);
            }
            else
            {
                // The destination blocks go in the destination slot, and the source slot stays
                // null.
                conflict = new FileConflict(
                    null, new ArrayList(blocks),
                    block.InitialBasePosition, block.EndBasePosition,
                    FileConflictTypes.Automatic);
            }
            // Conflicts are added in group order, so the collection stays ordered by base
            // position.
            conflicts.Conflicts.Add(conflict);
        }

        /// <summary>
        /// Adds a block group conflict from a source and destination block.
        /// </summary>
        /// <param name="srcBlocks">List of blocks in a conflict which belong to source.</param>
        /// <param name="dstBlocks">List of blocks in a conflict which belong to destination.</param>
        /// <param name="conflicts">ConflicCollection where the list of conflicts will be added.</param>
        private static void AddConflictFromBoth(
            List<DifferencesBlock> srcBlocks,
            List<DifferencesBlock> dstBlocks,
            ConflictCollection conflicts)
        {
            // The conflict begins at the earlier of the two first blocks. For example, source 5..8
            // and destination 7..12 give 5..12.
            int initialBasePosition =
                Math.Min(srcBlocks[0].InitialBasePosition, dstBlocks[0].InitialBasePosition);

            // The conflict ends at the later of the two last blocks, so it covers every line
            // either side changed.
            int endBasePosition = 
                Math.Max(srcBlocks[srcBlocks.Count - 1].EndBasePosition,
                         dstBlocks[dstBlocks.Count - 1].EndBasePosition);

            // Only a match found by IsSameChange makes a two-sided group automatic. Every other
            // two-sided group needs the user or the Forced pass.
            FileConflict conflict;
            // When both sides made the same change, there is nothing to choose, so the conflict is
            // automatic.
            if (IsSameChange(srcBlocks, dstBlocks))
            {
                // Both sides' blocks are kept, even though they match.
                conflict = new FileConflict(
                    new ArrayList(srcBlocks), new ArrayList(dstBlocks),
                    initialBasePosition, endBasePosition,
                    FileConflictTypes.Automatic);
            }
            else
            {
                // This conflict needs the user and is counted in NumNotAutomaticConflicts.
                conflict = new FileConflict(
                    new ArrayList(srcBlocks), new ArrayList(dstBlocks),
                    initialBasePosition, endBasePosition,
                    FileConflictTypes.NotAutomatic);
                // The count is kept up to date as each conflict is added. GenerateFileMerge may
                // overwrite it, and ResolveConflicts lowers it.
                conflicts.NumNotAutomaticConflicts++;
            }
            // Every conflict is added here, whichever type it has.
            conflicts.Conflicts.Add(conflict);
        }

        /// <summary>
        /// Determines if the source and destination blocks hold the same change.
        /// </summary>
        /// <param name="srcBlocks">The blocks of the source.</param>
        /// <param name="dstBlocks">The blocks of the destination.</param>
        /// <returns>True if both sides hold a single block with the same change.</returns>
        private static bool IsSameChange(
            List<DifferencesBlock> srcBlocks, List<DifferencesBlock> dstBlocks)
        {
            // Only groups with exactly one block on each side are compared. Groups with more
            // blocks never count as the same change.
            if (srcBlocks.Count != 1 || dstBlocks.Count != 1)
                return false;

            DifferencesBlock srcBlock = srcBlocks[0];
            DifferencesBlock dstBlock = dstBlocks[0];

            // The blocks must cover the same base range before their contents are compared.
            if (srcBlock.InitialBasePosition != dstBlock.InitialBasePosition)
                return false;
            
            // Both the start and the end of the base range must be the same.
            if (srcBlock.EndBasePosition != dstBlock.EndBasePosition)
                return false;

            // This uses the Equals of the differences collection. Whether it compares by content
            // depends on how DiffCollection defines Equals.
            if (!srcBlock.Differences.Equals(dstBlock.Differences))
                return false;

            // The same single block on both sides can be merged with no choice to make.
            return true;
        }

        /// <summary>
        /// Add a described automatic conflict.
        /// </summary>
        /// <param name="srcBlock">The tag with source changes for this conflict</param>
        /// <param name="dstBlock">The tag with destination changes for this conflict</param>
        /// <param name="initialPosition">The line where the conflict will start</param>
        /// <param name="endPosition">The line where the conflict will finish</param>
        /// <param name="conflicts">The conflcits list to add the conflict</param>
        private static void AddAutomaticConflict(DifferencesBlock srcBlock, DifferencesBlock dstBlock,
            int initialPosition, int endPosition, ref ConflictCollection conflicts)
        {
            // The conflict is built from one block on each side; either block may be null. The
            // positions are given by the caller.
            FileConflict conflict = new FileConflict(
                srcBlock, dstBlock, initialPosition, endPosition, FileConflictTypes.Automatic);

            // The new conflict goes at the end, so the caller's order is kept.
            conflicts.Conflicts.Add(conflict);
        }

        /// <summary>
        /// Solves the not automatic conflicts.
        /// </summary>
        /// <param name="conflicts">The conflcits to be considered.</param>
        private static void ResolveConflicts(ref ConflictCollection conflicts)
        {
            // Each not-automatic conflict is replaced by the resolved pieces from
            // ObtainConflictResolution. If it cannot be resolved, it is left as it is.
            FileConflict conflict;
            
            // The count is read on every pass, because the list grows and shrinks while the loop
            // runs.
            for (int conflictIndex = 0;
                 conflictIndex < conflicts.Conflicts.Count;
                 conflictIndex++)
            {
                // This assumes every entry in Conflicts is a FileConflict.
                conflict = conflicts.Conflicts[conflictIndex] as FileConflict;
                // Conflicts that are already automatic or resolved are skipped.
                if (conflict.Type == FileConflictTypes.NotAutomatic)
                {
                    // A null result means some part of the conflict cannot be merged, so the whole
                    // conflict stays for the user.
                    ArrayList resolvedConflicts = ObtainConflictResolution(conflict);
                    // A conflict is replaced only when all of it can be resolved. Partial results
                    // are never put in.
                    if (resolvedConflicts != null)
                    {
                        // The original conflict is taken out before its pieces are put in at the
                        // same index, so the order is kept.
                        conflicts.Conflicts.RemoveAt(conflictIndex);
                        // The pieces go in where the original conflict was.
                        conflicts.Conflicts.InsertRange(conflictIndex, resolvedConflicts);
                        // One not-automatic conflict is gone, however many pieces replaced it.
                        conflicts.NumNotAutomaticConflicts--;
                        // This skips the pieces just put in. For example, with an index of 3 and 2
                        // pieces, the index becomes 4, and the loop's ++ moves it to 5.
                        conflictIndex = conflictIndex + resolvedConflicts.Count - 1;
                    }
                }
            }
        }

        /// <summary>
        /// Generate the resolution when there are two sets of differences blocks conflicts.
        /// </summary>
        /// <param name="conflict">Conflict to obtain the conflict resolution</param>
        /// <returns>The conflict resolution</returns>
        private static ArrayList ObtainConflictResolution(FileConflict conflict)
        {
            // The pieces are collected here in base order. They are returned only if every step
            // succeeds.
            ArrayList conflicts = new ArrayList();
            
            // Takes all the srcDifferencesBlock and dstDifferencesBlock to 
            // create the resolution.
            int srcBlockIndex = 0;
            // The block indexes move through each side's blocks, and the difference indexes move
            // through the current block.
            int dstBlockIndex = 0;            

            // A difference index of -1 means the next block on that side has not been loaded yet.
            int srcDifferenceIndex = -1;
            // The same -1 rule applies to the destination side.
            int dstDifferenceIndex = -1;            

            // These hold the current block on each side, loaded on demand.
            DifferencesBlock srcDifferencesBlock = null;
            // The destination block is loaded the same way as the source block.
            DifferencesBlock dstDifferencesBlock = null;
            
            // This holds the piece built on the current pass.
            FileConflict newConflict = null;
			
			// This is set once the source side has been taken on its own ahead of the destination.
			bool furtherDifferences = false;
		    // This is set once the destination side has been taken on its own ahead of the source.
		    bool furtherPositions = false;				

            // The two sides are walked together until one runs out of blocks.
            while (srcBlockIndex < conflict.SrcDifferencesBlocks.Count
                && dstBlockIndex < conflict.DstDifferencesBlocks.Count)
            {
                // A new source block is loaded only after the previous one has been used up.
                if (srcDifferenceIndex == -1)
                {
                    // This assumes every entry is a DifferencesBlock.
                    srcDifferencesBlock =
                        conflict.SrcDifferencesBlocks[srcBlockIndex] as DifferencesBlock;
                    // Reading restarts at the block's first difference.
                    srcDifferenceIndex = 0;
                }

                // A new destination block is loaded the same way.
                if (dstDifferenceIndex == -1)
                {
                    // This assumes every entry is a DifferencesBlock.
                    dstDifferencesBlock =
                        conflict.DstDifferencesBlocks[dstBlockIndex] as DifferencesBlock;
                    // Reading restarts at the block's first difference.
                    dstDifferenceIndex = 0;
                }            

                // The differences at the current indexes on each side are compared by base
                // position.
                ItemDiff srcDifference =
                    srcDifferencesBlock.Differences[srcDifferenceIndex];
                // This is the destination's difference at its current index.
                ItemDiff dstDifference =
                    dstDifferencesBlock.Differences[dstDifferenceIndex];

                // The source change comes first, so the source differences up to the line before
                // the destination change are taken on their own.
                if (srcDifference.BasePosition < dstDifference.BasePosition)
                {
					// If destination changes were already taken on their own, the two sides take
					// turns, and the conflict is left unresolved.
					if(furtherPositions)
					    return null;			    

                    // For example, if the destination difference is at line 7, the source
                    // differences up to line 6 are taken.
                    newConflict = ObtainConflictResolution(
                        dstDifference.BasePosition - 1, ref srcDifferenceIndex,
                        srcDifferencesBlock, true);  
						
					// From here on, a destination-only piece makes the conflict unresolvable.
					furtherDifferences = true;
				}
                else if (srcDifference.BasePosition > dstDifference.BasePosition)
                {
					// This mirrors the source-first case: the two sides may not take turns.
					if(furtherDifferences)
						return null;						
						
                    // The destination differences up to the line before the source change are
                    // taken on their own.
                    newConflict = ObtainConflictResolution(
                       srcDifference.BasePosition - 1, ref dstDifferenceIndex,
                       dstDifferencesBlock, false);
					   
					// From here on, a source-only piece makes the conflict unresolvable.
					furtherPositions = true;
                }
                else
                {
                    // Both changes begin on the same base line, so they must fit together line by
                    // line.
                    newConflict = ObtainConflictResolution(
                        ref srcDifferenceIndex, ref dstDifferenceIndex,
                        srcDifferencesBlock, dstDifferencesBlock);

				    // If the two changes do not fit together, the whole conflict stays unresolved.
				    if(newConflict == null)
						return null;						
                }

                // The piece goes in the same order the differences were read.
                conflicts.Add(newConflict);

                // Once a block's differences are used up, that side moves to its next block.
                if (srcDifferenceIndex >= srcDifferencesBlock.Differences.Count)
                {
                    // The -1 makes the next pass load the next source block.
                    srcDifferenceIndex = -1;
                    // The source side moves to its next block.
                    ++srcBlockIndex;
                }

                // The destination side moves to its next block in the same way.
                if (dstDifferenceIndex >= dstDifferencesBlock.Differences.Count)
                {
                    // The -1 makes the next pass load the next destination block.
                    dstDifferenceIndex = -1;
                    // The destination side moves to its next block.
                    ++dstBlockIndex;
                }
            }

            // The remaining source differences are taken block by block, each up to the end of its
            // own base range, until the end of the block list.
            while (srcBlockIndex < conflict.SrcDifferencesBlocks.Count)
            {
				// A source-only remainder after a destination-only piece breaks the rule that the
				// sides may not take turns.
				if(furtherPositions)
					return null;				
					
                // A remaining block that was never loaded is loaded here first.
                if (srcDifferenceIndex == -1)
                {
                    srcDifferencesBlock =
                        conflict.SrcDifferencesBlocks[srcBlockIndex] as DifferencesBlock;
                    srcDifferenceIndex = 0;
                }
                newConflict = ObtainConflictResolution(
                    srcDifferencesBlock.EndBasePosition,
                    ref srcDifferenceIndex,
                    srcDifferencesBlock,
                    true);
                // The remainder is added as an automatic piece for the source.
                conflicts.Add(newConflict);
                // The next pass loads the next source block.
                srcDifferenceIndex = -1;
                ++srcBlockIndex;
            }

            // This mirrors the source remainder above.
            while (dstBlockIndex < conflict.DstDifferencesBlocks.Count)
            {
                // A destination-only remainder after a source-only piece leaves the conflict
                // unresolved.
                if(furtherDifferences)
				    return null;					
					
                // A remaining block that was never loaded is loaded here first.
                if (dstDifferenceIndex == -1)
                {
                    dstDifferencesBlock =
                        conflict.DstDifferencesBlocks[dstBlockIndex] as DifferencesBlock;
                    dstDifferenceIndex = 0;
                }
                // The destination differences are taken block by block, each up to the end of its
                // own base range.
                newConflict = ObtainConflictResolution(
                    dstDifferencesBlock.EndBasePosition,
                    ref dstDifferenceIndex,
                    dstDifferencesBlock,
                    false);
                // The remainder is added as an automatic piece for the destination.
                conflicts.Add(newConflict);
                // The next pass loads the next destination block.
                dstDifferenceIndex = -1;
                ++dstBlockIndex;
            }
            // The list holds at least one piece whenever the loop ran.
            return conflicts;
        }

        /// <summary>
        /// Gets a conflict which corresponds to the changes of one version but in
        /// which not knowing the base on which it is based.
        /// </summary>
        /// <param name="endBasePosition">The position up to which the changes are considered.</param>
        /// <param name="differenceIndex">The difference index represents the first difference
        /// to check can be ignored and the last difference with the base version being considered.</param>
        /// <param name="block">The source or destination block differences.</param>
        /// <param name="isSourceContributor">True indicates the block is source.</param>
        private static FileConflict ObtainConflictResolution(int endBasePosition,
            ref int differenceIndex,
            DifferencesBlock block, bool isSourceContributor)
        {
            // This builds one automatic piece from a single side's differences. The base range
            // runs from the first difference taken up to the given end.
            DifferencesBlock srcDestinationBlock = new DifferencesBlock();

            int initialComparePosition;
            int endComparePosition;
            int initialBasePosition;

            // ObtainDifferences moves differenceIndex past every difference taken.
            srcDestinationBlock.Differences =
                ObtainDifferences(
                    block.Differences, endBasePosition, out initialBasePosition,
                    ref differenceIndex,
                    out initialComparePosition,
                    out endComparePosition);

            // The end is the limit the caller asked for, not the last base line actually taken.
            srcDestinationBlock.EndBasePosition = endBasePosition;
            // The compare range covers only the differences taken here.
            srcDestinationBlock.EndComparePosition = endComparePosition;            
            // If the first difference is already past the end, no difference is taken and the
            // start stays -1.
            srcDestinationBlock.InitialBasePosition = initialBasePosition;
            // The compare start is also -1 when no difference was taken.
            srcDestinationBlock.InitialComparePosition = initialComparePosition;

            // Only one slot of the piece is filled, and the other stays null.
            FileConflict conflict;

            // The side the piece came from decides which slot it goes in.
            if (isSourceContributor)
            {
                // The source differences go in the source slot and the destination slot stays
                // null.
                conflict = new FileConflict(
                    srcDestinationBlock, null,
                    srcDestinationBlock.InitialBasePosition,
                    srcDestinationBlock.EndBasePosition,
                    FileConflictTypes.Automatic);
            }
            else
            {
                // The destination differences go in the destination slot and the source slot stays
                // null.
                conflict = new FileConflict(
                    null, srcDestinationBlock,
                    srcDestinationBlock.InitialBasePosition,
                    srcDestinationBlock.EndBasePosition,
                    FileConflictTypes.Automatic);
            }
            // The piece is always automatic, because only one side changed in it.
            return conflict;
        }

        /// <summary>
        /// Gets a conflict which corresponds of the both source and destination changes.
        /// </summary>
        /// <param name="srcDifferenceIndex">The index of the first difference to check
        /// must be selected and the last difference.</param>
        /// <param name="dstDifferenceIndex">The index of the first difference to check
        /// must be selected and the last difference.</param>
        /// <param name="srcDifferencesBlock">Source differences</param>
        /// <param name="dstDifferencesBlock">Destination changes</param>
        private static FileConflict ObtainConflictResolution(ref int srcDifferenceIndex,
            ref int dstDifferenceIndex, 
            DifferencesBlock srcDifferencesBlock, DifferencesBlock dstDifferencesBlock)
        {
            // Differences that start on the same base line are walked together. Each step that
            // fits moves the indexes forward; any mismatch returns null.
            ItemDiff referencedDifference =
                srcDifferencesBlock.Differences[srcDifferenceIndex];
            // This is the destination's difference at the matching step.
            ItemDiff comparisonDifference =
                dstDifferencesBlock.Differences[dstDifferenceIndex];            

            // Each side gets its own new block, and lineOrigins records which side each merged
            // line comes from.
            DifferencesBlock srcNewBlock = new DifferencesBlock();
            // The destination's new block is filled the same way.
            DifferencesBlock dstNewBlock = new DifferencesBlock();

            // There is one entry per line put into either block, in the order the lines are taken.
            ArrayList lineOrigins = new ArrayList();

            // Both new blocks start at the source difference's base line, which the caller has
            // made equal to the destination's.
            srcNewBlock.InitialBasePosition = dstNewBlock.InitialBasePosition =
                referencedDifference.BasePosition;
            // Both new blocks end at the earlier end of the two blocks. Changes past that end are
            // handled after the loop.
            srcNewBlock.EndBasePosition = dstNewBlock.EndBasePosition =
                Math.Min(srcDifferencesBlock.EndBasePosition,
                    dstDifferencesBlock.EndBasePosition);

            // The loop runs until one side's differences are used up or go past the shared end.
            do
            {
                // The difference types are compared first. Only matching types on the same line
                // can be combined.
                DifferenceType thisDiffType = referencedDifference.DiffType;

                // Same type on the same base line.
                if (thisDiffType.Equals(comparisonDifference.DiffType) && (
                    referencedDifference.BasePosition ==
                    comparisonDifference.BasePosition))
                {
                     // Additions are merged by running a diff on the two texts. Removals are
                     // always taken once. Replacements must match exactly.
                     switch(referencedDifference.DiffType)
                     {
                    // Both sides add text at this line.
                    case DifferenceType.Added:
                        // ObtainAddCombinedDifferences fails when the two additions clash, and
                        // then the whole conflict is left unresolved.
                        if(!ObtainAddCombinedDifferences(
                            srcDifferencesBlock.Differences, dstDifferencesBlock.Differences,
                            ref srcDifferenceIndex, ref dstDifferenceIndex,
                            ref srcNewBlock, ref dstNewBlock,
                                ref lineOrigins))
                            return null;
                        // Both indexes have been moved past their additions.
                        break;

                    // Both sides removed the same base line, so it is removed once and recorded as
                    // coming from the source.
                    case DifferenceType.Removed:
                        // Only the source copy is kept; both indexes are moved forward below.
                        srcNewBlock.Differences.Add(referencedDifference);
                        // The removed line is counted as coming from the source.
                        lineOrigins.Add(LineOriginTypes.FromSource);
                        // Both removals have now been used up.
                        srcDifferenceIndex += 1;
                        // The destination's matching removal is skipped.
                        dstDifferenceIndex += 1;
                        break;

                    // A replacement is merged only when both sides made the same change.
                    case DifferenceType.Replaced:
                        // Checks if both lines where modified likewise.
                        // If both are equals means that the same change ocurred in 
                        // both sides, otherwise a conflict should be solved by the user.
                        if (referencedDifference.NewData.Equals(
                                comparisonDifference.NewData))
                        {
							// Only the source copy is kept, and the line is recorded as coming
							// from the source.
							srcNewBlock.Differences.Add(referencedDifference);
							// The replaced line is counted as coming from the source.
							lineOrigins.Add(LineOriginTypes.FromSource);
							
                            // Both matching replacements have now been used up.
                            srcDifferenceIndex += 1;
                            // The destination's matching replacement is skipped.
                            dstDifferenceIndex += 1;

                            // Each block's compare range is widened to take in this replaced line.
                            UpdateBlockComparePositions(referencedDifference.ComparePosition,
                                referencedDifference.ComparePosition, ref srcNewBlock);
                            // The destination block's compare range is widened the same way.
                            UpdateBlockComparePositions(comparisonDifference.ComparePosition,
                                comparisonDifference.ComparePosition, ref dstNewBlock);
                        }
                        else
                        {
                            // Different replacement text can never be merged.
                            return null;
                        }
                        break;
                    }
                }
                else
                {
                    // Only an added can be merged, calculating the diff process.
                    if(referencedDifference.DiffType == DifferenceType.Added &&
                        referencedDifference.BasePosition + 1 ==
                        comparisonDifference.BasePosition)
                    {
                        // The source adds lines just before a destination change on the next base
                        // line. These source lines are taken as they are.
                        int initialComparePositionSet;
                        // These are filled in by ObtainAddDifferences.
                        int endComparePositionSet;

                        // All source additions at this base line are taken, and srcDifferenceIndex
                        // moves past them.
                        DiffCollection added = ObtainAddDifferences(
                            srcDifferencesBlock.Differences,  ref srcDifferenceIndex,
                            out initialComparePositionSet, out endComparePositionSet);

                        // The source block's compare range is widened to cover the new lines.
                        UpdateBlockComparePositions(initialComparePositionSet,
                            endComparePositionSet, ref srcNewBlock);

                        // The additions are put into the source block in their order.
                        srcNewBlock.Differences.AddRange(added);
                        // One origin entry is recorded per added line.
                        AddedLinesOrigins(LineOriginTypes.FromSource, added.Count, ref lineOrigins);
                    }
                    else if(comparisonDifference.DiffType == DifferenceType.Added &&
                        comparisonDifference.BasePosition + 1 ==
                        referencedDifference.BasePosition)
                    {
                        // The destination adds lines just before a source change on the next base
                        // line. These destination lines are taken as they are.
                        int initialComparePositionSet;
                        // These are filled in by ObtainAddDifferences.
                        int endComparePositionSet;

                        // All destination additions at this base line are taken.
                        DiffCollection added = ObtainAddDifferences(
                            dstDifferencesBlock.Differences, ref dstDifferenceIndex,
                            out initialComparePositionSet, out endComparePositionSet);

                        // The destination block's compare range is widened to cover the new lines.
                        UpdateBlockComparePositions(initialComparePositionSet,
                            endComparePositionSet, ref dstNewBlock);

                        // The additions are put into the destination block.
                        dstNewBlock.Differences.AddRange(added);
                        // One origin entry is recorded per added line.
                        AddedLinesOrigins(LineOriginTypes.FromDestination, added.Count, ref lineOrigins);
                    }
                    else
                    {
                        // There is no merge to do. This block has some other different
                        // lines that the other version lacks, so this portion of block
                        // can't be merged.
                        return null;
                    }
                }

                // When the source differences run out, the loop ends. The referenced difference
                // then still points at the last one used.
                if (srcDifferenceIndex == srcDifferencesBlock.Differences.Count)
                    break;

                // This reads the next source difference.
                referencedDifference =
                    srcDifferencesBlock.Differences[srcDifferenceIndex];

                // When the destination differences run out, the loop also ends.
                if (dstDifferenceIndex == dstDifferencesBlock.Differences.Count)
                    break;

                // This reads the next destination difference.
                comparisonDifference =
                    dstDifferencesBlock.Differences[dstDifferenceIndex];

            }
            // Both differences must still be inside the shared end. The source block's end is used
            // as the limit for both sides, because both new blocks share it.
            while (referencedDifference.BasePosition <= srcNewBlock.EndBasePosition
                && comparisonDifference.BasePosition <= srcNewBlock.EndBasePosition);
            // The diff position of each block is tested here to quit the loop when
            // the last diff has been added from the source block.

            // Checks if there are parts that due to the new positions opened in the 
            // conflict checking remain pending.
            if (referencedDifference.BasePosition == srcNewBlock.EndBasePosition &&
                referencedDifference.DiffType == DifferenceType.Added &&
                srcDifferenceIndex < srcDifferencesBlock.Differences.Count)
            {
                // Additions on the last line are kept only when the destination block ends on that
                // same line. Otherwise part of the destination change is still outside this piece.
                if (dstDifferencesBlock.EndBasePosition == srcNewBlock.EndBasePosition)
                {
                    // These are filled in by ObtainAddDifferences.
                    int initialComparePositionSet;
                    int endComparePositionSet;

                    // The trailing source additions at the end line are taken.
                    DiffCollection added = ObtainAddDifferences(
                        srcDifferencesBlock.Differences,  ref srcDifferenceIndex,
                        out initialComparePositionSet, out endComparePositionSet);

                    // The source block's compare range is widened to cover them.
                    UpdateBlockComparePositions(initialComparePositionSet,
                        endComparePositionSet, ref srcNewBlock);

                    // The trailing additions are put into the source block.
                    srcNewBlock.Differences.AddRange(added);
                    // One origin entry is recorded per added line.
                    AddedLinesOrigins(LineOriginTypes.FromSource, added.Count, ref lineOrigins);
                }
                else
                {
                    // There is no merge to do. This block has some other different
                    // lines that the other version lacks, so this portion of block
                    // can't be merged.
                    return null;
                }
            }

            // This mirrors the source check above for destination additions that remain at the end
            // line.
            if (comparisonDifference.BasePosition == dstNewBlock.EndBasePosition &&
                comparisonDifference.DiffType == DifferenceType.Added &&
                dstDifferenceIndex < dstDifferencesBlock.Differences.Count)
            {
                // The destination's trailing additions are kept only when the source block ends on
                // the same line.
                if (srcDifferencesBlock.EndBasePosition == dstNewBlock.EndBasePosition)
                {
                    // These are filled in by ObtainAddDifferences.
                    int initialComparePositionSet;
                    int endComparePositionSet;

                    // The trailing destination additions are taken.
                    DiffCollection added = ObtainAddDifferences(
                        dstDifferencesBlock.Differences, ref dstDifferenceIndex,
                        out initialComparePositionSet, out endComparePositionSet);

                    // The destination block's compare range is widened to cover them.
                    UpdateBlockComparePositions(
                        initialComparePositionSet, endComparePositionSet, ref dstNewBlock);

                    // The trailing additions are put into the destination block.
                    dstNewBlock.Differences.AddRange(added);
                    // One origin entry is recorded per added line.
                    AddedLinesOrigins(LineOriginTypes.FromDestination, added.Count, ref lineOrigins);
                }
                else
                {
                    // There is no merge to do. This block has some other different
                    // lines that the other version lacks, so this portion of block
                    // can't be merged.
                    return null;
                }
            }

            // The resolved piece keeps both sides' blocks, and lineOrigins says which side each
            // merged line comes from.
            FileConflict newConflict = new FileConflict(srcNewBlock, dstNewBlock,
                srcNewBlock.InitialBasePosition, srcNewBlock.EndBasePosition, lineOrigins,
                FileConflictTypes.Resolved);

            // The conflict is returned as resolved.
            return newConflict;
        }

        /// <summary>
        /// Obtain the differences is a added of an old block from the group of differences.
        /// The differences of the added all express a change at the same conflict base position.
        /// An added difference is followed by another added diff of a block at a different
        /// base position.
        /// </summary>
        /// <param name="differences">The differences with the new version content.</param>
        /// <param name="differenceIndex">The index in differences on which tho start to search for
        /// added differences.</param>
        /// <param name="initialComparePosition">The initial position to compare.</param>
        /// <param name="endComparePosition">The final position to compare.</param>
        /// <returns>The differences that are added to a base position.</returns>
        private static DiffCollection ObtainAddDifferences(DiffCollection differences,
            ref int differenceIndex,
            out int initialComparePosition, out int endComparePosition)
        {
            // A value of -1 means no compare position has been seen yet.
            initialComparePosition = -1;
            endComparePosition = -1;

            // The additions are collected here, one per line.
            DiffCollection added = new DiffCollection();
            // The start index must point at a valid difference; this method never checks it.
            ItemDiff diff = differences[differenceIndex];
            // Every difference taken must share the first difference's base line.
            int basePosition = diff.BasePosition;
            // Reading stops at the first difference on another base line, or at the end of the
            // collection.
            while (diff.BasePosition == basePosition)
            {
                // Each difference is taken in order.
                added.Add(diff);
                // The first difference sets the compare start, even when its value is -1.
                if (initialComparePosition == -1)
                {
                    // This is the compare start of the set.
                    initialComparePosition = diff.ComparePosition;
                }
                else
                {
                    // Later differences with a compare position of -1 do not change the end.
                    if (diff.ComparePosition != -1)
                        endComparePosition = diff.ComparePosition;
                }
                // The caller's index always ends up just past the last difference taken.
                differenceIndex += 1;
                // The end of the collection is checked before reading, so the index never goes out
                // of range.
                if (differenceIndex == differences.Count)
                    break;

                // This reads the next difference to check.
                diff = differences[differenceIndex];
            }

            // If there is only one difference, the range is a single line. For example, a start of
            // 12 gives 12..12.
            if (endComparePosition == -1)
                endComparePosition = initialComparePosition;

            // The additions are returned in order.
            return added;
        }

        /// <summary>
        /// Obtain the differences is a conflict resolucion to solve after the two versions have been
        /// confronted. The conflict should be solved after one reaches the end conflict position.
        /// Since the remaining diff to check are relative to another block, they are omitted in the process.
        /// </summary>
        /// <param name="differences">The differences of with the version.</param>
        /// <param name="differenceIndex">The difference index to start to search in differences from.</param>
        /// <param name="endBasePosition">The end conflict position.</param>
        /// <param name="initialComparePosition">The initial compare position considered.</param>
        /// <param name="endComparePosition">The end compare position considered.</param>
        /// <returns>The diffs to the end conflict.</returns>
        private static DiffCollection ObtainDifferences(DiffCollection differences,
            int endBasePosition,
            out int initialBasePosition,
            ref int differenceIndex, out int initialComparePosition,
            out int endComparePosition)
        {
            // A value of -1 means nothing has been seen yet.
            initialComparePosition = -1;
            initialBasePosition = -1;
            endComparePosition = -1;

            // The differences are collected here.
            DiffCollection diffs = new DiffCollection();
            // The index must be valid when the method is called. If the first difference is
            // already past the end, nothing is taken and every output stays -1.
            ItemDiff diff = differences[differenceIndex];
            // Differences are taken while their base line is at or before the end.
            while (diff.BasePosition <= endBasePosition)
            {
                // Each difference is taken in order.
                diffs.Add(diff);

                // The first difference taken sets both the compare start and the base start.
                if (initialComparePosition == -1)
                {
                    // This is the compare start of the differences taken.
                    initialComparePosition = diff.ComparePosition;
                    // The base start is set together with the compare start.
                    if (initialBasePosition == -1)
                        initialBasePosition = diff.BasePosition;
                }
                else
                {
                    // Later differences with a compare position of -1 leave the end as it was.
                    if (diff.ComparePosition != -1)
                        endComparePosition = diff.ComparePosition;
                }

                // The index moves past each difference taken.
                differenceIndex += 1;
                // The end of the collection is checked before reading.
                if (differenceIndex == differences.Count)
                    break;

                // This reads the next difference to check.
                diff = differences[differenceIndex];
            }

            // If there is only one difference, the compare range is a single line.
            if (endComparePosition == -1)
                endComparePosition = initialComparePosition;

            // The differences are returned in order.
            return diffs;
        }

        /// <summary>
        /// Gets the file from a secuence of diff added texts.
        /// </summary>
        /// <param name="differences">Differences with texts to be obtained in a file.</param>
        /// <returns>The diff texts in a file.</returns>
        private static TextFile GenerateFileFromAddedDiffs(DiffCollection differences)
        {
            // This stays null when there are no differences, so an empty set gives a null file.
            TextFile file = null;

            // The lines are put into the file in the order of the differences.
            foreach (ItemDiff diff in differences)
            {
                // Every added difference must hold a TextLine. Any other type stops the merge with
                // an exception.
                TextLine line = diff.NewData as TextLine;
                // Any other content type stops the merge here.
                if (line == null)
                    throw new Exception("Invalid diff content type");

                // The file takes its comparison method and encoding from the first line.
                if(file == null)
                    file = new TextFile(line.GetComparisonMethod(), line.GetEncoding());

                // Each line is put into the file in order.
                file.AddLine(line);
            }
            // The result is null when there were no differences.
            return file;
        }

        /// <summary>
        /// Obtains an smart combination of two block differences which have added parts.
        /// </summary>
        /// <param name="srcDifferences">Source differences.</param>
        /// <param name="dstDifferences">Destination differences.</param>
        /// <param name="srcDifferenceIndex">Source index of difference.</param>
        /// <param name="dstDifferenceIndex">Destination index of difference.</param>
        /// <param name="srcBlock">Source changed block.</param>
        /// <param name="dstBlock">Destination changed block.</param>
        /// <param name="origins">The origin where the added did come from.</param>
        /// <returns>True if the diifferences can be combined as a same diff block.
        /// False if a merge is not possible.</returns>
        private static bool ObtainAddCombinedDifferences(
            DiffCollection srcDifferences, DiffCollection dstDifferences,
            ref int srcDifferenceIndex, ref int dstDifferenceIndex,
            ref DifferencesBlock srcBlock, ref DifferencesBlock dstBlock,
            ref ArrayList origins)
        {
            // First each group of added differences are separated as different
            // texts to be compared in a new generated diff.
            int initialComparePositionSet;
            // Both sides' additions at the same base line are turned into small files. These files
            // are then diffed, so lines both sides added are kept once.
            int endComparePositionSet;

            // All source additions at this base line are taken, and srcDifferenceIndex moves past
            // them.
            DiffCollection srcTextAdded = ObtainAddDifferences(
                srcDifferences,  ref srcDifferenceIndex,
                out initialComparePositionSet, out endComparePositionSet);

            // The source block's compare range is widened to cover the source additions.
            UpdateBlockComparePositions(initialComparePositionSet,
                endComparePositionSet, ref srcBlock);

            // The source additions are turned into a file to be diffed.
            TextFile srcFileText = GenerateFileFromAddedDiffs(srcTextAdded);

            // The same out variables are reused for the destination.
            DiffCollection dstTextAdded = ObtainAddDifferences(
                dstDifferences,  ref dstDifferenceIndex,
                out initialComparePositionSet, out endComparePositionSet);

            // The destination block's compare range is widened to cover the destination additions.
            UpdateBlockComparePositions(initialComparePositionSet,
                endComparePositionSet, ref dstBlock);

            // The destination additions are turned into a file to be diffed.
            TextFile dstFileText = GenerateFileFromAddedDiffs(dstTextAdded);

            // The diff runs with the source lines as its base, so Removed means source-only and
            // Added means destination-only.
            DiffCollection diffSolution = FileDiff.ObtainSolution(srcFileText, dstFileText);

            // These count how far each side's lines have been used up.
            int indexSrcDiff = 0;
            // This counts the destination lines used up.
            int indexDstDiff = 0;

            // Each difference in the diff says where the source and destination lines differ.
            foreach (ItemDiff diff in diffSolution)
            {
                // Added uses its base line directly. The others point one line past it, so one is
                // subtracted.
                int originalPosition = 
                    (diff.DiffType == DifferenceType.Added) ?
                        diff.BasePosition : diff.BasePosition - 1;

                // Lines before the difference are the same on both sides. They are taken once from
                // the source and skipped on the destination.
                while (indexSrcDiff < originalPosition)
                {
                    // The shared line is taken once, from the source.
                    srcBlock.Differences.Add(srcTextAdded[indexSrcDiff]);
                    // The line is recorded as coming from the source.
                    origins.Add(LineOriginTypes.FromSource);
                    // The source has used up this line.
                    ++indexSrcDiff;
                    // The destination's copy of the shared line is skipped.
                    ++indexDstDiff;
                }

                // Only pure additions or removals can be merged. Any replaced line is a clash.
                switch (diff.DiffType)
                {
                    // A replaced line is a clash.
                    case DifferenceType.Replaced:
                        // A clash means the two sides' additions cannot be merged.
                        return false;

                    // A line only the destination added.
                    case DifferenceType.Added:
                        {
                            // This takes the next destination line.
                            dstBlock.Differences.Add(dstTextAdded[indexDstDiff]);
                            // The destination has used up this line.
                            ++indexDstDiff;
                            // The line is recorded as coming from the destination.
                            origins.Add(LineOriginTypes.FromDestination);
                        }
                        // Nothing else happens for an added line.
                        break;

                    // A line only the source added.
                    case DifferenceType.Removed:
                        {
                            // This takes the next source line.
                            srcBlock.Differences.Add(srcTextAdded[indexSrcDiff]);
                            // The source has used up this line.
                            ++indexSrcDiff;
                            // The line is recorded as coming from the source.
                            origins.Add(LineOriginTypes.FromSource);
                        }
                        // Nothing else happens for a removed line.
                        break;
                }
            }

            // Lines left after the last difference are shared. They are taken once and skipped on
            // the destination.
            while (indexSrcDiff < srcTextAdded.Count)
            {
                // This takes the shared line from the source.
                srcBlock.Differences.Add(srcTextAdded[indexSrcDiff]);
                // The line is recorded as coming from the source.
                origins.Add(LineOriginTypes.FromSource);
                // The source has used up this line.
                ++indexSrcDiff;
                // The destination's copy is skipped.
                ++indexDstDiff;
            }

            // If destination lines were left over or counted twice, the walk went out of step, so
            // the merge is refused.
            if (indexDstDiff != dstTextAdded.Count)
            {
                // The merge is refused.
                return false;
            }
            // Every line from both sides was used up exactly once.
            return true;
        }

        /// <summary>
        /// Obtain the limits of the lines where are being changed. This usually 
        /// will be two places, one in the source and the other for destination.
        /// </summary>
        /// <param name="intialComparePosition">Initial compare position.</param>
        /// <param name="endComparePosition">End compare position.</param>
        /// <param name="block">Diff block where to change the compare positions.</param>
        private static void UpdateBlockComparePositions(int intialComparePosition,
            int endComparePosition, ref DifferencesBlock block)
        {
            // Calculum and update block compare positions because these are not
            // updated on the fly, as it occurs with the base position that are
            // updated with each new diff element.
            if (block.InitialComparePosition == -1)
            {
                // A value of -1 means the block had no compare start yet. Only the first call sets
                // it.
                block.InitialComparePosition = intialComparePosition;
            }
            // The end only ever moves forward, so repeated calls widen the range.
            if (endComparePosition > block.EndComparePosition)
            {
                // The new end is saved.
                block.EndComparePosition = endComparePosition;
            }
        }

        /// <summary>
        /// Adds to an array list as many versions of the same origin as lines this block has.
        /// </summary>
        /// <param name="origin">The origin to be added.</param>
        /// <param name="numberOfLines">Number of lines.</param>
        /// <param name="LinesOrigins">Array to store origins.</param>
        private static void AddedLinesOrigins(LineOriginTypes origin,
            int numberOfLines, ref ArrayList LinesOrigins)
        {
            // This adds one entry per line. With a count of 0 or less, nothing is added.
            for (int i = 0; i < numberOfLines; i++)
            {
                // This adds one entry for one line.
                LinesOrigins.Add(origin);
            }
        }
		
        /// <summary>
        /// Search a move in one or another parts of the diff 
        /// </summary>
        /// <param name="bSourceMoved">True if is the source's changes the ones that have the text moved; otherwise false (destination changes)</param>
        /// <param name="currentConflict">Current conflict where the text is placed</param>
        /// <param name="conflicts">Conflicts collection to launch the move search</param>
        /// <param name="comparisonMethod">Method to search depending on the text plastic type</param>
		/// <param name="perUnitOfChanges">[0, 1] Value to modify the maximum distance to search. 1: maximum distance to be really similar, 0: minimum distance of equal or more lines only</param>
        /// <param name="minNumLines">Minimum number of lines to find a move</param>
        /// <returns>DifferenceRange which has the start line and the number of lines of the move found. Null if no move was found</returns>
        public static DifferenceRange FoundMoveText(
            bool bSourceMoved, 
            int currentConflict, 
            ConflictCollection conflicts,             
            ComparisonMethodTypes comparisonMethod,
			double perUnitOfChanges,
            int minNumLines)
        {
            // A move needs at least one other conflict to look in.
            if (conflicts.Conflicts == null || conflicts.Conflicts.Count <= 1)
                return null;

            // A conflict index out of range gives null.
            IList textBlockToFind = GetTextBlockToFind(bSourceMoved, currentConflict, conflicts);
            // A conflict index out of range, or a missing side, ends the search.
            if(textBlockToFind == null)
                return null;

            // Only a single block on the chosen side is searched. An empty list would make the
            // next line throw.
            if(textBlockToFind.Count > 1)
                return null;//more than one DiffBlock, we are not going to depperly search this feature

            // This assumes the entry is a DifferencesBlock.
            DifferencesBlock diffBlockToFind = textBlockToFind[0] as DifferencesBlock;
            // The base text of the block is what is looked for in other conflicts.
            TextBlockGroup textBlockGroupToFind = new TextBlockGroup(diffBlockToFind, comparisonMethod);

            // Blocks shorter than minNumLines are not looked for.
            if(textBlockGroupToFind.BaseTextBlock.NumLines < minNumLines)
                return null;
            
            // The same side is searched in every other conflict.
            return SearchMove(
                bSourceMoved, 
                currentConflict, 
                conflicts, 
                textBlockGroupToFind.BaseTextBlock, 
                comparisonMethod, 
	            perUnitOfChanges, 
	            minNumLines);
        }

        /// <summary>
        /// An exact match found anywhere returns at once. Otherwise the last near match is kept.
        /// </summary>
        private static DifferenceRange SearchMove(
            bool bSourceMoved, 
            int currentConflict, 
            ConflictCollection conflicts,            
            TextBlock targetBlock,
            ComparisonMethodTypes comparisonMethod,
            double perUnitOfChanges,
            int minNumLines)
        {
            // The allowed distance grows with the size of the block. For example, 20 elements with
            // perUnitOfChanges of 0.25 gives 5. The cast cuts off any fraction.
            int maxDistance = (int)((double)targetBlock.NumElements * perUnitOfChanges);
            // This holds the result from the latest call.
            DifferenceRange result = null;
            // This holds the best result found so far.
            DifferenceRange currentResult = null;
            // This counts the conflicts so the current one can be skipped.
            int currentIndexConflict = 0;

            //find equality
            foreach(FileConflict conflict in conflicts.Conflicts)
            {
                // The post-increment checks the index before moving it forward, so the conflict at
                // currentConflict is skipped.
                if (currentIndexConflict++ == currentConflict)
                    continue;//avoid to search in myself

                // The same side is searched in the other conflicts as the side the text came from.
                ArrayList conflictBlocks;
                // bSourceMoved decides which side is searched.
                if(bSourceMoved)
                    conflictBlocks = conflict.SrcDifferencesBlocks;
                else
                    conflictBlocks = conflict.DstDifferencesBlocks;

                // A conflict with nothing on the chosen side is skipped.
                if(conflictBlocks == null || conflictBlocks.Count == 0)
                    continue;//empty conflict, evaluate next

                // Each block on that side is checked in turn.
                foreach (DifferencesBlock conflictBlock in conflictBlocks)
                {
                    // The compare text is built for the candidate block.
                    TextBlockGroup conflictTextBlockGroup = new TextBlockGroup(conflictBlock, comparisonMethod);

                    // A candidate block with too few lines is skipped.
                    if(conflictTextBlockGroup.CompareTextBlock.NumLines < minNumLines)
                        continue;//shorter than the minimum number of lines, skip this diff block

                    // this search will find if applicable the exact same text in the compare text block
                    result = FileDiff.GetMoveCandidate(targetBlock, 
                        conflictTextBlockGroup.CompareTextBlock, minNumLines, ref maxDistance);

                    // maxDistance is passed by ref, and GetMoveCandidate may lower it. Later
                    // searches then have a tighter limit, and a value of 0 marks an exact match.
                    if (result != null)//a candidate was found; it is exact when maxDistance is 0
                    {
                        // An exact match ends the search at once.
                        if (maxDistance == 0)
                            return result;
                        else
                            currentResult = result;
                    }//if        
                }//foreach: conflict textblockdiff
            }//foreach: conflict blocks

            // This is null when no candidate was found.
            return currentResult;//we found something, but not equal
        }

        /// <summary>
        /// This finds the conflict at position currentConflict by counting through the list.
        /// </summary>
        private static IList GetTextBlockToFind(bool bSourceMoved, int currentConflict, ConflictCollection conflicts)
        {
            // This counts the conflicts as they are visited.
            int currentIndex = 0;
            // Conflicts are counted in the collection's order.
            foreach (FileConflict conflict in conflicts.Conflicts)
            {
                // The post-increment checks the position before moving it forward.
                if(currentIndex++ == currentConflict)
                {
                    // bSourceMoved decides which side's blocks are returned.
                    if (bSourceMoved)
                        return conflict.SrcDifferencesBlocks;
                    // This is the destination side, which may be null.
                    return conflict.DstDifferencesBlocks;
                }//if
            }//foreach

            // This is reached only when the position is past the last conflict.
            return null;
        }
    }
}
