/*
 * Turns source text into a tree by handing it to an external parser process through temporary
 * files. Parse(code) and Parse(code, encoding) write the code to a temp file. The runner then
 * writes a descriptor file, with a companion error file beside it, and ReadDescriptorFromFile
 * converts the descriptor into a FileDescriptor. The subclass's Parse(code, descriptor) turns that
 * descriptor into a TreeNode. InitRunner must prepare the runner before any parse, and EndRunner
 * releases it; the runner and the log flag are per-instance state shared by all these calls.
 */
using System;
using System.IO;
using System.Text;

using Codice.Client.Common;
using Codice.LogWrapper;
using Codice.Tree;
using Codice.Utils;

namespace Codice.CM.SemanticMerge
{
    public abstract class BaseExternalParser : IExternalParser, IParser
    {
        /// <summary>
        /// When true, the raw descriptor text is written to the debug log before YAML parsing.
        /// </summary>
        internal bool mIsParserLogEnabled;
        /// <summary>
        /// Used by ObtainDescriptorFromFile, InitRunner and EndRunner; EndRunner sets it to null,
        /// so parsing after that needs a new runner.
        /// </summary>
        internal IParserRunner mParserRunner;

        public abstract TreeNode Parse(string code, FileDescriptor descriptor);

        public TreeNode Parse(string code)
        {
            // Falls back to the shared default encoding, which both the temp file write and the
            // runner then receive.
            return Parse(code, EncodingManager.DefaultEncoding);
        }

        public TreeNode Parse(string code, Encoding encoding)
        {
            // The descriptor is built from a temp copy of the code, while the subclass still
            // receives the original string alongside it.
            FileDescriptor descriptor = ObtainDescriptor(
                code, encoding, this);

            return Parse(code, descriptor);
        }

        public FileDescriptor ObtainDescriptorFromFile(string codeFile, Encoding encoding)
        {
            SemanticTimer.Get().StartTimer(SemanticTimer.Type.External_ObtainDescriptor);
            mLog.DebugFormat("Obtaining the descriptor file from the source file \"{0}\"", codeFile);

            string treeFilePath = null;
            FileDescriptor result = null;
            try
            {
                // The runner writes its output here and its errors to the same path plus ".error",
                // for example "x.tree" and "x.tree.error".
                treeFilePath = TmpFSHelper.GetTmpFilePathWithExtension(DESCRIPTOR_FILE_EXT);

                bool success = mParserRunner.SendFileToParse(codeFile, encoding, treeFilePath);
                // A false result from the runner is reported as an exception rather than as a null
                // descriptor.
                if (!success)
                    throw new ExternalParserException(PARSING_DESCRIPTOR_ERROR);
                result = ReadDescriptorFromFile(treeFilePath);
            }
            finally
            {
                // Both output files are removed whether parsing succeeded or threw, and the timer
                // is always stopped.
                TmpFSHelper.DeleteTmpFile(treeFilePath);
                TmpFSHelper.DeleteTmpFile(treeFilePath + ERRORS_FILE_EXT);
                SemanticTimer.Get().StopTimer(SemanticTimer.Type.External_ObtainDescriptor);
            }

            return result;
        }

        public FileDescriptor ReadDescriptorFromFile(string descriptorFile)
        {
            if (!File.Exists(descriptorFile))
                throw new ExternalParserException(NOT_FOUND_DESCRIPTOR_ERROR);

            string errorsFile = descriptorFile + ERRORS_FILE_EXT;

            String descriptorStr = ReadDescriptorFile(descriptorFile);
            String errorsStr = ReadDescriptorFile(errorsFile);

            // For this builder the descriptor and error text are wrapped as they are, with "{",
            // and no YAML parsing; the YAML path below uses only the descriptor text.
            if (this is JDTSyntaxTreeBuilder)
                return new FileDescriptor(descriptorStr, errorsStr, "{");

            if (mIsParserLogEnabled)
                mLog.DebugFormat("DescriptorFile:\n{0}", descriptorStr);

            return YamlTreeDescriptorParser.Get().ParseDescriptor(descriptorStr);
        }

        public void InitRunner(ParserRunnerInfo runnerInfo)
        {
            SemanticTimer.Get().StartTimer(SemanticTimer.Type.External_ParserRunnerInitialization);
            try
            {
                mParserRunner.Init(runnerInfo);
            }
            finally
            {
                SemanticTimer.Get().StopTimer(SemanticTimer.Type.External_ParserRunnerInitialization);
            }
        }

        public void EndRunner()
        {
            // Ending twice, or ending without a runner, does nothing.
            if (mParserRunner == null)
                return;

            mParserRunner.End();
            mParserRunner = null;
        }

        public static bool IsExternalParser(IParser parser)
        {
            return parser is IExternalParser;
        }

        static FileDescriptor ObtainDescriptor(
            string code, Encoding encoding, IExternalParser externalParser)
        {
            string codeFile = null;
            try
            {
                codeFile = TmpFSHelper.GetTmpFilePath();
                // The same encoding is passed to the runner so it reads the file as it was
                // written.
                File.WriteAllText(codeFile, code, encoding);
                return externalParser.ObtainDescriptorFromFile(codeFile, encoding);
            }
            finally
            {
                TmpFSHelper.DeleteTmpFile(codeFile);
            }
        }

        static string ReadDescriptorFile(string file)
        {
            // A missing error file is an expected case and yields null instead of an exception.
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return null;

            return File.ReadAllText(file, Encoding.UTF8);
        }

        protected BaseExternalParser()
        {
        }

        const string DESCRIPTOR_FILE_EXT = ".tree";
        const string ERRORS_FILE_EXT = ".error";

        const string PARSING_DESCRIPTOR_ERROR = "There was a problem parsing the source file.";
        const string NOT_FOUND_DESCRIPTOR_ERROR = "Descriptor file not found.";
        static ILog mLog = LogManager.GetLogger("ExternalParser");
    }
}
