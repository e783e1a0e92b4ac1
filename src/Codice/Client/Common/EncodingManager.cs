/*
 * Detects the text encoding of a file or stream and converts between Encoding objects,
 * EncodingType values and short upper-case names. Detection reads up to MAX_CHECK_SIZE bytes,
 * checks them for a byte order mark and otherwise tests whether they are valid UTF-8. Anything
 * else yields None, which maps to a null Encoding. UTF-8 has two names, "UTF8" for the variant
 * without a BOM and "UTF8BOM" for the one with it. Both GetEncodingFromType overloads throw for
 * UTF-32. DefaultEncoding and UTF8WithoutBOM are created once and cached in static fields, so the
 * reference comparisons in GetTypeFromEncoding work.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;

namespace Codice.Client.Common
{
    public class EncodingManager
    {
      public static Encoding DefaultEncoding
      {
         get
         {
            if (mDefaultEncoding == null)
               mDefaultEncoding = GetDefaultEncoding();

            return mDefaultEncoding;
         }
      }

      /// <summary>
      /// UTF8Encoding(false) writes no BOM. Keeping one cached instance lets GetTypeFromEncoding
      /// recognise it by reference.
      /// </summary>
      public static Encoding UTF8WithoutBOM
      {
         get
         {
            if (mUTF8WithoutBOM == null)
               mUTF8WithoutBOM = new UTF8Encoding(false);

            return mUTF8WithoutBOM;
         }
      }

      /// <summary>
      /// If the file cannot be opened or read, the helper returns null, GetEncodingType gives None,
      /// and this method returns null instead of throwing.
      /// </summary>
      public static Encoding GetEncoding(string fileName)
      {
         byte[] data = GetDataForEncodingDetectionFromFile(fileName);

         EncodingType type = GetEncodingType(data);
         Encoding result = GetEncodingFromType(type);

         return result;
      }

      /// <summary>
      /// The StreamReader wraps the caller's stream, and disposing it at the end of the using also
      /// closes that stream. The bytes examined start at the stream's current position.
      /// </summary>
      public static Encoding GetEncoding(Stream stream)
      {
         byte[] data = GetDataForEncodingDetectionFromStream(stream);

         EncodingType type = GetEncodingType(data);
         Encoding result = GetEncodingFromType(type);

         return result;
      }

      public static string GetEncodingTypeString(EncodingType type)
      {
         switch (type)
         {
            case EncodingType.None:
               return TEXT_ENCODING_NONE;

            case EncodingType.Ansi:
               return TEXT_ENCODING_ANSI;

            case EncodingType.Ascii:
               return TEXT_ENCODING_ASCII;

            case EncodingType.Utf7:
               return TEXT_ENCODING_UTF7;

            case EncodingType.Utf8:
               return TEXT_ENCODING_UTF8;

            case EncodingType.Utf8WithBom:
               return TEXT_ENCODING_UTF8_WITH_BOM;

            case EncodingType.Utf16LittleEndian:
               return TEXT_ENCODING_UTF16_LITTLE_ENDIAN;

            case EncodingType.Utf16BigEndian:
               return TEXT_ENCODING_UTF16_BIG_ENDIAN;

            case EncodingType.Utf32LittleEndian:
               return TEXT_ENCODING_UTF32_LITTLE_ENDIAN;

            case EncodingType.Utf32BigEndian:
               return TEXT_ENCODING_UTF32_BIG_ENDIAN;

            default:
               return TEXT_ENCODING_NONE;
         }
      }

      /// <summary>
      /// The BOM is checked first and the content only afterwards. For example, EF BB BF 41 gives
      /// Utf8WithBom, while plain 41 42 has no BOM and no multi-byte sequence, so it gives None
      /// rather than Ascii.
      /// </summary>
      public static EncodingType GetEncodingType(byte[] data)
      {
         if (data == null)
            return EncodingType.None;

         EncodingType type = GetEncodingFromBOM(data, data.Length);

         if (type != EncodingType.None)
            return type;

         return GetEncodingFromContent(data);
      }

      /// <summary>
      /// The list is sorted by display name with current-culture ordering through
      /// EncodingNameComparer.
      /// </summary>
      public static List<EncodingUserInfo> GetSystemEncodings()
      {
         List<EncodingUserInfo> result = EncodingUserInfo.GetEncodings();
         result.Sort(new EncodingNameComparer());
         return result;
      }

      /// <summary>
      /// Only these six names are offered. ANSI, UTF8BOM and the UTF-32 names are left out,
      /// although GetEncodingFromType(string) still accepts them.
      /// </summary>
      public static string[] GetPredefinedEncodings()
      {
         ArrayList values = new ArrayList();

         values.Add(TEXT_ENCODING_NONE);
         values.Add(TEXT_ENCODING_ASCII);
         values.Add(TEXT_ENCODING_UTF16_BIG_ENDIAN);
         values.Add(TEXT_ENCODING_UTF16_LITTLE_ENDIAN);
         values.Add(TEXT_ENCODING_UTF7);
         values.Add(TEXT_ENCODING_UTF8);

         return (string[])values.ToArray(typeof(string));
      }

      /// <summary>
      /// Matching is case-insensitive through ToUpper. Null, empty and "NONE" all give null. A name
      /// outside the switch is resolved by the framework, so "utf-32" resolves to UTF-32 there and
      /// is then rejected by the EncodingName comparison.
      /// </summary>
      public static Encoding GetEncodingFromType(string type)
      {
         if (type == null || type == string.Empty)
            return null;

         Encoding encoding;

         switch (type.ToUpper())
         {
            case TEXT_ENCODING_NONE:
               return null;

            case TEXT_ENCODING_ANSI:
               return DefaultEncoding;

            case TEXT_ENCODING_ASCII:
               return Encoding.ASCII;

            case TEXT_ENCODING_UTF16_BIG_ENDIAN:
               return Encoding.BigEndianUnicode;

            case TEXT_ENCODING_UTF16_LITTLE_ENDIAN:
               return Encoding.Unicode;

            case TEXT_ENCODING_UTF7:
               return Encoding.UTF7;

            case TEXT_ENCODING_UTF8:
               return UTF8WithoutBOM;

            case TEXT_ENCODING_UTF8_WITH_BOM:
               return Encoding.UTF8;

            case TEXT_ENCODING_UTF32_LITTLE_ENDIAN:
            case TEXT_ENCODING_UTF32_BIG_ENDIAN:
               throw CreateException(Encoding.UTF32.EncodingName);
         }

         // The original string is passed on, not the upper-cased copy. Encoding.GetEncoding throws
         // ArgumentException for a name it does not know.
         encoding = Encoding.GetEncoding(type);

         if (encoding.EncodingName.Equals(Encoding.UTF32.EncodingName))
            throw CreateException(encoding.EncodingName);
         return encoding;
      }

      /// <summary>
      /// Ansi gives Encoding.Default directly, while the string overload gives DefaultEncoding for
      /// "ANSI". Any value not listed in the switch throws.
      /// </summary>
      public static Encoding GetEncodingFromType(EncodingType type)
      {
         switch (type)
         {
            case EncodingType.None:
               return null;

            case EncodingType.Ansi:
               return Encoding.Default;

            case EncodingType.Ascii:
               return Encoding.ASCII;

            case EncodingType.Utf16BigEndian:
               return Encoding.BigEndianUnicode;

            case EncodingType.Utf16LittleEndian:
               return Encoding.Unicode;

            case EncodingType.Utf7:
               return Encoding.UTF7;

            case EncodingType.Utf8:
               return UTF8WithoutBOM;

            case EncodingType.Utf8WithBom:
               return Encoding.UTF8;

            case EncodingType.Utf32LittleEndian:
            case EncodingType.Utf32BigEndian:
               throw CreateException(Encoding.UTF32.EncodingName);

            default:
               throw CreateException(type.ToString());
         }
      }

      /// <summary>
      /// All comparisons are by reference. An equal encoding built elsewhere, such as another new
      /// UTF8Encoding(false), matches none of them and falls through to its WebName, for example
      /// "utf-8".
      /// </summary>
      public static string GetTypeFromEncoding(Encoding encoding)
      {
         if (encoding == null)
            return TEXT_ENCODING_NONE;

         if (encoding == DefaultEncoding)
            return TEXT_ENCODING_ANSI;

         if (encoding == Encoding.ASCII)
            return TEXT_ENCODING_ASCII;

         if (encoding == Encoding.BigEndianUnicode)
            return TEXT_ENCODING_UTF16_BIG_ENDIAN;

         if (encoding == Encoding.Unicode)
            return TEXT_ENCODING_UTF16_LITTLE_ENDIAN;

         if (encoding == Encoding.UTF7)
            return TEXT_ENCODING_UTF7;

         if (encoding == UTF8WithoutBOM)
            return TEXT_ENCODING_UTF8;

         if (encoding == Encoding.UTF8)
            return TEXT_ENCODING_UTF8_WITH_BOM;

         return encoding.WebName;
      }

      static Exception CreateException(string encodingName)
      {
         return new Exception(string.Format(
             "Encoding error {0}", encodingName));
      }

      /// <summary>
      /// Any failure, such as a missing file or a denied access, collapses into null, which
      /// detection treats as None.
      /// </summary>
      static byte[] GetDataForEncodingDetectionFromFile(string fileName)
      {
         try
         {
            using (StreamReader reader = new StreamReader(fileName))
            {
               return GetDataForEncodingDetection(reader);
            }
         }
         catch
         {
            return null;
         }
      }

      static byte[] GetDataForEncodingDetectionFromStream(Stream stream)
      {
         try
         {
            using (StreamReader reader = new StreamReader(stream))
            {
               return GetDataForEncodingDetection(reader);
            }
         }
         catch
         {
            return null;
         }
      }

      /// <summary>
      /// Reading BaseStream.Length needs a seekable stream. A non-seekable stream throws
      /// NotSupportedException here, and the callers turn that into null. An empty stream also
      /// gives null.
      /// </summary>
      static byte[] GetDataForEncodingDetection(StreamReader reader)
      {
         int checkSize = (int)Math.Min(reader.BaseStream.Length,
                                       MAX_CHECK_SIZE);

         if (checkSize == 0)
            return null;

         byte[] data = new byte[checkSize];

         reader.BaseStream.Read(data, 0, data.Length);

         return data;
      }

      /// <summary>
      /// When dataLength is exactly 2 or 3, the short marks are tried first. For longer data,
      /// UTF-32 LE is tested before UTF-16 LE because FF FE 00 00 also begins with FF FE. So FF FE
      /// 00 00 gives Utf32LittleEndian, and FF FE 41 00 gives Utf16LittleEndian.
      /// </summary>
      public static EncodingType GetEncodingFromBOM(byte[] data, int dataLength)
      {
         if (data == null || dataLength < 2)
            return EncodingType.None;

         if (dataLength == 2)
         {
            if (IsUtf16BigEndianBOM(data))
               return EncodingType.Utf16BigEndian;

            if (IsUtf16LittleEndianBOM(data))
               return EncodingType.Utf16LittleEndian;
         }

         if (dataLength == 3)
         {
            if (IsUtf7BOM(data))
               return EncodingType.Utf7;

            if (IsUtf8BOM(data))
               return EncodingType.Utf8WithBom;
         }

         if (IsUtf32LittleEndianBOM(data))
            return EncodingType.Utf32LittleEndian;

         if (IsUtf32BigEndianBOM(data))
            return EncodingType.Utf32BigEndian;

         if (IsUtf16LittleEndianBOM(data))
            return EncodingType.Utf16LittleEndian;

         if (IsUtf16BigEndianBOM(data))
            return EncodingType.Utf16BigEndian;

         if (IsUtf8BOM(data))
            return EncodingType.Utf8WithBom;

         if (IsUtf7BOM(data))
            return EncodingType.Utf7;

         return EncodingType.None;
      }

      /// <summary>
      /// The UTF-7 mark needs four bytes: 2B 2F 76 followed by one of 38, 39, 2B or 2F.
      /// </summary>
      static bool IsUtf7BOM(byte[] data)
      {
         if (data.Length < 4 || data[0] != 0x2B || data[1] != 0x2F || data[2] != 0x76)
            return false;

         return data[3] == 0x38 || data[3] == 0x39 ||
                data[3] == 0x2B || data[3] == 0x2F;
      }

      static bool IsUtf8BOM(byte[] data)
      {
         return data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF;
      }

      static bool IsUtf16BigEndianBOM(byte[] data)
      {
         return data[0] == 0xFE && data[1] == 0xFF;
      }

      static bool IsUtf16LittleEndianBOM(byte[] data)
      {
         return data[0] == 0xFF && data[1] == 0xFE;
      }

      static bool IsUtf32BigEndianBOM(byte[] data)
      {
         return data[0] == 0x00 && data[1] == 0x00 &&
                data[2] == 0xFE && data[3] == 0xFF;
      }

      static bool IsUtf32LittleEndianBOM(byte[] data)
      {
         return data[0] == 0xFF && data[1] == 0xFE &&
                data[2] == 0x00 && data[3] == 0x00;
      }

      static EncodingType GetEncodingFromContent(byte[] data)
      {
         if (data == null || data.Length == 0)
            return EncodingType.None;

         if (IsUtf8Content(data, data.Length))
            return EncodingType.Utf8;

         return EncodingType.None;
      }

      /// <summary>
      /// Walks the data lead byte by lead byte. Each 4-, 3- or 2-byte lead must be followed by that
      /// many minus one 10xxxxxx continuation bytes. A stray continuation byte or any byte of F8 or
      /// above fails at once. bHasHighBits starts true and is cleared by the first multi-byte
      /// sequence, so the result is true only when at least one such sequence appears and every
      /// sequence is valid. Example: C3 A9 gives C3 &amp; E0 = C0 for a two-byte lead and A9 &amp;
      /// C0 = 80 for a continuation, so the result is true. Plain 41 gives false.
      /// </summary>
      static bool IsUtf8Content(byte[] data, int dataLength)
      {
         bool bHasHighBits = true;
         int index = 0;
         while (index < dataLength)
         {
            byte bit1 = data[index];
            // Positions past the end are read as 0, which fails the 10xxxxxx test. A sequence cut
            // off at the end of the data therefore returns false.
            byte bit2 = (byte)(index + 1 >= dataLength ? 0 : data[index + 1]);
            byte bit3 = (byte)(index + 2 >= dataLength ? 0 : data[index + 2]);
            byte bit4 = (byte)(index + 3 >= dataLength ? 0 : data[index + 3]);

            if (Is11110xxx(bit1))
            {
               if (!Is10xxxxxx(bit2) || !Is10xxxxxx(bit3) || !Is10xxxxxx(bit4))
                  return false;

               index += 4;
               bHasHighBits = false;
            }
            else if (Is1110xxxx(bit1))
            {
               if (!Is10xxxxxx(bit2) || !Is10xxxxxx(bit3))
                  return false;

               index += 3;
               bHasHighBits = false;
            }
            else if (Is110xxxx(bit1))
            {
               if (!Is10xxxxxx(bit2))
                  return false;

               index += 2;
               bHasHighBits = false;
            }
            else if (Is0xxxxxxx(bit1))
            {
               index++;
            }
            else
            {
               return false;
            }
         }

         if (bHasHighBits)
            return false;

         return true;
      }

      static bool Is11110xxx(byte b)
      {
         return (b & BITS_5_MASK) == BYTE_11110xxx;
      }

      static bool Is1110xxxx(byte b)
      {
         return (b & BITS_4_MASK) == BYTE_1110xxxx;
      }

      static bool Is110xxxx(byte b)
      {
         return (b & BITS_3_MASK) == BYTE_110xxxxx;
      }

      static bool Is10xxxxxx(byte b)
      {
         return (b & BITS_2_MASK) == BYTE_10xxxxxx;
      }

      static bool Is0xxxxxxx(byte b)
      {
         return (b & BITS_1_MASK) == BYTE_0xxxxxxx;
      }

      /// <summary>
      /// When the system default code page is UTF-8, this returns a UTF-8 encoding with no BOM
      /// whose throwOnInvalidBytes flag is true. Invalid bytes then raise DecoderFallbackException
      /// instead of being replaced.
      /// </summary>
      static Encoding GetDefaultEncoding()
      {
         if (Encoding.Default.CodePage == Encoding.UTF8.CodePage)
            return new UTF8Encoding(false, true);

         return Encoding.Default;
      }

      /// <summary>
      /// Each mask keeps the leading bits that the matching BYTE_ pattern is compared with. For
      /// example, E9 &amp; F0 = E0 marks a three-byte lead.
      /// </summary>
      const byte BITS_1_MASK = (byte)0x80; // 10000000

      const byte BITS_2_MASK = (byte)0xC0; // 11000000
      const byte BITS_3_MASK = (byte)0xE0; // 11100000
      const byte BITS_4_MASK = (byte)0xF0; // 11110000
      const byte BITS_5_MASK = (byte)0xF8; // 11111000

      const byte BYTE_0xxxxxxx = (byte)0x00; // 00000000
      const byte BYTE_10xxxxxx = (byte)0x80; // 10000000
      const byte BYTE_110xxxxx = (byte)0xC0; // 11000000
      const byte BYTE_1110xxxx = (byte)0xE0; // 11100000
      const byte BYTE_11110xxx = (byte)0xF0; // 11110000

      const byte BYTE_EMPTY = (byte)0x00;

      /// <summary>
      /// These names are upper case because GetEncodingFromType(string) upper-cases its input
      /// before the switch compares against them.
      /// </summary>
      public const string TEXT_ENCODING_NONE = "NONE";

      internal const string TEXT_ENCODING_ANSI = "ANSI";
      internal const string TEXT_ENCODING_ASCII = "ASCII";
      internal const string TEXT_ENCODING_UTF16_BIG_ENDIAN = "BIGENDIAN";
      internal const string TEXT_ENCODING_UTF16_LITTLE_ENDIAN = "UNICODE";
      internal const string TEXT_ENCODING_UTF32_BIG_ENDIAN = "UTF32BE";
      internal const string TEXT_ENCODING_UTF32_LITTLE_ENDIAN = "UTF32LE";
      internal const string TEXT_ENCODING_UTF7 = "UTF7";
      internal const string TEXT_ENCODING_UTF8 = "UTF8";
      internal const string TEXT_ENCODING_UTF8_WITH_BOM = "UTF8BOM";

      const int MAX_CHECK_SIZE = 8192;
      /// <summary>
      /// Both caches are filled on first access to their properties and then reused for the life of
      /// the process.
      /// </summary>
      static Encoding mDefaultEncoding;

      static Encoding mUTF8WithoutBOM;
   }
}
