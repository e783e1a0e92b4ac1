/*
 * Maps the server configuration file to and from the advanced-settings model used by the web
 * admin. Load turns the conf's string fields into typed values. Where the conf leaves a thread or
 * buffer setting at zero or below, Load takes that setting from the remoting file's obsolete
 * properties instead. Save reloads the conf, overwrites only the fields this model owns and writes
 * it back, so other settings keep their values. Validate and CleanModel prepare a model before
 * Save.
 */
using System.Collections.Generic;
using System;

using Codice.CM.Server;

using WAModels = WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers.Advanced
{
    public class AdvancedConfiguration
    {
        /// <summary>
        /// Bytes in one mebibyte (1024 × 1024). Save uses it to express the 16 MB default buffer
        /// size in megabytes.
        /// </summary>
        const int MB = 1048576;
        /// <summary>
        /// Literal strings written to and compared against the conf's text fields. Reads that use
        /// TRUE lower the stored value or compare it ignoring case.
        /// </summary>
        const string TRUE = "true";
        const string FALSE = "false";
        const string YES = "yes";

        public static WAModels.AdvancedConfigurationModel Load(
            string remotingFilePath,
            string serverConfFilePath)
        {
            ServerConfigData serverData = ServerConfigDataFile.Load(serverConfFilePath);
            WAModels.AdvancedConfigurationModel model = 
                new WAModels.AdvancedConfigurationModel();

            model.EnforceSecuredPaths = serverData.SecuredPaths;
            model.FIPSCompliance = serverData.FIPSCompliant;
            
            string buildNumberValue;
            // The conf stores one string for two model fields. "yes" or "true" turns the check on
            // with no minimum, a number turns it on with that minimum, and anything else turns it
            // off. Example: "1234" gives ForceClientBuildNumber true and MinClientBuildNumber
            // "1234".
            model.ForceClientBuildNumber = 
                GetModelForceBuildNumberValuesFromServerConf(
                    serverData.ForceBuildNumberMatch,
                    out buildNumberValue);
            model.MinClientBuildNumber = buildNumberValue;

            int transactionTimeout;
            // A missing or non-numeric timeout, such as "abc", falls back to 0 instead of failing
            // the load.
            if (!Int32.TryParse(serverData.TransactionTimeout, out transactionTimeout))
            {
                transactionTimeout = 0;
            }
            model.TransactionTimeout = transactionTimeout;
            model.RecommendedMaxThreads = Environment.ProcessorCount;
            // Only the text "true", in any letter case, yields true, so "yes" or "1" read as false
            // here.
            model.AbortRequestIfSocketCloses = serverData.AbortRequestIfSocketCloses.ToLower() == TRUE;
            model.MaxThreads = serverData.MaxWorkerThreads;
            model.MinThreads = serverData.MinWorkerThreads;
            model.BlobBuffersCount = serverData.BlobBufferPoolCount;
            model.MaxBufferSizeInMB = serverData.BufferPool_MaxBufferSizeInMB;

            RemotingConf.ObsoleteProperties remotingProps = RemotingConf.GetObsoleteProperties(
                remotingFilePath);

            // Remoting values act only as fallbacks: each is copied only when it has a value and
            // the matching conf value is zero or negative. Example: conf MaxWorkerThreads 0 with
            // remoting 50 gives 50, while conf 20 keeps 20.
            if (!remotingProps.IsEmpty())
            {
                if (remotingProps.MaxWorkerThreads.HasValue && model.MaxThreads <= 0)
                {
                    model.MaxThreads = remotingProps.MaxWorkerThreads.Value;
                }

                if (remotingProps.MinWorkerThreads.HasValue && model.MinThreads <= 0)
                {
                    model.MinThreads = remotingProps.MinWorkerThreads.Value;
                }

                if (remotingProps.BlobBufferPoolCount.HasValue && model.BlobBuffersCount <= 0)
                {
                    model.BlobBuffersCount = remotingProps.BlobBufferPoolCount.Value;
                }

                if (remotingProps.TreeBufferSizeInMB.HasValue && model.MaxBufferSizeInMB <= 0)
                {
                    model.MaxBufferSizeInMB = remotingProps.TreeBufferSizeInMB.Value;
                }

                // The remoting abort flag counts only when the conf field is the empty string. The
                // model value is then false, so the OR simply takes the remoting value.
                if (remotingProps.AbortRequestIfSocketCloses.HasValue &&
                    serverData.AbortRequestIfSocketCloses == string.Empty)
                {
                    model.AbortRequestIfSocketCloses |= 
                        remotingProps.AbortRequestIfSocketCloses.Value;
                }
            }

            model.TriggerVariables = new List<WAModels.TriggerVariableModel>();

            if (serverData.TriggerVariables == null)
            {
                return model;
            }

            foreach (TriggerVariable trVar in serverData.TriggerVariables)
            {
                WAModels.TriggerVariableModel m = new WAModels.TriggerVariableModel();

                m.Name = trVar.name;
                m.Value = trVar.value;
                model.TriggerVariables.Add(m);
            }

            // A zero buffer size is shown as 16 MB. Save leaves a zero conf field alone while the
            // model still holds 16, so this default is not written out.
            if (model.MaxBufferSizeInMB == 0)
            {
                model.MaxBufferSizeInMB = 16;
            }

            return model;
        }

        public static void Save(
            WAModels.AdvancedConfigurationModel model,
            string remotingFilePath,
            string serverConfFilePath)
        {
            ServerConfigData serverData = ServerConfigDataFile.Load(serverConfFilePath);

            serverData.AbortRequestIfSocketCloses = 
                model.AbortRequestIfSocketCloses ? TRUE : FALSE;
            serverData.SecuredPaths = model.EnforceSecuredPaths;
            serverData.FIPSCompliant = model.FIPSCompliance;

            // Inverse of the Load mapping: off becomes "", on with no minimum becomes "yes", and
            // on with a minimum stores that number.
            serverData.ForceBuildNumberMatch = GetForceBuildNumberMatchValueFromModel(
                model.ForceClientBuildNumber, model.MinClientBuildNumber);
            serverData.MaxWorkerThreads = model.MaxThreads;
            serverData.MinWorkerThreads = model.MinThreads;
            serverData.TransactionTimeout = model.TransactionTimeout.ToString();

            RemotingConf.ObsoleteProperties remProps = RemotingConf.GetObsoleteProperties(
                remotingFilePath);

            // For backwards compatibility, we should not write 'BlobBufferPoolCount' property
            // in the plasticd.conf file when its default value has not been changed and is
            // defined in RemotingServer.conf instead.

            if (serverData.BlobBufferPoolCount != 0 || remProps.BlobBufferPoolCount == null ||
                model.BlobBuffersCount != remProps.BlobBufferPoolCount.Value)
            {
                // This runs when the conf already has a non-zero count, the remoting file has
                // none, or the model differs from the remoting value. Example: conf 0, remoting 8
                // and model 8 leave the conf untouched, while model 10 writes 10.
                serverData.BlobBufferPoolCount = model.BlobBuffersCount;
            }

            // For backwards compatibility, we should not write
            // 'BufferPool_MaxBufferSizeInMB' property in the plasticd.conf file when
            // its default value has not been changed and is defined in RemotingServer.conf.

            if (serverData.BufferPool_MaxBufferSizeInMB != 0 ||
                model.MaxBufferSizeInMB != (16 * MB) / MB)
            {
                // (16 * MB) / MB is 16, the default shown by Load. Example: conf 0 with model 32
                // writes 32.
                serverData.BufferPool_MaxBufferSizeInMB = model.MaxBufferSizeInMB;
            }

            // The model's list replaces the conf's trigger variables in the same order. Every
            // entry is copied regardless of IsDeleted, so CleanModel must run first to drop
            // deleted ones.
            serverData.TriggerVariables = new TriggerVariable[model.TriggerVariables.Count];
            for (int i = 0; i < model.TriggerVariables.Count; i++)
            {
                TriggerVariable variable = new TriggerVariable();
                variable.name = model.TriggerVariables[i].Name;
                variable.value = model.TriggerVariables[i].Value;

                serverData.TriggerVariables[i] = variable;
            }

            ServerConfigDataFile.Save(serverConfFilePath, serverData);
        }

        public static bool Validate(WAModels.AdvancedConfigurationModel model, out string errorMessage)
        {
            // An empty minimum means any build. Otherwise it must parse as an int of zero or more,
            // so "12a" and "-3" fail while "0" passes.
            if (!string.IsNullOrEmpty(model.MinClientBuildNumber))
            {
                int minBuildNumber;
                
                if(!Int32.TryParse(model.MinClientBuildNumber, out minBuildNumber) ||
                   minBuildNumber < 0)
                {
                    errorMessage = "The min build number must be a positive number";
                    return false;
                }
            }

            // Zero on either side means unset, so the order is checked only when both are set. Min
            // 8 with max 4 fails, and min 8 with max 0 passes.
            if (model.MinThreads != 0 &&
                model.MaxThreads != 0 &&
                model.MaxThreads < model.MinThreads)
            {
                errorMessage = "The max number of threads must be equal or greater than the min number.";
                return false;
            }

            errorMessage = string.Empty;
            return true;
        }

        public static void CleanModel(WAModels.AdvancedConfigurationModel model)
        {
            // A missing list becomes an empty one so that Save can read its Count. Otherwise
            // entries marked deleted are removed in place.
            if (model.TriggerVariables == null)
            {
                model.TriggerVariables = new List<WAModels.TriggerVariableModel>();
                return;
            }

            model.TriggerVariables.RemoveAll(port => port.IsDeleted);
        }

        public static bool GetModelForceBuildNumberValuesFromServerConf(string value, out string buildNumber)
        {
            const string CHECK_ANY_VERSION = "yes";

            if(string.Compare(value, CHECK_ANY_VERSION, true) == 0 ||
               string.Compare(value, TRUE, true) == 0)
            {
                buildNumber = string.Empty;
                return true;
            }

            int serverFirmBuildNumber;
            // Numbers are normalised by int parsing, so "0042" comes back as "42", and negative
            // numbers are accepted. Null, empty or other text falls through to false.
            if(Int32.TryParse(value, out serverFirmBuildNumber))
            {
                buildNumber = serverFirmBuildNumber.ToString();
                return true;
            }

            buildNumber = string.Empty;
            return false;
        }

        public static string GetForceBuildNumberMatchValueFromModel(
            bool forceBuildNumber, string minBuildNumber)
        {
            if (!forceBuildNumber)
            {
                return string.Empty;
            }
            
            if (string.IsNullOrEmpty(minBuildNumber))
            {
               return YES;
            }
           
            return minBuildNumber;
        }
    }
}
