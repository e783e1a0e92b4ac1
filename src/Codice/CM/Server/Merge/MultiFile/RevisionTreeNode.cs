/*
 * Loads a revision's content from the database and parses it with the semantic parser for its
 * language. It returns the tree together with the encoding detected from the file.
 */
using System.Text;

using Codice.CM.Common;
using Codice.CM.SemanticMerge;
using Codice.Tree;

namespace Codice.CM.Server.Merge.MultiFile
{
    internal static class RevisionTreeNode
    {
        internal static TreeNodeWithEncoding Get(RepId repId, long revId, LanguageInfo languageInfo)
        {
            IParser parser = SemanticParserCache.GetSemanticParser(languageInfo);
            string content = GetContent(repId, revId, languageInfo, out Encoding encoding);
            TreeNode treeNode = parser.Parse(content);
            return new TreeNodeWithEncoding(treeNode, encoding);
        }

        static string GetContent(
            RepId repId, long revId, LanguageInfo languageInfo, out Encoding encoding)
        {
            // Revision -1 stands for a missing side: it gives empty content and a null encoding,
            // and the empty string is still parsed.
            if (revId == -1L)
            {
                encoding = null;
                return string.Empty;
            }

            string file = TmpFSHelper.GetTmpFilePathWithExtension(languageInfo.Extension);

            // The content is written to a temporary file so its encoding can be detected before it
            // is read. The file is deleted in the finally block even when reading fails.
            try
            {
                file = DataFromDB.WriteToTemporaryFile(repId, revId);
                encoding = FileEncoding.Get(file);
                return SemanticMergeSource.ReadFile(file, encoding);
            }
            finally
            {
                TmpFSHelper.DeleteTmpFile(file);
            }
        }
    }
}
