using ClangSharp.Interop;

namespace ClangSharp
{
    /// <summary>
    /// A place in a source file, where a macro is expanded when it comes from one. Line and Column
    /// count from 1; Offset and Column count bytes.
    /// </summary>
    public class SourceLocation
    {
        internal Interop.SourceLocation Native { get; private set; }

        public File File { get; private set; }
        public int Line { get; private set; }
        public int Column { get; private set; }
        public int Offset { get; private set; }

        /// <summary>
        /// A location outside any file, such as a built-in macro's, is not valid.
        /// </summary>
        public bool IsValid
        {
            get { return File.Native != 0; }
        }

        public int OffsetAtStartOfLine
        {
            get { return Offset - (Column - 1); }
        }

        internal SourceLocation(Interop.SourceLocation native)
        {
            Native = native;

            nint file;
            uint line, column, offset;
            InteropResolver.GetInterop().clang_getExpansionLocation(
                native, out file, out line, out column, out offset);

            File = new File(file);
            Line = (int)line;
            Column = (int)column;
            Offset = (int)offset;
        }

        public override string ToString()
        {
            return string.Format("{0}({1},{2})", File, Line, Column);
        }
    }
}
