using System;

namespace Codice.Client.Common.FsNodeReaders
{
    /// <summary>
    /// Mirrors the native fts entry for marshalling, so field order and sizes must match the
    /// platform layout exactly; reordering fields breaks the binding.
    /// </summary>
    internal struct FtsEnt
    {
        internal IntPtr Cycle;
        internal IntPtr Parent;
        internal IntPtr Link;
        internal long Number;
        internal IntPtr Pointer;
        internal IntPtr Name;
        internal IntPtr Path;
        internal int Errno;
        internal int SymFd;
        internal ushort PathLen;
        internal ushort NameLen;
        internal ulong Ino;
        internal int Dev;
        internal ulong Nlink;
        internal short Level;
        internal FtsInfo Info;
        internal FtsFlags Flags;
        internal FtsInstructions Instr;
        internal IntPtr Statp;
        internal IntPtr AccPath;
    }

    /// <summary>
    /// Bits in FTS_OPTIONMASK (0xff) are regular options; FTS_NAMEONLY and FTS_STOP lie above that
    /// mask.
    /// </summary>
    [Flags]
    internal enum FtsOptions
    {
        FTS_NONE = 0x00,
        FTS_COMFOLLOW = 0x01,
        FTS_LOGICAL = 0x02,
        FTS_NOCHDIR = 0x04,
        FTS_NOSTAT = 0x08,
        FTS_PHYSICAL = 0x10,
        FTS_SEEDOT = 0x20,
        FTS_XDEV = 0x40,
        FTS_WHITEOUT = 0x80,
        FTS_OPTIONMASK = 0xff,
        FTS_NAMEONLY = 0x0100,
        FTS_STOP = 0x0200
    }

    [Flags]
    internal enum FtsFlags : ushort
    {
        FTS_DONTCHDIR = 0x01,
        FTS_SYMFOLLOW = 0x02,
    }

    internal enum FtsInfo : ushort
    {
        FTS_D = 1,         // preorder directory 
        FTS_DC = 2,        // directory that causes cycles 
        FTS_DEFAULT = 3,   // none of the above 
        FTS_DNR = 4,       // unreadable directory 
        FTS_DOT = 5,       // dot or dot-dot 
        FTS_DP = 6,        // postorder directory 
        FTS_ERR = 7,       // error; errno is set 
        FTS_F = 8,         // regular file 
        FTS_INIT = 9,      // initialized only 
        FTS_NS = 10,       // stat(2) failed 
        FTS_NSOK = 11,     // no stat(2) requested 
        FTS_SL = 12,       // symbolic link 
        FTS_SLNONE = 13,   // symbolic link without target 
        FTS_W = 14,        // whiteout object 
    }

    internal enum FtsInstructions : ushort
    {
        FTS_AGAIN = 1,     //re-visit after sort or append 
        FTS_FOLLOW = 2,    //follow symbolic link 
        FTS_NOINSTR = 3,   //no instructions 
        FTS_SKIP = 4,      //discard file or directory 
    }

    /// <summary>
    /// Permission bits follow the octal mode layout; for example, 0x1A4 = UR|UW|GR|OR, which is
    /// octal 0644.
    /// </summary>
    [Flags]
    internal enum Mode
    {
        OX = 0x00000001,   // X for others 
        OW = 0x00000002,   // W for others 
        OR = 0x00000004,   // R for others 
        GX = 0x00000008,   // X for group 
        GW = 0x00000010,   // W for group 
        GR = 0x00000020,   // R for group 
        UX = 0x00000040,   // X for owner 
        UW = 0x00000080,   // W for owner 
        UR = 0x00000100,   // R for owner 
        ISVTX = 0x00000200,   // sticky bit 
        ISGID = 0x00000400,   // set-gid 
        ISUID = 0x00000800,   // set-uid 
        /// <summary>
        /// File type values are separate bits here, so they are tested as single flags rather than
        /// as a masked field.
        /// </summary>
        FIFO = 0x00001000,   // fifo 
        CharDevice = 0x00002000,   // character special 
        Directory = 0x00004000,   // directory 
        File = 0x00008000,   // regular or link 
    }
}
