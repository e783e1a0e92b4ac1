/*
 * Reads and writes the server's working mode settings string, a semicolon-separated list of flags.
 * Lookups lowercase the whole string and compare each piece exactly, so 'Add_Up;SKIP_GROUPS'
 * matches both flags but ' add_up' with a leading space does not. ToString builds the same format
 * and returns an empty string when no flag is set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server
{
    public static class WorkingModeSettings
    {
        public static bool IsUsingMixedUPGroupsAuthentication(ServerConfigData data)
        {
            return HasWorkingModeSetting(data, INCLUDE_UP_AUTH_SETTINGS);
        }

        public static bool HasToExcludeGroupsFromMainWorkingMode(ServerConfigData data)
        {
            return HasWorkingModeSetting(data, EXCLUDE_GROUPS_FROM_MAIN_WORKING_MODE);
        }

        public static string ToString(
            bool useMixedUPGroupsAuthentication,
            bool excludeGroupsFromMainWorkingMode)
        {
            if (!useMixedUPGroupsAuthentication &&
               !excludeGroupsFromMainWorkingMode)
                return string.Empty;

            List<string> list = new List<string>();

            if (useMixedUPGroupsAuthentication)
                list.Add(INCLUDE_UP_AUTH_SETTINGS);

            if (excludeGroupsFromMainWorkingMode)
                list.Add(EXCLUDE_GROUPS_FROM_MAIN_WORKING_MODE);

            // With both flags the result is 'add_up;skip_groups', always in that order.
            return String.Join(WORKING_MODE_SETTINGS_SEPARATOR.ToString(), list);
        }

        static bool HasWorkingModeSetting(
            ServerConfigData data,
            string targetSetting)
        {
            // A null setting means no flags; an empty one splits into a single empty piece, which
            // matches neither flag.
            if (data.WorkingModeSettings == null)
                return false;

            string[] modeSettings = data.WorkingModeSettings.ToLower().Split(
                WORKING_MODE_SETTINGS_SEPARATOR);

            foreach (string setting in modeSettings)
            {
                if (setting == targetSetting)
                    return true;
            }

            return false;
        }

        const char WORKING_MODE_SETTINGS_SEPARATOR = ';';
        const string INCLUDE_UP_AUTH_SETTINGS = "add_up";
        const string EXCLUDE_GROUPS_FROM_MAIN_WORKING_MODE = "skip_groups";
    }
}
