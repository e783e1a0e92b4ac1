using System.Text;

namespace Codice.CM.Client.Differences.Merge
{
    /// <summary>
    /// Generates a merge result automatically
    /// </summary>
    public static class AutomaticMergeResultGenerator
    {
        /// <summary>
        /// Saves the result of a 3way merge
        /// </summary>
        /// <param name="baseFile">Base file</param>
        /// <param name="srcFile">Source file (ours)</param>
        /// <param name="dstFile">Destination file (theirs)</param>
        /// <param name="conflicts">Conflicts found, can be null</param>
        /// <param name="resultFilePath">Path of the file to be saved</param>
        /// <param name="resultEncoding">Encoding of the merge result</param>
        public static void GenerateResultFile(TextFile baseFile, TextFile srcFile, TextFile dstFile,
                                              ConflictCollection conflicts,
                                              string resultFilePath, Encoding resultEncoding)
        {
            // Contributors are checked before anything is written, so a failing call leaves no
            // partial result file.
            if (baseFile == null || srcFile == null || dstFile == null)
            {
                throw new System.ArgumentNullException("No contributors can be null.");
            }

            if (string.IsNullOrEmpty(resultFilePath))
            {
                throw new System.ArgumentException("The result file path cannot be empty.");
            }

            // A non-automatic conflict cannot be written out, so the call fails instead of
            // producing a file that drops it.
            if (conflicts != null && conflicts.NumNotAutomaticConflicts != 0)
            {
                throw new System.Exception("Not automatic conflics have been found on automatic resolution");
            }

            TextFile resultFile = new TextFile(resultEncoding);
            GenerateResult(baseFile, srcFile, dstFile, conflicts, resultFile);
            // The result is built in memory and saved only at the end.
            resultFile.SaveAs(resultFilePath);

            return;
        }

        /// <summary>
        /// Produces a 3way merge result
        /// </summary>
        /// <param name="baseFile"></param>
        /// <param name="srcFile">Our file</param>
        /// <param name="dstFile">Their file</param>
        /// <param name="conflicts"></param>
        /// <param name="resultFile">File to save the output</param>
        static void GenerateResult(TextFile baseFile, TextFile srcFile, TextFile dstFile,
                                   ConflictCollection conflicts, TextFile resultFile)
        {
            int numUnchangedLines = 0;

            if (conflicts != null)
            {
                foreach (FileConflict conflict in conflicts.Conflicts)
                {
                    int conflictPosition = conflict.GetConflictPreviousPosition();
                    // Base lines between the end of the previous conflict and this one are copied
                    // unchanged. Positions are 1-based, so the copy starts at numUnchangedLines +
                    // 1; e.g. previous end 4 and conflict previous position 9 copy base lines 5 to
                    // 9, five lines.
                    int precedentUnchangedElements = conflictPosition - numUnchangedLines;

                    // Add the lines of the base that are not involved in conflicts
                    AddFileLines(resultFile, baseFile, numUnchangedLines + 1, precedentUnchangedElements);

                    // Conflict types other than Automatic and Resolved add no lines, so their base
                    // range is dropped from the result.
                    switch (conflict.Type)
                    {
                        case FileConflictTypes.Automatic:
                            // Add the automatic conflict lines
                            AddLinesInAutomaticConflict(resultFile, srcFile, dstFile, conflict);
                            break;

                        case FileConflictTypes.Resolved:
                            // Add the modified lines of contributor that are involved on the conflict
                            AddLinesInResolvedConflict(resultFile, srcFile, dstFile, conflict);
                            break;
                    }

                    // The next gap starts after this conflict's base range, so conflicts must come
                    // in ascending base order and must not overlap, or the gap count goes negative
                    // and nothing is copied.
                    numUnchangedLines = conflict.EndPosition;
                }
            }

            // Whatever base lines follow the last conflict are appended; with no conflicts this
            // copies the whole base.
            int remainingUnchangedElements = baseFile.NumElements - numUnchangedLines;

            if (remainingUnchangedElements == 0)
                return;

            // Add the lines of the base that are not involved on conflicts, at the end of the file
            AddFileLines(resultFile, baseFile, numUnchangedLines + 1, remainingUnchangedElements);
        }

        static void AddLinesInAutomaticConflict(TextFile result, TextFile src, TextFile dst, FileConflict conflict)
        {
            DifferencesBlock block = null;
            // It should be the same in src or dst
            if (conflict.SrcDifferencesBlocks != null && conflict.SrcDifferencesBlocks.Count > 0)
            {
                block = conflict.SrcDifferencesBlocks[0] as DifferencesBlock;
            }

            if (block != null)
            {
                AddBlockLines(result, src, block);
                return;
            }

            // src is null
            if (conflict.DstDifferencesBlocks != null && conflict.DstDifferencesBlocks.Count > 0)
            {
                block = conflict.DstDifferencesBlocks[0] as DifferencesBlock;
            }

            // A conflict with no block on either side adds no lines, so its base range disappears
            // from the result.
            if (block == null)
                return;

            AddBlockLines(result, dst, block);
        }

        static void AddBlockLines(TextFile result, TextFile contributor, DifferencesBlock block)
        {
            foreach (ItemDiff diff in block.Differences)
            {
                if (IsLineNeeded(diff))
                {
                    AddFileLine(result, contributor, diff.ComparePosition);
                }
            }
        }

        /// <summary>
        /// Only added or replaced lines carry text in the contributor; deleted lines add nothing,
        /// so they are left out of the result.
        /// </summary>
        static bool IsLineNeeded(ItemDiff diff)
        {
            return
                diff.DiffType.Equals(DifferenceType.Added)
                || diff.DiffType.Equals(DifferenceType.Replaced);
        }

        /// <summary>
        /// Extracts the information about what contributor where taken from, for each line
        /// in the conflict
        /// and adds the lines in the result file.
        /// </summary>
        /// <param name="result">Text file we are building</param>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        /// <param name="conflict">Conflict we take information from</param>
        static void AddLinesInResolvedConflict(TextFile result, TextFile src, TextFile dst, FileConflict conflict)
        {
            DifferencesBlock srcDifferencesBlock = null;
            if (conflict.SrcDifferencesBlocks != null && conflict.SrcDifferencesBlocks.Count > 0)
            {
                srcDifferencesBlock = conflict.SrcDifferencesBlocks[0] as DifferencesBlock;
            }

            DifferencesBlock dstDifferencesBlock = null;
            if (conflict.DstDifferencesBlocks != null && conflict.DstDifferencesBlocks.Count > 0)
            {
                dstDifferencesBlock = conflict.DstDifferencesBlocks[0] as DifferencesBlock;
            }

            int sourceIndex = 0;
            int destinationIndex = 0;

            ItemDiff diff;

            // Each origin entry consumes the next difference of its own contributor, so the number
            // of FromSource and other entries must match the difference counts of the two blocks,
            // and the matching block must exist.
            foreach (LineOriginTypes lineOrigin in conflict.LinesOrigins)
            {
                if (lineOrigin.Equals(LineOriginTypes.FromSource))
                {
                    diff = srcDifferencesBlock.Differences[sourceIndex++];

                    if (IsLineNeeded(diff))
                    {
                        AddFileLine(result, src, diff.ComparePosition);
                    }

                    continue;
                }

                // Any origin other than FromSource is taken from the destination block.
                diff = dstDifferencesBlock.Differences[destinationIndex++];

                if (IsLineNeeded(diff))
                {
                    AddFileLine(result, dst, diff.ComparePosition);
                }
            }
        }

        static void AddFileLines(TextFile result, TextFile contributor, int initialLine, int numLines)
        {
            for (int i = 0; i < numLines; i++)
                AddFileLine(result, contributor, initialLine + i);
        }

        /// <summary>
        /// Line numbers are 1-based while GetString takes a 0-based index.
        /// </summary>
        static void AddFileLine(TextFile result, TextFile file, int line)
        {
            result.AddLine(file.GetString(line - 1));
        }
    }
}
