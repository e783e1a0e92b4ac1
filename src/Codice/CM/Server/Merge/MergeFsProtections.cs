/*
 * Combines two sides' file-system protection bit masks against their common base: a bit set by
 * either side is kept, and a bit cleared by either side is dropped.
 */
namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Merges FS protections in a 3-way merge scenario.
    /// </summary>
    public static class MergeFsProtections
    {
        public static int Merge(
            int baseItemFsProtection,
            int srcItemFsProtection,
            int dstItemFsProtection)
        {
            if (srcItemFsProtection == dstItemFsProtection)
                return dstItemFsProtection;

            // Example: base 100, source 110 and destination 101 give 100 | 010 | 001 = 111.
            return (srcItemFsProtection & dstItemFsProtection)
                 | (srcItemFsProtection & ~(baseItemFsProtection & srcItemFsProtection))
                 | (dstItemFsProtection & ~(baseItemFsProtection & dstItemFsProtection));
        }
    }
}
