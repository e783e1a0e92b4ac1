/*
 * Holds the per-call identity and settings of a request (credentials, machine name, organization,
 * transaction id, security mode, client version and an optional import author) and carries them
 * across process boundaries as one opaque byte blob. The nested Current class reads and changes
 * the context stored for the running call through CurrentThreadCC. It creates that context on
 * demand in SetCredentials and replaces it with clones or fresh instances. ForTransport exposes
 * the pieces a transport needs, and Testing builds contexts directly. Serialization writes the
 * fields in a fixed order that the private deserializing constructor reads back, and in import
 * mode it packs the import author into the user's SEID data so it travels with the credentials.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

using Codice.CM.Common.Serialization;
using Codice.Utils;

namespace Codice.CM.Common
{
    [Serializable, System.Runtime.Remoting.Contexts.Synchronization(false)]
    public class CmCallContext : System.Runtime.Remoting.Messaging.ILogicalThreadAffinative, ISerializable
    {
        /// <summary>
        /// Fields start from defaults: the local machine name, no credentials, the implicit
        /// transaction and normal security. Create, SetCredentials and SetNewEmptyCallContext
        /// additionally stamp mVersion.
        /// </summary>
        string mMachineName = CmEnvironment.MachineName;
        Credentials mUserCredentials = null;
        Guid mCurrentTransaction = Constants.IMPLICIT_TRANSACTION;
        Int16 mFullVersion = 0;
        string mVersion = String.Empty;
        string mOrganization = null;

        SecurityContext mSecurityCtx = SecurityContext.ctxNormal;
        /// <summary>
        /// Import author as a plain string. It only matters while mSecurityCtx is ctxImport, where
        /// GetAuthor returns it in place of the user.
        /// </summary>
        string mImportAuthor = null;
        /// <summary>
        /// SEID built lazily from mImportAuthor. It is reset whenever the author changes through
        /// SetFromNetwork, SetAuthor or CleanAuthor.
        /// </summary>
        SEID mImportAuthorSeid = null;
        /// <summary>
        /// The single SerializationInfo key under which the whole context is stored as a byte
        /// array.
        /// </summary>
        const string SERIALIZATION_INFO_NAME_VALUE = "data";

        /// <summary>
        /// Stored as an Int16 in the serialized blob, so these numeric values must stay stable.
        /// </summary>
        public enum SecurityContext
        {
            ctxNormal = 0,
            ctxGetInfoSetPermission = 1,
            ctxImport = 2
        }

        /// <summary>
        /// The public way to build a fresh context. The constructor is private, so other code goes
        /// through Create, Current or Testing.
        /// </summary>
        public static CmCallContext Create()
        {
            CmCallContext cc = new CmCallContext();
            cc.mVersion = GetCommonTypesVersion();
            return cc;
        }

        private CmCallContext() { }

        /// <summary>
        /// Writes version, credentials, machine name, security mode, transaction id, organization
        /// and full version, in that order, which the deserializing constructor must mirror. Null
        /// strings are written as empty strings. The attribute demands serialization-formatter
        /// permission from callers.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(
        System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            MemoryStream memoryStream = null;
            PlasticBinaryWriter writer = null;

            try
            {
                memoryStream = new MemoryStream();
                writer = new PlasticBinaryWriter(memoryStream);

                writer.WriteString(mVersion != null ? mVersion : String.Empty);

                Credentials userCredentials = mUserCredentials;
                // In import mode the author is folded into a copy of the credentials. For example,
                // user data "user" and author "author" become "user||-SEPARATOR-||author".
                // mUserCredentials itself is left unchanged, and it must be set whenever an import
                // author is present.
                if (mSecurityCtx == SecurityContext.ctxImport && mImportAuthor != null)
                    userCredentials = new Credentials(
                        EncodeImportAuthor.Encode(mUserCredentials.User, mImportAuthor),
                        mUserCredentials.Mode);

                SerializedSecurityObjectManager.SerializeCredentials(userCredentials, writer);
                writer.WriteString(mMachineName != null ? mMachineName : String.Empty);
                writer.WriteInt16((Int16)mSecurityCtx);
                SerializedObjectManager.SerializeGUID(mCurrentTransaction, writer);
                writer.WriteString(mOrganization != null ? mOrganization : String.Empty);
                writer.WriteInt16(mFullVersion);

                // ToArray copies the whole stream regardless of its position, so the blob is
                // complete.
                byte[] contextBytes = memoryStream.ToArray();

                info.AddValue(
                    SERIALIZATION_INFO_NAME_VALUE,
                    contextBytes);
            }
            finally
            {
                if (writer != null) writer.Close();
                if (memoryStream != null) memoryStream.Close();
            }
        }

        /// <summary>
        /// Reads the fields in the same order GetObjectData wrote them. A null blob leaves every
        /// field at its default.
        /// </summary>
        private CmCallContext(SerializationInfo info, StreamingContext context)
        {
            // Any failure while reading is swallowed by the outer catch, which keeps the fields
            // read so far. There, mVersion is cleared if it equals this assembly's common-types
            // version.
            try
            {
                byte[] bytes = (byte[])info.GetValue(SERIALIZATION_INFO_NAME_VALUE, typeof(byte[]));

                if (bytes == null) return;

                MemoryStream memoryStream = null;
                PlasticBinaryReader reader = null;

                try
                {
                    memoryStream = new MemoryStream(bytes);
                    reader = new PlasticBinaryReader(memoryStream);

                    mVersion = reader.ReadString();
                    mUserCredentials = SerializedSecurityObjectManager.DeserializeCredentials(reader);
                    mMachineName = reader.ReadString();
                    mSecurityCtx = (SecurityContext)reader.ReadInt16();
                    mCurrentTransaction = SerializedObjectManager.DeserializeGUID(reader);
                    mOrganization = reader.ReadString();
                    // The organization is trimmed after reading, and an empty value stays empty.
                    if (!String.IsNullOrEmpty(mOrganization)) mOrganization = mOrganization.Trim();

                    // The full version is read only if at least two bytes remain, so a blob that
                    // ends right after the organization keeps mFullVersion at 0. For a 40-byte
                    // blob, it is read only while Position is below 39.
                    if (memoryStream.Position < bytes.Length - 1)
                        mFullVersion = reader.ReadInt16();

                    // Reverses the import encoding. When the user data holds the separator, the
                    // user is replaced by the part before it and mImportAuthor gets the part after
                    // it. Otherwise the credentials stay as read and mImportAuthor is null.
                    if (mSecurityCtx == SecurityContext.ctxImport)
                    {
                        SEID author = null;
                        if (EncodeImportAuthor.Decode(
                            mUserCredentials.User, out author, out mImportAuthor))
                            mUserCredentials.User = author;
                    }
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                    if (memoryStream != null)
                        memoryStream.Close();
                }
            }
            catch
            {
                //It never should happen that the exception is not catch, so this clausule is just to be sure.
                if (mVersion != String.Empty && mVersion != null &&
                    mVersion.Equals(GetCommonTypesVersion()))
                    mVersion = String.Empty;
            }
        }

        /// <summary>
        /// Accessors for the context of the running call. Members that use Get() without a null
        /// check need a context to be set first. The others return a default, such as null or the
        /// implicit transaction, when none exists.
        /// </summary>
        public static class Current
        {
            public static bool IsInitialized()
            {
                return CurrentThreadCC.Get() != null;
            }

            /// <summary>
            /// The organization must be non-empty here; the deserializer yields an empty string,
            /// not null, for a missing organization.
            /// </summary>
            public static bool IsInitializedWithOrganization()
            {
                return CurrentThreadCC.Get() != null &&
                    !String.IsNullOrEmpty(CurrentThreadCC.Get().mOrganization);
            }

            public static Int16 GetFullVersion()
            {
                return Get().mFullVersion;
            }

            public static bool IsInitializedWithUser()
            {
                if (CurrentThreadCC.Get() == null ||
                    CurrentThreadCC.Get().mUserCredentials == null ||
                    CurrentThreadCC.Get().mUserCredentials.User == null)
                    return false;

                return true;
            }

            public static Guid GetCurrentTransaction()
            {
                if (Get() == null)
                    return Constants.IMPLICIT_TRANSACTION;

                return Get().mCurrentTransaction;
            }

            public static Credentials GetCredentials()
            {
                if (Get() == null)
                    return null;

                return Get().mUserCredentials;
            }

            public static SEID GetUser()
            {
                if (Get() == null)
                    return null;

                if (Get().mUserCredentials == null)
                    return null;

                return Get().mUserCredentials.User;
            }

            /// <summary>
            /// Outside import mode the author is the user. In import mode it is the cached SEID if
            /// there is one, else one built from mImportAuthor, else the user when no import author
            /// is set.
            /// </summary>
            public static SEID GetAuthor()
            {
                if (Get() == null)
                    return null;

                if (!IsImportCtx())
                    return GetUser();

                if (Get().mImportAuthorSeid != null)
                    return Get().mImportAuthorSeid;

                if (Get().mImportAuthor == null)
                    return GetUser();

                // Cached so later calls return the same SEID instance. SetAuthor and CleanAuthor
                // clear this cache.
                Get().mImportAuthorSeid = new SEID(Get().mImportAuthor, false);
                return Get().mImportAuthorSeid;
            }

            public static void SetAuthor(string author)
            {
                if (Get() == null)
                    return;

                Get().mImportAuthor = author;
                Get().mImportAuthorSeid = null;
            }

            public static void CleanAuthor()
            {
                if (Get() == null)
                    return;

                Get().mImportAuthor = null;
                Get().mImportAuthorSeid = null;
            }

            public static string GetMachineName()
            {
                return Get().mMachineName;
            }

            public static void SetNormalCtx()
            {
                Get().mSecurityCtx = CmCallContext.SecurityContext.ctxNormal;
            }

            public static string GetOrganization()
            {
                if (Get() == null)
                    return null;

                return Get().mOrganization;
            }

            public static string GetVersion()
            {
                return Get().mVersion;
            }

            public static void SetFullVersion(Int16 fullVersion)
            {
                Get().mFullVersion = fullVersion;
            }

            public static CmCallContext Get()
            {
                 return CurrentThreadCC.Get();
            }

            public static bool IsGetInfoSetPermCtx()
            {
                if (!IsInitialized())
                    return false;

                return Get().mSecurityCtx == CmCallContext.SecurityContext.ctxGetInfoSetPermission;
            }

            public static bool IsImportCtx()
            {
                if (!IsInitialized())
                    return false;

                return Get().mSecurityCtx == CmCallContext.SecurityContext.ctxImport;
            }

            public static void SetImportCtx()
            {
                Get().mSecurityCtx = CmCallContext.SecurityContext.ctxImport;
            }

            public static void SetGetInfoSetPermissionCtx()
            {
                Get().mSecurityCtx = CmCallContext.SecurityContext.ctxGetInfoSetPermission;
            }

            /// <summary>
            /// Always installs a new context with normal security and the given organization, then
            /// lets SetCredentials fill in the credentials. mVersion is not stamped here, so it
            /// stays empty.
            /// </summary>
            public static void SetNewCallContext(string organization, Credentials credentials)
            {
                CmCallContext callContext = new CmCallContext();
                callContext.mSecurityCtx = CmCallContext.SecurityContext.ctxNormal;
                callContext.mOrganization = organization;
                CmCallContext.Current.Set(callContext);

                SetCredentials(credentials);
            }

            /// <summary>
            /// Creates a context carrying the common-types version when none exists; otherwise it
            /// changes the credentials only when NeedsToUpdateCredentials says so. The context is
            /// stored through Set only if it was created or changed.
            /// </summary>
            public static void SetCredentials(Credentials auth)
            {
                CmCallContext callContext = CurrentThreadCC.Get();

                bool bForceSet = false;

                if (callContext == null)
                {
                    callContext = new CmCallContext();
                    callContext.mVersion = GetCommonTypesVersion();
                    bForceSet = true;
                }

                if (NeedsToUpdateCredentials(callContext.mUserCredentials, auth))
                {
                    callContext.mUserCredentials = auth;
                    bForceSet = true;
                }

                if (bForceSet)
                    Set(callContext);
            }

            public static void Set(CmCallContext context)
            {
                CurrentThreadCC.Set(context);
            }

            public static void CleanCurrentTransaction()
            {
                Get().mCurrentTransaction = Constants.IMPLICIT_TRANSACTION;
            }

            // this method directly overrides the user credentials
            public static void ForceSetCredentials(Credentials auth)
            {
                // With no current context, this falls back to SetCredentials, which creates one.
                if (Get() == null)
                {
                    SetCredentials(auth);
                    return;
                }

                Get().mUserCredentials = auth;
            }

            /// <summary>
            /// Copies the security mode, credentials reference, machine name, transaction, version,
            /// full version and organization. The import author and its cached SEID are not copied,
            /// so the clone has none. Credentials are shared rather than duplicated, and a null ctx
            /// throws on the first field access.
            /// </summary>
            private static CmCallContext Clone(CmCallContext ctx)
            {
                CmCallContext callContext = new CmCallContext();

                callContext.mSecurityCtx = ctx.mSecurityCtx;
                callContext.mUserCredentials = ctx.mUserCredentials;
                callContext.mMachineName = ctx.mMachineName;
                callContext.mCurrentTransaction = ctx.mCurrentTransaction;
                callContext.mVersion = ctx.mVersion;
                callContext.mFullVersion = ctx.mFullVersion;
                callContext.mOrganization = ctx.mOrganization;

                return callContext;
            }

            public static void CloneAndSetCallContext(string organization)
            {
                CmCallContext callContext = Clone(CurrentThreadCC.Get());
                callContext.mOrganization = organization;
                CmCallContext.Current.Set(callContext);
            }

            /// <summary>
            /// Returns true when the current context has no credentials or no user, even if auth is
            /// null, so a null auth is then stored. With a current user and a null auth, the
            /// existing credentials are kept. Otherwise, any change of user, password or working
            /// mode triggers the update.
            /// </summary>
            private static bool NeedsToUpdateCredentials(Credentials ccAuth, Credentials auth)
            {
                if (ccAuth == null || ccAuth.User == null)
                    return true;

                if (auth == null)
                    return false;

                return
                    !ccAuth.User.EqualsWithPassword(auth.User) ||
                    ccAuth.Mode != auth.Mode;
            }

            public static void SetCurrentTransaction(Guid g)
            {
                Get().mCurrentTransaction = g;
            }

            public static void CleanTransactionData()
            {
                CmCallContext callContext = Get();

                if (callContext == null)
                    return;

                // Resets to the implicit transaction and stores the context back through Set.
                callContext.mCurrentTransaction = Constants.IMPLICIT_TRANSACTION;

                Set(callContext);
            }

            public static void SetOrganization(string organization)
            {
                if (Get() == null)
                    return;

                Get().mOrganization = organization;
            }

            /// <summary>
            /// Unlike SetNewCallContext, this stamps the version and leaves the credentials null.
            /// </summary>
            public static void SetNewEmptyCallContext(string organization)
            {
                CmCallContext context = new CmCallContext();
                context.mVersion = CmCallContext.GetCommonTypesVersion();
                context.mOrganization = organization;
                Set(context);
            }

            /// <summary>
            /// SetCredentials runs first because it creates the context when none exists, and the
            /// direct Get() calls below rely on that; SetOrganization alone would do nothing
            /// without a context. The cached author SEID is dropped only when the import author
            /// string actually changes value.
            /// </summary>
            public static void SetFromNetwork(
                    Credentials credentials,
                    string organization,
                    CmCallContext.SecurityContext ctx,
                    string version,
                    string machineName,
                    Guid currentTransaction,
                    Int16 fullVersion,
                    string importAuthor)
            {
                SetCredentials(credentials);
                SetOrganization(organization);
                Get().mSecurityCtx = ctx;
                Get().mVersion = version;
                Get().mMachineName = machineName;
                Get().mCurrentTransaction = currentTransaction;
                Get().mFullVersion = fullVersion;
                if (Get().mImportAuthor != importAuthor)
                {
                    Get().mImportAuthorSeid = null;
                    Get().mImportAuthor = importAuthor;
                }
            }

            public static void Clean()
            {
                Set(null);
            }

            /// <summary>
            /// Builds the clone from the given context rather than the current one, then overrides
            /// its organization and credentials.
            /// </summary>
            public static void SetClonedCallContext(
                CmCallContext original,
                string organization,
                Credentials creds)
            {
                CmCallContext cc = Clone(original);

                cc.mOrganization = organization;
                cc.mUserCredentials = creds;

                Set(cc);
            }

            public static CmCallContext Clone()
            {
                return Clone(CurrentThreadCC.Get());
            }
        }

        /// <summary>
        /// Read-only access for code that serializes calls itself. Both members fall back to normal
        /// mode or null when no context is set.
        /// </summary>
        public static class ForTransport
        {
            public static SecurityContext GetSecurityContext()
            {
                if (Current.Get() == null)
                    return CmCallContext.SecurityContext.ctxNormal;

                return Current.Get().mSecurityCtx;
            }

            public static string GetImportAuthor()
            {
                if (Current.Get() == null)
                    return null;

                return Current.Get().mImportAuthor;
            }
        }

        /// <summary>
        /// Builds and inspects contexts without going through Current. Create leaves the
        /// organization null and the full version at 0.
        /// </summary>
        public static class Testing
        {
            public static CmCallContext Create(
                Guid trId,
                string machineName,
                CmCallContext.SecurityContext securityCtx,
                Credentials credentials,
                string version)
            {
                 CmCallContext cc = new CmCallContext();
                 cc.mCurrentTransaction = trId;
                 cc.mMachineName = machineName;
                 cc.mSecurityCtx = securityCtx;
                 cc.mUserCredentials = credentials;
                 cc.mVersion = version;

                 return cc;
            }

            public static CmCallContext CreateEmpty()
            {
                return new CmCallContext();
            }

            public static SEID GetUser(CmCallContext ctx)
            {
                if (ctx.mUserCredentials == null)
                    return null;

                return ctx.mUserCredentials.User;
            }

            public static Credentials GetCredentials(CmCallContext ctx)
            {
                return ctx.mUserCredentials;
            }

            public static string GetMachineName(CmCallContext ctx)
            {
                return ctx.mMachineName;
            }

            public static CmCallContext.SecurityContext GetSecurityContext(CmCallContext ctx)
            {
                return ctx.mSecurityCtx;
            }

            public static Guid GetCurrentTransaction(CmCallContext ctx)
            {
                return ctx.mCurrentTransaction;
            }

            public static string GetVersion(CmCallContext ctx)
            {
                return ctx.mVersion;
            }

            /// <summary>
            /// Replaces the current context with one whose machine name is empty.
            /// </summary>
            public static void SetCallContextForTesting(SEID seid, SEIDWorkingMode mode,
                CmCallContext.SecurityContext ctx)
            {
                CmCallContext callContext = new CmCallContext();
                callContext.mVersion = GetCommonTypesVersion();
                Credentials credentials = new Credentials(seid, mode);
                callContext.mUserCredentials = credentials;
                callContext.mMachineName = String.Empty;
                callContext.mSecurityCtx = ctx;
                CmCallContext.Current.Set(callContext);
            }
        }

        /// <summary>
        /// Keeps only the build number of this assembly's version and fixes the other parts; for
        /// example, assembly version 1.2.3456.7 gives "5.4.3456.0". The deserializer's catch
        /// compares mVersion against this value.
        /// </summary>
        public static string GetCommonTypesVersion()
        {
            Version v = typeof(CmCallContext).Assembly.GetName().Version;
            Version finalVersion = new Version(5, 4, v.Build, 0);
            return finalVersion.ToString();
        }

        /// <summary>
        /// Packs an import author into a SEID's data string and splits it back out, keeping the
        /// group flag and the password.
        /// </summary>
        private static class EncodeImportAuthor
        {
            private const string SEPARATOR = "||-SEPARATOR-||";

            internal static SEID Encode(SEID seid, string author)
            {
                string newSeidData = seid.Data + SEPARATOR + author;
                return new SEID(newSeidData, seid.IsGroup, seid.Password);
            }

            internal static bool Decode(SEID seid, out SEID result, out string author)
            {
                result = null;
                author = null;

                // A user without the separator is left alone, and Decode returns false.
                if (seid.Data.IndexOf(SEPARATOR) < 0)
                    return false;

                // Only the first two pieces are used, so an author that itself contains the
                // separator loses everything after it.
                string[] seids = seid.Data.Split(new string[] {SEPARATOR}, StringSplitOptions.None);
                result = new SEID(seids[0], seid.IsGroup, seid.Password);
                author = seids[1];
                return true;
            }
        }
    }
}
