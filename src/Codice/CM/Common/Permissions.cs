/*
 * Permission bits, one for each power of two from 1 up to 1 << 29, plus named masks for none and
 * for all.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    public enum Permissions
    {
        chgperm = 1,
        view = 2,
        rm = 4,
        read = 8,
        chgowner = 16,
        rename = 32,
        mkrepository = 64,
        change = 128,
        add = 256,
        mktoplevelbranch = 512,
        mktrigger = 1024,
        rmchangeset = 2048,
        mkattr = 4096,
        mklabel = 8192,
        replicateread = 16384,
        rmrepository = 32768,
        replicatewrite = 65536,
        move = 131072,
        rmtrigger = 262144,
        rmattr = 524288,
        rmlabel = 1048576,
        ci = 2097152,
        applylabel = 4194304,
        mergefrom = 8388608,
        mkchildbranch = 16777216,
        advancedquery = 33554432,
        applyattr = 67108864,
        obliterate = 134217728,
        changecomment = 268435456,
        configlocks = 536870912,

        NO_PERMISSIONS = 0x00000000,
        /// <summary>
        /// 0x35FFFFFF sets bits 0 to 24, 26, 28 and 29, so the mask holds mkchildbranch, applyattr,
        /// changecomment and configlocks but not advancedquery (bit 25) or obliterate (bit 27).
        /// </summary>
        ALL_PERMISSIONS = 0x35FFFFFF
    }
}
