/*
 * Keeps the server's organization list, a map from name to id and status loaded from
 * organizations.conf, and exposes it through several narrow interfaces. A single instance is built
 * lazily; when the file is missing there is none, and Get throws. Every read and write runs inside
 * RunWithMultifileLock, which takes the lock and first reloads the map if the shared control file
 * shows a newer change. Each write rewrites the whole file and then stamps the control file, so
 * other instances reload. A single-instance server uses an in-memory lock and never reloads.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Server
{
    public class Organizations :
        IAddOrganization,
        IGetOrganizationId,
        IOrganizationExists,
        IRenameOrganization,
        IGetOrganizationStatus,
        IChangeOrganizationStatus,
        IOrganizationChecker,
        IDeleteOrganization,
        OrganizationContext.IOrganizationsProvider
    {
        /// <summary>
        /// Same as GetIfConfigured, but turns the missing-file case into an exception that names
        /// the expected path.
        /// </summary>
        public static Organizations Get()
        {
            Organizations result = GetIfConfigured();
            if (result != null)
                return result;

            throw new Exception(string.Format(
                "Organizations cannot be used since the file '{0}' was not found",
                mOrganizationsFile));
        }

        /// <summary>
        /// Builds at most once: mbIsInitialized is set even when Build returns null, so null keeps
        /// being returned and a file created later is not picked up by this process. The provider
        /// is registered with OrganizationContext only when a real instance was built.
        /// </summary>
        public static Organizations GetIfConfigured()
        {
            lock (mInstanceLock)
            {
                if (mbIsInitialized)
                    return mInstance;

                mInstance = Build();
                mbIsInitialized = true;

                if (mInstance != null)
                    OrganizationContext.SetOrganizationsProvider(mInstance);

                return mInstance;
            }
        }

        /// <summary>
        /// Resolves the organization of the current context; a null resolver yields NO_ORGANIZATION
        /// (0) rather than an error.
        /// </summary>
        public static uint GetOrganizationId(IGetOrganizationId getOrganizationId)
        {
            return GetOrganizationIdFromName(
                getOrganizationId, OrganizationContext.GetCurrentOrganization());
        }

        public static uint GetOrganizationIdFromName(
            IGetOrganizationId getOrganizationId,
            string organizationName)
        {
            if (getOrganizationId == null)
                return NO_ORGANIZATION;

            return getOrganizationId.GetOrganizationId(organizationName);
        }

        /// <summary>
        /// With an empty map, the returned list holds one entry, NO_ORGANIZATION, rather than being
        /// empty.
        /// </summary>
        public List<uint> GetAllOrganizationIds()
        {
            return RunWithMultifileLock(() =>
                {
                    if (mOrganizations.Count == 0)
                        return new List<uint>() { NO_ORGANIZATION };

                    return mOrganizations.Values.Select(
                        org => org.Id).ToList();
                });
        }

        /// <summary>
        /// Private: instances come only from Build. The control file is null on a single-instance
        /// server.
        /// </summary>
        Organizations(ILock organizationsLock, MultiInstanceResetControlFile multiIntanceControlFile)
        {
            mOrganizationsLock = organizationsLock;
            mMultiInstanceControlFile = multiIntanceControlFile;
        }

        /// <summary>
        /// New organizations start Enabled. The duplicate check, the insert, the file write and the
        /// change notification all happen under one acquisition of the lock, so two adds of the
        /// same name cannot both pass the check.
        /// </summary>
        void IAddOrganization.Add(uint id, string organizationName)
        {
            if (string.IsNullOrEmpty(organizationName))
                throw new CmException("MISSING_ORGANIZATION");

            bool bOrgExists = RunWithMultifileLock(() =>
                {
                    bool bOrgAlreadyExists = mOrganizations.ContainsKey(organizationName);

                    if (!bOrgAlreadyExists)
                    {
                        mOrganizations.Add(
                            organizationName, new OrganizationData(
                                id, Organizations.Status.Enabled));

                        Organizations.Parser.Dump(mOrganizationsFile, mOrganizations);

                        NotifyChange(mMultiInstanceControlFile);
                    }

                    return bOrgAlreadyExists;
                });

            // throw outside the lock
            if (bOrgExists)
                throw new Exception(string.Format(
                    "The organization '{0}' already exists.",
                    organizationName));
        }

        /// <summary>
        /// Throws for an empty name and for an unknown one. The lookup runs under the lock, and the
        /// exception is raised after the lock is released.
        /// </summary>
        uint IGetOrganizationId.GetOrganizationId(string organizationName)
        {
            if (string.IsNullOrEmpty(organizationName))
                throw new CmException("MISSING_ORGANIZATION");

            OrganizationData orgFound = RunWithMultifileLock(() =>
                {
                    OrganizationData orgObtained;
                    return mOrganizations.TryGetValue(organizationName, out orgObtained) ?
                        orgObtained : OrganizationData.Invalid;
                });

            if (!orgFound.IsInvalid())
                return orgFound.Id;

            throw new Exception(string.Format(
                "The organization '{0}' does not exist.", organizationName));
        }

        /// <summary>
        /// Variant that does not throw: an empty or unknown name returns false and leaves orgId at
        /// NO_ORGANIZATION.
        /// </summary>
        bool IGetOrganizationId.TryGetOrganizationId(string organizationName, out uint orgId)
        {
            orgId = NO_ORGANIZATION;

            if (string.IsNullOrEmpty(organizationName))
                return false;

            OrganizationData orgFound = RunWithMultifileLock(() =>
                {
                    OrganizationData orgObtained;
                    return mOrganizations.TryGetValue(organizationName, out orgObtained) ?
                        orgObtained : OrganizationData.Invalid;
                });

            if (orgFound.IsInvalid())
                return false;

            orgId = orgFound.Id;
            return true;
        }

        /// <summary>
        /// An empty new name is silently ignored, while an empty current name throws. The entry
        /// keeps its id and status under the new key.
        /// </summary>
        void IRenameOrganization.Rename(string organizationName, string newName)
        {
            if (string.IsNullOrEmpty(organizationName))
                throw new CmException("MISSING_ORGANIZATION");

            if (string.IsNullOrEmpty(newName))
                return;

            // Both conditions are computed before anything changes, so when the source is missing
            // and the destination also exists, the missing-source error is the one thrown.
            // Renaming to the same name counts as an existing destination, changes nothing and
            // throws.
            RenameResult renameResult = RunWithMultifileLock(() =>
                {
                    bool bDstOrgExists = mOrganizations.ContainsKey(newName);

                    OrganizationData orgData;
                    bool bIsSrcOrgMissing = !mOrganizations.TryGetValue(organizationName, out orgData);

                    if (!bIsSrcOrgMissing && !bDstOrgExists)
                    {
                        mOrganizations.Remove(organizationName);
                        mOrganizations.Add(newName, orgData);

                        Organizations.Parser.Dump(mOrganizationsFile, mOrganizations);

                        NotifyChange(mMultiInstanceControlFile);
                    }

                    return new RenameResult(bIsSrcOrgMissing, bDstOrgExists);
                });

            if (renameResult.IsSrcOrgMissing)
                throw new Exception(string.Format(
                    "The organization '{0}' does not exist.", organizationName));

            if (renameResult.DstAlreadyExists)
                throw new Exception(string.Format(
                    "Organization '{0}' already exists.", newName));
        }

        /// <summary>
        /// An unknown or empty name yields an empty string, which is the status of
        /// OrganizationData.Invalid, instead of throwing.
        /// </summary>
        string IGetOrganizationStatus.GetStatus(string organizationName)
        {
            if (string.IsNullOrEmpty(organizationName))
                return string.Empty;

            OrganizationData orgObtained = RunWithMultifileLock(() =>
                {
                    OrganizationData orgData;
                    return mOrganizations.TryGetValue(organizationName, out orgData) ?
                        orgData : OrganizationData.Invalid;
                });

            return orgObtained.Status;
        }

        /// <summary>
        /// Compare-and-set on status: a non-empty fromStatus must equal the stored status exactly,
        /// and an empty toStatus is a no-op that reports success. Example: fromStatus enabled and
        /// toStatus DISABLED on an enabled organization store disabled. A failure returns false
        /// with a message and leaves the file untouched.
        /// </summary>
        bool IChangeOrganizationStatus.TryChangeStatus(
            string organizationName, string fromStatus, string toStatus, out string errorMessage)
        {
            errorMessage = string.Empty;

            if (string.IsNullOrEmpty(toStatus))
                return true;

            // sanitize, case insensitive
            toStatus = toStatus.ToLowerInvariant();

            // Validation runs after lowercasing, so any casing of the five known status names is
            // accepted.
            if (!Organizations.Status.IsValid(toStatus))
            {
                errorMessage = "Invalid status: " + toStatus;
                return false;
            }

            ChangeStatusResult changeStatusResult = RunWithMultifileLock(() =>
                {
                    OrganizationData orgObtained;
                    if (!mOrganizations.TryGetValue(organizationName, out orgObtained))
                        return new ChangeStatusResult(
                            false, string.Format("Organization '{0}' does not exist", organizationName));

                    if (!string.IsNullOrEmpty(fromStatus) &&
                        orgObtained.Status != fromStatus)
                        return new ChangeStatusResult(
                            false, string.Format(
                                "Found status '{0}' for organization '{1}', '{2}' expected",
                                orgObtained.Status, organizationName, fromStatus));

                    // The struct is immutable, so the entry is replaced with a new value that
                    // carries the same id.
                    mOrganizations[organizationName] = new Organizations.OrganizationData(
                        orgObtained.Id, toStatus);

                    Organizations.Parser.Dump(mOrganizationsFile, mOrganizations);

                    NotifyChange(mMultiInstanceControlFile);

                    return new ChangeStatusResult(true, string.Empty);
                });

            errorMessage = changeStatusResult.ErrorMessage;
            return changeStatusResult.Success;
        }

        void IDeleteOrganization.Delete(string organizationName)
        {
            // Deleting an empty or unknown name is a no-op with no error; the file is rewritten
            // only when an entry was actually removed.
            if (string.IsNullOrEmpty(organizationName))
                return;

            RunWithMultifileLock(() =>
                {
                    if (!mOrganizations.ContainsKey(organizationName))
                        return false;

                    mOrganizations.Remove(organizationName);

                    Organizations.Parser.Dump(mOrganizationsFile, mOrganizations);

                    NotifyChange(mMultiInstanceControlFile);

                    return true;
                });
        }

        bool IOrganizationExists.Exists(string organization)
        {
            // The lookup is exact and case-sensitive, because the dictionary uses the default
            // string comparer.
            return RunWithMultifileLock(() =>
                {
                    return mOrganizations.ContainsKey(organization);
                });
        }

        void IOrganizationChecker.CheckOrganization(
            string organization)
        {
            // The exception is built inside the lock and thrown after release. Only Enabled
            // passes. Each other known status maps to its own error, and any unrecognised stored
            // status gives ORGANIZATION_INVALID_STATUS.
            if (string.IsNullOrEmpty(organization))
                throw new CmException("ORGANIZATION_IS_MISSING");

            CmException exception = RunWithMultifileLock(() =>
                {
                    OrganizationData orgObtained;
                    if (!mOrganizations.TryGetValue(organization, out orgObtained))
                        return new CmException(
                            "ORGANIZATION_DOES_NOT_EXIST", organization);

                    switch (orgObtained.Status)
                    {
                        case Status.Enabled: return null;
                        case Status.Disabled: return new CmException(
                            "ORGANIZATION_IS_DISABLED", organization);
                        case Status.Deleting: return new CmException(
                            "ORGANIZATION_IS_DELETING", organization);
                        case Status.Migrating: return new CmException(
                            "ORGANIZATION_IS_MIGRATING", organization);
                        case Status.Migrated: return new CmOrganizationMigratedException(organization);
                    }

                    return new CmException(
                        "ORGANIZATION_INVALID_STATUS",
                        orgObtained.Status, organization);
                });

            if (exception != null)
                throw exception;
        }

        IList<string> OrganizationContext.IOrganizationsProvider.GetOrganizations()
        {
            // ToList copies the names while the lock is held, so callers can enumerate the result
            // without holding the lock.
            return RunWithMultifileLock(() =>
                {
                    return mOrganizations.Keys.ToList();
                });
        }

        /// <summary>
        /// Every accessor goes through here. The up-to-date check runs after the lock is acquired,
        /// so a reload cannot overlap another holder's read or write. The finally block releases
        /// the lock even when the reload or the action throws.
        /// </summary>
        T RunWithMultifileLock<T>(Func<T> action)
        {
            mOrganizationsLock.Acquire();

            try
            {
                if (!IsUpToDate(mMultiInstanceControlFile))
                    ReloadOrganizations(
                        mOrganizationsFile, mOrganizations, mMultiInstanceControlFile);

                return action();
            }
            finally
            {
                mOrganizationsLock.Release();
            }
        }

        static Organizations Build()
        {
            // just return no organizations if the file doesn't exist, making organizations optional
            if (!File.Exists(mOrganizationsFile))
                return null;

            // In multi-instance mode, the lock and the control file are both keyed by
            // organizations_conf in the shared folder, so all instances coordinate on the same
            // pair. The first parse happens under the lock. NotifyChange then stamps both the
            // local and the shared reset time.
            Organizations organizations = ServerConf.Get().IsMultiInstanceServer() ?
                new Organizations(
                    new MultiInstanceLock(
                        ShareFolder.Get().GetServerLockPathForObject(
                            "organizations_conf")),
                    new MultiInstanceResetControlFile(
                        ShareFolder.Get().GetControlPathForCache(
                            NO_ORGANIZATION, "organizations_conf"))) :
                new Organizations(
                    new StandardMemoryLock(), null);

            organizations.mOrganizationsLock.Acquire();
            try
            {
                Organizations.Parser.Parse(mOrganizationsFile, organizations.mOrganizations);

                NotifyChange(organizations.mMultiInstanceControlFile);

                return organizations;
            }
            finally
            {
                organizations.mOrganizationsLock.Release();
            }
        }

        /// <summary>
        /// A null control file means single-instance mode, where the in-memory map is always
        /// treated as current.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static bool IsUpToDate(MultiInstanceResetControlFile controlFile)
        {
            if (controlFile == null)
                return true;

            return !controlFile.IsResetNeeded();
        }

        /// <summary>
        /// Reached only when IsUpToDate returned false, which requires a non-null control file.
        /// Clearing first drops organizations that another instance removed. NotifyReset afterwards
        /// sets the local time and writes it to the shared stamp, so the next check passes until
        /// another write happens.
        /// </summary>
        static void ReloadOrganizations(
            string organizationsFile,
            Dictionary<string, OrganizationData> organizations,
            MultiInstanceResetControlFile controlFile)
        {
            organizations.Clear();

            Organizations.Parser.Parse(organizationsFile, organizations);

            controlFile.NotifyReset();
        }

        /// <summary>
        /// Called after every write while the lock is still held, so other instances find the
        /// shared stamp newer than their own reset time and reload; it does nothing in
        /// single-instance mode.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static void NotifyChange(MultiInstanceResetControlFile controlFile)
        {
            if (controlFile == null)
                return;
            controlFile.NotifyReset();
        }

        /// <summary>
        /// Reads and writes lines in the form name:id[:status], for example sales:3:disabled.
        /// </summary>
        class Parser
        {
            internal static void Parse(
                string filePath, Dictionary<string, OrganizationData> organizations)
            {
                string[] contents = File.ReadAllLines(filePath, Encoding.UTF8);

                foreach (var line in contents)
                {
                    string trimmedLine = line.Trim();
                    // due to a bug in .conf generation some empty lines are added sometimes
                    if (string.IsNullOrEmpty(trimmedLine))
                        continue;

                    // Lines are split on ':' with empty pieces dropped, so a::5 reads as name a
                    // and id 5. A missing status defaults to enabled.
                    var lineEntries = line.Split(
                        new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);

                    // to ensure minimal integrity
                    if (lineEntries.Length < 2)
                    {
                        mLog.WarnFormat(
                            "Unable to parse organization line '{0}': too few entries. Skipping...",
                            line);
                        continue;
                    }

                    uint id;
                    // uint.TryParse rejects negative values and values above uint.MaxValue, and
                    // such lines are logged and skipped.
                    if (!uint.TryParse(lineEntries[1], out id))
                    {
                        mLog.WarnFormat(
                            "Unable to parse organization line '{0}: can't parse '{1}' to a number. Skipping...",
                            line, lineEntries[1]);
                        continue;
                    }

                    string status = lineEntries.Length > 2 ?
                        lineEntries[2].Trim().ToLowerInvariant() :
                        Organizations.Status.Enabled;

                    // ensure we only use valid status states when we parse a line
                    // since the file can be manually edited
                    if (!Organizations.Status.IsValid(status))
                    {
                        mLog.WarnFormat(
                            "Status '{0}' in line '{1}' isn't valid. Using '{2}' as default.",
                            lineEntries[2], line, Status.Enabled);
                        status = Organizations.Status.Enabled;
                    }

                    // The indexer is used instead of Add, so a repeated name replaces the earlier
                    // entry rather than throwing.
                    organizations[lineEntries[0].Trim()] = new OrganizationData(id, status);
                }
            }

            /// <summary>
            /// Rewrites the whole file from the map, always with all three fields, so a line parsed
            /// with the default status is written back with an explicit enabled.
            /// </summary>
            internal static void Dump(
                string filePath, Dictionary<string, OrganizationData> organizations)
            {
                string[] lines = organizations.Select(
                    org => string.Format(
                        "{0}:{1}:{2}", org.Key, org.Value.Id, org.Value.Status)).ToArray();

                File.WriteAllLines(filePath, lines, Encoding.UTF8);
            }
        }

        /// <summary>
        /// The five accepted status strings, all lowercase; IsValid compares against them
        /// case-sensitively with ==.
        /// </summary>
        internal static class Status
        {
            internal const string Enabled = "enabled";
            internal const string Disabled = "disabled";
            internal const string Deleting = "deleting";
            internal const string Migrating = "migrating";
            internal const string Migrated = "migrated";

            internal static bool IsValid(string status)
            {
                if (status == Enabled ||
                    status == Disabled ||
                    status == Deleting ||
                    status == Migrating ||
                    status == Migrated)
                    return true;

                return false;
            }
        }

        struct OrganizationData
        {
            internal readonly uint Id;
            internal readonly string Status;

            internal OrganizationData(uint id, string status)
            {
                Id = id;
                Status = status;
            }

            /// <summary>
            /// Compares only the id, so any entry with id NO_ORGANIZATION counts as invalid,
            /// whatever its status.
            /// </summary>
            internal bool IsInvalid()
            {
                return Id == Invalid.Id;
            }

            /// <summary>
            /// Sentinel returned by lookups that miss: id NO_ORGANIZATION and an empty status.
            /// </summary>
            internal static OrganizationData Invalid = new OrganizationData(
                NO_ORGANIZATION, string.Empty);
        }

        /// <summary>
        /// Carries both checks out of the lock, so Rename can throw after the lock is released.
        /// </summary>
        struct RenameResult
        {
            internal readonly bool IsSrcOrgMissing;
            internal readonly bool DstAlreadyExists;

            internal RenameResult(bool isSrcOrgMissing, bool dstAlreadyExists)
            {
                IsSrcOrgMissing = isSrcOrgMissing;
                DstAlreadyExists = dstAlreadyExists;
            }
        }

        /// <summary>
        /// Carries the outcome out of the lock, so TryChangeStatus sets its out parameter after
        /// release.
        /// </summary>
        struct ChangeStatusResult
        {
            internal readonly bool Success;
            internal readonly string ErrorMessage;

            internal ChangeStatusResult(bool success, string errorMessage)
            {
                Success = success;
                ErrorMessage = errorMessage;
            }
        }

        public const uint NO_ORGANIZATION = 0;

        static Organizations mInstance;

        readonly Dictionary<string, OrganizationData> mOrganizations =
            new Dictionary<string, OrganizationData>();

        readonly ILock mOrganizationsLock;
        readonly MultiInstanceResetControlFile mMultiInstanceControlFile;

        /// <summary>
        /// Resolved once, at type initialization, from the server folder.
        /// </summary>
        static readonly string mOrganizationsFile = Path.Combine(
            ServerPath.Get(), "organizations.conf");

        static readonly object mInstanceLock = new object();
        static readonly ILog mLog = LogManager.GetLogger("Organizations");

        /// <summary>
        /// Set once GetIfConfigured has tried to build, whether or not an instance resulted; it is
        /// read and written only under mInstanceLock.
        /// </summary>
        static bool mbIsInitialized = false;
    }
}
