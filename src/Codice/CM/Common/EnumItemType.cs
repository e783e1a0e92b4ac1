/*
 * Item kinds: root directory, directory, file and symbolic link, numbered 0 to 3.
 */
namespace Codice.CM.Common
{
    public enum EnumItemType
    {
        enRootDirectory,
        enDirectory,
        enFile,
        enSymLink
    }
}
