using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

using ClangSharp.Interop;

namespace ClangSharp
{
    /// <summary>
    /// A parsed source file. libclang counts offsets in bytes, so AsciiSource holds the file with
    /// one char per byte and GetText turns a byte range back into the file's UTF-8 text.
    /// </summary>
    public class TranslationUnit : IDisposable
    {
        internal nint Native { get; private set; }

        public string FileName { get; private set; }

        public Cursor Cursor
        {
            get { return new Cursor(InteropResolver.GetInterop().clang_getTranslationUnitCursor(Native)); }
        }

        public string AsciiSource
        {
            get
            {
                if (mAsciiSource == null)
                    SetAsciiSource(Encoding.Latin1.GetString(System.IO.File.ReadAllBytes(FileName)));

                return mAsciiSource;
            }
        }

        /// <summary>
        /// The position just after the last byte of the file.
        /// </summary>
        public SourceLocation End
        {
            get { return GetLocation(AsciiSource.Length); }
        }

        internal TranslationUnit(string fileName, nint native)
        {
            if (native == 0)
                throw new ClangException("libclang could not parse {0}", fileName);

            FileName = fileName;
            Native = native;
        }

        public void Dispose()
        {
            if (Native == 0)
                return;

            InteropResolver.GetInterop().clang_disposeTranslationUnit(Native);
            Native = 0;
        }

        public File GetFile(string fileName)
        {
            return new File(InteropResolver.GetInterop().clang_getFile(Native, fileName));
        }

        /// <summary>
        /// The text from the offset to the end of the file.
        /// </summary>
        public string GetText(int offset)
        {
            return GetText(offset, AsciiSource.Length - offset);
        }

        public string GetText(int offset, int length)
        {
            return Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(AsciiSource, offset, length));
        }

        /// <summary>
        /// Line and column from 0, counted in characters, and the offset in characters, of the
        /// given byte offset.
        /// </summary>
        public void GetCharLocations(int offset, out int line, out int column, out int charOffset)
        {
            // Reading the source builds the line and character tables.
            string source = AsciiSource;

            int lineIndex = mLineStarts.BinarySearch(offset);
            if (lineIndex < 0)
                lineIndex = ~lineIndex - 1;

            line = lineIndex;
            charOffset = mCharOffsets[offset];
            column = charOffset - mCharOffsets[mLineStarts[lineIndex]];
        }

        /// <summary>
        /// Replaces the source text by one of the same length, for code that was rewritten before
        /// it was handed to libclang.
        /// </summary>
        public void UpdateAsciiSource(Func<string, string> update)
        {
            SetAsciiSource(update(AsciiSource));
        }

        /// <summary>
        /// The tokens of the file, spelled from the source as it is now, so a source rewritten
        /// back after parsing gives back its own words.
        /// </summary>
        public IEnumerable<Token> Tokenize()
        {
            IInterop interop = InteropResolver.GetInterop();
            File file = GetFile(FileName);

            Interop.SourceRange range = interop.clang_getRange(
                interop.clang_getLocationForOffset(Native, file.Native, 0),
                interop.clang_getLocationForOffset(Native, file.Native, (uint)AsciiSource.Length));

            IntPtr tokens;
            uint numTokens;
            interop.clang_tokenize(Native, range, out tokens, out numTokens);

            List<Token> result = new List<Token>((int)numTokens);

            try
            {
                int tokenSize = Marshal.SizeOf<Interop.Token>();

                for (int i = 0; i < numTokens; i++)
                {
                    Interop.Token token = Marshal.PtrToStructure<Interop.Token>(
                        tokens + i * tokenSize);

                    SourceRange extent = new SourceRange(interop.clang_getTokenExtent(Native, token));

                    result.Add(new Token(
                        interop.clang_getTokenKind(token),
                        GetText(extent.Start.Offset, extent.End.Offset - extent.Start.Offset),
                        extent));
                }
            }
            finally
            {
                interop.clang_disposeTokens(Native, tokens, numTokens);
            }

            return result;
        }

        /// <summary>
        /// The comments of the file in order; they are read once and kept.
        /// </summary>
        public IList<Comment> GetComments()
        {
            if (mComments != null)
                return mComments;

            List<Comment> result = new List<Comment>();

            foreach (Token token in Tokenize())
            {
                if (token.Kind != TokenKind.Comment)
                    continue;

                result.Add(new Comment()
                {
                    Location = token.Extent.Start,
                    Extent = token.Extent,
                    Spelling = token.Spelling
                });
            }

            mComments = result;
            return mComments;
        }

        SourceLocation GetLocation(int offset)
        {
            IInterop interop = InteropResolver.GetInterop();

            return new SourceLocation(interop.clang_getLocationForOffset(
                Native, GetFile(FileName).Native, (uint)offset));
        }

        void SetAsciiSource(string asciiSource)
        {
            mAsciiSource = asciiSource;

            mLineStarts = new List<int>() { 0 };
            mCharOffsets = new int[asciiSource.Length + 1];

            int charOffset = 0;
            for (int i = 0; i < asciiSource.Length; i++)
            {
                mCharOffsets[i] = charOffset;

                char current = asciiSource[i];

                if (current == '\n')
                    mLineStarts.Add(i + 1);

                // A UTF-8 continuation byte adds no character; a four-byte sequence gives a
                // surrogate pair.
                if (current >= (char)0x80 && current < (char)0xC0)
                    continue;

                charOffset += current >= (char)0xF0 ? 2 : 1;
            }

            mCharOffsets[asciiSource.Length] = charOffset;
        }

        string mAsciiSource;
        List<int> mLineStarts;
        int[] mCharOffsets;
        IList<Comment> mComments;
    }
}
