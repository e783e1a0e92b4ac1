/*
 * Wraps Windows networking and security APIs to find the domain controller and to translate
 * between account names and string SIDs. A single lazily created instance looks up the domain
 * controller address once and caches it. The static lookup methods take a server name, which may
 * be that address or null for the local machine. GetSIDFromName and GetNameFromSID call the native
 * lookup once with empty buffers to learn the sizes they need, allocate the buffers, and call
 * again. They retry error 1722 a bounded number of times. On failure GetSIDFromName returns null,
 * while GetNameFromSID returns the SID string it was given.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;

using Codice.LogWrapper;
using Codice.CM.Common;
using System.Security.Claims;

namespace Codice.CM.SEIDInfo
{
    public class NetWorkAPI
    {
        #region DLLImports

        [DllImport("netapi32.dll")]
        public static extern int NetUserEnum(
            [MarshalAs(UnmanagedType.LPWStr)] string servername, int level, int filter,
            out IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries,
            out int resumehandle);

        [DllImport("netapi32.dll")]
        public static extern int NetGroupEnum(
            [MarshalAs(UnmanagedType.LPWStr)] string servername, int level, out IntPtr bufptr,
            int prefmaxlen, out int entriesread, out int totalentries, out int resumehandle);

        [DllImport("netapi32.dll")]
        public static extern int NetLocalGroupEnum(
            [MarshalAs(UnmanagedType.LPWStr)] string servername, int level, out IntPtr bufptr,
            int prefmaxlen, out int entriesread, out int totalentries, out int resumehandle);

        /// <summary>
        /// GuidAsClass is a class rather than a struct, so passing null for it sends a null
        /// pointer, letting the call skip the domain GUID filter.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Auto)]
        public static extern int DsGetDcName(
            [MarshalAs(UnmanagedType.LPTStr)] string ComputerName,
            [MarshalAs(UnmanagedType.LPTStr)] string DomainName,
            [In] GuidAsClass DomainGuid,
            [MarshalAs(UnmanagedType.LPTStr)] string SiteName,
            int Flags,
            out IntPtr pDCI);

        /// <summary>
        /// Releases buffers that the netapi32 functions allocate, such as the
        /// DOMAIN_CONTROLLER_INFO pointer that DsGetDcName returns.
        /// </summary>
        [DllImport("netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr Buffer);

        [DllImport("netapi32.dll")]
        public static extern int NetUserGetGroups(
            [MarshalAs(UnmanagedType.LPWStr)] string servername, 
            [MarshalAs(UnmanagedType.LPWStr)] string username, 
            int level, 
            out IntPtr bufptr, 
            int prefmaxlen, 
            out int entriesread, 
            out int totalentries);

        [DllImport("netapi32.dll")]
        public static extern int NetUserGetLocalGroups(
            [MarshalAs(UnmanagedType.LPWStr)] string servername,
            [MarshalAs(UnmanagedType.LPWStr)] string username,
            int level,
            int flags,
            out IntPtr bufptr,
            int prefmaxlen,
            out int entriesread,
            out int totalentries);

        /// <summary>
        /// When called with zero sizes and no SID buffer, it fails with error 122 and writes the
        /// required SID and domain name sizes into cbSid and cbReferencedDomainName. SetLastError
        /// lets Marshal.GetLastWin32Error read the code afterwards.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool LookupAccountName(
            [In, MarshalAs(UnmanagedType.LPTStr)] string systemName, 
            [In, MarshalAs(UnmanagedType.LPTStr)] string accountName, 
            IntPtr sid, 
            ref int cbSid, 
            StringBuilder referencedDomainName, 
            ref int cbReferencedDomainName, 
            out SID_NAME_USE use);

        /// <summary>
        /// Follows the same two-step size protocol as LookupAccountName, but fills a name buffer
        /// from a binary SID.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool LookupAccountSid(
            [In, MarshalAs(UnmanagedType.LPTStr)] string systemName, 
            IntPtr sid,
            [Out, MarshalAs(UnmanagedType.LPTStr)] StringBuilder name, 
            ref int cbName, 
            StringBuilder referencedDomainName, 
            ref int cbReferencedDomainName, 
            out SID_NAME_USE use);

        // "
        // Use the function ConvertSidToStringSid to convert a security identifier (SID)
        // into a string format suitable for display, storage, or transmission (to string).
        // "
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool ConvertSidToStringSid(
            IntPtr sid,
            [In, Out, MarshalAs(UnmanagedType.LPTStr)] ref string pStringSid);

        // "
        // Use the ConvertStringSidToSid function to convert a string-format security identifier (SID)
        // into a valid, functional SID(to sid).
        // "
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool ConvertStringSidToSid(
            [In, MarshalAs(UnmanagedType.LPTStr)] string pStringSid,
            ref IntPtr sid);

        #endregion 

        /// <summary>
        /// Wraps the GUID in a class so it is passed by reference to DsGetDcName and can be null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class GuidAsClass
        {
            public Guid DomainGuid;
        }

        /// <summary>
        /// The field order and types must match the native structure, because PtrToStructure maps
        /// memory by position. Only the forest name, controller name, client site name and
        /// controller address are read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOMAIN_CONTROLLER_INFO
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainControllerName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainControllerAddress;
            public uint DomainControllerAddressType;
            public Guid DomainGuid;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DnsForestName;
            public uint Flags;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DcSiteName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string ClientSiteName;
        }

        public const int LG_INCLUDE_INDIRECT = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct GROUP_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string grpi1_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string grpi1_comment;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LOCALGROUP_USERS_INFO_0
        {
            public string groupname;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct USER_INFO_0
        {
            public string usri0_name;
        }

        /// <summary>
        /// Cached when the instance is built. It is null when no domain controller was found, and
        /// otherwise begins with two backslashes.
        /// </summary>
        public string DomainController
        {
            get { return mDomainController; }
        }

        private NetWorkAPI()
        {
            mDomainController = GetDomainController();
        }

        /// <summary>
        /// The first call builds the instance, which runs the domain controller lookup; later calls
        /// return the cached instance and never refresh it.
        /// </summary>
        public static NetWorkAPI Get()
        {
            if (mInstance == null)
                mInstance = new NetWorkAPI();

            return mInstance;
        }

        private static string GetDomainController()
        {
            return GetDomainController(null);
        }

        /// <summary>
        /// A null domainName asks DsGetDcName for a controller of this computer's own domain. Any
        /// exception during the lookup or marshaling is logged, and the method returns null, which
        /// callers treat as "no domain controller".
        /// </summary>
        public static string GetDomainController(string domainName)
        {
            IntPtr dcHandle = IntPtr.Zero;

            string DCName = null;
            try
            {
                IntPtr ptrDCI = IntPtr.Zero;
                DsGetDcName(null, domainName, null, null, 0, out ptrDCI);
                // Get the function result as a domain controller info structure
                var dcInfo = (DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(
                    ptrDCI, typeof(DOMAIN_CONTROLLER_INFO));
                // The managed copy of the structure already holds its strings, so the native
                // buffer is freed right away and the pointer cleared.
                NetApiBufferFree(ptrDCI);
                ptrDCI = IntPtr.Zero;

                string info = "Forest : " + dcInfo.DnsForestName + "\r\n";
                info += "DC" + "-" + "Site" + ": " + dcInfo.DomainControllerName + "\r\n";
                info += " Client" + ": " + dcInfo.ClientSiteName + "\r\n";
                log.Debug(info);

                // The controller address, not its name, is what callers later pass as the server
                // for account lookups.
                DCName = dcInfo.DomainControllerAddress;
            }
            catch (Exception)
            {
                log.Error("Error getting domain controller. Assuming that there is no Domain Controller");
                return null;
            }
            finally
            {
                if (!dcHandle.Equals(IntPtr.Zero))
                {
                    NetApiBufferFree(dcHandle);
                }
            }

            // A null or empty address is treated the same as a failed lookup.
            if (DCName == null || DCName == string.Empty)
            {
                log.Info("There is no Domain Controller on this machine");
                return null;
            }

            log.Info("Found Domain Controller: " + DCName);

            // prepend leading back slashes if missing
            if (!DCName.StartsWith("\\"))
                DCName = @"\\" + DCName;

            return DCName;
        }

        /// <summary>
        /// For callers that do not need to know whether the account is a group.
        /// </summary>
        public static string GetSIDFromName(string name, string dc)
        {
            bool isGroup;
            return GetSIDFromName(name, dc, out isGroup);
        }

        /// <summary>
        /// The loop first calls LookupAccountName with no buffers. The resulting 122 error gives
        /// the sizes, for example cbSid 28, so 28 bytes are allocated and the next pass succeeds.
        /// Error 1332 and any other code not handled below free the buffer and return null. The SID
        /// buffer is unmanaged memory and is freed on every exit path. Marshal.FreeHGlobal does
        /// nothing for IntPtr.Zero, so freeing before allocation is harmless.
        /// </summary>
        public static string GetSIDFromName(string name, string dc, out bool isGroup)
        {
            isGroup = false;

            IntPtr sid = IntPtr.Zero;
            int cbSid = 0;
            int cbReferencedDomainName = 0;
            SID_NAME_USE use = SID_NAME_USE.SidTypeUnknown;
            StringBuilder referencedDomainName = new StringBuilder();
            int err = 0;
            string sSid = "";

            bool done = false;
            int conexionRetries = 0;

            while (done == false)
            {
                done = LookupAccountName(
                    dc, name, sid, ref cbSid, referencedDomainName, ref cbReferencedDomainName, out use);

                if (!done)
                {
                    err = Marshal.GetLastWin32Error();

                    switch (err)
                    {
                        case 122: //insufficient buffer

                            // Replaces both buffers with the sizes the failed call reported, so
                            // the next iteration can succeed.
                            referencedDomainName = new StringBuilder(cbReferencedDomainName);
                            sid = Marshal.AllocHGlobal(cbSid);
                            break;

                        case 1332:
                            Marshal.FreeHGlobal(sid);

                            log.ErrorFormat("Can't solve the SID for {0}. {1}",
                                name, new Win32Exception(err).Message);

                            return null;

                        case 1722:

                            // The wait is a fixed 2500 ms, so 25 retries can wait about 62.5
                            // seconds in total before the method gives up and returns null.
                            if (conexionRetries < MAX_CONEXION_RETRIES)
                            {
                                // wait a little and try again
                                Thread.Sleep(2500);
                                conexionRetries++;
                            }
                            else
                            {
                                // leave
                                Marshal.FreeHGlobal(sid);
                                log.ErrorFormat("Can't solve the SID for {0}. {1}",
                                    name, new Win32Exception(err).Message);
                                return null;
                            }

                            break;

                        default:

                            Marshal.FreeHGlobal(sid);
                            log.ErrorFormat("Can't solve the SID for {0}. {1}",
                                name, new Win32Exception(err).Message);

                            return null;
                    }

                    if (err != 1722)
                        conexionRetries = 0;
                }
            }

            // At this point sid holds the binary SID that the last call filled; the finally block
            // frees it whether conversion succeeds or throws.
            try
            {
                try
                {
                    NetWorkAPI.ConvertSidToStringSid(sid, ref sSid);
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Error trying to solve the SID for {0}. {1}. " +
                        "Retrying with a ad-hoc function",
                        name,
                        Localization.GetCorrectExceptionMessage(ex.Message));

                    // AD returned an invalid SID.
                    // We need an implementation that solves this issue
                    // In fact the strange SID makes C# crash
                    byte[] rawSid = new byte[cbSid];
                    // Copies exactly the cbSid bytes that LookupAccountName reported, so
                    // SidConverter can parse the SID by hand.
                    Marshal.Copy(sid, rawSid, 0, cbSid);
                    sSid = SidConverter.ConvertToStringSid(rawSid);
                }

                // isGroup is set only on this success path; every failure path leaves it false.
                isGroup = IsGroupType(use);
                return sSid;
            }
            finally
            {
                Marshal.FreeHGlobal(sid);
            }
        }

        /// <summary>
        /// Plain groups, well-known groups and aliases count as groups; every other account type,
        /// including unknown, gives false.
        /// </summary>
        private static bool IsGroupType(SID_NAME_USE sidType)
        {
            switch (sidType)
            {
                case SID_NAME_USE.SidTypeGroup:
                case SID_NAME_USE.SidTypeWellKnownGroup:
                    return true;
            }

            return sidType == SID_NAME_USE.SidTypeAlias;
        }

        /// <summary>
        /// For callers that do not need the account's domain.
        /// </summary>
        public static string GetNameFromSID(string sid, string dc)
        {
            string domain;
            return GetNameFromSID(sid, dc, out domain);
        }

        /// <summary>
        /// On any failure it returns the input SID string unchanged, so callers detect failure by
        /// comparing the result with what they passed in. The domain output stays null unless the
        /// lookup succeeds.
        /// </summary>
        public static string GetNameFromSID(string sid, string dc, out string domain)
        {
            domain = null;

            IntPtr pSid = IntPtr.Zero;
            int cbName = 0; int cbReferencedDomainName = 0;
            SID_NAME_USE use; 
            StringBuilder referencedDomainName = new StringBuilder();
            int err = 0;
            StringBuilder name = new StringBuilder();

            bool conv;

            try
            {
                conv = NetWorkAPI.ConvertStringSidToSid(sid, ref pSid);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error trying to retrieve a SID from {0}. {1}",
                    sid, Localization.GetCorrectExceptionMessage(ex.Message));

                return sid;
            }

            try
            {
                // A false result without an exception means the string was not a valid SID; the
                // error is logged and the input is returned.
                if (!conv)
                {
                    err = Marshal.GetLastWin32Error();
                    log.ErrorFormat("Error {0}", new Win32Exception(err).Message);
                    return sid;
                }

                bool done;
                int conexionRetries = 0;

                do
                {
                    done = LookupAccountSid(
                        dc, pSid, name, ref cbName, referencedDomainName, ref cbReferencedDomainName, out use);
                    // The error code is read right after every call, but it is only inspected when
                    // the call failed.
                    err = Marshal.GetLastWin32Error();

                    if (!done)
                    {
                        switch (err)
                        {
                            case 122: //insufficient buffer

                                // Resizes both output buffers to the lengths the failed call
                                // reported, as in GetSIDFromName.
                                referencedDomainName = new StringBuilder(cbReferencedDomainName);
                                name = new StringBuilder(cbName);
                                break;

                            case 1332: // ERROR_NONE_MAPPED
                                return sid;

                            case 1722:

                                // The wait grows by 100 ms per retry: 0, 100, 200 and so on up to
                                // 2400 ms, so 25 retries wait 30 seconds in total before the input
                                // SID is returned.
                                if (conexionRetries < MAX_CONEXION_RETRIES)
                                {
                                    // wait a little and try again
                                    Thread.Sleep(
                                        WAITING_FOR_NEXT_RETRY_FACTOR * conexionRetries);
                                    conexionRetries++;
                                }
                                else
                                {
                                    // leave
                                    return sid;
                                }

                                break;

                            default:
                                return sid;
                        }

                        if (err != 1722)
                            conexionRetries = 0;
                    }

                } while (done == false);

                // Both values are read only after a successful call, because the loop exits only
                // when done is true.
                domain = referencedDomainName.ToString();
                return name.ToString();
            }
            finally
            {
                Marshal.FreeHGlobal(pSid);
            }
        }

        private static readonly ILog log =
            LogManager.GetLogger(typeof(NetWorkAPI));

        /// <summary>
        /// The instance that Get creates on its first call.
        /// </summary>
        static NetWorkAPI mInstance = null;

        private string mDomainController;

        /// <summary>
        /// Limits consecutive error-1722 retries in both lookup methods.
        /// </summary>
        private const int MAX_CONEXION_RETRIES = 25;
        /// <summary>
        /// Multiplied by the current retry count, but only in GetNameFromSID; GetSIDFromName waits
        /// a fixed time instead.
        /// </summary>
        private const int WAITING_FOR_NEXT_RETRY_FACTOR = 100; // ms
    }
}
