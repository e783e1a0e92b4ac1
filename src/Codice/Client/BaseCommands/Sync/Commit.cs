/*
 * Turns a list of foreign changes into Plastic Change objects and orders them for import.
 * ConvertForeignToPlasticChanges maps each ForeignChange by its type and then sorts the result
 * with DependenciesSorter. The sorter orders changes by path through the shared path sorter; on
 * the same path it puts deletions first and modifications last.
 */
using System.Collections.Generic;
using static Codice.Client.BaseCommands.Import.Commit;
using Codice.Client.Common;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    internal class DependenciesSorter : IComparer<Change>
    {
        /// <summary>
        /// Paths are compared first, with a rename compared by its destination path; only on equal
        /// paths does the kind of change decide. Example: a Deleted and a Modified on the same path
        /// give -1 for (Deleted, Modified) and 1 for (Modified, Deleted), so the deletion sorts
        /// ahead; a Renamed falls between them.
        /// </summary>
        public int Compare(Change x, Change y)
        {
            if ((object)x == (object)y)
                return 0;

            int pathComparation = mComparer.Compare(GetPath(x), GetPath(y));

            if (pathComparation != 0)
                return pathComparation;

            if (x is Deleted)
                return -1;

            if (y is Deleted)
                return 1;

            if (x is Modified)
                return 1;

            if (y is Modified)
                return -1;

            return 0;
        }

        /// <summary>
        /// A change of any other kind throws NotSupportedException, which also stops the sort.
        /// </summary>
        string GetPath(Change change)
        {
            Renamed renamed = change as Renamed;

            if (renamed != null)
                return renamed.DstPath;

            Deleted deleted = change as Deleted;

            if (deleted != null)
                return deleted.Path;

            Modified modified = change as Modified;

            if (modified != null)
                return modified.Path;

            throw new System.NotSupportedException();
        }

        System.StringComparer mComparer = PathHelper.GetPathSorter();
    }

    internal static class ForeignChangesConverter
    {
        /// <summary>
        /// The input is a non-generic IList, so the foreach casts each element to ForeignChange.
        /// </summary>
        internal static List<Change> ConvertForeignToPlasticChanges(System.Collections.IList changes)
        {
            List<Change> plasticChanges = new List<Change>();

            foreach (ForeignChange foreignChange in changes)
            {
                switch (foreignChange.Type)
                {
                // Added, copied, branched and changed files all become a ModifiedContent that
                // carries the path and the file-system protection as Chmod.
                case ForeignChangeType.AddFile:
                    ModifiedContent modifiedChangeNew = new ModifiedContent();
                    modifiedChangeNew.Chmod = foreignChange.FsProtection;
                    modifiedChangeNew.Path = foreignChange.Path;
                    plasticChanges.Add(modifiedChangeNew);
                    break;

                case ForeignChangeType.CopyFile:
                case ForeignChangeType.BranchFile:
                    ModifiedContent modifiedChangeCopy= new ModifiedContent();
                    modifiedChangeCopy.Chmod = foreignChange.FsProtection;
                    modifiedChangeCopy.Path = foreignChange.Path;
                    plasticChanges.Add(modifiedChangeCopy);
                    break;

                case ForeignChangeType.DeleteFile:
                case ForeignChangeType.DeleteDirectory:
                    Deleted deletedChange = new Deleted();
                    deletedChange.Path = foreignChange.Path;
                    plasticChanges.Add(deletedChange);
                    break;

                case ForeignChangeType.Change:
                    ModifiedContent modifiedChange = new ModifiedContent();
                    modifiedChange.Chmod = foreignChange.FsProtection;
                    modifiedChange.Path = foreignChange.Path;
                    plasticChanges.Add(modifiedChange);
                    break;

                // Moves of files and directories keep both paths, which are read from the
                // ForeignChangeMove subtype.
                case ForeignChangeType.MoveFile:
                case ForeignChangeType.MoveDirectory:
                    ForeignChangeMove foreignMove = foreignChange as ForeignChangeMove;
                    Renamed movedChange = new Renamed();
                    movedChange.SrcPath = foreignMove.SourcePath;
                    movedChange.DstPath = foreignMove.DestinationPath;
                    plasticChanges.Add(movedChange);
                    break;

                // Undeletes, merges and unknown changes produce no Change and are dropped from the
                // result.
                case ForeignChangeType.UndeleteDirectory:
                    break;

                case ForeignChangeType.UndeleteFile:
                    break;

                case ForeignChangeType.MergeDirectory:
                    break;

                case ForeignChangeType.MergeFile:
                    break;


                case ForeignChangeType.Unknown:
                    break;
                }
            }
            plasticChanges.Sort(new DependenciesSorter());

            return plasticChanges;
        }
    }
}
