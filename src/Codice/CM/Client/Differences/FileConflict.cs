/*
 * Describes one conflict through the differences blocks on the source and destination sides, a
 * position range, a conflict type and an optional list of line origins. Every constructor throws
 * unless the type is a defined FileConflictTypes value. The single-block overloads wrap each
 * non-null block in a new list, while the list overloads keep the lists they are given. The lookup
 * methods read only the first or last block of each side and return null, or keep the default
 * position, when a side has no usable difference.
 */
using System;
using System.Collections;

namespace Codice.CM.Client.Differences
{
    public class FileConflict
    {
        public ArrayList SrcDifferencesBlocks { get { return m_srcDiffBlocks; } }
        public ArrayList DstDifferencesBlocks { get { return m_dstDiffBlocks; } }
        public int InitialPosition { get { return m_initalPosition; } }
        public int EndPosition { get { return m_endPosition; } }
        public FileConflictTypes Type { get { return m_type; } }
        /// <summary>
        /// Set only by the overloads that take origins, and otherwise left null.
        /// </summary>
        public ArrayList LinesOrigins;

        /// <summary>
        /// A null block leaves that side's list null rather than empty.
        /// </summary>
        public FileConflict(
            DifferencesBlock srcDiffBlock,
            DifferencesBlock dstDiffBlock,
            int intialPostion,
            int endPosition,
            FileConflictTypes type)
        {
            if (Enum.IsDefined(typeof(FileConflictTypes), type))
            {
                if (srcDiffBlock != null)
                {
                    m_srcDiffBlocks = new ArrayList();
                    m_srcDiffBlocks.Add(srcDiffBlock);
                }
                if (dstDiffBlock != null)
                {
                    m_dstDiffBlocks = new ArrayList();
                    m_dstDiffBlocks.Add(dstDiffBlock);
                }
                m_initalPosition = intialPostion;
                m_endPosition = endPosition;
                m_type = type;
            }
            else
                throw new Exception(DifferencesLocalization.GetString(DifferencesLocalization.Name.NotValidFileConflictType));
        }

        /// <summary>
        /// The lists are stored as given, so changes the caller makes to them later show up here.
        /// </summary>
        public FileConflict(
            ArrayList srcDiffBlocks,
            ArrayList dstDiffBlocks,
            int intialPostion,
            int endPosition,
            FileConflictTypes type)
        {
            if (Enum.IsDefined(typeof(FileConflictTypes), type))
            {
                m_srcDiffBlocks = srcDiffBlocks;
                m_dstDiffBlocks = dstDiffBlocks;
                m_initalPosition = intialPostion;
                m_endPosition = endPosition;
                m_type = type;
            }
            else
                throw new Exception(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.NotValidFileConflictType));
        }

        public FileConflict(
            DifferencesBlock srcDiffBlock,
            DifferencesBlock dstDiffBlock,
            int intialPostion,
            int endPosition,
            ArrayList origins,
            FileConflictTypes type)
        {
            if (Enum.IsDefined(typeof(FileConflictTypes), type))
            {
                if (srcDiffBlock != null)
                {
                    m_srcDiffBlocks = new ArrayList();
                    m_srcDiffBlocks.Add(srcDiffBlock);
                }
                if (dstDiffBlock != null)
                {
                    m_dstDiffBlocks = new ArrayList();
                    m_dstDiffBlocks.Add(dstDiffBlock);
                }
                m_initalPosition = intialPostion;
                m_endPosition = endPosition;
                m_type = type;
                LinesOrigins = origins;
            }
            else
            {
                throw new Exception(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.NotValidFileConflictType));
            }
        }

        public FileConflict(
            ArrayList srcDiffBlocks,
            ArrayList dstDiffBlocks,
            int intialPostion,
            int endPosition,
            ArrayList origins,
            FileConflictTypes type)
        {
            if (Enum.IsDefined(typeof(FileConflictTypes), type))
            {
                m_srcDiffBlocks = srcDiffBlocks;
                m_dstDiffBlocks = dstDiffBlocks;
                m_initalPosition = intialPostion;
                m_endPosition = endPosition;
                m_type = type;
                LinesOrigins = origins;
            }
            else
            {
                throw new Exception(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.NotValidFileConflictType));
            }
        }

        /// <summary>
        /// Starts one before InitialPosition and moves up to InitialPosition when the earliest
        /// first difference is an addition. The side with the smaller BasePosition decides. On a
        /// tie, both must be additions. With only one side present, that side decides, and with
        /// neither the result stays InitialPosition - 1. Example: InitialPosition 10, source Added
        /// at base 8 and destination Removed at base 9 gives 10.
        /// </summary>
        public int GetConflictPreviousPosition()
        {
            int result = InitialPosition - 1;

            ItemDiff itemSrc = ObtainFirstDifference(SrcDifferencesBlocks);
            ItemDiff itemDst = ObtainFirstDifference(DstDifferencesBlocks);

            if (itemSrc != null && itemDst != null)
            { 
                if (itemSrc.BasePosition < itemDst.BasePosition)
                {
                    if (itemSrc.DiffType.Equals(DifferenceType.Added))
                        result++;
                }
                else if (itemDst.BasePosition < itemSrc.BasePosition)
                {
                    if (itemDst.DiffType.Equals(DifferenceType.Added))
                        result++;
                }
                else
                {
                    // A tie between an addition and a removal keeps InitialPosition - 1.
                    if (itemSrc.DiffType.Equals(itemDst.DiffType))
                    {
                        if (itemSrc.DiffType.Equals(DifferenceType.Added))
                            result++;
                    }
                }
            }
            else
            {
                if (itemSrc != null)
                {
                    if (itemSrc.DiffType.Equals(DifferenceType.Added))
                        result++;
                }
                else if (itemDst != null)
                {
                    if (itemDst.DiffType.Equals(DifferenceType.Added))
                        result++;
                }
            }
            return result;
        }


        /// <summary>
        /// These accessors return null when that side has no list, no blocks or an empty edge
        /// block.
        /// </summary>
        public ItemDiff GetFirstSourceDifference()
        {
            return ObtainFirstDifference(SrcDifferencesBlocks);
        }

        public ItemDiff GetFirstDestinationDifference()
        {
            return ObtainFirstDifference(DstDifferencesBlocks);
        }

        public ItemDiff GetLastSourceDifference()
        {
            return ObtainLastDifference(SrcDifferencesBlocks);
        }

        public ItemDiff GetLastDestinationDifference()
        {
            return ObtainLastDifference(DstDifferencesBlocks);
        }

        /// <summary>
        /// Returns null when the list is null or empty, when its first entry is not a
        /// DifferencesBlock, or when that block has no differences. Later blocks are not searched.
        /// </summary>
        private ItemDiff ObtainFirstDifference(ArrayList differencesBlocks)
        {
            if (differencesBlocks == null || differencesBlocks.Count == 0)
                return null;

            DifferencesBlock diffBlock = differencesBlocks[0] as DifferencesBlock;

            if (diffBlock == null || diffBlock.Differences == null ||
                diffBlock.Differences.Count == 0)
                return null;

            return diffBlock.Differences[0];
        }

        /// <summary>
        /// Mirrors ObtainFirstDifference for the last block's last difference. An empty last block
        /// gives null even if earlier blocks hold differences.
        /// </summary>
        private ItemDiff ObtainLastDifference(ArrayList differencesBlocks)
        {
            if (differencesBlocks == null || differencesBlocks.Count == 0)
                return null;

            DifferencesBlock diffBlock = differencesBlocks[
                differencesBlocks.Count - 1] as DifferencesBlock;

            if (diffBlock == null || diffBlock.Differences == null ||
                diffBlock.Differences.Count == 0)
                return null;

            return diffBlock.Differences[diffBlock.Differences.Count - 1];
        }

        private ArrayList m_srcDiffBlocks;
        private ArrayList m_dstDiffBlocks;
        private int m_initalPosition;
        private int m_endPosition;
        private FileConflictTypes m_type;
    }
}
