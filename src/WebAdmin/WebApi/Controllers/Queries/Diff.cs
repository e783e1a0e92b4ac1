/*
 * Turns two files on disk into a TextDiffModel for display. The internal Get fills in fixed
 * defaults and passes them to the private Get. The private Get asks GetDiffDrawingInfo for drawing
 * info and converts it with TextDiffModelAdapter, or returns an empty model when nothing comes
 * back. GetDiffDrawingInfo reads both files in full and normally produces a text diff. It tries a
 * semantic diff only when one is asked for and the right file's extension maps to a known
 * language. If the semantic diff returns null or throws, it falls back to the text diff.
 */
using System.IO;
using System.Text;

using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Graphic;
using Codice.CM.SemanticMerge;
using static Codice.CM.SemanticMerge.TextComparer;
using Codice.LogWrapper;
using Codice.Tree;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal static class Diff
    {
        /// <summary>
        /// Defaults used here: end-of-line whitespace is ignored, moved-code detection uses a fresh
        /// MovedDetectionOptionsInfo, text settings are built from 4 and false, and the left and
        /// right boxes get the default base and source colours.
        /// </summary>
        internal static TextDiffModel Get(string leftFile, string rightFile, bool isSemantic)
        {
            return Get(
                leftFile, rightFile, isSemantic,
                ComparisonMethodTypes.IgnoreEolWhiteSpaces,
                new MovedDetectionOptionsInfo(),
                new Settings(4, false),
                DiffMergeDefaultColors.DEFAULT_BASE_COLOR,
                DiffMergeDefaultColors.DEFAULT_SOURCE_COLOR);
        }

        /// <summary>
        /// Every nested object and both line lists are created, so a caller reading
        /// DrawingInfo.Left or LineMapping.SourceEditor finds empty values rather than null.
        /// DiffQuery also returns this when it cannot get a file.
        /// </summary>
        internal static TextDiffModel GetEmptyTextDiffModel()
        {
            TextDiffModel textDiffModel = new TextDiffModel();
            textDiffModel.DrawingInfo = new DrawingInfo();
            textDiffModel.DrawingInfo.Left = new TextBoxDrawingInfo();
            textDiffModel.DrawingInfo.Right = new TextBoxDrawingInfo();
            textDiffModel.LineMapping = new LineMapping();
            textDiffModel.LineMapping.SourceEditor = new System.Collections.Generic.List<int>();
            textDiffModel.LineMapping.DestinationEditor = new System.Collections.Generic.List<int>();
            return textDiffModel;
        }

        static TextDiffModel Get(
            string leftFile,
            string rightFile,
            bool isSemantic,
            ComparisonMethodTypes comparisonMethod,
            MovedDetectionOptionsInfo movedDetectionOptions,
            Settings textSettings,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            DiffDrawingInfo diffDrawingInfo = GetDiffDrawingInfo(
                leftFile, rightFile, isSemantic,
                comparisonMethod, movedDetectionOptions, textSettings,
                leftTextBoxColor, rightTextBoxColor);

            // A null result from either diff engine becomes the empty model instead of reaching
            // the adapter.
            if (diffDrawingInfo == null)
            {
                return GetEmptyTextDiffModel();
            }

            return TextDiffModelAdapter.Get(diffDrawingInfo);
        }

        static DiffDrawingInfo GetDiffDrawingInfo(
            string leftFile,
            string rightFile,
            bool isSemantic,
            ComparisonMethodTypes comparisonMethod,
            MovedDetectionOptionsInfo movedDetectionOptions,
            Settings textSettings,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            // Both files are read before the mode is chosen, so a read failure escapes this method
            // in either mode. The try block below covers only the semantic call.
            DiffContent leftTextContent = GetDiffContentFromFile(leftFile);
            DiffContent rightTextContent = GetDiffContentFromFile(rightFile);

            if (!isSemantic)
            {
                return TextBasedDiff.Get(
                    leftTextContent, rightTextContent,
                    comparisonMethod, movedDetectionOptions,
                    leftTextBoxColor, rightTextBoxColor);
            }

            // Only the right file's extension picks the language. The left file's name is never
            // consulted, and the extension is also handed on to SemanticDiff.
            string extension = Path.GetExtension(rightFile);

            Language lang = LanguageGetter.GetLanguage(extension);

            if (lang == Language.Unknown)
            {
                return TextBasedDiff.Get(
                    leftTextContent, rightTextContent,
                    comparisonMethod, movedDetectionOptions,
                    leftTextBoxColor, rightTextBoxColor);
            }

            // An exception from the semantic engine is logged and turned into a text diff. An
            // exception from the fallback text diff inside the catch still propagates.
            try
            {
                DiffDrawingInfo drawingInfo = SemanticDiff.Get(
                    leftTextContent, rightTextContent,
                    lang, extension, comparisonMethod,
                    textSettings, leftTextBoxColor, rightTextBoxColor);

                if (drawingInfo != null)
                {
                    return drawingInfo;
                }

                // If a semantic diff is not possible for any reason, fallback to a normal diff
                return TextBasedDiff.Get(
                    leftTextContent, rightTextContent,
                    comparisonMethod, movedDetectionOptions,
                    leftTextBoxColor, rightTextBoxColor);
            }
            catch (System.Exception ex)
            {
                // Only the message goes to the error level. The stack trace is written separately
                // at debug level.
                mLog.ErrorFormat(
                    "Semantic differences couldn't be calculated: {0}", ex.Message);

                mLog.DebugFormat("StackTrace:{0}{1}",
                    System.Environment.NewLine, ex.StackTrace);

                // If there is an unexpected exception, fallback to a normal diff
                return TextBasedDiff.Get(
                    leftTextContent, rightTextContent,
                    comparisonMethod, movedDetectionOptions,
                    leftTextBoxColor, rightTextBoxColor);
            }
        }

        static DiffContent GetDiffContentFromFile(string file)
        {
            return DiffContent.Build(ReadFile(file));
        }

        /// <summary>
        /// With no encoding given, as in every call here, Encoding.Default is used. The whole file
        /// is held in memory as one string.
        /// </summary>
        static string ReadFile(string fileName, Encoding encoding = null)
        {
            using (StreamReader reader = new StreamReader(
                fileName, encoding != null ? encoding : Encoding.Default))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// One shared logger named "webui" for all static methods in this class.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("webui");
    }
}
