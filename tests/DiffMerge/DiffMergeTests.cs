/*
 * Runs the client's text 3-way merge, line diff with move detection, and semantic diff and merge
 * on contributor files written to a temporary folder. xUnit builds a new instance for each test,
 * so every test gets its own folder, which Dispose deletes afterwards. Write, SemanticMerge and
 * AssertTextMergeConflicts place the base, source and destination files and the results in that
 * folder. The semantic merge tests first prove that a plain text merge of the same inputs
 * conflicts, so their passing result shows the language-aware merge did the work.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;

using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Graphic;
using Codice.CM.Client.Differences.Merge;
using Codice.CM.SemanticMerge;
using Codice.Tree;
using XDiffGui.Semantic;

using Xunit;

namespace Tests.DiffMerge
{
    /// <summary>
    /// Text diff, 3-way merge and semantic diff and merge, driven the way the server's merge-to
    /// and the web admin's diff drive them.
    /// </summary>
    public class DiffMergeTests : IDisposable
    {
        public DiffMergeTests()
        {
            // The GUID in "N" form (32 hex digits, no dashes) keeps the folders of concurrent test
            // instances apart.
            mDir = Path.Combine(Path.GetTempPath(), "diffmerge-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(mDir);
        }

        public void Dispose()
        {
            // Recursive, so the contributors and any merge result go with the folder.
            Directory.Delete(mDir, true);
        }

        [Fact]
        public void TextMergeTakesChangesFromBothSides()
        {
            string result = Path.Combine(mDir, "result.txt");

            bool merged = Automatic3WayMerge.Merge(
                Write("base.txt", "a\nb\nc\nd\ne\nf\n"),
                Write("src.txt", "a\nB\nc\nd\ne\nf\n"),
                Write("dst.txt", "a\nb\nc\nd\nE\nf\n"),
                result, ComparisonMethodTypes.IgnoreEol);

            Assert.True(merged);
            Assert.Equal("a\nB\nc\nd\nE\nf\n", File.ReadAllText(result));
        }

        [Fact]
        public void TextMergeStopsOnConflict()
        {
            string result = Path.Combine(mDir, "result.txt");

            bool merged = Automatic3WayMerge.Merge(
                Write("base.txt", "a\nb\nc\n"),
                Write("src.txt", "a\nsource\nc\n"),
                Write("dst.txt", "a\ndestination\nc\n"),
                result, ComparisonMethodTypes.IgnoreEol);

            // Both sides rewrite the same line b differently, so Merge returns false and writes no
            // result file at all.
            Assert.False(merged);
            Assert.False(File.Exists(result));
        }

        [Fact]
        public void LineDiffFindsMovedBlock()
        {
            string block = "moved one\nmoved two\nmoved three\n";
            string rest = "a\nb\nc\nd\ne\n";
            DiffComparableContent left = new DiffComparableContent(
                DiffContent.Build("first\n" + block + rest), ComparisonMethodTypes.IgnoreEol);
            DiffComparableContent right = new DiffComparableContent(
                DiffContent.Build("first\n" + rest + block), ComparisonMethodTypes.IgnoreEol);

            DiffCollection diffs = TextDiffInfoCalculator.CalculateDifferences(
                left, right, ComparisonMethodTypes.IgnoreEol);
            ArrayList blocks = TextDiffInfoCalculator.GenerateDifferencesBlock(diffs);

            // The three-line block sits after "first" on the left and after the five lines a to e
            // on the right, so it is expected to be reported as one move.
            IList moves = FileDiff.GetMoveInfo(blocks, ComparisonMethodTypes.IgnoreEol, 0.2, 3);

            MoveBlock move = Assert.IsType<MoveBlock>(Assert.Single(moves.Cast<object>()));
            Assert.Equal(2, move.BaseRange.StartLine);
            Assert.Equal(4, move.BaseRange.EndLine);
            Assert.Equal(7, move.CompareRange.StartLine);
            Assert.Equal(9, move.CompareRange.EndLine);
        }

        [Fact]
        public void SemanticMergeOfCSharpEditsToTwoMethods()
        {
            // Both methods share one line, so the two edits hit the same text line and a text
            // merge conflicts, while a semantic merge treats them as separate declarations.
            string baseCode = "class C\n{\n    int A() { return 1; } int B() { return 2; }\n}\n";
            string srcCode = "class C\n{\n    int A() { return 10; } int B() { return 2; }\n}\n";
            string dstCode = "class C\n{\n    int A() { return 1; } int B() { return 20; }\n}\n";

            AssertTextMergeConflicts(".cs", baseCode, srcCode, dstCode);

            Assert.Equal(
                "class C\n{\n    int A() { return 10; } int B() { return 20; }\n}\n",
                SemanticMerge(".cs", Language.CSharp, baseCode, srcCode, dstCode));
        }

        [Fact]
        public void SemanticMergeOfCEditsToTwoFunctions()
        {
            // Same case as the C# test, with both functions on the one line and no enclosing
            // class.
            string baseCode = "int a(void) { return 1; } int b(void) { return 2; }\n";
            string srcCode = "int a(void) { return 10; } int b(void) { return 2; }\n";
            string dstCode = "int a(void) { return 1; } int b(void) { return 20; }\n";

            AssertTextMergeConflicts(".c", baseCode, srcCode, dstCode);

            Assert.Equal(
                "int a(void) { return 10; } int b(void) { return 20; }\n",
                SemanticMerge(".c", Language.C, baseCode, srcCode, dstCode));
        }

        [Fact]
        public void SemanticMergeLeavesSameMethodChangedTwiceToTheUser()
        {
            string baseCode = "class C\n{\n    int A() { return 1; }\n}\n";

            // baseCode holds a single "1", so the sides set the same method's return value to 2
            // and to 3, and the merge returns false.
            Assert.False(AutomaticSemanticMerge.Merge(
                Write("base.cs", baseCode),
                Write("src.cs", baseCode.Replace("1", "2")),
                Write("dst.cs", baseCode.Replace("1", "3")),
                Path.Combine(mDir, "result.cs"), Language.CSharp,
                ComparisonMethodTypes.IgnoreEol, new TextComparer.Settings(4, true)));
        }

        [Fact]
        public void SemanticMergeThrowsWhenAContributorDoesNotParse()
        {
            string baseCode = "class C\n{\n    int A() { return 1; }\n}\n";

            // The source lacks the closing parenthesis and braces; any exception type is accepted.
            Assert.ThrowsAny<Exception>(() => AutomaticSemanticMerge.Merge(
                Write("base.cs", baseCode),
                Write("src.cs", "class C\n{\n    int A( { return 1; \n"),
                Write("dst.cs", baseCode),
                Path.Combine(mDir, "result.cs"), Language.CSharp,
                ComparisonMethodTypes.IgnoreEol, new TextComparer.Settings(4, true)));
        }

        [Fact]
        public void SemanticDiffFindsRenamedMethod()
        {
            // Only the method name differs, so the single difference expected is a move of kind
            // Renamed between the old and new identifiers.
            SemanticDiffInfo info = SemanticDiffInfoCalculator.CalculateDifferences(
                "class C\n{\n    int Old() { return 1; }\n}\n",
                "class C\n{\n    int New() { return 1; }\n}\n",
                new LanguageInfo(Language.CSharp, ".cs"),
                new TextComparer.Settings(4, true));

            DiffMoved renamed = Assert.IsType<DiffMoved>(Assert.Single(info.DiffResult.Differences));
            Assert.Equal(MovedType.Renamed, renamed.MovedType);
            Assert.Equal("Old", renamed.BaseDeclaration.Identifier);
            Assert.Equal("New", renamed.Declaration.Identifier);
        }

        [Fact]
        public void SemanticDiffParsesFileScopedNamespaceAndTopLevelStatements()
        {
            // One pass with a file-scoped namespace and one with a top-level statement before the
            // class; each must parse and still give the rename.
            foreach (string head in new string[] { "namespace N;\n\n", "System.Console.WriteLine(1);\n\n" })
            {
                SemanticDiffInfo info = SemanticDiffInfoCalculator.CalculateDifferences(
                    head + "class C\n{\n    int Old() { return 1; }\n}\n",
                    head + "class C\n{\n    int New() { return 1; }\n}\n",
                    new LanguageInfo(Language.CSharp, ".cs"),
                    new TextComparer.Settings(4, true));

                DiffMoved renamed = Assert.IsType<DiffMoved>(Assert.Single(info.DiffResult.Differences));
                Assert.Equal("New", renamed.Declaration.Identifier);
            }
        }

        [Fact]
        public void SemanticMergeDropsEqualMoveAfterConflictedMove()
        {
            // b leaves class B open, so each contributor closes it after appending any moved
            // methods.
            string b = "class B\n{\n    int K() { return 0; }\n";
            string m1 = "    int M1() { return 1; }\n";
            string m2 = "    int M2() { return 2; }\n";
            string m3 = "    int M3() { return 3; }\n";
            string m4 = "    int M4() { return 4; }\n";

            // M1 is reordered on one side and moved to B on the other; both sides move M3 to B.
            SemanticMergeSource mergeSource = new SemanticMergeSource(
                AutomaticSemanticMerge.BuildContributors(
                    Write("base.cs", "class A\n{\n" + m1 + m2 + m3 + m4 + "}\n" + b + "}\n"),
                    Write("src.cs", "class A\n{\n" + m2 + m4 + m1 + "}\n" + b + m3 + "}\n"),
                    Write("dst.cs", "class A\n{\n" + m2 + m4 + "}\n" + b + m3 + m1 + "}\n")),
                SemanticParserCache.GetSemanticParser(new LanguageInfo(Language.CSharp, ".cs")));

            SemanticMergeResult result = AutomaticSemanticMerge.CalculateMerge(
                mergeSource, true, new TextComparer.Settings(4, true),
                FormatterFactory.GetFormatter(Language.CSharp));

            // Only M1 is listed; M3, moved to B in the same way on both sides, must not appear
            // among the divergent moves.
            Conflict conflict = Assert.Single(result.DivergentMoved);
            Assert.Equal("M1", conflict.SrcDiff.Declaration.Identifier);
        }

        [Fact]
        public void SemanticDiffKeepsFileChangeAfterManualUnmatch()
        {
            IParser parser = SemanticParserCache.GetSemanticParser(new LanguageInfo(Language.CSharp, ".cs"));
            // The right side also gains a trailing comment, a change that belongs to the file
            // declaration itself and not to the renamed method.
            DiffTree diffTree = new DiffTree(
                parser.Parse("class C\n{\n    int Old() { return 1; }\n}\n"),
                parser.Parse("class C\n{\n    int New() { return 1; }\n}\n// end\n"),
                new TextComparer.Settings(4, true), FormatterFactory.GetFormatter(Language.CSharp));
            // Differences are only filled in by Diff, which must run before they are read or
            // ManualUnmatch is called.
            diffTree.Diff();

            DiffMoved renamed = Assert.IsType<DiffMoved>(Assert.Single(
                diffTree.Differences.Differences, d => d is DiffMoved));
            // Undoing the pairing of Old and New must leave the file-level modification from the
            // trailing comment in the Modified list.
            diffTree.ManualUnmatch(renamed.BaseDeclaration, renamed.Declaration, renamed.ParentId);

            Assert.Single(diffTree.Differences.Modified, d => d.Declaration is FileDeclaration);
        }

        void AssertTextMergeConflicts(string extension, string baseCode, string srcCode, string dstCode)
        {
            // The result goes to text-result plus the extension, so it never clashes with the
            // result file SemanticMerge writes in the same test.
            Assert.False(Automatic3WayMerge.Merge(
                Write("base" + extension, baseCode),
                Write("src" + extension, srcCode),
                Write("dst" + extension, dstCode),
                Path.Combine(mDir, "text-result" + extension),
                ComparisonMethodTypes.IgnoreEol));
        }

        /// <summary>
        /// Asserts that the semantic merge succeeds and returns the merged text read back from the
        /// result file.
        /// </summary>
        string SemanticMerge(
            string extension, Language language, string baseCode, string srcCode, string dstCode)
        {
            string result = Path.Combine(mDir, "result" + extension);

            Assert.True(AutomaticSemanticMerge.Merge(
                Write("base" + extension, baseCode),
                Write("src" + extension, srcCode),
                Write("dst" + extension, dstCode),
                result, language,
                ComparisonMethodTypes.IgnoreEol, new TextComparer.Settings(4, true)));

            return File.ReadAllText(result);
        }

        /// <summary>
        /// File.WriteAllText overwrites an existing file, so a test can write base, src and dst
        /// again, as the semantic tests do after the text merge check.
        /// </summary>
        string Write(string name, string content)
        {
            string path = Path.Combine(mDir, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Created by the constructor and removed with everything in it by Dispose; each test
        /// instance has its own.
        /// </summary>
        readonly string mDir;
    }
}
