/*
 * Decides whether a server id can serve as a cloud folder name. When it cannot, builds an
 * explanatory message and appends a corrected suggestion if one can be derived.
 */
using System.Text.RegularExpressions;

namespace DatalayerFs
{
    internal static class CloudFolderName
    {
        /// <summary>
        /// Accepts 3 to 63 characters of lowercase letters and digits, with single hyphens only
        /// between them: "my-server" passes, while "my--server" and "-abc" fail.
        /// </summary>
        internal static bool IsValidValue(string serverId)
        {
            if (string.IsNullOrWhiteSpace(serverId))
                return false;

            if (serverId.Length < MIN_LENGTH)
                return false;

            if (serverId.Length > MAX_LENGTH)
                return false;

            return new Regex("^[a-z0-9]+(-[a-z0-9]+)*$").IsMatch(serverId);
        }

        internal static string GetValidValueMessage(string serverId)
        {
            string message =
                "It may only contain lowercase letters, numbers, and hyphens, and must begin with a letter or a number. \n" +
                "Each hyphen must be preceded and followed by a non-hyphen character. \n" +
                "It must also be between 3 and 63 characters long. \n";

            string suggestedNewServerId = GetValidValue(serverId);

            if (string.IsNullOrEmpty(suggestedNewServerId))
                return message;

            message += string.Format(
                "The proposed value is '{0}'.", suggestedNewServerId);

            return message;
        }

        /// <summary>
        /// Lowercases the id, turns every other character into a hyphen, collapses hyphen runs and
        /// trims hyphens at both ends, so "My_Server!" becomes "my-server". It returns null when
        /// fewer than 3 characters remain, as with "!a!", which shrinks to "a". A result longer
        /// than 63 characters is cut to 63, and any trailing hyphen is trimmed again.
        /// </summary>
        static string GetValidValue(string serverId)
        {
            if (string.IsNullOrWhiteSpace(serverId))
                return null;

            string result = serverId.ToLower();

            // Replace invalid characters with dash
            result = Regex.Replace(result, "[^a-z0-9]", "-");

            while (result.Contains("--"))
                result = result.Replace("--", "-");

            result = result.TrimStart('-').TrimEnd('-');

            if (result.Length < MIN_LENGTH)
                return null;

            if (result.Length <= MAX_LENGTH)
                return result;

            return result.Substring(0, MAX_LENGTH).TrimEnd('-');
        }

        const int MIN_LENGTH = 3;
        const int MAX_LENGTH = 63;
    }
}
