/*
 * Declares parser contracts that turn code text into a TreeNode: a base Parse, a variant that also
 * takes a location, and an external parser that also accepts an Encoding or a FileDescriptor and
 * gets descriptors from files. IParserRunner has Init, SendFileToParse, which returns bool, and
 * End. IExternalParser has its own InitRunner and EndRunner, which take the same ParserRunnerInfo.
 */
using System.Text;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public interface IParser
    {
        TreeNode Parse(string code);
    }

    public interface ILocationDependantParser : IParser
    {
        TreeNode Parse(string code, string location);
    }

    public interface IParserRunner
    {
        void Init(ParserRunnerInfo runnerInfo);

        void SetDefaultRunnerInfo(ParserRunnerInfo runnerInfo);

        bool SendFileToParse(string codeFile, Encoding encoding, string descriptorFile);

        void End();
    }

    public interface IParserStats
    {
        ParserStats GetParsingStats();
    }

    public interface IExternalParser : IParser
    {
        TreeNode Parse(string code, Encoding encoding);

        TreeNode Parse(string code, FileDescriptor descriptor);

        FileDescriptor ObtainDescriptorFromFile(string codeFile, Encoding encoding);

        FileDescriptor ReadDescriptorFromFile(string descriptorFile);

        void InitRunner(ParserRunnerInfo runnerInfo);

        void EndRunner();
    }
}
