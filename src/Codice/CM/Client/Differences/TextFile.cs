/*
 * Loads a text file into a list of TextLine objects, keeps that list editable and writes it back
 * out. Reading goes byte by byte through a buffered stream: a preamble matching mEncoding is
 * skipped, and bytes gather in a growing line buffer. ProcessEndOfLine decides where each line
 * ends for CR, LF and CRLF in one-byte and two-byte forms, and each stored line keeps its own
 * terminator bytes. The file hash is either supplied or computed from a full copy of the bytes.
 * Encoding and ComparisonMethod changes are pushed to every stored line, and later lines take the
 * current values.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Text;

using Codice.CM.Common;


namespace Codice.CM.Client.Differences
{
    public class TextFile : GenericFile
    {
        // Buffer initial size
        public const int LINE_BUFFER_INITIAL_SIZE = 2048;

        /// <summary>
        /// Setting the same instance does nothing; otherwise every existing line is updated to the
        /// new encoding.
        /// </summary>
        public Encoding Encoding
        {
            get
            {
                return mEncoding;
            }
            set
            {
                if (mEncoding == value)
                    return;

                mEncoding = value;
                    
                foreach (TextLine line in this.mLines)
                    line.SetEncoding(mEncoding);
            }
        }

        /// <summary>
        /// Same pattern as Encoding: a change is pushed to each line, so later comparisons use the
        /// new method.
        /// </summary>
        public ComparisonMethodTypes ComparisonMethod
        {
            get
            {
                return mComparisonMethod;
            }
            set
            {
                if (mComparisonMethod == value)
                    return;

                mComparisonMethod = value;
                foreach (TextLine line in this.mLines)
                    line.SetComparisonMethodType(mComparisonMethod);
            }
        }

        /// <summary>
        /// When the hash is computed here, this is the number of bytes read; when the hash was
        /// supplied, it is the file length.
        /// </summary>
        public override int Size
        {
            get
            {
                return mSize;
            }
        }

        public override int NumElements
        {
            get
            {
                return mLines.Count;
            }
        }

        /// <summary>
        /// Returns null past the end; the preamble flag is passed to the line with no added
        /// terminator.
        /// </summary>
        public virtual byte[] GetRawContent(int index, bool includeEncodingPreamble)
        {
            if (index >= mLines.Count)
                return null;

            TextLine targetLine = mLines[index] as TextLine;

            return targetLine.GetRawContent(includeEncodingPreamble, string.Empty);
        }

        /// <summary>
        /// Null for any index outside the list, or for an entry that is not a TextLine.
        /// </summary>
        public virtual string GetString(int index)
        {
            if (index >= mLines.Count || index < 0)
                return null;

            TextLine line = mLines[index] as TextLine;

            if (line == null)
                return null;

            return line.Content;
        }

        public virtual string GetContent(int startIndex, int endIndex)
        {
            StringBuilder text = new StringBuilder();

            for (int i = startIndex; i < endIndex; i++)
            {
                string currentLine = GetString(i);

                text.Append(currentLine);
                if (i != (endIndex - 1))
                {

                    text.Append(GetForcedEolForFileLine(this, i));
                }
            }
            return text.ToString();
        }

        static string GetForcedEolForFileLine(TextFile file, int line)
        {
            if (TextLine.HasEol(file.GetString(line)))
                return string.Empty;

            if (line != 0)
            {
                return TextLine.GetEolFromString(
                    file.GetString(line - 1));
            }

            string initialLine = file.GetString(line + 1);

            if (!TextLine.HasEol(initialLine))
                return System.Environment.NewLine;

            return TextLine.GetEolFromString(initialLine);
        }

        /// <summary>
        /// Indexes past the end yield an empty string rather than throwing.
        /// </summary>
        public override object GetElement(int index)
        {
            if (index < mLines.Count)
                return mLines[index];

            return "";
        }

        /// <summary>
        /// Counts leading whitespace only under the two whitespace-ignoring methods, otherwise 0.
        /// The count is the element's ToString length minus its TrimStart length; for example, "
        /// x" gives 3.
        /// </summary>
        public int GetTrimmedWhiteSpacesCount(int line)
        {
            if (mComparisonMethod != ComparisonMethodTypes.IgnoreWhiteSpaces &&
                mComparisonMethod != ComparisonMethodTypes.IgnoreEolWhiteSpaces)
            {
                return 0;
            }

            return GetElement(line).ToString().Length - GetElement(line).ToString().TrimStart().Length;
        }

        public int AddLine(string line)
        {
            // Returns the new index from ArrayList.Add.
            return mLines.Add(new TextLine(line, mComparisonMethod, mEncoding));
        }

        /// <summary>
        /// Only the content is taken: the new line gets this file's comparison method and encoding,
        /// not those of the source line.
        /// </summary>
        public int AddLine(TextLine line)
        {
            return mLines.Add(new TextLine(line.Content, mComparisonMethod, mEncoding));
        }

        /// <summary>
        /// Inserting at Count appends; a position above Count makes ArrayList.Insert throw.
        /// </summary>
        public void InsertLine(int position, string line)
        {
            TextLine tmp = new TextLine(line, mComparisonMethod, mEncoding);

            if (position == mLines.Count)
            {
                AddLine(line);
                return;
            }

            mLines.Insert(position, tmp);
        }

        public void ReplaceLine(int position, string line)
        {
            mLines[position] = new TextLine(line, mComparisonMethod, mEncoding);
        }

        /// <summary>
        /// Replaces the inclusive range from initialPosition to endPosition with the given lines,
        /// growing or shrinking the list. For example, range 2-4 (size 3) with 5 lines overwrites
        /// 2, 3 and 4 and inserts at 5 and 6. With 1 line, it overwrites 2 and removes twice at
        /// index 3.
        /// </summary>
        public void ReplaceRange(int initialPosition, int endPosition, StringCollection lines)
        {
            int size = endPosition - initialPosition + 1;
            int i;

            if (size <= lines.Count)
            {
                for (i = 0; i < size; i++)
                {
                    mLines[initialPosition++] = new TextLine(lines[i], mComparisonMethod, mEncoding);
                }
                // Extra lines go right after the overwritten ones, shifting later lines down.
                for (; i < lines.Count; i++)
                {
                    mLines.Insert(initialPosition++, new TextLine(lines[i], mComparisonMethod, mEncoding));
                }
            }
            else
            {
                for (i = 0; i < lines.Count; i++)
                {
                    mLines[initialPosition++] = new TextLine(lines[i], mComparisonMethod, mEncoding);
                }
                for (; i < size; i++)
                {
                    // initialPosition stays put, so each RemoveAt takes the next consecutive line.
                    mLines.RemoveAt(initialPosition);
                }
            }
        }

        public void RemoveLine(int position)
        {
            mLines.RemoveAt(position);
        }

        /// <summary>
        /// Removing at the same index repeatedly deletes numLines consecutive lines.
        /// </summary>
        public void RemoveLines(int position, int numLines)
        {
            for (int i = 0; i < numLines; i++)
            {
                mLines.RemoveAt(position);
            }
        }

        public TextFile(Encoding encoding)
        {
            mEncoding = encoding;
        }

        public TextFile(ComparisonMethodTypes comparisonMethod, Encoding encoding)
        {
            mComparisonMethod = comparisonMethod;
            mEncoding = encoding;
        }

        public TextFile(string fileName, ComparisonMethodTypes comparisonMethod,
            Encoding encoding)
        {
            mComparisonMethod = comparisonMethod;
            mEncoding = encoding;
            BinaryReadComplete(fileName);
        }

        public TextFile(string fileName, byte[] fileHash,
            ComparisonMethodTypes comparisonMethod, Encoding encoding)
        {
            mComparisonMethod = comparisonMethod;
            mEncoding = encoding;
            BinaryReadComplete(fileName, fileHash);
        }

        /// <summary>
        /// Reads while copying every byte, so the hash covers the whole file, then releases the
        /// copy.
        /// </summary>
        public void BinaryReadComplete(string fileName)
        {
            // Binary read of file is complete
            BinaryReadComplete(fileName, true);

            mHash = HashAlgorithmProvider.GetHashAlgorithm().ComputeHash(mSourceData);

            mSourceData = null;
        }

        /// <summary>
        /// Uses the caller's hash and skips the byte copy. A null hash throws before the file is
        /// opened.
        /// </summary>
        public void BinaryReadComplete(string fileName, byte[] fileHash)
        {
            if (fileHash == null)
            {
                 throw new Exception(
                    DifferencesLocalization.GetString(
                        DifferencesLocalization.Name.NullFileHash));
            }

            mHash = fileHash;
            BinaryReadComplete(fileName, false);
        }

        /// <summary>
        /// Sets a flag checked once per byte read. A running read stops at the next byte and keeps
        /// the lines already added, but not the partial line.
        /// </summary>
        public void Cancel()
        {
            mbCanceled = true;
        }

        /// <summary>
        /// Empty when no encoding is set, which turns preamble detection off.
        /// </summary>
        byte[] GetEncodingPreamble()
        {
            if (mEncoding != null)
                return mEncoding.GetPreamble();

            return new byte[0];
        }
        /// <summary>
        /// Core reader. When bBuildBuffer is true, every byte read, preamble included, is stored in
        /// mSourceData and counted in mSize; otherwise mSize is simply the file length.
        /// </summary>
        void BinaryReadComplete(string fileName, bool bBuildBuffer)
        {
            FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            if (fs == null)
            {
                return;
            }

            BufferedStream br = new BufferedStream(fs, 4194304);

            try
            {
                if (bBuildBuffer)
                {
                    this.mSourceData = new byte[fs.Length];
                    mSize = 0;
                }
                else
                    mSize = (int)fs.Length;

                ProcessEncodingPreamble(br, bBuildBuffer);

                // Starts at 2048 bytes and doubles in AppendByteToLine whenever a line grows past
                // it.
                byte[] lineBuffer = new byte[LINE_BUFFER_INITIAL_SIZE];

                int linePosition = 0;
                int readedByte;
                while (((readedByte = this.ReadByte(br, bBuildBuffer)) != -1))
                {
                    if (mbCanceled)
                        return;

                    // linePosition counts the bytes of the current line. ProcessEndOfLine returns
                    // 0 after closing a line, the same count when the byte ends nothing, or -1
                    // when the stream ended while closing lines.
                    AppendByteToLine((byte)readedByte, linePosition++, ref lineBuffer);
                    linePosition = ProcessEndOfLine(readedByte, linePosition, bBuildBuffer, br, ref lineBuffer);

                    // -1 means the last line was already added, so the trailing AddLine must be
                    // skipped.
                    if (linePosition == -1)
                        return;
                }

                // No pending bytes means the file was empty or ended right after a terminator, so
                // no empty final line is added.
                if (linePosition == 0)
                    return;

                this.AddLine(new TextLine(lineBuffer, linePosition, mComparisonMethod, mEncoding));
            }
            finally
            {
                br.Close();
                fs.Close();
            }
        }

        /// <summary>
        /// Wraps BufferedStream.ReadByte and, in build mode, stores each byte at mSize. mSourceData
        /// is sized to the file length, matching one stored byte per file byte.
        /// </summary>
        int ReadByte(BufferedStream br, bool bBuildBuffer)
        {
            int result = br.ReadByte();

            if (!bBuildBuffer || result == -1)
                return result;

            mSourceData[mSize] = (byte)result;
            mSize++;

            return result;
        }

        void AppendByteToLine(byte readedByte, int position, ref byte[] lineBuffer)
        {
            if (position >= lineBuffer.Length)
                lineBuffer = ReDim(lineBuffer);

            lineBuffer[position] = readedByte;
        }

        /// <summary>
        /// Reads as many bytes as the preamble; when all match, they stay consumed and never reach
        /// a line. On the first mismatch the stream rewinds to 0, and in build mode mSize returns
        /// to 0 so the bytes are stored again from the start. If the file ends inside the preamble,
        /// nothing more is read.
        /// </summary>
        void ProcessEncodingPreamble(BufferedStream br, bool bBuildBuffer)
        {
            byte[] preambleBytes = GetEncodingPreamble();

            if (preambleBytes.Length == 0)
                return;

            for (int i = 0; i < preambleBytes.Length; i++)
            {
                int readedByte = ReadByte(br, bBuildBuffer);

                if (readedByte == -1)
                {
                    return;
                }

                if ((byte)readedByte != preambleBytes[i])
                {
                    // No preamble, so return to initial position.
                    br.Position = 0;
                    if (!bBuildBuffer)
                        return;

                    mSize = 0;
                    return;
                }
            }
        }

        /// <summary>
        /// Called after readedByte is appended, so linePosition already counts it. An odd count
        /// puts the byte at an even offset, where a following zero byte would complete a
        /// little-endian UTF-16 unit. Returns 0 after a line is closed, -1 if the stream ended, or
        /// the unchanged count.
        /// </summary>
        int ProcessEndOfLine(int readedByte, int linePosition, 
            bool bBuildBuffer, BufferedStream br, ref byte[] lineBuffer)
        {
            switch (readedByte)
            {
                case TextLine.LF:
                    // An even count puts LF at an odd offset, as in big-endian "00 0A" or a
                    // one-byte line of even length, so the line ends here.
                    if ((linePosition % 2) == 0)
                    {
                        AddLine(new TextLine(lineBuffer, linePosition, mComparisonMethod, mEncoding));
                        return 0;
                    }

                    // LF at an even offset: one more byte is read, and a zero completes "0A 00"
                    // and stays in this line.
                    int next = this.ReadByte(br, bBuildBuffer);

                    if (next == 0)
                    {
                        AppendByteToLine((byte)next, linePosition++, ref lineBuffer);
                        AddLine(new TextLine(lineBuffer, linePosition, mComparisonMethod, mEncoding));
                        return 0;
                    }

                    // Any other byte starts the next line and is run through this method again,
                    // since it may itself be CR or LF.
                    AddLine(new TextLine(lineBuffer, linePosition, mComparisonMethod, mEncoding));

                    if (next == -1)
                        return -1;

                    AppendByteToLine((byte)next, 0, ref lineBuffer);
                    return ProcessEndOfLine(next, 1, bBuildBuffer, br, ref lineBuffer);
                case TextLine.CR:
                    // For CR, the next byte tells apart CR at end of file, one-byte CRLF, a lone
                    // CR followed by text, and a two-byte CR.
                    next = this.ReadByte(br, bBuildBuffer);

                    if (next == -1)
                    {
                        AddLine(new TextLine(lineBuffer, linePosition, mComparisonMethod, mEncoding));
                        return -1;
                    }

                    if (next == TextLine.LF)
                    {
                        AppendByteToLine((byte)next, linePosition++, ref lineBuffer);
                        AddLine(new TextLine(lineBuffer, linePosition, mComparisonMethod, mEncoding));
                        return 0;
                    }

                    if (next != 0)
                    {
                        AddLine(new TextLine(lineBuffer, linePosition, mComparisonMethod, mEncoding));
                        AppendByteToLine((byte)next, 0, ref lineBuffer);
                        return ProcessEndOfLine(next, 1, bBuildBuffer, br, ref lineBuffer);
                    }
                    
                    // A zero follows the CR. With CR at an even offset ("0D 00" little-endian),
                    // the zero joins this line now. With CR at an odd offset, the zero may be the
                    // high byte of a following "00 0A", so it is held back. For example, UTF-16LE
                    // "a\r\n" (61 00 0D 00 0A 00) arrives here with a count of 3, appends 00, then
                    // takes 0A and the final 00 for a 6-byte line.
                    bool bIsNecessarySaveCR = !((linePosition % 2) == 0);

                    if (bIsNecessarySaveCR)
                        AppendByteToLine((byte)next, linePosition++, ref lineBuffer);

                    int last = ReadByte(br, bBuildBuffer);

                    // LF after the CR unit closes the line with both two-byte terminator units.
                    if (last == TextLine.LF)
                    {
                        if (!bIsNecessarySaveCR)
                        {
                            AppendByteToLine((byte)next, linePosition++, ref lineBuffer);
                            AppendByteToLine((byte)last, linePosition++, ref lineBuffer);
                            AddLine(new TextLine(lineBuffer, linePosition, mComparisonMethod, mEncoding));
                            return 0;
                        }

                        AppendByteToLine((byte)last, linePosition++, ref lineBuffer);

                        int final = ReadByte(br, bBuildBuffer);

                        // In the little-endian case this byte is the LF's zero high byte; end of
                        // file just leaves it out.
                        if (final != -1)
                            AppendByteToLine((byte)final, linePosition++, ref lineBuffer);

                        AddLine(new TextLine(lineBuffer, linePosition, mComparisonMethod, mEncoding));
                        return 0; // read the next line.
                    }

                    // Anything else ends the line at the CR. The held-back zero, if any, and the
                    // byte just read start the next line, which is then checked for its own
                    // terminator.
                    AddLine(new TextLine(lineBuffer, linePosition, mComparisonMethod, mEncoding));

                    if (last == -1)
                        return -1;

                    linePosition = 0;

                    if (!bIsNecessarySaveCR)
                        AppendByteToLine((byte)next, linePosition++, ref lineBuffer);

                    AppendByteToLine((byte)last, linePosition++, ref lineBuffer);

                    return ProcessEndOfLine(last, linePosition, bBuildBuffer, br, ref lineBuffer);
                default:
                    return linePosition;
            }
        }

        /// <summary>
        /// Doubles the capacity, for example from 2048 to 4096 bytes, keeping all existing bytes.
        /// </summary>
        byte[] ReDim(byte[] initialArray)
        {
            byte[] result = new byte[initialArray.Length * 2];
            Array.Copy(initialArray, result, initialArray.Length);
            return result;
        }

        /// <summary>
        /// FileMode.Create overwrites any existing file. Deleted entries and entries that are not
        /// TextLine are skipped. Every written line but the last gets a forced terminator if it
        /// lacks one, and only index 0 is asked for the encoding preamble.
        /// </summary>
        public override void SaveAs(string fileName)
        {
            using (FileStream fileStream = new FileStream(
                fileName,
                FileMode.Create,
                FileAccess.Write,
                FileShare.Read))
            {
                for (int i = 0; i < mLines.Count; i++)
                {
                    TextLine line = mLines[i] as TextLine;

                    if (line == null)
                        continue;

                    if (line.IsDeleted)
                        continue;

                    string endOfLine = i < mLines.Count - 1 ?
                        GetForcedEolForFileLine(this, i) : string.Empty;

                    byte[] lineRawContent = line.GetRawContent(i == 0, endOfLine);

                    fileStream.Write(lineRawContent, 0, lineRawContent.Length);
                }
            }
        }

        /// <summary>
        /// Holds a TextLine for every line added through this class.
        /// </summary>
        ArrayList mLines = new ArrayList();

        int mSize;
        ComparisonMethodTypes mComparisonMethod;

        Encoding mEncoding;

        bool mbCanceled;
    }
}
