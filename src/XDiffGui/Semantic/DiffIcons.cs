/*
 * Turns a semantic diff result into the icons shown beside declarations in the left and right text
 * panes. DiffIconsCalculator runs a DiffIconsGenerator through deleted, top-level added, moved and
 * modified differences, and each pass appends DiffIcon entries to a shared DiffIcons holder. Moved
 * and modified differences are first split into in-file and out-of-file lists. The moved passes
 * run before the modified passes, and a modified declaration that also moved is skipped, so it
 * gets a single icon with the Changed flag added. Each icon holds its type flags, where to draw
 * it, the declaration's line span, the declarations on both sides and optional conflict details.
 */
using System.Collections.Generic;

using Codice.CM.SemanticMerge;
using Codice.CM.Client.Differences.Graphic;
using Codice.Tree;

namespace XDiffGui.Semantic
{
    /// <summary>
    /// Line and column at which a diff icon is drawn, as computed by
    /// DiffIconsGenerator.GetIconPosition.
    /// </summary>
    public class IconPosition
    {
        public int Line { get; private set; }
        public int Column { get; private set; }

        public IconPosition(int line, int column)
        {
            Line = line;
            Column = column;
        }
    }

    /// <summary>
    /// Line span of a declaration. StartLine and EndLine are copied from the declaration's
    /// LocationSpan.
    /// </summary>
    public class DeclarationRange {
        public int StartLine { get; private set; }

        public int EndLine { get; private set; }

        /// <summary>
        /// End minus start, so the end line is not counted: a span from 10 to 14 gives 4.
        /// </summary>
        public int Length { get { return EndLine - StartLine; } }

        public DeclarationRange(int startLine, int endLine)
        {
            StartLine = startLine;
            EndLine = endLine;
        }
    }

    /// <summary>
    /// One icon on one side of the diff, filled in by DiffIconsGenerator. Only the fields relevant
    /// to the icon's kind are set, and the rest keep their defaults.
    /// </summary>
    public class DiffIcon
    {
        public DiffIconType IconType { get; set; }
        public IconPosition IconPosition { get; set; }
        public DeclarationRange DeclarationRange { get; set; }

        public Declaration BaseDeclaration { get; set; }
        public Declaration Declaration { get; set; }

        /// <summary>
        /// Set only for out-of-file moves. TargetBaseDeclaration is used when the base declaration
        /// lives in another file, and TargetDeclaration when the new declaration does.
        /// </summary>
        public Declaration TargetBaseDeclaration { get; set; }
        public Declaration TargetDeclaration { get; set; }

        /// <summary>
        /// For in-file moves, this is the span of the same declaration on the opposite side, so the
        /// view can link the two icons.
        /// </summary>
        public int TargetStartLine { get; set; }
        public int TargetEndLine { get; set; }
        /// <summary>
        /// Null when the generator was built without a conflict calculator, as in
        /// DiffIconsCalculator.
        /// </summary>
        public DiffIconConflictInfo ConflictInfo { get; set; }
    }

    public class DiffIconConflictInfo
    {
        public List<DiffIconConflictActionInfo> Actions { get; set; }
        public ArgbColor StatusColor { get; set; }
    }

    public class DiffIconConflictActionInfo
    {
        public string HeaderText { get; set; }
        public Conflict Conflict { get; set; }
        public bool IsSeparator { get; set; }
        /// <summary>
        /// Builds an entry that only marks a divider between actions. Its HeaderText and Conflict
        /// stay null.
        /// </summary>
        public static DiffIconConflictActionInfo GetSeparator()
        {
            return new DiffIconConflictActionInfo { IsSeparator = true };
        }
    }

    /// <summary>
    /// Icons for the left (base) pane and the right pane. Both lists start empty and every
    /// generator method appends to them.
    /// </summary>
    public class DiffIcons
    {
        public List<DiffIcon> Left { get; set; }
        public List<DiffIcon> Right { get; set; }

        public DiffIcons()
        {
            Left = new List<DiffIcon>();
            Right = new List<DiffIcon>();
        }
    }

    public class DiffIconsGenerator
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used, which makes GetConflictInfo
        /// return null for every icon.
        /// </summary>
        IDiffIconConflictInfoCalculator mConflictInfoCalculator;

        public DiffIconsGenerator()
        {
        }

        public DiffIconsGenerator(IDiffIconConflictInfoCalculator conflictInfoCalculator)
        {
            mConflictInfoCalculator = conflictInfoCalculator;
        }

        /// <summary>
        /// Deleted declarations exist only on the base side, so each one adds a single icon to the
        /// Left list.
        /// </summary>
        public void GenerateDiffIconsForDeleted(DiffIcons diffIcons, List<Difference> differences)
        {
            foreach (Difference diff in differences)
            {
                diffIcons.Left.Add(
                    new DiffIcon
                    {
                        IconType = DiffIconType.Deleted,
                        IconPosition = GetIconPosition(diff.Declaration),
                        DeclarationRange = new DeclarationRange(diff.Declaration.LocationSpan.StartLine, diff.Declaration.LocationSpan.EndLine),
                        ConflictInfo = GetConflictInfo(diff)
                    });
            }
        }

        /// <summary>
        /// Added declarations exist only on the new side, so each one goes to the Right list.
        /// </summary>
        public void GenerateDiffIconsForAdded(DiffIcons diffIcons, List<Difference> differences)
        {
            foreach (Difference diff in differences)
            {
                diffIcons.Right.Add(
                    new DiffIcon
                    {
                        IconType = DiffIconType.Added,
                        IconPosition = GetIconPosition(diff.Declaration),
                        DeclarationRange = new DeclarationRange(diff.Declaration.LocationSpan.StartLine, diff.Declaration.LocationSpan.EndLine),
                        ConflictInfo = GetConflictInfo(diff)
                    });
            }
        }

        /// <summary>
        /// Each entry must be a DiffMoved, because the foreach casts every item and a different
        /// type throws InvalidCastException. Every in-file move gets two icons, one per pane, and
        /// they share the same conflict info object.
        /// </summary>
        public void GenerateDiffIconsForMoved(
            DiffIcons diffIcons,
            List<Difference> moved,
            List<Difference> changed)
        {
            foreach (DiffMoved diff in moved)
            {
                // Computed once so the left and right icons refer to the same conflict data.
                DiffIconConflictInfo conflictInfo = GetConflictInfo(diff);

                // The left icon sits on the base declaration, and its target lines point to where
                // the declaration now is on the right.
                DiffIcon leftIcon = new DiffIcon
                    {
                        IconType =
                            GetDiffIconMovedType(diff.MovedType),
                        IconPosition = GetIconPosition(diff.BaseDeclaration),
                        DeclarationRange =
                            new DeclarationRange(diff.BaseDeclaration.LocationSpan.StartLine, diff.BaseDeclaration.LocationSpan.EndLine),
                        TargetStartLine = diff.Declaration.LocationSpan.StartLine,
                        TargetEndLine = diff.Declaration.LocationSpan.EndLine,
                        BaseDeclaration = diff.BaseDeclaration,
                        Declaration = diff.Declaration,
                        ConflictInfo = conflictInfo
                    };

                // Mirror of the left icon: it is placed on the new declaration, and its target
                // lines point back to the base span.
                DiffIcon rightIcon = new DiffIcon
                    {
                        IconType =
                            GetDiffIconMovedType(diff.MovedType),
                        IconPosition = GetIconPosition(diff.Declaration),
                        DeclarationRange =
                            new DeclarationRange(diff.Declaration.LocationSpan.StartLine, diff.Declaration.LocationSpan.EndLine),
                        TargetStartLine = diff.BaseDeclaration.LocationSpan.StartLine,
                        TargetEndLine = diff.BaseDeclaration.LocationSpan.EndLine,
                        BaseDeclaration = diff.BaseDeclaration,
                        Declaration = diff.Declaration,
                        ConflictInfo = conflictInfo
                    };

                // A declaration that moved and also changed keeps its Moved or Renamed flag and
                // gains Changed, for example Moved | Changed. This is also why
                // GenerateDiffIconsForModified skips it.
                if(SemanticDiffCalculatorHelper.ContainsDifferenceForDeclaration(changed, diff.Declaration.Id))
                {
                    leftIcon.IconType |= DiffIconType.Changed;
                    rightIcon.IconType |= DiffIconType.Changed;
                }

                diffIcons.Left.Add(leftIcon);
                diffIcons.Right.Add(rightIcon);
            }
        }

        /// <summary>
        /// Pass the same moved list used for GenerateDiffIconsForMoved, so declarations already
        /// flagged there are not given a second Changed icon.
        /// </summary>
        public void GenerateDiffIconsForModified(
            DiffIcons diffIcons,
            List<Difference> modified,
            List<Difference> moved)
        {
            foreach (DiffChanged diff in modified)
            {
                // Skipped because the moved pass already added Changed to this declaration's
                // icons.
                if (SemanticDiffCalculatorHelper.ContainsDifferenceForDeclaration(moved, diff.Declaration.Id))
                    continue;

                DiffIconConflictInfo conflictInfo = GetConflictInfo(diff);

                diffIcons.Left.Add(
                    new DiffIcon
                    {
                        IconType = DiffIconType.Changed,
                        IconPosition = GetIconPosition(diff.BaseDeclaration),
                        DeclarationRange = new DeclarationRange(diff.BaseDeclaration.LocationSpan.StartLine,
                                                                diff.BaseDeclaration.LocationSpan.EndLine),
                        BaseDeclaration = diff.BaseDeclaration,
                        Declaration = diff.Declaration,
                        ConflictInfo = conflictInfo
                    });

                diffIcons.Right.Add(
                    new DiffIcon
                    {
                        IconType = DiffIconType.Changed,
                        IconPosition = GetIconPosition(diff.Declaration),
                        DeclarationRange = new DeclarationRange(diff.Declaration.LocationSpan.StartLine,
                                                                diff.Declaration.LocationSpan.EndLine),
                        BaseDeclaration = diff.BaseDeclaration,
                        Declaration = diff.Declaration,
                        ConflictInfo = conflictInfo
                    });
            }
        }

        /// <summary>
        /// Out-of-file moves only have the declaration in this file on one side, so each entry adds
        /// a single icon. The pane is picked by comparing the base declaration's file with
        /// fileIdentifier.
        /// </summary>
        public void GenerateDiffIconsForMovedOutOfFile(
            DiffIcons diffIcons,
            List<Difference> moved,
            List<Difference> changed,
            string fileIdentifier)
        {
            foreach (DiffMoved diff in moved)
            {
                DiffIconConflictInfo conflictInfo = GetConflictInfo(diff);

                // The base declaration belongs to another file, so only the new declaration can be
                // shown here, on the right pane.
                if (diff.BaseDeclaration.FileIdentifier != fileIdentifier)
                {
                    DiffIcon rightIcon = new DiffIcon
                    {
                        IconType = GetDiffIconMovedType(diff.MovedType),
                        IconPosition = GetIconPosition(diff.Declaration),
                        DeclarationRange =
                            new DeclarationRange(diff.Declaration.LocationSpan.StartLine,
                                                 diff.Declaration.LocationSpan.EndLine),
                        TargetBaseDeclaration = diff.BaseDeclaration,
                        BaseDeclaration = diff.BaseDeclaration,
                        Declaration = diff.Declaration,
                        ConflictInfo = conflictInfo
                    };

                    if(SemanticDiffCalculatorHelper.ContainsDifferenceForDeclaration(changed, diff.Declaration.Id))
                        rightIcon.IconType |= DiffIconType.Changed;

                    diffIcons.Right.Add(rightIcon);
                }
                else
                {
                    // The base declaration is in this file, so the icon goes on the left pane and
                    // TargetDeclaration records where the declaration went.
                    DiffIcon leftIcon = new DiffIcon
                    {
                        IconType = GetDiffIconMovedType(diff.MovedType),
                        IconPosition = GetIconPosition(diff.BaseDeclaration),
                        DeclarationRange =
                            new DeclarationRange(diff.BaseDeclaration.LocationSpan.StartLine,
                                                 diff.BaseDeclaration.LocationSpan.EndLine),
                        TargetDeclaration = diff.Declaration,
                        BaseDeclaration = diff.BaseDeclaration,
                        Declaration = diff.Declaration,
                        ConflictInfo = conflictInfo
                    };

                    if(SemanticDiffCalculatorHelper.ContainsDifferenceForDeclaration(changed, diff.Declaration.Id))
                        leftIcon.IconType |= DiffIconType.Changed;

                    diffIcons.Left.Add(leftIcon);
                }
            }
        }

        /// <summary>
        /// Same single-icon, pane-picking rule as GenerateDiffIconsForMovedOutOfFile, with a plain
        /// Changed type. Declarations in the out-of-file moved list are skipped, because the moved
        /// pass already flagged them.
        /// </summary>
        public void GenerateDiffIconsForModifiedOutOfFile(
            DiffIcons diffIcons,
            List<Difference> modified,
            List<Difference> moved,
            string fileIdentifier)
        {
            foreach (DiffChanged diff in modified)
            {
                if (SemanticDiffCalculatorHelper.ContainsDifferenceForDeclaration(moved, diff.Declaration.Id))
                    continue;

                DiffIconConflictInfo conflictInfo = GetConflictInfo(diff);

                if (diff.BaseDeclaration.FileIdentifier != fileIdentifier)
                {
                    DiffIcon rightIcon = new DiffIcon
                    {
                        IconType = DiffIconType.Changed,
                        IconPosition = GetIconPosition(diff.Declaration),
                        DeclarationRange = new DeclarationRange(diff.Declaration.LocationSpan.StartLine,
                                                                diff.Declaration.LocationSpan.EndLine),
                        BaseDeclaration = diff.BaseDeclaration,
                        Declaration = diff.Declaration,
                        ConflictInfo = conflictInfo
                    };

                    diffIcons.Right.Add(rightIcon);
                }
                else
                {
                    DiffIcon leftIcon = new DiffIcon
                    {
                        IconType = DiffIconType.Changed,
                        IconPosition = GetIconPosition(diff.BaseDeclaration),
                        DeclarationRange = new DeclarationRange(diff.BaseDeclaration.LocationSpan.StartLine,
                                                                diff.BaseDeclaration.LocationSpan.EndLine),
                        BaseDeclaration = diff.BaseDeclaration,
                        Declaration = diff.Declaration,
                        ConflictInfo = conflictInfo
                    };

                    diffIcons.Left.Add(leftIcon);
                }
            }
        }

        public static IconPosition GetIconPosition(Declaration declaration)
        {
            List<string> lines = TextComparer.GetLines(declaration.GetText(),
                                                       CompareOptions.None);

            int firstNotEmptyLine = 0;

            // Skips leading whitespace-only lines, such as blank lines or a trailing newline
            // carried into the declaration's text.
            while (firstNotEmptyLine < lines.Count && string.IsNullOrWhiteSpace(lines[firstNotEmptyLine]))
                firstNotEmptyLine++;

            int line = declaration.LocationSpan.StartLine + firstNotEmptyLine;
            int column = 0;

            // If every line is blank, firstNotEmptyLine equals the line count, and the column
            // stays 0 while the line points past the blank lines.
            if (lines.Count > firstNotEmptyLine)
                column = lines[firstNotEmptyLine].Length - lines[firstNotEmptyLine].TrimStart().Length;

            return new IconPosition(line, column);
        }

        /// <summary>
        /// Maps move kinds onto icon flags. A position or parent change gives Moved, a rename gives
        /// Renamed, both give Moved | Renamed, and anything else gives None.
        /// </summary>
        public static DiffIconType GetDiffIconMovedType(MovedType movedType)
        {
            DiffIconType retType = DiffIconType.None;

            if (MovedTypesOperator.ContainsAny(movedType,
                MovedType.PositionChanged | MovedType.ParentChanged))
                    retType |= DiffIconType.Moved;
            if (MovedTypesOperator.ContainsAny(movedType, MovedType.Renamed))
                    retType |= DiffIconType.Renamed;

            return retType;
        }

        DiffIconConflictInfo GetConflictInfo(Difference diff)
        {
            if (mConflictInfoCalculator == null)
                return null;

            return mConflictInfoCalculator.GetConflictInfo(diff);
        }
    }

    /// <summary>
    /// Entry point that builds all icons for one file. It uses a generator without a conflict
    /// calculator, so no icon carries ConflictInfo.
    /// </summary>
    public static class DiffIconsCalculator
    {
        public static DiffIcons CalculateDiffIcons(DiffResult differences, string fileIdentifier)
        {
            DiffIcons ret = new DiffIcons();

            DiffIconsGenerator diffIconGenerator = new DiffIconsGenerator();

            diffIconGenerator.GenerateDiffIconsForDeleted(ret, differences.Deleted);
            // Only top-level added declarations get icons. Nested ones are filtered out by the
            // helper.
            diffIconGenerator.GenerateDiffIconsForAdded(ret, SemanticDiffCalculatorHelper.GetTopLevelAdded(differences.Added));

            List<Difference> moved;
            List<Difference> movedOutOfFile;

            // Splits moves into those within this file and those whose other side is in another
            // file. Modified differences are split the same way below.
            SemanticDiffCalculatorHelper.GetMovedDifferences(differences.Moved, out moved, out movedOutOfFile);

            List<Difference> modified;
            List<Difference> modifiedOutOfFile;

            SemanticDiffCalculatorHelper.GetMovedDifferences(differences.Modified, out modified, out modifiedOutOfFile);

            // The moved passes must run before the modified ones. They receive the modified lists
            // so they can add the Changed flag, and the modified passes then skip those
            // declarations.
            diffIconGenerator.GenerateDiffIconsForMoved(ret, moved, modified);
            diffIconGenerator.GenerateDiffIconsForMovedOutOfFile(ret, movedOutOfFile, modifiedOutOfFile, fileIdentifier);

            diffIconGenerator.GenerateDiffIconsForModified(ret, modified, moved);
            diffIconGenerator.GenerateDiffIconsForModifiedOutOfFile(
                ret, modifiedOutOfFile, movedOutOfFile, fileIdentifier);

            return ret;
        }
    }
}
