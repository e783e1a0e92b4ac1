using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Utils;

namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// Class containing the differences calculation.
    /// </summary>
    public class FileDiff
    {
        /// <summary>
        /// Upper bound on the number of levels a forward/backward search may add; reaching it
        /// raises TooManyDifferencesException instead of searching further.
        /// </summary>
        private const int MAX_ALLOWED_D = 16000;
        /// <summary>
        /// Returned when the search ran out of levels without meeting; callers test "&gt;
        /// UNKNOWN_MAX_D" to mean a count was found.
        /// </summary>
        private const int UNKNOWN_MAX_D = -1;
        /// <summary>
        /// Returned when the size gap alone exceeds the limit or the search threw
        /// TooManyDifferencesException; it sorts below UNKNOWN_MAX_D.
        /// </summary>
        private const int UNKNOWN_MAX_D_TOO_MANY_DIFFS = -2;
        /// <summary>
        /// Sliding window stops after this many consecutive window sizes that produced no new
        /// candidate.
        /// </summary>
        private const int MAX_ITERATIONS_WITHOUT_CANDIDATE_FOUND = 10;

        /// <summary>
        /// Fixed, distinct hashes so the two TextFile instances built for a ratio never compare
        /// equal by hash.
        /// </summary>
        public static readonly byte[] CHANGES_PER_UNIT_BASE_MOCK_HASH = new byte[] { 1 };
        public static readonly byte[] CHANGES_PER_UNIT_MOCK_HASH = new byte[] { 2 };

        /// <summary>
        /// Calculates the percentage of changes per unit in correspondance with number of
        /// different units and total number of units.
        /// </summary>
        /// <param name="baseFile">Original file</param>
        /// <param name="file">File born of changings applied to 'baseFile'</param>
        /// <param name="comparisonMethod">Comparison method to be used</param>
        /// <param name="encoding">Text file encoding</param>
        /// <returns>Percentage of changes per unit.</returns>
        public static double GetChangesPerUnit(
            string baseFile,
            string file,
            ComparisonMethodTypes comparisonMethod,
            Encoding encoding,
            double maxAllowedChangesPerUnit)
        {
            // A non-positive limit means no ratio can be accepted, so -1 is returned before any
            // file is read.
            if (maxAllowedChangesPerUnit <= 0)
                return -1;

            TextFile oBase = new TextFile(
                baseFile, CHANGES_PER_UNIT_BASE_MOCK_HASH, comparisonMethod, encoding);
            TextFile oFile = new TextFile(
                file, CHANGES_PER_UNIT_MOCK_HASH, comparisonMethod, encoding);
            return GetChangesPerUnit(oBase, oFile, maxAllowedChangesPerUnit);
        }

        /// <summary>
        /// Calculates the percentage of changes per unit in correspondance with number of
        /// different units and total number of units.
        /// </summary>
        /// <param name="baseFile">Origial file</param>
        /// <param name="file">File born of changings applied to 'baseFile' </param>
        /// <param name="maxAllowedChangesPerUnit">Value used to stop the procedure if there are more changes 
        //          per unit __and__ the diff is too heavy to be completed</param>
        /// <returns>Percentage of changes per unit.</returns>
        public static double GetChangesPerUnit(
            IDiffComparable baseFile, 
            IDiffComparable file,
            double maxAllowedChangesPerUnit)
        {
            if (baseFile == null)
                throw new Exception(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.NullBaseFile));

            if (file == null)
                throw new Exception(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.NullCompareFile));

            if (maxAllowedChangesPerUnit <= 0)
                return -1;

            // Limit in absolute units, rounded up; e.g. 200 elements at 0.05 gives maxD 10.
            int maxD = (int)Math.Ceiling(baseFile.NumElements * maxAllowedChangesPerUnit);
            int numDifferences = GetNumDifferences(baseFile, file, maxD);

            // Negative covers both UNKNOWN_MAX_D and UNKNOWN_MAX_D_TOO_MANY_DIFFS.
            if (numDifferences < 0) // there are too many differences
                return -1;

            if (numDifferences == 0)
                return 0;

            // Ratio against the base size only, so it can exceed 1 when many elements were added;
            // e.g. 30 differences over 20 base elements gives 1.5.
            return (double)(numDifferences) / (double)(baseFile.NumElements);
        }

        /// <summary>
        /// Calculates the differences between two files as byte arrays
        /// </summary>
        /// <param name="baseFile">Base File Ident</param>
        /// <param name="file">Near File Ident</param>
        /// <returns>Calculated differences</returns>
        public static DiffCollection CalculateGenericDifferences(string baseFile, string file)
        {
            if (baseFile == null || baseFile == string.Empty ||
                file == null || file == string.Empty)
                throw new Exception(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.NullFilePath));

            GenericFile originalFile = new GenericFile(baseFile);
            GenericFile modifiedFile = new GenericFile(file);

            return CalculateDifferences(originalFile, modifiedFile);
        }

        /// <summary>
        /// Calculates the differences between two text files
        /// </summary>
        /// <param name="baseFile">Base File Ident</param>
        /// <param name="file">Near File Ident</param>
        /// <param name="ComparisonMethod">Type of comparison Method</param>
        /// <returns>Calculated differences</returns>
        public static DiffCollection CalculateTextDifferences(
            string baseFile, string file, 
            ComparisonMethodTypes ComparisonMethod,
            Encoding encoding)
        {
            if (baseFile == null || baseFile == string.Empty ||
                file == null || file == string.Empty)
                throw new Exception(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.NullFilePath));

            TextFile originalFile = new TextFile(baseFile, ComparisonMethod, encoding);
            TextFile modifiedFile = new TextFile(file, ComparisonMethod, encoding);

            return CalculateDifferences(originalFile, modifiedFile);
        }

        /// <summary>
        /// Calculates the differences between two files
        /// </summary>
        /// <param name="baseFile">Base File Ident</param>
        /// <param name="file">Near File Ident</param>
        /// <returns>Calculated differences</returns>
        public static DiffCollection CalculateDifferences(
            GenericFile baseFile, string file, Encoding encoding)
        {
            if (baseFile == null)
                throw new Exception(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.NullBaseFile));

            if (file == null || file == string.Empty)
                throw new Exception(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.NullFilePath));

            // The new side is built with the same type and, for text, the same comparison method
            // as the base so both sides compare element by element alike.
            IDiffComparable modifiedFile = (baseFile is TextFile) ?
                (IDiffComparable)(new TextFile(
                    file, ((TextFile)baseFile).ComparisonMethod, encoding))
                :
                (IDiffComparable)(new GenericFile(file));

            return CalculateDifferences(baseFile, modifiedFile);
        }

        /// <summary>
        /// Calculates the differences between two files
        /// </summary>
        /// <param name="baseFile">Original File</param>
        /// <param name="file">Near File</param>
        /// <returns>Calculated differences</returns>
        public static DiffCollection CalculateDifferences(
            IDiffComparable baseFile, IDiffComparable file)
        {
            if (baseFile == null)
                throw new Exception(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.NullBaseFile));

            if (file == null)
                throw new Exception(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.NullCompareFile));

            // Equal content returns null rather than an empty collection; callers must handle
            // null.
            if (file.Equals(baseFile))
                return null;

            // An empty side needs no search: everything is added or everything removed.
            if (baseFile.NumElements == 0)
                return AllAdded(file);

            if (file.NumElements == 0)
                return AllRemoved(baseFile);

            return ObtainSolution(baseFile, file);
        }

        /// <summary>
        /// Calculates the differences between two text files
        /// </summary>
        /// <param name="baseFile">Original File</param>
        /// <param name="file">Near File</param>
        /// <returns>Calculated differences</returns>
        public static DiffCollection CalculateTextDifferences(TextFile baseFile, TextFile file)
        {
            return CalculateTextDifferences(
                baseFile, file, baseFile.ComparisonMethod);
        }

        public static DiffCollection CalculateTextDifferences(
            IDiffComparable baseFile,
            IDiffComparable file,
            ComparisonMethodTypes comparisonMethod)
        {
            return CalculateTextDifferences(baseFile, file, comparisonMethod, false);
        }

        /// <summary>
        /// Calculates the differences between two text files
        /// </summary>
        /// <param name="baseFile">Original File</param>
        /// <param name="file">Near File</param>
        /// <param name="comparisonMethod">comparison method to use </param>
        /// <param name="bByChars">calculate differences char by char</param>
        /// <returns>Calculated differences</returns>
        public static DiffCollection CalculateTextDifferences(
            IDiffComparable baseFile,
            IDiffComparable file,
            ComparisonMethodTypes comparisonMethod,
            bool bByChars)
        {
            DiffCollection diffCollection = CalculateDifferences(baseFile, file);

            if (diffCollection == null)
                return null;

            // Only Replaced items carry both old and new lines, so only they get a diff inside the
            // line.
            foreach (ItemDiff itemDiff in diffCollection)
            {
                if (itemDiff.DiffType == DifferenceType.Replaced)
                    CalculateDifferencesInsideLine(itemDiff, comparisonMethod, bByChars);
            }

            return diffCollection;
        }

        /// <summary>
        /// Calculate the differences inside one red line
        /// </summary>
        /// <param name="diff">Red line where search</param>
        /// <param name="comparisonMethod">Comparison method to use</param>
        private static void CalculateDifferencesInsideLine(
            ItemDiff diff, ComparisonMethodTypes comparisonMethod, bool bByChars)
        {
            // Replaced items built from non-line data have nothing to split into words or chars,
            // so they are left as they are.
            if (diff.OldData == null || diff.NewData == null)
                return;

            IDiffLine oldContent = diff.OldData as IDiffLine;
            IDiffLine newContent = diff.NewData as IDiffLine;

            if (oldContent == null || newContent == null)
                return;

            LineComparable oldComparable = new LineComparable(
                oldContent.Content, comparisonMethod, bByChars);
            LineComparable newComparable = new LineComparable(
                newContent.Content, comparisonMethod, bByChars);

            // A line too different to diff keeps DifferencesInsideDiff unset; the whole-line
            // replacement still stands.
            try
            {
                diff.DifferencesInsideDiff = ObtainSolution(
                    oldComparable, newComparable);
            }
            catch (TooManyDifferencesException)
            {
                // skip calculating differences inside diff
            }

            // Word splitting is only cached in word mode, since char mode splits differently.
            if (!bByChars)
            {
                oldContent.CachePrecalculatedWords(oldComparable);
                newContent.CachePrecalculatedWords(newComparable);
            }
        }

        private static DiffCollection AllAdded(IDiffComparable file)
        {
            DiffCollection differences = new DiffCollection();

            for (int i = 0; i < file.NumElements; i++)
            {
                // Added items use base position 0 and 1-based compare positions.
                ItemDiff diff = new ItemDiff(0, i + 1, file.GetElement(i));
                differences.Add(diff);
            }
            return differences;
        }

        private static DiffCollection AllRemoved(IDiffComparable fileBase)
        {
            DiffCollection differences = new DiffCollection();

            for (int i = 0; i < fileBase.NumElements; i++)
            {
                // Removed items use 1-based base positions.
                ItemDiff diff = new ItemDiff(i + 1, fileBase.GetElement(i));
                differences.Add(diff);
            }
            return differences;
        }

        /// <summary>
        /// Obtains the differences between two files
        /// </summary>
        /// <param name="fileBase">Origin file</param>
        /// <param name="file">Destination file</param>
        /// <returns>Collection of differences</returns>
        internal static DiffCollection ObtainSolution(IDiffComparable fileBase, IDiffComparable file)
        {
            // A size gap above 32000 needs at least that many edits, so it is refused before
            // allocating any trees.
            if (Math.Abs(fileBase.NumElements - file.NumElements) > 32000)
                throw new TooManyDifferencesException();

            try
            {
                DiffTreeBase forwardTree = null;
                // First pass finds the total edit count and keeps the forward tree so its path can
                // be read back.
                int maxD = GetNumDifferences(fileBase, file, -1, false, out forwardTree);
                DifferenceTree oForwardTree = forwardTree as DifferenceTree;

                if (maxD == -1 || oForwardTree == null)
                    throw new Exception(DifferencesLocalization.GetString(
                        DifferencesLocalization.Name.DiffNotSolutionFound));

                // Halved because each tree only needs to cover its half of the edits; e.g. 7
                // differences gives 4 backward levels.
                maxD = (maxD + 1) / 2;

                DiffCollection diffCollection = oForwardTree.ObtainDifferences();
                DiffCollection backwardDiffCollection = null;

                // If the forward path stops short of either end, the rest is found by a backward
                // tree started at the meeting point and the two halves are joined.
                if (oForwardTree.SolutionSheet.BaseIndex < fileBase.NumElements - 1 ||
                    oForwardTree.SolutionSheet.CompareIndex < file.NumElements - 1)
                {
                    DifferenceTree backwardTree = new DifferenceTree(
                        oForwardTree.SolutionSheet.BaseIndex,
                        oForwardTree.SolutionSheet.CompareIndex,
                        true, fileBase, file);

                    // Trees are released before the next allocation to lower peak memory on large
                    // files.
                    oForwardTree = null;

                    if (backwardTree.SolutionSheet.IsEmpty)
                    {
                        // Levels are added only until a solution appears, bounded by the halved
                        // count.
                        for (int actualDiagnonal = 1; actualDiagnonal <= maxD; actualDiagnonal++)
                        {
                            backwardTree.AddLevel(actualDiagnonal);
                            if (!backwardTree.SolutionSheet.IsEmpty)
                                break;
                        }
                    }

                    backwardDiffCollection = backwardTree.ObtainDifferences();
                    backwardTree = null;
                }
                else
                    oForwardTree = null;

                return ObtainDifferences(diffCollection, backwardDiffCollection);
            }
            catch (System.OutOfMemoryException e)
            {
                throw new TooManyDifferencesException(e);
            }
        }

        static int GetNumDifferences(
            IDiffComparable source,
            IDiffComparable target,
            int maxD)
        {
            if (maxD > -1)
            {
                // Size gap is a lower bound on the edit count, so a gap above the limit fails
                // without searching.
                if (Math.Abs(source.NumElements - target.NumElements) > maxD)
                    return UNKNOWN_MAX_D_TOO_MANY_DIFFS;
            }

            try
            {
                DiffTreeBase forwardTree = null;
                return GetNumDifferences(source, target, maxD, true, out forwardTree);
            }
            catch(TooManyDifferencesException)
            {
                return UNKNOWN_MAX_D_TOO_MANY_DIFFS;
            }
        }

        /// <summary>
        /// Obtains the number of changes between two files
        /// </summary>
        static int GetNumDifferences(
            IDiffComparable source,
            IDiffComparable target,
            int maxD,
            bool bOnlyNumDifferences,
            out DiffTreeBase forwardTree)
        {
            try
            {
                // Counting uses DistanceTree; DifferenceTree is only needed when the path itself
                // is wanted.
                if (bOnlyNumDifferences)
                    forwardTree = new DistanceTree(-1, -1, true, source, target);
                else
                    forwardTree = new DifferenceTree(-1, -1, true, source, target);

                // Forward tree already reached the end at level 0: the inputs match.
                if (!forwardTree.SolutionSheet.IsEmpty)
                    return 0;

                DiffTreeBase backwardTree = new DistanceTree(
                    source.NumElements - 1, target.NumElements - 1,
                    false, source, target);

                // With no limit, half the total size is always enough levels; e.g. 10 and 7
                // elements give 9.
                if (maxD == -1)
                    maxD = (source.NumElements + target.NumElements + 1) / 2;
                else
                    maxD = (maxD + 1) / 2;

                maxD = Math.Min(maxD, MAX_ALLOWED_D);

                // Parity of the diagonal offset decides which tree can meet the other first, so
                // only that side is checked after each step.
                bool isForwardNext = (backwardTree.DiagonalDisplacement % 2) != 0;

                int actualDiagnonal = 1;
                for (; actualDiagnonal <= maxD; actualDiagnonal++)
                {
                    forwardTree.AddLevel(actualDiagnonal);

                    if (isForwardNext && forwardTree.SearchCoincidence(backwardTree))
                        return actualDiagnonal + (actualDiagnonal - 1);

                    backwardTree.AddLevel(actualDiagnonal);

                    if (!isForwardNext && backwardTree.SearchCoincidence(forwardTree))
                        return 2 * actualDiagnonal;
                }

                // Throws only when the level limit ended the loop; a smaller caller limit returns
                // UNKNOWN_MAX_D instead.
                if (actualDiagnonal >= MAX_ALLOWED_D)
                {
                    throw new TooManyDifferencesException();
                }

                return UNKNOWN_MAX_D;
            }
            catch (System.OutOfMemoryException e)
            {
                throw new TooManyDifferencesException(e);
            }
        }

        /// <summary>
        /// Takes the results of the last forward and backwards process and obtains
        /// a collection of diferences with the right inverted Add to Remove or viceversa
        /// </summary>
        /// <param name="intialDifferences">Result from forward</param>
        /// <param name="endDifferences">Result from backward</param>
        /// <returns>Collection of differences</returns>
        private static DiffCollection ObtainDifferences(
            DiffCollection intialDifferences, DiffCollection endDifferences)
        {
            DiffCollection resultDifferences = new DiffCollection();
            RemoveDifferencesGroup lastDeletedLines = new RemoveDifferencesGroup();
            AddDifferencesGroup lastAddedLines = new AddDifferencesGroup();

            // Forward results must be processed before backward ones, since grouping relies on
            // rising base positions.
            ObtainDifferencesWithReplaceType(
                intialDifferences, ref lastDeletedLines, ref lastAddedLines, ref resultDifferences);

            if (endDifferences != null)
                ObtainDifferencesWithReplaceType(
                    endDifferences, ref lastDeletedLines, ref lastAddedLines, ref resultDifferences);

            // Whatever groups remain at the end are flushed: first paired into replacements, then
            // leftovers as plain removes and adds.
            if (lastDeletedLines.DeletedLines.Count > 0 && lastAddedLines.AddedLines.Count > 0)
                CombinedAddedRemovedDifferences(
                    ref lastDeletedLines, ref lastAddedLines, ref resultDifferences);

            if (lastDeletedLines.DeletedLines.Count > 0)
                InsertRemovedUnused(ref lastDeletedLines, ref resultDifferences);

            if (lastAddedLines.AddedLines.Count > 0)
                InsertAddedUnused(ref lastAddedLines, ref resultDifferences);

            return resultDifferences;
        }

        /// <summary>
        /// Recalculates the difference type from replaced to Add and Removed and
        /// generates all of the differences in the collection
        /// </summary>
        /// <param name="entryDifferences">Differences from the forward or backward process</param>
        /// <param name="deletedLines">group of removed diffs</param>
        /// <param name="addedLines">group of added diffs</param>
        /// <param name="differences">collection of differences updated</param>
        private static void ObtainDifferencesWithReplaceType(
            DiffCollection entryDifferences,
            ref RemoveDifferencesGroup deletedLines,
            ref AddDifferencesGroup addedLines,
            ref DiffCollection differences)
        {
            for (int indexDiff = 0; indexDiff < entryDifferences.Count; indexDiff++)
            {
                ItemDiff difference = entryDifferences[indexDiff];

                if (difference.DiffType.Equals(DifferenceType.Removed))
                    CalculateFromRemoveDifference(difference, ref deletedLines, ref addedLines, ref differences);
                else
                    CalculateFromAddDifference(difference, ref deletedLines, ref addedLines, ref differences);
            }
        }

        /// <summary>
        /// Calculates a Difference from a removed difference
        /// </summary>
        /// <param name="difference">Difference that must be calculated to add</param>
        /// <param name="deletedLines">group of removed diffs</param>
        /// <param name="addedLines">group of added diffs</param>
        /// <param name="differences">collection of differences updated</param>
        private static void CalculateFromRemoveDifference(
            ItemDiff difference,
            ref RemoveDifferencesGroup deletedLines,
            ref AddDifferencesGroup addedLines,
            ref DiffCollection differences)
        {
            // Removed lines join the open group only while base positions are consecutive; a gap
            // closes the group.
            if (deletedLines.DeletedLines.Count == 0)
            {
                deletedLines = new RemoveDifferencesGroup(difference);
                return;
            }

            if (deletedLines.LastDeletedLine + 1 == difference.BasePosition)
            {
                deletedLines.DeletedLines.Add(difference);
                deletedLines.LastDeletedLine++;
            }
            else
            {
                // Before starting a new remove group, the old one is paired with pending added
                // lines where they overlap.
                if (addedLines.AddedLines.Count > 0)
                    CombinedAddedRemovedDifferences(
                        ref deletedLines, ref addedLines, ref differences);

                InsertRemovedUnused(ref deletedLines, ref differences);
                deletedLines = new RemoveDifferencesGroup(difference);
            }
        }

        /// <summary>
        /// Calculates a Difference from an added difference
        /// </summary>
        /// <param name="difference">Difference that must be calculated to add</param>
        /// <param name="deletedLines">group of removed diffs</param>
        /// <param name="addedLines">group of added diffs</param>
        /// <param name="differences">collection of differences updated</param>
        private static void CalculateFromAddDifference(
            ItemDiff difference, 
            ref RemoveDifferencesGroup deletedLines,
            ref AddDifferencesGroup addedLines, 
            ref DiffCollection differences)
        {
            if (addedLines.AddedLines.Count == 0)
            {
                addedLines = new AddDifferencesGroup(difference);
                return;
            }

            // Several lines added at the same base position belong together.
            if (addedLines.LastAddedLine == difference.BasePosition)
            {
                addedLines.AddedLines.Add(difference);
                return;
            }

            if (deletedLines.DeletedLines.Count == 0)
            {
                InsertAddedUnused(ref addedLines, ref differences);
                addedLines = new AddDifferencesGroup(difference);
                return;
            }

            // Added lines that do not fall inside or just before the removed range cannot become
            // replacements, so both groups are flushed.
            if (!CanBeReplaced(
                    deletedLines.FirstDeletedLine,
                    deletedLines.LastDeletedLine,
                    addedLines.LastAddedLine))
            {
                // Removed lines lying before the added position are emitted first to keep output
                // in base order.
                if (deletedLines.LastDeletedLine < addedLines.LastAddedLine)
                    InsertRemovedUnused(ref deletedLines, ref differences);

                InsertAddedUnused(ref addedLines, ref differences);
                addedLines = new AddDifferencesGroup(difference);
                return;
            }

            // The new added line still overlaps the removed range, so it extends the pending
            // group.
            if (CanBeReplaced(
                deletedLines.FirstDeletedLine, 
                deletedLines.LastDeletedLine, 
                difference.BasePosition))
            {
                addedLines.AddedLines.Add(difference);
                addedLines.LastAddedLine = difference.BasePosition;
                return;
            }

            CombinedAddedRemovedDifferences(ref deletedLines, ref addedLines, ref differences);
            addedLines = new AddDifferencesGroup(difference);
        }

        /// <summary>
        /// Insert in the Differences collection the removed, generate replaced lines
        /// </summary>
        /// <param name="deletedLines">group of removed diffs</param>
        /// <param name="differences">diffs</param>
        private static void InsertRemovedUnused(
            ref RemoveDifferencesGroup deletedLines, ref DiffCollection differences)
        {
            foreach(ItemDiff itemDiff in deletedLines.DeletedLines) 
                differences.Add(itemDiff);

            deletedLines = new RemoveDifferencesGroup();
        }

        /// <summary>
        /// Insert in the Differences collection all the added lines unmatched
        /// </summary>
        /// <param name="addedLines">group of added diffs</param>
        /// <param name="differences">diffs</param>
        private static void InsertAddedUnused(
            ref AddDifferencesGroup addedLines, ref DiffCollection differences)
        {
            for (int i = 0; i < addedLines.AddedLines.Count; i++)
                differences.Add(addedLines.AddedLines[i]);

            addedLines = new AddDifferencesGroup();
        }

        /// <summary>
        /// Insert in the Differences collection all the removed lines unmatched
        /// </summary>
        /// <param name="firstIndexToRemove">from where start to remove</param>
        /// <param name="deletedLines">group of removed diffs</param>
        /// <param name="differences">collection new diffs added</param>
        private static void InsertRemovedUnused(
            int firstIndexToRemove,
            ref RemoveDifferencesGroup deletedLines,
            ref DiffCollection differences)
        {
            // Emits the removed items from firstIndexToRemove to the end; e.g. 5 items from index
            // 2 emits items 2, 3 and 4.
            for (int indexToRemove = deletedLines.DeletedLines.Count - firstIndexToRemove;
                indexToRemove > 0; indexToRemove--)
            {
                ItemDiff itemDiff = deletedLines.DeletedLines[firstIndexToRemove++];
                differences.Add(itemDiff);
            }

            deletedLines = new RemoveDifferencesGroup();
        }

        /// <summary>
        /// Insert in the Differences collection all the added lines unmatched
        /// </summary>
        /// <param name="firstIndexToAdd">from where start to add</param>
        /// <param name="basePosition">value for base position in the added diff</param>
        /// <param name="addedLines">group of added diffs</param>
        /// <param name="differences">collection new diff added</param>
        private static void InsertAddedUnused(
            int firstIndexToAdd,
            int basePosition,
            ref AddDifferencesGroup addedLines, 
            ref DiffCollection differences)
        {
            for (int indexToAdd = addedLines.AddedLines.Count - firstIndexToAdd;
                indexToAdd > 0; indexToAdd--)
            {
                ItemDiff diff = addedLines.AddedLines[firstIndexToAdd++];
                // Leftover added lines take the base position of the last replaced line so they
                // follow it.
                diff.BasePosition = basePosition;
                differences.Add(diff);
            }
            addedLines.AddedLines = new DiffCollection();
        }

        /// <summary>
        /// Calculates the combination of the added and removed differences into 
        /// the replaced diffs.
        /// Insert the last added and removed groups into the differences collection
        /// </summary>
        /// <param name="deletedLines">group of removed diffs</param>
        /// <param name="addedLines">group of added diffs</param>
        /// <param name="differences">collection of diffs</param>
        private static void CombinedAddedRemovedDifferences(
            ref RemoveDifferencesGroup deletedLines,
            ref AddDifferencesGroup addedLines,
            ref DiffCollection differences)
        {
            //the added lines can be overlap
            if (CanBeReplaced(
                deletedLines.FirstDeletedLine, deletedLines.LastDeletedLine,
                addedLines.LastAddedLine))
            {
                //number of lines that must be cheked for replace
                int numReplace = addedLines.AddedLines.Count;

                // Pairs as many lines as the smaller group has; the rest of the larger group is
                // emitted unpaired.
                if (numReplace > deletedLines.DeletedLines.Count)
                    numReplace = deletedLines.DeletedLines.Count;

                if (addedLines.AddedLines.Count <= deletedLines.DeletedLines.Count)
                {
                    CreateReplaceDifferences(
                        numReplace, deletedLines, addedLines, ref differences);

                    addedLines = new AddDifferencesGroup();
                    InsertRemovedUnused(numReplace, ref deletedLines, ref differences);
                    addedLines = new AddDifferencesGroup();
                }
                else
                {
                    int basePosition = CreateReplaceDifferences(
                        numReplace, deletedLines, addedLines, ref differences);

                    InsertAddedUnused(numReplace, basePosition, ref addedLines, ref differences);
                    deletedLines = new RemoveDifferencesGroup();
                }
            }
            else
            {
                // Added lines lying wholly before the removed range are emitted first, otherwise
                // the removed ones are.
                if (addedLines.LastAddedLine < deletedLines.FirstDeletedLine - 1)
                    InsertAddedUnused(ref addedLines, ref differences);
                else
                    InsertRemovedUnused(ref deletedLines, ref differences);
            }
        }

        /// <summary>
        /// Checks if the added line can be overlap with the removed lines.
        /// </summary>
        /// <param name="firstDeletedLine">First index of removed lines overlap</param>
        /// <param name="lastDeletedLine">Last index of removed lines overlap</param>
        /// <param name="addedLine">added line checked</param>
        /// <returns>true if can be overlap.</returns>
        private static bool CanBeReplaced(int firstDeletedLine, int lastDeletedLine, int addedLine)
        {
            // True for addedLine in firstDeletedLine-1 through lastDeletedLine; e.g. removed 5..8
            // accepts 4 through 8.
            if ((firstDeletedLine - 1 <= addedLine) &&
                (addedLine <= lastDeletedLine))
                return true;
            return false;
        }

        /// <summary>
        /// Calculete the differceices when the added lines can be overlapped into the removed.
        /// </summary>
        /// <param name="numReplaceDifferences">diffs that must be replace</param>
        /// <param name="deletedLines">group to delete diffs</param>
        /// <param name="addedLines">group to add diffs</param>
        /// <returns>the last deleted element lines to set the next base position in the added diff</returns>
        private static int CreateReplaceDifferences(
            int numReplaceDifferences,
            RemoveDifferencesGroup deletedLines,
            AddDifferencesGroup addedLines, ref DiffCollection differences)
        {
            ItemDiff lastReplaced = null;
            for (int i = 0; i < numReplaceDifferences; i++)
            {
                ItemDiff addDifference = addedLines.AddedLines[i];
                ItemDiff deleteDifference = deletedLines.DeletedLines[i];
                // The added item is reused as the replacement, taking the removed line's base
                // position and old data.
                addDifference.BasePosition = deleteDifference.BasePosition;
                addDifference.OldData = deleteDifference.OldData;
                addDifference.DiffType = DifferenceType.Replaced;
                differences.Add(addDifference);
                lastReplaced = deleteDifference;
            }
            // Callers pass numReplaceDifferences of at least 1; with 0 lastReplaced stays null.
            return lastReplaced.BasePosition;
        }

        /// <summary>
        /// Group the modified lines in blocks
        /// </summary>
        /// <param name="differences">Diference collection</param>
        /// <returns>list of differences grouped by blocks of differences</returns>
        public static ArrayList GenerateDifferencesBlock(DiffCollection differences)
        {
            if (differences == null)
                return null;

            // -2 keeps the first change from matching prevBaseLine or prevBaseLine + 1 for any
            // real position, so it always opens a block.
            int prevBaseLine = -2;
            int prevCompareLine = -2;

            ArrayList arrayLinesDif = new ArrayList();
            DifferencesBlock block = null;

            foreach (ItemDiff change in differences)
            {
                if (InSameBlock(change, prevBaseLine)) 
                {
                    prevBaseLine = change.BasePosition;

                    // Removed lines have compare position -1, so they do not move the block's
                    // compare range.
                    if (change.ComparePosition != -1)
                    {
                        // A block opened by a removed line takes its start compare position from
                        // its first line that has one.
                        if (block.InitialComparePosition == -1)
                            block.InitialComparePosition = change.ComparePosition;

                        prevCompareLine = change.ComparePosition;
                    }

                    block.Differences.Add(change);
                }
                else  
                {
                    if (block != null)
                    {
                        block.EndBasePosition = prevBaseLine;
                        block.EndComparePosition = prevCompareLine;
                        arrayLinesDif.Add(block);
                    }
                    prevBaseLine = change.BasePosition;
                    prevCompareLine = change.ComparePosition;

                    block = new DifferencesBlock();
                    block.InitialBasePosition = prevBaseLine;
                    block.InitialComparePosition = change.ComparePosition;
                    block.Differences.Add(change);
                }
            }
            if (block != null)
            {
                block.EndBasePosition = prevBaseLine;
                block.EndComparePosition = prevCompareLine;
                arrayLinesDif.Add(block);
            }

            return arrayLinesDif;
        }

        static bool InSameBlock(ItemDiff change, int prevBaseLine)
        {
            //Equal BasePosition -> same block
            if (change.BasePosition == prevBaseLine)
                return true;

            //Careful
            //          @@ -3648,7 +3647,6 @@
            //	                };
            //	                
            //                  -                if (mbDisableUssingbGenerateFile)
            //	-                    return;
            //	-                

            // add != 0 && next base == prev base + 1 -> same block
            // the previous ignored
            //2221 Added, 2221 base, 944 compare, 945 element
            //2222 Added, 2222 base, 944 compare, 946 element
            //2223 Removed, 2223 base, -1 compare, -1 element <-- HERE
            //2224 Added, 2224 base, 944 compare, 947 element
            //2225 Added, 2225 base, 944 compare, 948 element 

            if (!change.DiffType.Equals(DifferenceType.Added) && 
                change.BasePosition == prevBaseLine + 1)
                return true;

            return false;
        }

        /// <summary>
        /// Calculates the movement info from DiffBlocks collection
        /// </summary>
        /// <param name="blocks">Collection of DiffBlocks</param>
        /// <param name="comparisonMethod">Text comparison method to use. Used in order to calculate
        ///                            move blocks using TextBlocks</param>
        /// <param name="perUnitOfChanges">Maximum percentaje of lines of a block allowed for 
        ///                          replaces. If the percentaje of changes of a determinate block
        ///                          is greater than the value provided, it will not be added to the 
        ///                          movement table.</param>
        /// <param name="minNumLines">Minimum length of the block to ensure it is not too short</param>
        /// <returns>Collection of MoveBlocks</returns>
        public static IList GetMoveInfo(
            IList blocks, ComparisonMethodTypes comparisonMethod,
            double perUnitOfChanges, int minNumLines)
        {
            if (blocks == null || blocks.Count == 0)
                return null;

            Dictionary<DifferencesBlock, TextBlockGroup> textBlockGroupByDiffBlock =
                CalculateTextBlockGroups(blocks, comparisonMethod);

            ArrayList moves = new ArrayList();

            foreach (DifferencesBlock block in blocks)
            {
                TextBlockGroup group;
                if (!textBlockGroupByDiffBlock.TryGetValue(block, out group))
                    continue;

                // Blocks that are mostly a replacement of their own lines are not searched as
                // moves.
                if (IsReplaceBlock(group, perUnitOfChanges))
                    continue;

                // Each block is tried both as the origin of a move (its base text) and as a
                // destination (its compare text).
                SearchMoveDestination(
                    group.BaseTextBlock, block, blocks, comparisonMethod,
                    perUnitOfChanges, minNumLines, true, moves, textBlockGroupByDiffBlock);

                SearchMoveDestination(
                    group.CompareTextBlock, block, blocks, comparisonMethod,
                    perUnitOfChanges, minNumLines, false, moves, textBlockGroupByDiffBlock);
            }

            ArrayList moveBlocks = new ArrayList();
            foreach (MoveInfo move in moves)
                moveBlocks.Add(move.Move);

            return moveBlocks;
        }

        static Dictionary<DifferencesBlock, TextBlockGroup> CalculateTextBlockGroups(
            IList blocks, ComparisonMethodTypes comparisonMethod)
        {
            Dictionary<DifferencesBlock, TextBlockGroup> result =
                new Dictionary<DifferencesBlock, TextBlockGroup>(blocks.Count);

            foreach (DifferencesBlock block in blocks)
                result[block] = new TextBlockGroup(block, comparisonMethod);

            return result;
        }

        static bool IsReplaceBlock(TextBlockGroup gr, double perUnitOfChanges)
        {
            // form group calculate max block lines
            int maxD = (int)Math.Ceiling(Math.Max(
                gr.BaseTextBlock.NumElements,
                gr.CompareTextBlock.NumElements) * perUnitOfChanges);

            return GetNumDifferences(gr.BaseTextBlock, gr.CompareTextBlock, maxD) > UNKNOWN_MAX_D;
        }

        static void SearchMoveDestination(
            TextBlock tBlock, DifferencesBlock targetBlock,
            IList blocks, ComparisonMethodTypes compMethod,
            double perUnitOfChanges, int minNumLines, bool bSource, ArrayList moves,
            Dictionary<DifferencesBlock, TextBlockGroup> textBlockGroupByDiffBlock)
        {
            // initial maxD calculated with initial block
            int maxD = (int)(tBlock.NumElements * perUnitOfChanges);

            if (tBlock.NumLines < minNumLines)
                return;

            MoveInfo moveFounded = GetMoveForBlock(targetBlock, bSource, moves);
            
            if (moveFounded != null)
            {
                // found union with other block before - A->B == B->A
                if (moveFounded.numDiffs == 0)
                    return;

                //correct maxD with last num diffs
                maxD = Math.Min(maxD, moveFounded.numDiffs - 1);
            }

            DifferenceRange moved = null;
            MoveInfo move = null;
            foreach (DifferencesBlock block in blocks)
            {
                if (block == targetBlock)
                    continue;

                TextBlockGroup gr;
                if (!textBlockGroupByDiffBlock.TryGetValue(block, out gr))
                    continue;

                MoveInfo moveForBlocks = GetMoveInfoForBlocks(
                    targetBlock, block, bSource, moves);

                if (moveForBlocks != null)
                {
                    // found union with other block before - A->B == B->A
                    if (moveForBlocks.numDiffs == 0)
                        return;

                    //correct maxD with last num diffs
                    maxD = Math.Min(maxD, moveForBlocks.numDiffs - 1);
                }

                TextBlock compareBlock = bSource ? gr.CompareTextBlock : gr.BaseTextBlock;

                moved = GetMoveCandidate(tBlock, compareBlock, minNumLines, ref maxD);

                if (moved != null)
                {
                    move = BuildMoveInfo(block, targetBlock, tBlock, bSource, maxD, moved);

                    // An exact match cannot be beaten, so the search stops.
                    if (maxD == 0) // we have not smaller move - end
                        break;
                }
            }

            if (move == null)
                return;

            MoveInfo reverseMove = GetReverseMove(move, moves);

            if (reverseMove == null)
            {
                moves.Add(move);
                return;
            }

            // An existing move for the same pair of blocks is replaced only by one with fewer
            // differences.
            if (move.numDiffs >= reverseMove.numDiffs)
                return;

            reverseMove.numDiffs = move.numDiffs;
            reverseMove.Move = move.Move;
        }

        static MoveInfo BuildMoveInfo(
            DifferencesBlock diffBlock, DifferencesBlock targetDiffBlock,
            TextBlock textBlock, bool bSource,
            int maxD, DifferenceRange mvCandidate)
        {
            MoveInfo move = new MoveInfo();
            // numDiffs is stored one above the tightened limit, undoing the -1 applied after each
            // match; 0 stays 0 for exact matches.
            move.numDiffs = maxD == 0 ? maxD : maxD + 1;

            if (bSource)
            {
                move.SourceBlock = targetDiffBlock;
                move.CompareBlock = diffBlock;
                move.Move = new MoveBlock(
                    new DifferenceRange(textBlock.AbsoluteStartLine, textBlock.AbsoluteEndLine), 
                    mvCandidate);
                return move;
            }

            move.SourceBlock = diffBlock;
            move.CompareBlock = targetDiffBlock;
            move.Move = new MoveBlock(
                mvCandidate,
                new DifferenceRange(textBlock.AbsoluteStartLine, textBlock.AbsoluteEndLine));
            return move;
        }

        static MoveInfo GetMoveForBlock(
            DifferencesBlock block, bool bSource, ArrayList moves)
        {
            foreach (MoveInfo move in moves)
            {
                if (bSource)
                {
                    // Matches only a move that covers the block's whole base range.
                    if (move.SourceBlock != block ||
                        move.Move.BaseRange.StartLine != block.InitialBasePosition ||
                        move.Move.BaseRange.EndLine != block.EndBasePosition)
                        continue;

                    return move;
                }

                if (move.CompareBlock == block &&
                    move.Move.CompareRange.StartLine == block.InitialComparePosition &&
                    move.Move.CompareRange.EndLine == block.EndComparePosition)
                    return move;
            }

            return null;
        }

        static MoveInfo GetReverseMove(MoveInfo move, ArrayList moves)
        {
            foreach (MoveInfo m in moves)
            {
                if (m.SourceBlock == move.SourceBlock &&
                    m.CompareBlock == move.CompareBlock)
                    return m;
            }

            return null;
        }

        static MoveInfo GetMoveInfoForBlocks(
            DifferencesBlock targetBlock,
            DifferencesBlock block,
            bool bSource, ArrayList moves)
        {
            if (moves.Count == 0)
                return null;

            DifferencesBlock sourceBlock = bSource ? targetBlock : block;
            DifferencesBlock compBlock = !bSource ? targetBlock : block;

            foreach (MoveInfo m in moves)
            {
                if (m.SourceBlock == sourceBlock && m.CompareBlock == compBlock)
                    return m;
            }

            return null;
        }

        internal static DifferenceRange GetMoveCandidate(
            TextBlock sourceBlock, TextBlock targetBlock, 
            int minNumLines, ref int maxD)
        {
            if (targetBlock.NumLines < minNumLines)
                return null;

            // get full match without moving window
            DifferenceRange ret = null;
            // Whole target block first; a match tightens maxD so later candidates must be strictly
            // better.
            int numDiffs = GetNumDifferences(sourceBlock, targetBlock, maxD);
            if (numDiffs > UNKNOWN_MAX_D)
            {
                ret = new DifferenceRange(
                    targetBlock.AbsoluteStartLine, targetBlock.AbsoluteEndLine);

                if (numDiffs == 0)
                {
                    maxD = 0;
                    return ret;
                }

                maxD = numDiffs - 1;
            }

            // A window only helps when the target is longer than the source.
            if(targetBlock.NumLines <= sourceBlock.NumLines)
                return ret;

            // Windows are skipped when even the whole target with the size gap added cannot fit
            // within the limit.
            if (ret == null && !IsValidMoveSlidingWindowCandidate(
                    sourceBlock, targetBlock, maxD))
                return null;

            DifferenceRange moveCandidateWithSlidingWindow =
                GetMoveSlidingWindowCandidate(sourceBlock, targetBlock, ref maxD);

            if (moveCandidateWithSlidingWindow != null)
                return moveCandidateWithSlidingWindow;

            return ret;
        }

        static bool IsValidMoveSlidingWindowCandidate(
            TextBlock sourceBlock, TextBlock targetBlock, int maxD)
        {
            // The size gap is added to the limit because trimming the target can only remove that
            // many differences.
            maxD += Math.Abs(targetBlock.NumElements - sourceBlock.NumElements);
            if (maxD > MAX_ALLOWED_D)
                return true;

            int numDiffs = GetNumDifferences(sourceBlock, targetBlock, maxD);
            if (numDiffs == UNKNOWN_MAX_D_TOO_MANY_DIFFS)
                return true;

            if (numDiffs != UNKNOWN_MAX_D)
                return true;

            return false;
        }

        static DifferenceRange GetMoveSlidingWindowCandidate(
            TextBlock sourceBlock, TextBlock targetBlock, ref int maxD)
        {
            DifferenceRange ret = null;
            int tries = 0;
            // Windows grow from the source size up to one less than the target; e.g. source 3 and
            // target 6 tries sizes 3, 4 and 5.
            for (int currSize = sourceBlock.NumLines; currSize < targetBlock.NumLines; currSize++)
            {
                // first non valid match end (after some tries - see return with tries)
                if (tries > MAX_ITERATIONS_WITHOUT_CANDIDATE_FOUND)
                    return ret;

                tries++;
                bool bTooManyDifferences = true;
                for (int currStart = 0; currStart <= (targetBlock.NumLines - currSize); currStart++)
                {
                    SubTextBlock target = targetBlock.BuildSubTextBlock(currStart, currSize);
                    int numDiffs = GetNumDifferences(sourceBlock, target, maxD);

                    // A window that failed only on the size gap is still worth growing while it is
                    // not larger than the source.
                    bool bGoodCandidate = 
                        numDiffs != UNKNOWN_MAX_D_TOO_MANY_DIFFS || 
                        sourceBlock.NumElements >= target.NumElements;

                    if (!bGoodCandidate)
                        continue;

                    bTooManyDifferences = false;
                    if (numDiffs > UNKNOWN_MAX_D)
                    {
                        // Finding a candidate resets the count of fruitless window sizes.
                        tries = 0;
                        ret = new DifferenceRange(
                            targetBlock.AbsoluteStartLine + currStart,
                            targetBlock.AbsoluteStartLine + currStart + currSize - 1);

                        if (numDiffs == 0)
                        {
                            maxD = 0;
                            return ret;
                        }

                        maxD = numDiffs - 1;
                    }
                }

                // Every window of this size failed outright, and larger windows would only add
                // differences.
                if (bTooManyDifferences)
                    return ret;
            }

            return ret;
        }
    }
}
