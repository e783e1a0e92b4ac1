/*
 * Runs the security checks for each incoming server call. There is one entry point for Plastic
 * protocol method ids and one for remoting method names, and both classify the method the same
 * way. A few methods skip every check, and a few only verify the client version. The rest go
 * through Run, which checks the call context, records the user, checks the version and the cloud
 * organization status, and then, unless the method is exempt from authentication, validates tube
 * credentials, working mode and an optional LDAP step. Both entry points then apply the read-only
 * mode check and return true only when credentials were checked.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Server;
using SecurityManager.Tokens;

namespace SecurityManager
{
    public class AuthPerCall
    {
        /// <summary>
        /// May be null, in which case Run skips the per-call LDAP step.
        /// </summary>
        readonly LdapAuthPerCall mLdapAuthPerCall;
        /// <summary>
        /// Supplies per-organization minimum client builds for the Cloud1 version check.
        /// </summary>
        readonly Cloud1MinimumRequiredVersion mCloud1MinimumRequiredVersion;

        public AuthPerCall(
            LdapAuthPerCall ldapAuthPerCall,
            Cloud1MinimumRequiredVersion cloud1MinimumRequiredVersion)
        {
            mLdapAuthPerCall = ldapAuthPerCall;
            mCloud1MinimumRequiredVersion = cloud1MinimumRequiredVersion;
        }

        /// <summary>
        /// Returns false whenever credentials were not checked. GetWorkingMode only checks versions
        /// and returns false. ContactServer goes through Run without the credential steps and also
        /// returns false. Any method in neither list gets the full run and returns true.
        /// </summary>
        public bool RunPlaticProto(
            PlasticPipe.PlasticProtocol.Messages.PlasticMethods method)
        {
            if (PlasticProtoMethod.NoChecks(method))
            {
                return false;
            }

            if (PlasticProtoMethod.JustCheckCompatibility(method))
            {
                CheckClientVersionCompatibility(mCloud1MinimumRequiredVersion);
                return false;
            }

            bool dontCheckAuth = PlasticProtoMethod.DontCheckAuth(method);

            Run(dontCheckAuth);

            // Read-only mode is checked after Run, so it applies to authenticated and auth-exempt
            // methods alike, but not to the no-check or compatibility-only methods, which returned
            // earlier.
            ReadonlyMode.CheckIsMethodAllowed(method);

            return !dontCheckAuth;
        }

        /// <summary>
        /// Same flow as RunPlaticProto, using the name lists in RemotingMethod, which match the
        /// protocol sets but use remoting spellings such as "GetSEID" and "UnLock".
        /// </summary>
        public bool RunRemoting(string method)
        {
            if (RemotingMethod.NoChecks(method))
            {
                return false;
            }

            if (RemotingMethod.JustCheckCompatibility(method))
            {
                CheckClientVersionCompatibility(mCloud1MinimumRequiredVersion);
                return false;
            }

            bool dontCheckAuth = RemotingMethod.DontCheckAuth(method);

            Run(dontCheckAuth);

            ReadonlyMode.CheckIsMethodAllowed(method);

            return !dontCheckAuth;
        }

        /// <summary>
        /// The context check comes first because every later step reads CmCallContext.Current. The
        /// user is recorded in the call log before any of the checks that can throw.
        /// </summary>
        void Run(bool bDontCheckAuth)
        {
            CheckCallContextIsAvailable();

            PlasticPipe.Server.CallLog.SetCurrentUser(
                CmCallContext.Current.GetUser());

            CheckClientVersionCompatibility(mCloud1MinimumRequiredVersion);
            CheckCloudOrganizationIsEnabled();

            if (bDontCheckAuth)
                return;

            Credentials credentials = CmCallContext.Current.GetCredentials();

            CheckTubeSecurity(credentials);
            CheckWorkingMode(credentials);

            // The LDAP step is skipped when no LDAP checker was supplied and for tube calls.
            if (mLdapAuthPerCall != null &&
                !PlasticPipe.Server.CallLog.IsTubeCall())
            {
                mLdapAuthPerCall.Run();
            }
        }

        /// <summary>
        /// Throws CLIENT_CALLCONTEXT_NOTAVAILABLE when the current call has no context.
        /// </summary>
        static void CheckCallContextIsAvailable()
        {
            CmCallContext firstTransaction = CmCallContext.Current.Get();
            if (firstTransaction == null)
            {
                throw new CmException("CLIENT_CALLCONTEXT_NOTAVAILABLE");
            }
        }

        /// <summary>
        /// Three checks run in order. First, when build matching is forced, the client build must
        /// reach the configured minimum. Second, the common-types version strings must match,
        /// unless this is a Plastic protocol call. Third, on Cloud1 the client build must reach the
        /// organization's minimum. Example: with minimum -1 and a server build of 512, client build
        /// 500 fails with "CLIENT_VERSION_DOESNT_MATCH@500@512".
        /// </summary>
        static void CheckClientVersionCompatibility(
            Cloud1MinimumRequiredVersion cloud1MinimumRequiredVersion)
        {
            short clientBuild = CmCallContext.Current.GetFullVersion();

            if (ServerConf.Get().ForceBuildNumberMatch())
            {
                short minAllowed = ServerConf.Get().GetMinimumAllowedClientBuildNumber();

                // -1 in the configuration means the client must be at least the server's own build
                // number.
                if (minAllowed == -1)
                    minAllowed = GetServerBuildNumber();

                if (clientBuild < minAllowed)
                {
                    throw new Exception(
                        string.Format("{0}@{1}@{2}",
                            "CLIENT_VERSION_DOESNT_MATCH",
                            clientBuild,
                            minAllowed));
                }
            }

            string serverCommonTypesVersion = CmCallContext.GetCommonTypesVersion();
            string clientCommonTypesVersion = CmCallContext.Current.GetVersion();

            // Plastic protocol calls skip the string comparison and go straight to the Cloud1
            // check; non-cloud servers stop here.
            if (serverCommonTypesVersion == clientCommonTypesVersion ||
                PlasticPipe.Server.CallLog.IsPlasticProtocolCall())
            {
                if (!ServerConf.Get().IsCloud1())
                    return;

                short version = cloud1MinimumRequiredVersion.Get(
                    CmCallContext.Current.GetOrganization());

                if (clientBuild >= version)
                    return;

                throw new Exception(
                    string.Format("The client/server version [{0}] is not valid to work with the cloud server. Version: [{1}] or higher is required. Please, update your client and server accordingly.",
                                  clientBuild,
                                  version));
            }

            // The call context is cleaned before the mismatch is reported, so the rejected call
            // leaves no context behind.
            CmCallContext.Current.Clean();

            throw new Exception(string.Format("{0}@{1}@{2}",
                                              "CLIENT_VERSION_DOESNT_MATCH",
                                              clientCommonTypesVersion,
                                              serverCommonTypesVersion));
        }

        /// <summary>
        /// Null credentials pass this check; CheckWorkingMode decides what to do with them.
        /// </summary>
        static void CheckTubeSecurity(Credentials credentials)
        {
            if (credentials == null)
                return;

            // Tube-mode credentials are accepted only over a tube call, and a tube call accepts
            // only them.
            if (PlasticPipe.Server.CallLog.IsTubeCall() !=
                (credentials.Mode == SEIDWorkingMode.TubeWorkingMode))
                throw new Exception("The TubeWorkingMode is only valid through PlasticTube calls.");
        }

        /// <summary>
        /// Only Cloud1 and Cloud2 servers check whether the caller's organization is enabled.
        /// </summary>
        static void CheckCloudOrganizationIsEnabled()
        {
            if (ServerConf.Get().IsCloud1() ||
                ServerConf.Get().IsCloud2())
            {
                OrganizationChecker.CheckOrganizationStatus(
                    CmCallContext.Current.GetOrganization());
            }
        }

        /// <summary>
        /// Skipped in unit testing, on local-only servers and for the local importer user.
        /// Otherwise, missing credentials throw CmUserUnknownException and an incompatible mode
        /// throws CmAuthenticationMismatchException.
        /// </summary>
        static void CheckWorkingMode(Credentials creds)
        {
            if (ServerConf.UnitTesting)
                return;

            if (PlasticPipe.Server.CallLog.IsLocalOnlyServer())
                return;

            if (creds == null)
                throw new CmUserUnknownException("");

            if (Users.UserInfoLoader.UserIsLocalImporter(creds.User))
                return;

            SEIDWorkingMode clientMode = creds.Mode;
            SEIDWorkingMode serverMode = ServerConf.Get().GetSEIDWorkingMode();

            if (IsCompatibleSEIDWorkingMode(clientMode, serverMode))
                return;

            throw new CmAuthenticationMismatchException(clientMode, serverMode);
        }

        /// <summary>
        /// Equal modes pass. Tube mode passes against any server mode, since CheckTubeSecurity
        /// already ties it to tube calls. LDAP and AD are interchangeable, so an AD client is
        /// accepted by an LDAP server, but an LDAP client is rejected by a server in any mode other
        /// than LDAP or AD.
        /// </summary>
        static bool IsCompatibleSEIDWorkingMode(
            SEIDWorkingMode clientMode, SEIDWorkingMode serverMode)
        {
            if (clientMode == serverMode)
                return true;

            if (clientMode == SEIDWorkingMode.TubeWorkingMode)
                return true;

            if (clientMode == SEIDWorkingMode.LDAPWorkingMode ||
                clientMode == SEIDWorkingMode.ADWorkingMode)
            {
                if (serverMode == SEIDWorkingMode.LDAPWorkingMode ||
                    serverMode == SEIDWorkingMode.ADWorkingMode)
                    return true;
            }

            return false;
        }

        static short GetServerBuildNumber()
        {
            return mAssemblyVersion;
        }

        /// <summary>
        /// Read once from MinorRevision (the low 16 bits of the revision) of the assembly holding
        /// TransactionInterceptor; it stands for the server build when the configured minimum is
        /// -1.
        /// </summary>
        static short mAssemblyVersion =
            typeof(TransactionInterceptor).Assembly.GetName().Version.MinorRevision;

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("Security");

        /// <summary>
        /// The method sets for Plastic protocol calls that RunPlaticProto tests in order: no
        /// checks, compatibility only, then auth-exempt.
        /// </summary>
        static class PlasticProtoMethod
        {
            internal static bool NoChecks(PlasticPipe.PlasticProtocol.Messages.PlasticMethods method)
            {
                return method ==
                    PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetServerInstanceId;
            }

            internal static bool JustCheckCompatibility(PlasticPipe.PlasticProtocol.Messages.PlasticMethods method)
            {
                if (method ==
                    PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetWorkingMode ||
                    method ==
                    PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetSeid)
                {
                    return true;
                }
                return false;
            }

            internal static bool DontCheckAuth(PlasticPipe.PlasticProtocol.Messages.PlasticMethods method)
            {
                // These methods still get the version, organization and read-only checks, but no
                // credential, tube, working-mode or LDAP checks.
                return method ==
                    PlasticPipe.PlasticProtocol.Messages.PlasticMethods.ContactServer
                    || method ==
                    PlasticPipe.PlasticProtocol.Messages.PlasticMethods.LockItems
                    || method ==
                    PlasticPipe.PlasticProtocol.Messages.PlasticMethods.Lock
                    || method ==
                    PlasticPipe.PlasticProtocol.Messages.PlasticMethods.Unlock;
            }
        }

        /// <summary>
        /// The remoting counterparts of PlasticProtoMethod, matched by exact, case-sensitive method
        /// name.
        /// </summary>
        static class RemotingMethod
        {
            internal static bool NoChecks(string method)
            {
                return method == "GetServerInstanceId";
            }

            internal static bool JustCheckCompatibility(string method)
            {
                if (
                    method == "GetWorkingMode"
                    || method == "GetSEID"
                    )
                {
                    return true;
                }
                return false;
            }

            internal static bool DontCheckAuth(string method)
            {
                return method == "ContactServer"
                    || method == "LockItems"
                    || method == "Lock"
                    || method == "UnLock";
            }
        }
    }
}
