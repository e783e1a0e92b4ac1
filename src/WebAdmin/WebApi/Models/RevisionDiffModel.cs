/*
 * Describes a text diff between two revisions of one file, for rendering. It holds the path and
 * comment, source and destination revision info, and a TextDiffModel with the data to draw.
 * TextDiffModel splits into per-side drawing regions, a line mapping between the two editors,
 * moved-code regions and semantic icons. Most of these pieces come as Left and Right pairs.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Models
{
    public class RevisionDiffModel
    {
        public string Path { get; set; }
        public string Comment { get; set; }
        public RevisionInfo SrcRev { get; set; }
        public RevisionInfo DstRev { get; set; }
        public TextDiffModel DiffInfo { get; set; }
    }

    public class RevisionInfo
    {
        public int Changeset { get; set; }
        public string Branch { get; set; }
        public string Owner { get; set; }
    }

    public class TextDiffModel
    {
        public DrawingInfo DrawingInfo { get; set; }
        public LineMapping LineMapping { get; set; }
        public MoveInfo MoveInfo { get; set; }
        public SemanticInfo SemanticInfo { get; set; }
    }

    public class LineMapping
    {
        /// <summary>
        /// There is one list of integers for each editor, kept separately for the source side and
        /// the destination side.
        /// </summary>
        public List<int> SourceEditor { get; set; }
        public List<int> DestinationEditor { get; set; }
    }

    public class DrawingInfo
    {
        public TextBoxDrawingInfo Left { get; set; }
        public TextBoxDrawingInfo Right { get; set; }
    }

    public class MoveInfo
    {
        /// <summary>
        /// Moved code keeps whole-line Regions, DiffRegions and inside-line regions as separate
        /// pairs, each split into Left and Right.
        /// </summary>
        public RegionsPair Regions { get; set; }
        public RegionsPair DiffRegions { get; set; }
        public InsideLineRegionsPair InsideLineRegions { get; set; }
    }

    public class SemanticInfo
    {
        public TextBoxSemanticInfo Left { get; set; }
        public TextBoxSemanticInfo Right { get; set; }
    }

    public class TextBoxDrawingInfo
    {
        public List<DiffRegion> DiffRegions { get; set; }
        public List<InsideLineRegion> InsideLineRegions { get; set; }
    }

    public class TextBoxSemanticInfo
    {
        public List<DiffIcon> DiffIcons { get; set; }
    }

    public class RegionsPair
    {
        public List<DiffRegion> Left { get; set; }
        public List<DiffRegion> Right { get; set; }
    }

    public class InsideLineRegionsPair
    {
        public List<InsideLineRegion> Left { get; set; }
        public List<InsideLineRegion> Right { get; set; }
    }

    /// <summary>
    /// A region runs from InitialLine to EndLine and carries both a fill color and a border color.
    /// </summary>
    public class DiffRegion
    {
        public int InitialLine { get; set; }
        public int EndLine { get; set; }

        public RgbColor Color { get; set; }
        public RgbColor BorderColor { get; set; }
    }
}
