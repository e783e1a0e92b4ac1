using ClangSharp.Interop;

namespace ClangSharp
{
    /// <summary>
    /// A half-open span of source: End is the first position after it.
    /// </summary>
    public class SourceRange
    {
        public SourceLocation Start { get; private set; }
        public SourceLocation End { get; private set; }

        internal SourceRange(Interop.SourceRange native)
        {
            IInterop interop = InteropResolver.GetInterop();

            Start = new SourceLocation(interop.clang_getRangeStart(native));
            End = new SourceLocation(interop.clang_getRangeEnd(native));
        }

        public override string ToString()
        {
            return string.Format("{0}-{1}", Start, End);
        }
    }
}
