/*
 * Finds the groups a Windows user belongs to and returns them as SEID values. GetUserGroups
 * chooses between two paths. The Authz path is taken only for a non-null domain controller in
 * ADWorkingMode on Win2003 or later, and it wraps each SID string from AuthzAPI as a group SEID.
 * Otherwise the network-API path asks NetWorkAPI for the user's groups and walks the unmanaged
 * result buffer entry by entry. It maps each group name through the working mode in GetIDFromName.
 * A non-zero API result becomes an exception, and once the API call has succeeded the buffer is
 * freed even if reading it throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Codice.LogWrapper;
using Codice.Utils;

using OSVersionInfo = Codice.Utils.OSVersion;

namespace Codice.CM.Server.GroupInfo
{
    internal class WinUserGroupsRetriever
    {
        public static SEID[] GetUserGroups(
            string dc,
            string userName,
            SEIDWorkingMode mode)
        {
            // The Authz path returns raw SID strings without looking at the mode, so UseAuthzAPI
            // only allows it when the mode already expects SIDs.
            if (UseAuthzAPI(dc, mode))
            {
                mLog.Info("User groups will be retrieved using the Authz API");
                return GetAuthzGroups(dc, userName);
            }

            mLog.Info("User groups will be retrieved using the Network API");
            return GetNetworkAPIGroups(dc, userName, mode);
        }

        /// <summary>
        /// Returns true only for a non-null dc in ADWorkingMode on Win2003 or later; every other
        /// combination falls back to the network API. Example: dc "dc1" in ADWorkingMode on WinXP
        /// fails the second version check and returns false.
        /// </summary>
        static bool UseAuthzAPI(string dc, SEIDWorkingMode mode)
        {
            if (dc == null)
                return false;

            if (mode != SEIDWorkingMode.ADWorkingMode)
                return false;

            if (OperatingSystemVersion.Current < OSVersionInfo.WinXP)
                return false;

            if (OperatingSystemVersion.Current < OSVersionInfo.Win2003)
                return false;

            return true;
        }

        /// <summary>
        /// Each SID is wrapped as a group SEID (second argument true) in the order AuthzAPI
        /// returned it; an empty list gives an empty array.
        /// </summary>
        static SEID[] GetAuthzGroups(string dc, string userName)
        {
            List<string> groupsFromAuthz = AuthzAPI.
                GetSidGroups(dc, userName);

            List<SEID> result = new List<SEID>(groupsFromAuthz.Count);

            foreach(string sid in groupsFromAuthz)
                result.Add(new SEID(sid, true));

            return result.ToArray();
        }

        /// <summary>
        /// Copies groupsRead fixed-size entries out of the buffer the Net API fills. The loop is
        /// bounded by groupsRead, not totalGroups, so only entries actually placed in the buffer
        /// are read.
        /// </summary>
        static SEID[] GetNetworkAPIGroups(
            string dc,
            string userName,
            SEIDWorkingMode mode)
        {
            IntPtr bufPtr = IntPtr.Zero;

            int groupsRead;
            int totalGroups;

            int error = -1;
            // A null dc queries local groups through NetUserGetLocalGroups; a named dc queries
            // that server through NetUserGetGroups.
            if (dc == null)
            {
                //local Groups
                error = NetWorkAPI.NetUserGetLocalGroups(
                    dc, userName, 0, 1, out bufPtr, -1, out groupsRead,
                    out totalGroups);
            }
            else
            {
                error = NetWorkAPI.NetUserGetGroups(
                    dc, userName, 0, out bufPtr, -1, out groupsRead,
                    out totalGroups);
            }

            // The error check runs before the try block, so the finally below only runs for calls
            // that returned success.
            if (error != 0)
                ThrowError(error);

            try
            {
                List<SEID> result = new List<SEID>();

                // When no group was read an empty array is returned, and the finally still frees
                // the buffer.
                if (groupsRead <= 0)
                    return result.ToArray();

                NetWorkAPI.LOCALGROUP_USERS_INFO_0[] dataTable =
                    new NetWorkAPI.LOCALGROUP_USERS_INFO_0[groupsRead];

                // Entries lie back to back, so each one starts
                // Marshal.SizeOf(LOCALGROUP_USERS_INFO_0) bytes after the previous one.
                IntPtr currentPtr = bufPtr;
                for (int i = 0; i < groupsRead; i++)
                {
                    dataTable[i] = (NetWorkAPI.LOCALGROUP_USERS_INFO_0)
                        Marshal.PtrToStructure(currentPtr,
                        typeof(NetWorkAPI.LOCALGROUP_USERS_INFO_0));

                    // GetSEID converts the name according to the mode; it can return null, and
                    // that value is added to the list unchanged.
                    result.Add(
                        GetSEID(dc, dataTable[i].groupname, mode, true));

                    // The pointer only advances while another entry remains; with groupsRead 3 it
                    // moves twice and never past the last entry.
                    if (i + 1 < groupsRead)
                    {
                        // ConvertIntPtr widens the address to long, so on a 64-bit process the
                        // offset arithmetic keeps the full pointer.
                        currentPtr = (IntPtr)(
                            // next structure
                            ConvertIntPtr.ToInt(currentPtr) +
                            Marshal.SizeOf(typeof(
                            NetWorkAPI.LOCALGROUP_USERS_INFO_0)));
                    }
                }

                return result.ToArray();
            }
            finally
            {
                // The Net API allocated this buffer, so it is released with NetApiBufferFree
                // rather than by managed code.
                if (bufPtr != IntPtr.Zero)
                    NetWorkAPI.NetApiBufferFree(bufPtr);
            }
        }

        /// <summary>
        /// Win32Exception supplies the system message text for the code and is kept as the inner
        /// exception. The outer message is "NetAPI32 error", the code, and that text.
        /// </summary>
        static void ThrowError(int error)
        {
            Win32Exception e = new Win32Exception(error);

            throw new Exception("NetAPI32 error " +
                error + ": " + e.Message, e);
        }

        static SEID GetSEID(
            string dc,
            string name,
            SEIDWorkingMode workingMode,
            bool isGroup)
        {
            string id = GetIDFromName(
                dc, name, workingMode);

            if (id == null)
                return null;

            return new SEID(id, isGroup);
        }

        /// <summary>
        /// Maps a name to the identifier form of the mode: NameWorkingMode keeps the name,
        /// NameIDWorkingMode gives name:sid using a lookup with a null server, and ADWorkingMode
        /// gives only the SID looked up against dc. A null or empty SID gives null, and any other
        /// mode throws CmException. Example: "devs" with SID S-1-5-21-1 in NameIDWorkingMode yields
        /// "devs:S-1-5-21-1".
        /// </summary>
        static string GetIDFromName(
            string dc,
            string name,
            SEIDWorkingMode mode)
        {
            string result = String.Empty;

            switch(mode)
            {
                case SEIDWorkingMode.NameWorkingMode:
                    result = name;
                    break;

                case SEIDWorkingMode.NameIDWorkingMode:
                    string sid = NetWorkAPI.GetSIDFromName(name, null);
                    if (sid == null || sid == String.Empty)
                        return null;
                    result = name + ":" + sid;
                    break;

                case SEIDWorkingMode.ADWorkingMode:
                    string sid2 = NetWorkAPI.GetSIDFromName(name, dc);
                    if (sid2 == null || sid2 == String.Empty)
                        return null;
                    result = sid2;
                    break;

                default:
                    throw new CmException(
                        "INVALID_WORKING_MODE_WINSEID", mode.ToString());
            }

            return result;
        }

        static readonly ILog mLog = LogManager.GetLogger(
            typeof(WinUserGroupsRetriever));
    }

    /// <summary>
    /// Converts with the width of the current process, so a 64-bit address is never narrowed
    /// through ToInt32.
    /// </summary>
    internal static class ConvertIntPtr
    {
        internal static long ToInt(IntPtr ptr)
        {
            if (Environment.Is64BitProcess)
                return ptr.ToInt64();
            return ptr.ToInt32();
        }
    }
}
