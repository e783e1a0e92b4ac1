/*
 * Revision kinds: directory, text file, binary file or symbolic link, numbered 0 to 3.
 */
namespace Codice.CM.Common
{
    public enum EnumRevisionType
    {
        enDirectory,
        enTextFile,
        enBinaryFile,
        enSymLink
    }
}
