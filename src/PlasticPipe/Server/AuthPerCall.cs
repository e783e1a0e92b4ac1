/*
 * Holds process-wide per-call authorization hooks for the two server call paths, one keyed by a
 * method name string and one by a PlasticMethods value. SetAuthPerCallDelegates must install both
 * delegates before the internal Run methods are used. A disable switch short-circuits both checks.
 */
using Codice.CM.Common;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.Server
{
    public static class AuthPerCall
    {
        public delegate bool RemotingMethodDelegate(string method);
        public delegate bool PlasticProtoMethodDelegate(PlasticMethods method);

        public static void SetAuthPerCallDelegates(
            RemotingMethodDelegate remoting,
            PlasticProtoMethodDelegate plasticProto)
        {
            mRemotingAuth = remoting;
            mPlasticProtoAuth = plasticProto;
            // Installing delegates also turns the checks back on, undoing an earlier
            // DisableAuthPerCall.
            mAuthPerCallDisabled = false;
        }

        public static void DisableAuthPerCall()
        {
            mAuthPerCallDisabled = true;
        }

        public static void EnableAuthPerCall()
        {
            mAuthPerCallDisabled = false;
        }

        internal static bool RunRemoting(string method)
        {
            // While disabled the result is false and the delegate is not called, even if none was
            // ever installed.
            if (mAuthPerCallDisabled)
                return false;

            // Enabled with no delegate installed is treated as an error rather than given a
            // default answer.
            if (mRemotingAuth == null)
                throw new CmException("SERVICE_NOT_INITIALIZED");

            return mRemotingAuth(method);
        }

        internal static bool RunPlasticProto(PlasticMethods method)
        {
            if (mAuthPerCallDisabled)
                return false;

            if (mPlasticProtoAuth == null)
                throw new CmException("SERVICE_NOT_INITIALIZED");

            return mPlasticProtoAuth(method);
        }

        static bool mAuthPerCallDisabled = false;

        static RemotingMethodDelegate mRemotingAuth = null;
        static PlasticProtoMethodDelegate mPlasticProtoAuth = null;
    }
}
