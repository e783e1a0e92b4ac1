/*
 * Turns a user name into its list of group SIDs in string form. The name is resolved to a SID
 * string and converted to a binary SID. That SID builds an Authz client context under a resource
 * manager that does no auditing. The context is queried twice for its groups, first for the buffer
 * size and then for the data, which ReadTokenGroups walks. Each native allocation is released in
 * the finally block whether or not a step fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

using Codice.CM.SEIDInfo;

namespace Codice.CM.Server.GroupInfo
{
    /// <summary>
    /// Reads the group SIDs of a Windows user (nested and universal groups included) through the
    /// Authz API of authz.dll: the user SID is looked up on the domain controller and an Authz
    /// context built from it. Windows only.
    /// </summary>
    internal static class AuthzAPI
    {
        internal static List<string> GetSidGroups(string dc, string userName)
        {
            string userSid = NetWorkAPI.GetSIDFromName(userName, dc);

            // Raised before the try block, while nothing native has been allocated yet.
            if (string.IsNullOrEmpty(userSid))
                throw new Exception("Can't resolve the SID of user " + userName);

            IntPtr pSid = IntPtr.Zero;
            IntPtr hManager = IntPtr.Zero;
            IntPtr hContext = IntPtr.Zero;
            IntPtr buffer = IntPtr.Zero;

            try
            {
                if (!NetWorkAPI.ConvertStringSidToSid(userSid, ref pSid))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                if (!AuthzInitializeResourceManager(AUTHZ_RM_FLAG_NO_AUDIT,
                        IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, null, out hManager))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // Flags 0, no expiration time, a default LUID identifier and no dynamic group
                // arguments.
                if (!AuthzInitializeContextFromSid(0, pSid, hManager,
                        IntPtr.Zero, new LUID(), IntPtr.Zero, out hContext))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                uint size;
                // Sizing call: with a zero-size buffer it fails, as expected here, and reports the
                // needed byte count in size; its return value is not checked.
                AuthzGetInformationFromContext(hContext, AuthzContextInfoGroupsSids,
                    0, out size, IntPtr.Zero);

                buffer = Marshal.AllocHGlobal((int)size);

                if (!AuthzGetInformationFromContext(hContext, AuthzContextInfoGroupsSids,
                        size, out size, buffer))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // The result is built before finally runs, so the buffer is still allocated while
                // ReadTokenGroups reads its entries and the SIDs they point to.
                return ReadTokenGroups(buffer);
            }
            finally
            {
                // Released in reverse order of acquisition, and each handle only if it was
                // obtained, so a failure midway frees just what exists.
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
                if (hContext != IntPtr.Zero)
                    AuthzFreeContext(hContext);
                if (hManager != IntPtr.Zero)
                    AuthzFreeResourceManager(hManager);
                if (pSid != IntPtr.Zero)
                    LocalFree(pSid);
            }
        }

        /// <summary>
        /// TOKEN_GROUPS: a group count followed by SID_AND_ATTRIBUTES entries, which start at
        /// pointer alignment.
        /// </summary>
        static List<string> ReadTokenGroups(IntPtr tokenGroups)
        {
            int count = Marshal.ReadInt32(tokenGroups);
            // Each entry is a pointer plus a 4-byte attribute field: 16 bytes with padding on
            // 64-bit, 8 on 32-bit.
            int entrySize = Marshal.SizeOf(typeof(SID_AND_ATTRIBUTES));
            // The first entry sits IntPtr.Size bytes in: on 64-bit the 4-byte count is padded to
            // 8, and on 32-bit it is 4.
            IntPtr entry = IntPtr.Add(tokenGroups, IntPtr.Size);

            List<string> result = new List<string>(count);

            for (int i = 0; i < count; i++)
            {
                SID_AND_ATTRIBUTES group = (SID_AND_ATTRIBUTES)Marshal.PtrToStructure(
                    entry, typeof(SID_AND_ATTRIBUTES));

                string sid = null;
                // A SID that fails to convert is skipped, so the list can be shorter than count;
                // the attributes are not read.
                if (NetWorkAPI.ConvertSidToStringSid(group.Sid, ref sid))
                    result.Add(sid);

                entry = IntPtr.Add(entry, entrySize);
            }

            return result;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public uint Attributes;
        }

        /// <summary>
        /// SetLastError lets each Win32Exception report the real error code through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("authz.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool AuthzInitializeResourceManager(
            int flags, IntPtr pfnAccessCheck, IntPtr pfnComputeDynamicGroups,
            IntPtr pfnFreeDynamicGroups, string name, out IntPtr phAuthzResourceManager);

        [DllImport("authz.dll", SetLastError = true)]
        static extern bool AuthzInitializeContextFromSid(
            int flags, IntPtr userSid, IntPtr hAuthzResourceManager, IntPtr pExpirationTime,
            LUID identifier, IntPtr dynamicGroupArgs, out IntPtr phAuthzClientContext);

        [DllImport("authz.dll", SetLastError = true)]
        static extern bool AuthzGetInformationFromContext(
            IntPtr hAuthzClientContext, int infoClass, uint bufferSize,
            out uint pSizeRequired, IntPtr buffer);

        [DllImport("authz.dll")]
        static extern bool AuthzFreeContext(IntPtr hAuthzClientContext);

        [DllImport("authz.dll")]
        static extern bool AuthzFreeResourceManager(IntPtr hAuthzResourceManager);

        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr hMem);

        const int AUTHZ_RM_FLAG_NO_AUDIT = 1;
        const int AuthzContextInfoGroupsSids = 2;
    }
}
