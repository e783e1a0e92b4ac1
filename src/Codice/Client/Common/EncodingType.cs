/*
 * Lists text encodings with None as 0, giving separate values for UTF-8 with and without BOM and
 * for each UTF-16 and UTF-32 byte order.
 */
namespace Codice.Client.Common
{
    public enum EncodingType
    {
        None = 0,
        Ansi = 1,
        Ascii = 2,
        Utf7 = 3,
        Utf8 = 4,
        Utf8WithBom = 5,
        Utf16LittleEndian = 6,
        Utf16BigEndian = 7,
        Utf32LittleEndian = 8,
        Utf32BigEndian = 9,
    }
}
