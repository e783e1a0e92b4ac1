/*
 * Passes declaration or plain text through temporary files. Text is written to a new temp path
 * with the given extension and that path is returned; later the file is read back and deleted. A
 * null declaration dumps empty text. Deletion silently ignores missing files and any failure to
 * delete.
 */
using System;
using System.IO;
using Codice.LogWrapper;

namespace Codice.CM.SemanticMerge
{
    public class TextDumper
    {
        public static string DumpDeclarationTextToTempFile(
            Codice.Tree.Declaration declaration, string fileExtension)
        {
            string declarationText = declaration != null ? declaration.GetText() : String.Empty;

            return DumpTextToTempFile(declarationText, fileExtension);
        }

        public static string DumpTextToTempFile(string text, string fileExtension)
        {
            string fileName = TmpFSHelper.GetTmpFilePathWithExtension(fileExtension);

            using (StreamWriter writer = File.CreateText(fileName))
                writer.Write(text);

            return fileName;
        }

        public static string ReadAndDeleteTempFile(string file)
        {
            try
            {
                using (StreamReader reader = new StreamReader(file))
                    return reader.ReadToEnd();
            }
            finally
            {
                // Runs even when reading throws, so the temp file is removed either way.
                SafeDeleteFile(file);
            }
        }

        public static void SafeDeleteFile(string file)
        {
            mLog.DebugFormat("SafeDeleteFile {0}", file);

            if (!File.Exists(file))
                return;

            try
            {
                File.Delete(file);
            }
            catch (Exception)
            {
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("TextDumper");
    }
}
