/*
 * Models one changeset: its own mark and changeset id (both -1 until set), branch, parent and
 * merge marks, message, UTC ticks and people, plus an ordered list of file changes. Each change
 * type renders itself with ToString as a one-letter command followed by its paths. ImportCommit
 * adds copies and a content change that carries a blob mark and an upload flag.
 */
using System.Collections;

using Codice.LogWrapper;
using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Import
{
    public abstract class Commit
    {
        internal int CsetMark = -1;
        internal long CsetId = -1;

        internal string BranchName;
        internal int FromMark = -1;
        internal ArrayList MergeMarks;

        internal string Comment;
        internal long UtcTicks;

        /// <summary>
        /// Changes stays null until the first change is added, so a commit without changes leaves
        /// it null and readers must allow for that.
        /// </summary>
        internal void AddChange(Change c)
        {
            if (Changes == null)
                Changes = new ArrayList();
            Changes.Add(c);
        }

        internal enum MergeType
        {
            Normal,
            Interval
        }

        internal class MergeSource
        {
            internal int Source = -1;
            internal int Base = -1;
            internal MergeType Type = MergeType.Normal;
        }

        internal ArrayList Changes;
        internal string Author;
        internal string Committer;

        public abstract class Change
        {
            protected Change()
            {
            }
        }

        public abstract class Modified : Change
        {
            protected Modified()
            {
            }

            public string Path;
            /// <summary>
            /// -1 means no mode was given; FSProtectionConverter.IsExecutable returns false for it.
            /// </summary>
            public int Chmod = -1;
        }

        public class ModifiedContent : Modified
        {
            public override string ToString()
            {
                return string.Format("M {0}", Path);
            }
        }

        public class Deleted : Change
        {
            public string Path;
            public override string ToString()
            {
                return string.Format("D {0}", Path);
            }
        }

        public class Renamed : Change
        {
            public bool Repositioned = false;
            public string SrcPath;
            public string DstPath;
            public override string ToString()
            {
                // Rename and copy lines quote both paths, while modify and delete lines print the
                // path bare.
                return string.Format("R \"{0}\" \"{1}\"", SrcPath, DstPath);
            }
        }
    }

    internal class ImportCommit : Commit
    {
        public class ModifiedContent : Commit.ModifiedContent
        {
            public int Blob;
            public bool UploadData = true;
        }

        public class Copied : Change
        {
            public string SrcPath;
            public string DstPath;
            public override string ToString()
            {
                return string.Format("C \"{0}\" \"{1}\"", SrcPath, DstPath);
            }
        }
    }
}
