/*
 * Reads PLASTIC_HOME from the process environment, then the user scope, then the machine scope,
 * and returns the first non-empty value.
 */
using System;

namespace Codice.Utils
{
    internal static class PlasticHomeEnvironmentVariable
    {
        internal static string GetValue()
        {
            string home = Environment.GetEnvironmentVariable(
                PLASTIC_HOME, EnvironmentVariableTarget.Process);

            if (!string.IsNullOrEmpty(home))
                return home;

            home = Environment.GetEnvironmentVariable(
                PLASTIC_HOME, EnvironmentVariableTarget.User);
            if (!string.IsNullOrEmpty(home))
                return home;

            // The machine-scope value is returned as is, so the result may be null or empty when
            // the variable is set nowhere.
            return Environment.GetEnvironmentVariable(
                PLASTIC_HOME, EnvironmentVariableTarget.Machine);
        }

        const string PLASTIC_HOME = "PLASTIC_HOME";
    }
}
