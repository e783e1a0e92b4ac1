/*
 * Converts a DiffDrawingInfo into the web API data contracts: diff and in-line regions for each
 * side, the line mapping, move regions and, when present, semantic icons. Each helper copies one
 * level of the structure into a new contract object, and colors are copied channel by channel
 * through GetColor. Left and right are always passed through the same helper, so both sides come
 * out with the same shape.
 */
using System.Collections.Generic;

using Codice.CM.Client.Differences.Graphic;
using DataContracts = WebAdmin.WebApi.Models;
using XDiffGui.Semantic;

namespace WebAdmin.WebApi.Controllers.Queries
{
    static class TextDiffModelAdapter
    {
        /// <summary>
        /// Semantic info is optional; the other three parts are read from diffDrawingInfo without
        /// null checks.
        /// </summary>
        internal static DataContracts.TextDiffModel Get(DiffDrawingInfo diffDrawingInfo)
        {
            DataContracts.TextDiffModel textDiffModel = new DataContracts.TextDiffModel();
            textDiffModel.DrawingInfo = GetDrawingInfo(
                diffDrawingInfo.DiffRegions, diffDrawingInfo.InsideLineRegions);
            textDiffModel.LineMapping = GetLineMapping(diffDrawingInfo.Mapping);
            textDiffModel.MoveInfo = GetMoveInfo(diffDrawingInfo.MoveInfo);
            // The as cast yields null when DiffIcons is null or not a DiffIcons, and
            // GetSemanticInfo then returns null, leaving SemanticInfo empty.
            textDiffModel.SemanticInfo = GetSemanticInfo(
                diffDrawingInfo.DiffIcons as DiffIcons);
            return textDiffModel;
        }

        static DataContracts.DrawingInfo GetDrawingInfo(
            DiffRegions diffRegions,
            DiffInsideLineRegions insideLineRegions)
        {
            DataContracts.DrawingInfo drawingInfo = new DataContracts.DrawingInfo();
            drawingInfo.Left = GetTextBoxDrawingInfo(diffRegions.Left, insideLineRegions.Left);
            drawingInfo.Right = GetTextBoxDrawingInfo(diffRegions.Right, insideLineRegions.Right);
            return drawingInfo;
        }

        /// <summary>
        /// Left maps to SourceEditor and Right to DestinationEditor.
        /// </summary>
        static DataContracts.LineMapping GetLineMapping(VirtualLinesMapping mapping)
        {
            DataContracts.LineMapping lineMapping = new DataContracts.LineMapping();
            lineMapping.SourceEditor = mapping.Left;
            lineMapping.DestinationEditor = mapping.Right;
            return lineMapping;
        }

        static DataContracts.SemanticInfo GetSemanticInfo(DiffIcons diffIcons)
        {
            if (diffIcons == null)
                return null;

            DataContracts.SemanticInfo semanticInfo = new DataContracts.SemanticInfo();
            semanticInfo.Left = GetIcons(diffIcons.Left);
            semanticInfo.Right = GetIcons(diffIcons.Right);
            return semanticInfo;
        }

        /// <summary>
        /// Move regions and their diff regions share the DiffRegions shape, so both go through
        /// GetRegionsPair.
        /// </summary>
        static DataContracts.MoveInfo GetMoveInfo(MoveDrawingInfo moveInfo)
        {
            DataContracts.MoveInfo dataContractMoveInfo = new DataContracts.MoveInfo();
            dataContractMoveInfo.Regions = GetRegionsPair(moveInfo.Regions);
            dataContractMoveInfo.DiffRegions = GetRegionsPair(moveInfo.DiffRegions);
            dataContractMoveInfo.InsideLineRegions = GetInsideLineRegionsPair(
                moveInfo.InsideLineRegions);
            return dataContractMoveInfo;
        }

        static DataContracts.RegionsPair GetRegionsPair(DiffRegions regions)
        {
            DataContracts.RegionsPair pair = new DataContracts.RegionsPair();
            pair.Left = GetRegions(regions.Left);
            pair.Right = GetRegions(regions.Right);
            return pair;
        }

        static DataContracts.InsideLineRegionsPair GetInsideLineRegionsPair(
            DiffInsideLineRegions insideLineRegions)
        {
            DataContracts.InsideLineRegionsPair pair = 
                new DataContracts.InsideLineRegionsPair();
            pair.Left = GetInsideLineRegions(insideLineRegions.Left);
            pair.Right = GetInsideLineRegions(insideLineRegions.Right);
            return pair;
        }

        static DataContracts.TextBoxDrawingInfo GetTextBoxDrawingInfo(
            List<ColorTextRegion> regions,
            Dictionary<int, List<ColorInsideLineTextRegion>> insideLineRegions)
        {
            DataContracts.TextBoxDrawingInfo textBoxDrawingInfo = 
                new DataContracts.TextBoxDrawingInfo();
            textBoxDrawingInfo.DiffRegions = GetRegions(regions);
            textBoxDrawingInfo.InsideLineRegions = GetInsideLineRegions(insideLineRegions);
            return textBoxDrawingInfo;
        }

        /// <summary>
        /// Only the icon type name and the line of its position are kept; an empty icon list gives
        /// an empty, non-null list.
        /// </summary>
        static DataContracts.TextBoxSemanticInfo GetIcons(List<DiffIcon> icons)
        {
            DataContracts.TextBoxSemanticInfo textBoxSemanticInfo = 
                new DataContracts.TextBoxSemanticInfo();

            textBoxSemanticInfo.DiffIcons = new List<DataContracts.DiffIcon>();

            foreach (DiffIcon icon in icons)
            {
                textBoxSemanticInfo.DiffIcons.Add(new DataContracts.DiffIcon()
                {
                    DiffIconType = icon.IconType.ToString(),
                    Position = icon.IconPosition.Line,
                });
            }

            return textBoxSemanticInfo;
        }

        /// <summary>
        /// Each region keeps its line range and both colors; a null color stays null through
        /// GetColor.
        /// </summary>
        static List<DataContracts.DiffRegion> GetRegions(List<ColorTextRegion> regions)
        {
            List<DataContracts.DiffRegion> diffRegions = new List<DataContracts.DiffRegion>();

            foreach (ColorTextRegion region in regions)
            {
                diffRegions.Add(new DataContracts.DiffRegion()
                {
                    InitialLine = region.InitialLine,
                    EndLine = region.EndLine,
                    Color = GetColor(region.Color),
                    BorderColor = GetColor(region.BorderColor)
                });
            }

            return diffRegions;
        }

        /// <summary>
        /// Flattens the line-keyed dictionary into a list with one entry per line, in the
        /// dictionary's enumeration order.
        /// </summary>
        static List<DataContracts.InsideLineRegion> GetInsideLineRegions(
            Dictionary<int, List<ColorInsideLineTextRegion>> insideLineRegions)
        {
            List<DataContracts.InsideLineRegion> dataContractsInsideLineRegions = 
                new List<DataContracts.InsideLineRegion>();

            foreach (KeyValuePair<int, List<ColorInsideLineTextRegion>>
                     insideLineRegion in insideLineRegions)
            {
                dataContractsInsideLineRegions.Add(GetInsideLineRegion(insideLineRegion));
            }

            return dataContractsInsideLineRegions;
        }

        static DataContracts.InsideLineRegion GetInsideLineRegion(
            KeyValuePair<int, List<ColorInsideLineTextRegion>> insideLineRegion)
        {
            DataContracts.InsideLineRegion dataContractsInsideLineRegion =
                new DataContracts.InsideLineRegion()
                {
                    Line = insideLineRegion.Key,
                    Regions = new List<DataContracts.InsideLineTextRegion>()
                };

            foreach (ColorInsideLineTextRegion textRegion in insideLineRegion.Value)
            {
                dataContractsInsideLineRegion.Regions.Add(new DataContracts.InsideLineTextRegion()
                {
                    InitialColumn = textRegion.InitialColumn,
                    EndColumn = textRegion.EndColumn,
                    Color = GetColor(textRegion.Color)
                });
            }

            return dataContractsInsideLineRegion;
        }

        /// <summary>
        /// Alpha is copied along with red, green and blue.
        /// </summary>
        static DataContracts.RgbColor GetColor(ArgbColor color)
        {
            if (color == null)
                return null;

            DataContracts.RgbColor rgbColor = new DataContracts.RgbColor();
            rgbColor.A = color.A;
            rgbColor.R = color.R;
            rgbColor.G = color.G;
            rgbColor.B = color.B;
            return rgbColor;
        }
    }
}
