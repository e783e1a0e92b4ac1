namespace Codice.CM.Client.Differences.Merge
{    
    using System;
    using System.IO;

    /// <summary>
    /// Holds the merge request information.
    /// </summary>
    [Serializable]
    public class MergeToolInfo
    {
        /// <summary>
        /// Gets or sets the right (destination/primary) file information.
        /// </summary>
        public MergeFileInfo Right = new MergeFileInfo();
        
        /// <summary>
        /// Gets or sets the left (source/secondary) file information.
        /// </summary>
        public MergeFileInfo Left = new MergeFileInfo();

		/// <summary>
		/// Gets or sets the base (original) file information.
		/// </summary>
		public MergeFileInfo Base = new MergeFileInfo();

        /// <summary>
        /// The result file path.
        /// </summary>
        public string ResultFile;

        /// <summary>
        /// The user chosen encoding for the resuling file.
        /// </summary>
        public System.Text.Encoding UserResultEncoding;
        
        /// <summary>
        /// The final resulting encoding used in the application,
        /// which might impose or differ from the intended UserResultEncoding.
        /// </summary>
        public System.Text.Encoding ResultEncoding;

        /// <summary>
        /// Detection for content changes.
        /// </summary>
        public ComparisonMethodTypes ComparisonMethod;
	    
		/// <summary>
		/// The merge type.
		/// </summary>		
		public MergeResolutionType MergeResolutionType = MergeResolutionType.Forced;

        /// <summary>
        /// The progress information of the operation.
        /// </summary>
        public Progress Progress = null;

	    /// <summary>
		/// Additional information for the user.
		/// </summary>
        public string ExtraInfo = null;	
        
        /// <summary>
		/// Deletes the left file when it is closed.
		/// </summary>
		public bool DeleteLeftFile = false;

        /// <summary>
		/// Deletes the right file when it is closed.
		/// </summary>
		public bool DeleteRightFile = false;
		
		/// <summary>
		/// Splits the block in independent block differences one for each addition.
		/// </summary>
	    public bool bSplitConflictBlock = false;
        
        /// <summary>
		/// Performs the merge without user interaction but saves the result when exiting.
		/// </summary>
		public bool Automatic = false;
        
        /// <summary>
		/// Performs the merge without user interaction.
		/// </summary>
	    public bool SilentMode = false;
        
        /// <summary>
		/// If files shouldn't be compared semantically.
		/// </summary>
	    public bool IsTextModeOnlyDiff = false;

        /// <summary>
		/// The syntax type which the source code editor will use.
		/// </summary>
        public string SyntaxType = "None";

        /// <summary>
         /// Automatically saves the merge output (only when automatic property is set to true)
        /// </summary>
        public bool AutoSave = false;

        /// <summary>
         /// File to output conflicts report (will be generated if automatic property is false)
        /// </summary>
        public string ConflictsReportFile;

	    /// <summary>
		/// Output for the info for the merge.
		/// </summary>
		public string MergeInfoOutput;

        /// <summary>
		/// Shows the position of the record prior to exiting.
		/// </summary>
        public bool RestoreSavedBounds = true;

        // Static helpers
        
        /// <summary>
        /// Returns the left file name (path).
        /// </summary>
        /// <param name="mergeToolInfo">The merge request information.</param>
        public static string GetLeftFileName(MergeToolInfo mergeToolInfo)
        {
            // A null request gives a null name instead of throwing.
            if (mergeToolInfo == null)
                return null;

            // Left is the source side.
            return MergeToolInfo.GetFileName(mergeToolInfo.Left);
        }
        
        /// <summary>
        /// Returns the right file name (path).
        /// </summary>
        /// <param name="mergeToolInfo">The merge request information.</param>
        public static string GetRightFileName(MergeToolInfo mergeToolInfo)
        {
            // A null request gives a null name.
            if (mergeToolInfo == null)
                return null;

            // Right is the destination side.
            return MergeToolInfo.GetFileName(mergeToolInfo.Right);
        }
		
		/// <summary>
        /// Returns the base file name (path).
        /// </summary>
        /// <param name="mergeToolInfo">The merge request information.</param>
        public static string GetBaseFileName(MergeToolInfo mergeToolInfo)
        {
            // A null request gives a null name.
            if (mergeToolInfo == null)
                return null;

            // A base file name that is present is what switches the tool into merge mode.
            return MergeToolInfo.GetFileName(mergeToolInfo.Base);
        }

        // Helpers
        private static string GetFileName(MergeFileInfo mergeFileInfo)
        {
            // A null file info gives a null name.
            if (mergeFileInfo == null)
                return null;

            // This returns the stored path.
            return mergeFileInfo.FileName;
        }

        /// <summary>
        /// True if the application is being used in merge mode.
        /// </summary>
        public bool IsMerging
        {
            // Merge mode depends only on whether the base has a file name.
            get
            {
                // A missing base, or an empty name, means diff mode.
                return Base != null && 
                    !string.IsNullOrEmpty(Base.FileName);
            }
        }
        
        /// <summary>
        /// True if the application is being used in diff mode.
        /// </summary>
        public bool IsDiffing
        {
            // The two modes always exclude each other.
            get
            {
                // Diff mode is anything that is not merge mode.
                return !IsMerging;
            }
        }
        
        /// <summary>
        /// The file extension of the resulting merge.
        /// </summary>
        public string GetFileExtension()
        {
            // The extension comes from the Right file. A null Right throws, and a name with no
            // extension gives an empty string.
            return Path.GetExtension(Right.FileName);
        }    
    }
}
