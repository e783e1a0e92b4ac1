/*
 * Builds the color set for the diff and merge views. Create copies every built-in default from
 * DiffMergeDefaultColors, then LoadConfiguration overrides only the source, base and destination
 * colors with values read through ColorConfigurationStorer, keeping the defaults when a key is
 * missing. A process-wide instance is built from "mergetoolcolors.conf" when the type is first
 * used, and it can be replaced through Value. Most of the other methods derive drawing colors by
 * keeping the RGB of a given color and changing its alpha.
 */
using System;

using Codice.Utils;

namespace Codice.CM.Client.Differences.Graphic
{
    public class ColorConfiguration
    {
        /// <summary>
        /// The Default* fields hold the fallbacks that LoadConfiguration passes to the storer.
        /// SourceColor, BaseColor and DestinationColor hold the values in effect.
        /// </summary>
        public ArgbColor DefaultSourceColor;
        public ArgbColor DefaultBaseColor;
        public ArgbColor DefatultDestinationColor;

        public ArgbColor SourceColor;
        public ArgbColor BaseColor;
        public ArgbColor DestinationColor;

        public ArgbColor CurrentConflictColor;
        public ArgbColor CurrentConflictBorderColor;
        public ArgbColor CurrentAutomaticConflictColor;
        public ArgbColor DiffLinesColor;
        public ArgbColor DiffLinesMoveColor;
        public ArgbColor CollapsedDiffColor;
        public ArgbColor AddedColor;
        public ArgbColor ChangedColor;
        public ArgbColor DeletedColor;
        public ArgbColor MovedColor;
        public ArgbColor MergeAutomaticConflictColor;
        public ArgbColor MergeManualConflictColor;
        public ArgbColor MergeManualSolvedConflictColor;
        public ArgbColor EmptyColor;
        public ArgbColor ResolvedColor;
        public ArgbColor UnselectedLineColor;
        public ArgbColor UnresolvedColor;
        public ArgbColor MultifileMovedColor;

        static ColorConfiguration mValue;

        /// <summary>
        /// Runs once before the type is first used, so Value already holds a loaded configuration
        /// when first read, unless a caller has replaced it.
        /// </summary>
        static ColorConfiguration()
        {
            mValue = Create("mergetoolcolors.conf");
        }

        public static ColorConfiguration Value
        {
            get { return mValue; }
            set { mValue = value; }
        }

        public static ColorConfiguration Create(string configFile)
        {
            ColorConfiguration result = new ColorConfiguration();

            result.DefaultSourceColor = DiffMergeDefaultColors.DEFAULT_SOURCE_COLOR;
            result.DefaultBaseColor = DiffMergeDefaultColors.DEFAULT_BASE_COLOR;
            result.DefatultDestinationColor = DiffMergeDefaultColors.DEFAULT_DESTINATION_COLOR;
            result.CurrentConflictColor = DiffMergeDefaultColors.CURRENT_CONFLICT_COLOR;
            result.CurrentConflictBorderColor = DiffMergeDefaultColors.CURRENT_CONFLICT_BORDER_COLOR;
            result.CurrentAutomaticConflictColor = DiffMergeDefaultColors.CURRENT_AUTOMATIC_CONFLICT_COLOR;
            result.DiffLinesColor = DiffMergeDefaultColors.DIFFLINES_COLOR;
            result.DiffLinesMoveColor = DiffMergeDefaultColors.DIFFLINES_MOVE_COLOR;
            result.CollapsedDiffColor = DiffMergeDefaultColors.COLLAPSED_DIFF_COLOR;
            result.AddedColor = DiffMergeDefaultColors.ADDED_COLOR;
            result.ChangedColor = DiffMergeDefaultColors.CHANGED_COLOR;
            result.DeletedColor = DiffMergeDefaultColors.DELETED_COLOR;
            result.MovedColor = DiffMergeDefaultColors.MOVED_COLOR;
            result.MergeAutomaticConflictColor = DiffMergeDefaultColors.MERGE_AUTOMATIC_CONFLICT_COLOR;
            result.MergeManualConflictColor = DiffMergeDefaultColors.MERGE_MANUAL_CONFLICT_COLOR;
            result.MergeManualSolvedConflictColor = DiffMergeDefaultColors.MERGE_MANUAL_SOLVED_CONFLICT_COLOR;
            result.EmptyColor = DiffMergeDefaultColors.EMPTY_COLOR;
            result.ResolvedColor = DiffMergeDefaultColors.RESOLVED_COLOR;
            result.UnselectedLineColor = DiffMergeDefaultColors.UNSELECTED_LINE_COLOR;
            result.UnresolvedColor = DiffMergeDefaultColors.UNRESOLVED_COLOR;
            result.MultifileMovedColor = DiffMergeDefaultColors.MULTIFILE_MOVED_COLOR;

            LoadConfiguration(
                result,
                configFile);

            return result;
        }

        /// <summary>
        /// Can be called again on an existing instance to reload the three side colors from another
        /// file; all other fields keep their values.
        /// </summary>
        public static void LoadConfiguration(ColorConfiguration configuration, string configFile)
        {
            configuration.SourceColor = ColorConfigurationStorer.GetSourceColor(
               configFile,
               configuration.DefaultSourceColor);

            configuration.BaseColor = ColorConfigurationStorer.GetBaseColor(
                configFile,
                configuration.DefaultBaseColor);

            configuration.DestinationColor = ColorConfigurationStorer.
                GetDestinationColor(configFile, configuration.DefatultDestinationColor);
        }

        /// <summary>
        /// Averages source and destination per channel with integer division and fixes alpha at
        /// 150. The defaults (180,205,230) and (195,250,145) give (187,227,187). Both colors must
        /// have been set by LoadConfiguration first.
        /// </summary>
        public ArgbColor GetCombinedColor()
        {
            ArgbColor sourceColor = this.SourceColor;
            ArgbColor destinationColor = this.DestinationColor;

            return new ArgbColor(150,
              (sourceColor.R + destinationColor.R) / 2,
              (sourceColor.G + destinationColor.G) / 2,
              (sourceColor.B + destinationColor.B) / 2);
        }

        /// <summary>
        /// A merge splitter takes the color of the region on its left, while a plain diff splitter
        /// uses the shared DiffLinesColor.
        /// </summary>
        public ArgbColor GetSplitterFillColor(ColorTextRegion leftRegion, bool isMergeSplitter)
        {
            return isMergeSplitter ? leftRegion.Color : DiffLinesColor;
        }

        /// <summary>
        /// GetDiffColor, GetDeleteDiffColor, GetMoveColor and GetUnselectedColor differ only in the
        /// alpha they set: 90, 70, 50 and 100.
        /// </summary>
        public static ArgbColor GetDiffColor(ArgbColor color)
        {
            return new ArgbColor(90, color.R, color.G, color.B);
        }

        /// <summary>
        /// Darkens each channel by 20, clamped at 0, with alpha 165; ADDED_COLOR (0,181,136)
        /// becomes (0,161,116).
        /// </summary>
        public static ArgbColor GetInsideDiffColor(ArgbColor color)
        {
            return new ArgbColor(165,
                Math.Max(color.R - 20, 0),
                Math.Max(color.G - 20, 0),
                Math.Max(color.B - 20, 0));
        }

        public static ArgbColor GetDeleteDiffColor(ArgbColor color)
        {
            return new ArgbColor(70, color.R, color.G, color.B);
        }

        public static ArgbColor GetMoveColor(ArgbColor color)
        {
            return new ArgbColor(50, color.R, color.G, color.B);
        }

        public static ArgbColor GetUnselectedColor(ArgbColor color)
        {
            return new ArgbColor(100, color.R, color.G, color.B);
        }
    }
}
