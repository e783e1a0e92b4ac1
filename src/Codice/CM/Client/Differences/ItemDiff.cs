/*
 * Holds one entry of a diff result: a position in the base sequence, an optional position in the
 * compared sequence, the old and new data, and whether the entry is an addition, a removal or a
 * replacement. The shorter constructors pick the kind from which arguments are passed, while the
 * five-argument one takes the kind explicitly and validates it first. ToString and Equals read the
 * same fields. DifferencesInsideDiff can hold a nested DiffCollection for the entry.
 */
using System;

namespace Codice.CM.Client.Differences
{
    [Serializable]
    public class ItemDiff
    {
        public int BasePosition
        {
            get { return m_basePosition; }
            set { m_basePosition = value; }
        }

        /// <summary>
        /// Stays -1 for removals, and ToString uses that value to leave the compare line out.
        /// </summary>
        public int ComparePosition
        {
            get { return m_comparePosition; }
            set { m_comparePosition = value; }
        }

        public object OldData
        {
            get { return m_oldData; }
            set { m_oldData = value; }
        }

        public object NewData
        {
            get { return m_newData; }
            set { m_newData = value; }
        }

        public DifferenceType DiffType
        {
            get { return m_diffType; }
            set { m_diffType = value; }
        }

        /// <summary>
        /// No constructor sets this, so it is null until a caller assigns it.
        /// </summary>
        public DiffCollection DifferencesInsideDiff
        {
            get { return mDifferencesInsideDiff; }
            set { mDifferencesInsideDiff = value; }
        }

        /// <summary>
        /// Removal form: only the old side is kept, NewData is null and ComparePosition is -1.
        /// </summary>
        public ItemDiff(int basePosition, object oldData)
        {
            m_basePosition = basePosition;
            m_comparePosition = -1;
            m_newData = null;
            m_oldData = oldData;
            m_diffType = DifferenceType.Removed;
        }

        /// <summary>
        /// Addition form: OldData is null.
        /// </summary>
        public ItemDiff(int basePosition, int comparePosition, object newData)
        {
            m_basePosition = basePosition;
            m_comparePosition = comparePosition;
            m_newData = newData;
            m_oldData = null;
            m_diffType = DifferenceType.Added;
        }

        /// <summary>
        /// Replacement form carries both sides and both positions.
        /// </summary>
        public ItemDiff(int basePosition, int comparePosition, object newData, object oldData)
        {
            m_basePosition = basePosition;
            m_comparePosition = comparePosition;
            m_newData = newData;
            m_oldData = oldData;
            m_diffType = DifferenceType.Replaced;
        }

        /// <summary>
        /// Throws when type is not a defined DifferenceType value. Unlike the shorter constructors,
        /// this one sets the missing side to an empty string instead of null. ToString therefore
        /// still prints an empty OldData or NewData line, and Equals compares that empty string
        /// against the other entry's value.
        /// </summary>
        public ItemDiff(int basePosition, int comparePosition, DifferenceType type, object oldData, object newData)
        {
            if (!Enum.IsDefined(typeof(DifferenceType), type))
                throw new Exception(DifferencesLocalization.GetString(DifferencesLocalization.Name.InvalidDifferenceType));

            switch (type)
            {
                case DifferenceType.Added:
                    m_basePosition = basePosition;
                    m_comparePosition = comparePosition;
                    m_newData = newData;
                    m_oldData = "";
                    break;
                case DifferenceType.Removed:
                    m_basePosition = basePosition;
                    m_comparePosition = -1;
                    m_newData = "";
                    m_oldData = oldData;
                    break;
                case DifferenceType.Replaced:
                    m_basePosition = basePosition;
                    m_comparePosition = comparePosition;
                    m_newData = newData;
                    m_oldData = oldData;
                    break;
            }
            // Set after the switch so every accepted case records its kind.
            m_diffType = type;
        }

        /// <summary>
        /// Builds a localized, multi-line dump with one label and value per line, each ended by
        /// "\n". The compare position is skipped when it is -1, and old or new data is skipped when
        /// null. For example, a removal at base position 4 prints the header, base position 4, the
        /// old data and the type.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder();

            result.Append(DifferencesLocalization.GetString(DifferencesLocalization.Name.Diff)).Append("\n");
            result.Append(DifferencesLocalization.GetString(DifferencesLocalization.Name.BasePosition)).Append(BasePosition).Append("\n");
            if (ComparePosition != -1)
                result.Append(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.CompPosition)).Append(ComparePosition).Append("\n");
            if (OldData != null)
                result.Append(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.OldData)).Append(OldData).Append("\n");
            if (NewData != null)
                result.Append(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.NewData)).Append(NewData).Append("\n");
            result.Append(DifferencesLocalization.GetString(
                DifferencesLocalization.Name.Type)).Append(DiffType.ToString()).Append("\n");

            return result.ToString();
        }

        /// <summary>
        /// Two entries match when kind, base position, old data and new data all match, and
        /// ComparePosition and DifferencesInsideDiff are ignored. Data is compared through the
        /// stored object's own Equals, and a null side matches only a null side.
        /// </summary>
        public bool Equals(ItemDiff difference)
        {
            if (difference == null)
                return false;
            if (DiffType != difference.DiffType)
                return false;
            if (BasePosition != difference.BasePosition)
                return false;
            if (OldData == null)
            {
                if (difference.OldData != null)
                    return false;
            }
            else
            {
                if (!OldData.Equals(difference.OldData))
                    return false;
            }
            if (NewData == null)
            {
                if (difference.NewData != null)
                    return false;
            }
            else
            {
                if (!NewData.Equals(difference.NewData))
                    return false;
            }
            return true;
        }

        int m_basePosition;
        int m_comparePosition;

        object m_oldData;
        object m_newData;
        DifferenceType m_diffType;

        DiffCollection mDifferencesInsideDiff;
    }
}
