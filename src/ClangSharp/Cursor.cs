/*
 * Wraps a libclang cursor struct and reaches libclang for every property through
 * InteropResolver.GetInterop(). Spelling, Location and Extent are fetched on first read and cached
 * in the fields at the bottom, while IsDefinition, Type and ResultType call libclang on each read.
 * VisitChildren adapts a managed visitor to libclang's callback, wrapping each native cursor pair
 * in new Cursor objects, and the visitor's answer steers the walk.
 */
using System;

using ClangSharp.Interop;

namespace ClangSharp
{
    /// <summary>
    /// A node of the libclang syntax tree: a declaration, a statement, a directive...
    /// </summary>
    public class Cursor
    {
        /// <summary>
        /// These values go back to libclang unchanged as the native callback's return value, so
        /// their numbers must stay 0, 1 and 2.
        /// </summary>
        public enum ChildVisitResult
        {
            Break = 0,
            Continue = 1,
            Recurse = 2
        }

        /// <summary>
        /// Both arguments are fresh wrappers built for each call, so cursors from different calls
        /// are never the same object even when they name the same node.
        /// </summary>
        public delegate ChildVisitResult CursorVisitor(Cursor cursor, Cursor parent);

        internal Interop.Cursor Native { get; private set; }

        public CursorKind Kind
        {
            get { return Native.kind; }
        }

        public string Spelling
        {
            get
            {
                // A null field means not fetched yet; after the first read the same string is
                // returned without another native call.
                return mSpelling ?? (mSpelling =
                    InteropResolver.GetInterop().clang_getCursorSpelling(Native).ManagedString);
            }
        }

        public SourceLocation Location
        {
            get
            {
                return mLocation ?? (mLocation = new SourceLocation(
                    InteropResolver.GetInterop().clang_getCursorLocation(Native)));
            }
        }

        public SourceRange Extent
        {
            get
            {
                return mExtent ?? (mExtent = new SourceRange(
                    InteropResolver.GetInterop().clang_getCursorExtent(Native)));
            }
        }

        public bool IsDefinition
        {
            get { return InteropResolver.GetInterop().clang_isCursorDefinition(Native) != 0; }
        }

        public Type Type
        {
            // A new Type wrapper is made on each read, so compare types with Equals rather than by
            // reference.
            get { return new Type(InteropResolver.GetInterop().clang_getCursorType(Native)); }
        }

        public Type ResultType
        {
            get { return new Type(InteropResolver.GetInterop().clang_getCursorResultType(Native)); }
        }

        internal Cursor(Interop.Cursor native)
        {
            Native = native;
        }

        /// <summary>
        /// Calls the visitor for each child, and for the children's children when it answers
        /// Recurse, until it answers Break.
        /// </summary>
        public void VisitChildren(CursorVisitor visitor)
        {
            Interop.CursorVisitor nativeVisitor = (cursor, parent, clientData) =>
                visitor(new Cursor(cursor), new Cursor(parent));

            InteropResolver.GetInterop().clang_visitChildren(Native, nativeVisitor, IntPtr.Zero);

            // Holds the delegate until clang_visitChildren returns; without it the collector could
            // reclaim the delegate while libclang still calls its function pointer.
            GC.KeepAlive(nativeVisitor);
        }

        public override string ToString()
        {
            return Spelling;
        }

        string mSpelling;
        SourceLocation mLocation;
        SourceRange mExtent;
    }
}
