/*
 * Carries what a diff viewer is opened with: the two sides as EntryData, the file extension and
 * several flags. From fills it from a MergeToolInfo, copying each side's file name, symbolic name,
 * encoding and FsProtection. It makes the right file editable only when its path is not under the
 * system temp folder.
 */
using Codice.CM.Client.Differences.Merge;
using CodiceApp.EventTracking;
using CodiceApp.EventTracking.Plastic;

namespace Codice.CM.Client.Differences.Graphic
{
    public class DiffViewerData
    {
        public EntryData Left;
        public EntryData Right;
        public string Extension;
        public string Message;
        /// <summary>
        /// Editability is derived rather than stored: any non-null PathForEdition makes the view
        /// editable.
        /// </summary>
        public bool IsEditable { get { return PathForEdition != null; } }
        public string PathForEdition;
        public int InitialDifference;
        public int InitialScrollPosition;
        public bool IsTextModeOnlyDiff;
        public bool DeleteLeftFile;
        public bool DeleteRightFile;
        public bool IsBinaryDiff;
        public TrackEvent.Func<EventCloudOrganizationInfo> GetCloudOrganization;

        /// <summary>
        /// Both sides start as empty EntryData objects, so callers can set their fields without
        /// null checks.
        /// </summary>
        public DiffViewerData()
        {
            Left = new EntryData();
            Right = new EntryData();
        }

        public DiffViewerData(
            EntryData leftEntryInfo,
            EntryData rightEntryInfo)
        {
            Left = leftEntryInfo;
            Right = rightEntryInfo;
        }

        public static DiffViewerData From(MergeToolInfo mergetoolInfo)
        {
            DiffViewerData diffViewerData =
                new DiffViewerData(
                    BuildEntryData(mergetoolInfo.Left),
                    BuildEntryData(mergetoolInfo.Right));

            diffViewerData.IsTextModeOnlyDiff = mergetoolInfo.IsTextModeOnlyDiff;
            diffViewerData.DeleteLeftFile = mergetoolInfo.DeleteLeftFile;
            diffViewerData.DeleteRightFile = mergetoolInfo.DeleteRightFile;

            // A right-side file below the temp path gets no edit path, which leaves IsEditable
            // false.
            diffViewerData.PathForEdition = IsTmpFile(
                mergetoolInfo.Right.FileName) ? null : mergetoolInfo.Right.FileName;

            diffViewerData.Extension = mergetoolInfo.GetFileExtension();
            return diffViewerData;
        }

        static EntryData BuildEntryData(MergeFileInfo mergeFileInfo)
        {
            EntryData result = new EntryData();

            result.File = mergeFileInfo.FileName;
            result.SymbolicName = mergeFileInfo.SymbolicName;
            // Content starts empty; only the file name and metadata are copied here.
            result.Content = string.Empty;
            result.Encoding = mergeFileInfo.Encoding;
            result.FsProtection = mergeFileInfo.FsProtection;

            return result;
        }

        static bool IsTmpFile(string path)
        {
            // A plain prefix test on the path string; a null file name throws here.
            return path.StartsWith(System.IO.Path.GetTempPath());
        }
    }
}
