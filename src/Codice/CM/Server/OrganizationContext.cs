/*
 * Runs code with the call context switched to a given organization and restores the previous
 * context afterwards. BeginOrganizationCall returns the context that was current, which the caller
 * must hand back to EndOrganizationCall. ExecuteActionForOrganization pairs the two around an
 * action, and ExecuteActionForAllOrganizations repeats that for each name supplied by the
 * installed provider.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server
{
    public class OrganizationContext
    {
        public interface IOrganizationsProvider
        {
            IList<string> GetOrganizations();
        }

        public delegate void OrganizationAction(string organization);

        public static void ExecuteActionForAllOrganizations(
            OrganizationAction action)
        {
            foreach (var organization in GetOrganizations())
            {
                ExecuteActionForOrganization(
                    action,
                    organization);
            }
        }

        /// <summary>
        /// The finally block restores the saved context even when the action throws.
        /// </summary>
        public static void ExecuteActionForOrganization(
            OrganizationAction action,
            string organization)
        {
            CmCallContext ctxBackup = BeginOrganizationCall(organization);

            try
            {
                action(organization);
            }
            finally
            {
                EndOrganizationCall(ctxBackup);
            }
        }

        /// <summary>
        /// Returns an empty string when the current context carries no organization.
        /// </summary>
        public static string GetCurrentOrganization()
        {
            if (!CmCallContext.Current.IsInitializedWithOrganization())
                return string.Empty;

            return CmCallContext.Current.GetOrganization();
        }

        public static void SetOrganizationsProvider(IOrganizationsProvider provider)
        {
            mOrganizationsProvider = provider;
        }

        public static CmCallContext BeginOrganizationCall(string organization)
        {
            // The captured value may be null when no context exists, and EndOrganizationCall
            // passes it back as it was.
            CmCallContext ctxBackup = CmCallContext.Current.Get();
            SetOrganizationCmCallContext(organization);

            return ctxBackup;
        }

        public static void EndOrganizationCall(CmCallContext ctxBackup)
        {
            CmCallContext.Current.Set(ctxBackup);
        }

        /// <summary>
        /// There are three cases. A context already on that organization is left as it is. A
        /// context on another organization is cloned with the new one. With no context, a new one
        /// is created with the everybody SEID and the configured SEID working mode.
        /// </summary>
        static void SetOrganizationCmCallContext(string organization)
        {
            if (CmCallContext.Current.Get() != null)
            {
                if (CmCallContext.Current.GetOrganization() == organization)
                    return;

                CmCallContext.Current.CloneAndSetCallContext(organization);
                return;
            }

            CmCallContext.Current.SetNewCallContext(
                organization,
                new Credentials(
                    SEIDConsts.EVERYBODY_SEID,
                    ServerConf.Get().GetSEIDWorkingMode()));
        }

        /// <summary>
        /// Without a provider there is a single organization, the empty string, so the action still
        /// runs once.
        /// </summary>
        static IList<string> GetOrganizations()
        {
            if (mOrganizationsProvider == null)
                return new string[] { string.Empty };

            return mOrganizationsProvider.GetOrganizations();
        }

        static IOrganizationsProvider mOrganizationsProvider;
    }
}
