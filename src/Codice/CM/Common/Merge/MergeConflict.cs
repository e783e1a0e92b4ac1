/*
 * Base of every merge conflict: holds the source and destination differences and defines identity
 * over them. Two conflicts are equal when they have the same runtime type, the same null-ness,
 * status and item id on each side, and the same repository id. GetCode renders those same parts
 * into one string, whose hash serves as GetHashCode.
 */
using System;

namespace Codice.CM.Common.Merge
{
    [Serializable]
    public abstract class MergeConflict
    {
        public virtual object GetSrcItemId()
        {
            if (mSrcDiff == null)
            {
                // A missing side reports -1, boxed as an int, as its item id.
                return -1;
            }

            return mSrcDiff.ItemId;
        }

        public virtual string GetSrcStatusString()
        {
            if (mSrcDiff == null)
            {
                // A missing side gives an empty string, which GetCode embeds as an empty field.
                return "";
            }

            return mSrcDiff.Status.ToString();
        }

        public virtual object GetDstItemId()
        {
            if (mDstDiff == null)
            {
                return -1;
            }

            return mDstDiff.ItemId;
        }

        public virtual string GetDstStatusString()
        {
            if (mDstDiff == null)
            {
                return "";
            }

            return mDstDiff.Status.ToString();
        }

        public virtual RepId GetRepId()
        {
            // The repository id comes from the source revision if there is one, then from the
            // destination's, else RepId.Invalid.
            if (mSrcDiff != null && mSrcDiff.RevInfo != null)
            {
                return mSrcDiff.RevInfo.RepId;
            }

            if (mDstDiff != null && mDstDiff.RevInfo != null)
            {
                return mDstDiff.RevInfo.RepId;
            }

            return RepId.Invalid;
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;
            if (obj == null)
                return false;
            // Requires the exact runtime type, so a subclass never equals its base even with
            // identical diffs.
            if (obj.GetType() != GetType())
                return false;

            MergeConflict mergeConflict = obj as MergeConflict;

            // CompareDiffs
            if (mSrcDiff == null)
            {
                if (mergeConflict.SrcDiff != null)
                    return false;
            }
            else
            {
                if (mergeConflict.SrcDiff == null)
                    return false;

                if (mSrcDiff.Status != mergeConflict.mSrcDiff.Status)
                    return false;

                // Item ids are compared through GetSrcItemId, which subclasses may override.
                if (!GetSrcItemId().Equals(mergeConflict.GetSrcItemId()))
                    return false;
            }

            if (mDstDiff == null)
            {
                if (mergeConflict.DstDiff != null)
                    return false;
            }
            else
            {
                if (mergeConflict.DstDiff == null)
                    return false;

                if (mDstDiff.Status != mergeConflict.mDstDiff.Status)
                    return false;

                if (!GetDstItemId().Equals(mergeConflict.GetDstItemId()))
                    return false;
            }

            // compare repids
            if (!GetRepId().Equals(mergeConflict.GetRepId()))
                return false;

            return true;
        }

        public Difference DstDiff
        {
            get { return mDstDiff; }
        }

        public Difference SrcDiff
        {
            get { return mSrcDiff; }
        }

        public override int GetHashCode()
        {
            string conflictCode = GetCode();
            return conflictCode.GetHashCode();
        }

        public string GetCode()
        {
            // E.g. source Changed with item 5 and destination Deleted with item 7 gives the type
            // name, "#@Changed#5#@Deleted#7#", then the repository id's string form.
            return string.Format("{0}#@{1}#{2}#@{3}#{4}#{5}",
                GetType(),
                GetSrcStatusString(),
                GetSrcItemId(),
                GetDstStatusString(),
                GetDstItemId(),
                GetRepId());
        }

        protected Difference mSrcDiff;
        protected Difference mDstDiff;
    }
}
