/*
 * Holds minimum client build numbers per cloud organization and refreshes them when run as a
 * scheduled activity. Reload asks the IGet source for a downloaded file, parses
 * "organization:build" lines into a case-insensitive map, swaps the map in under a lock and
 * deletes the file. Get reads the map under the same lock and never returns less than a built-in
 * floor.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Server;

namespace SecurityManager
{
    public class Cloud1MinimumRequiredVersion : IScheduledActivity
    {
        /// <summary>
        /// Result of fetching the version file. When Success is false, Reload keeps the current
        /// map. OutputPath names a temporary file that Reload deletes after parsing.
        /// </summary>
        public struct GetFromBlobResponse
        {
            public bool Success;
            public string OutputPath;

            public GetFromBlobResponse(bool success, string outputPath)
            {
                Success = success;
                OutputPath = outputPath;
            }
        }

        public interface IGet
        {
            GetFromBlobResponse FromBlob();
        }

        public const int ReloadInterval = 600000;

        readonly IGet mGet;

        /// <summary>
        /// Floor that Get applies to empty organizations, unknown organizations and entries below
        /// it.
        /// </summary>
        const short DEFAULT_MINIMUM_VERSION = 3177;

        public static Cloud1MinimumRequiredVersion BuildForCloud1(IGet get)
        {
            return new Cloud1MinimumRequiredVersion(get);
        }

        /// <summary>
        /// With a null IGet, Reload does nothing, so Get always returns the floor.
        /// </summary>
        public static Cloud1MinimumRequiredVersion Build()
        {
            return new Cloud1MinimumRequiredVersion(null);
        }

        Dictionary<string, short> mVersionsPerOrg = new Dictionary<string, short>();
        readonly object mLock = new object();

        Cloud1MinimumRequiredVersion(IGet get)
        {
            mGet = get;
        }

        void IScheduledActivity.Execute()
        {
            Reload();
        }

        /// <summary>
        /// Matching is case-insensitive because Parse builds the map with OrdinalIgnoreCase. With
        /// "acme:3200" in the file, Get("ACME") returns 3200; with "acme:3000" it returns 3177, the
        /// floor.
        /// </summary>
        internal short Get(string organization)
        {
            if (string.IsNullOrEmpty(organization))
                return DEFAULT_MINIMUM_VERSION;

            lock (mLock)
            {
                short version;
                if (!mVersionsPerOrg.TryGetValue(organization, out version))
                    return DEFAULT_MINIMUM_VERSION;

                return version > DEFAULT_MINIMUM_VERSION ?
                    version : DEFAULT_MINIMUM_VERSION;
            }
        }

        void Reload()
        {
            if (mGet == null)
                return;

            GetFromBlobResponse response = mGet.FromBlob();

            if (!response.Success)
                return;

            try
            {
                // The new map is built outside the lock, and only the reference swap is locked, so
                // readers see either the old map or the new one whole. If Parse throws, the old
                // map stays and the finally block still deletes the file.
                Dictionary<string, short> versionsPerOrg = Parse(response.OutputPath);

                lock (mLock)
                {
                    mVersionsPerOrg = versionsPerOrg;
                }
            }
            finally
            {
                try
                {
                    File.Delete(response.OutputPath);
                }
                catch
                {
                    // intentionally do nothing. Just a temporary file....
                }
            }
        }

        /// <summary>
        /// The organization is the text before the first colon and the version is the rest. Lines
        /// with no colon, or whose version does not parse as a short, are skipped, and a later line
        /// for the same organization overwrites an earlier one. A missing file yields an empty map,
        /// which makes every organization fall back to the floor.
        /// </summary>
        Dictionary<string, short> Parse(string dataFile)
        {
            Dictionary<string, short> result = new Dictionary<string, short>(
                StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrEmpty(dataFile) || !File.Exists(dataFile))
                return result;

            using (StreamReader reader = new StreamReader(dataFile))
            {
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();

                    int indexOfColon = line.IndexOf(':');

                    if (indexOfColon == -1)
                        continue;

                    string organization = line.Remove(indexOfColon);

                    string version = line.Substring(indexOfColon + 1);

                    short minVersion;

                    if (!short.TryParse(version, out minVersion))
                        continue;

                    result[organization] = minVersion;
                }
            }

            return result;
        }
    }
}
