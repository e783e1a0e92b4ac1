/*
 * Root declaration for one parsed file, along with a type for parse error messages and per-file
 * merge info. FileDeclaration is a container with no identifier, alias, attributes or trailing
 * comments, and carries its language, a list of parse errors and a flag for unrebuilt files.
 * SemanticMergeFileInfo derives a symbolic name from the file name the first time one is assigned.
 */
using System.Collections.Generic;

namespace Codice.Tree
{
    public class Error
    {
        public string Message { get; private set; }
        /// <summary>
        /// A single shared instance with a generic message, so every user gets the same object.
        /// </summary>
        public static Error Default = new Error("Syntax error");

        public Error(string message)
        {
            Message = message;
        }
    }

    public class SemanticMergeFileInfo
    {
        public SemanticMergeFileInfo() {}

        public string FileName
        {
            get
            {
                return myFileName;
            }
            set
            {
                myFileName = value;
                // SymbolicName is filled only while it is null or empty, so later FileName changes
                // keep the first name, and a name set beforehand is never overwritten.
                if (string.IsNullOrEmpty(SymbolicName))
                {
                    // Rooted paths are normalized with GetFullPath, while relative ones are kept
                    // as given: "src/a.cs" stays "src/a.cs".
                    SymbolicName = System.IO.Path.IsPathRooted(myFileName) ?
                        System.IO.Path.GetFullPath(myFileName) :
                        myFileName;
                }
            }
        }

        public string SymbolicName { get; set; }
        public System.Text.Encoding Encoding { get; set; }
        public string DescriptorFile { get; set; }

        private string myFileName;
    }

    public class FileDeclaration : ContainerDeclaration
    {
        public bool IsUnrebuiltFile { get; set; }

        public List<Error> Errors { get; set; }

        public Language FileLanguage { get; private set; }

        public SemanticMergeFileInfo FileInfo { get; set; }

        /// <summary>
        /// Same as the longer constructor with isUnrebuiltFile set to false.
        /// </summary>
        public FileDeclaration(
           Language fileLanguage,
           List<string> leadingComments,
           LocationSpan locationSpan,
           string text,
           string endText,
           List<Error> fileErrors,
           int startOffset,
           int endOffset
        ) : this(fileLanguage, leadingComments, locationSpan, text, endText, false, fileErrors, startOffset, endOffset)
        { }

        public FileDeclaration(
           Language fileLanguage,
           List<string> leadingComments,
           LocationSpan locationSpan,
           string text,
           string endText,
           bool isUnrebuiltFile,
           List<Error> fileErrors,
           int startOffset,
           int endOffset
        )
           : base(null, null, null, leadingComments, null, locationSpan, text, endText, startOffset, endOffset)
        {
            FileLanguage = fileLanguage;
            IsUnrebuiltFile = isUnrebuiltFile;
            // Stored as given and may be null.
            Errors = fileErrors;
        }

        public static bool IsFileDeclaration(Declaration declaration)
        {
            return declaration is FileDeclaration;
        }
    }
}
