/*
 * Keeps an in-memory list that maps each organization to its cloud server, version and encryption
 * flag, and mirrors every change to a text file. Add and remove look up entries by organization
 * name ignoring case; add skips names already present, remove skips names not present, and only a
 * real change rewrites the whole file through Store.ToFile. All list access locks on the list
 * itself. Store writes one line per organization with four space-separated key=value pairs and
 * reads them back, skipping lines that start with // and logging and dropping lines it can't
 * parse.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace PlasticPipe.Client
{
    public class CloudOrganizationRegionList
    {
        /// <summary>
        /// The given list is stored without copying and also serves as the lock object for every
        /// read and write in this class.
        /// </summary>
        public CloudOrganizationRegionList(List<CloudOrganizationRegion> list)
        {
            mOrganizationRegionList = list;
        }

        /// <summary>
        /// An entry whose organization already exists, compared ignoring case, is ignored and
        /// leaves the file untouched. Otherwise it is appended and the file is rewritten while the
        /// lock is still held, so two concurrent adds can't interleave their writes.
        /// </summary>
        public void AddToCacheAndSaveToFile(
            string regionConfFile,
            CloudOrganizationRegion newEntry)
        {
            lock(mOrganizationRegionList)
            {
                CloudOrganizationRegion foundEntry;
                if (TryFindOrgInLockedList(
                    mOrganizationRegionList,
                    newEntry.OrganizationName,
                    out foundEntry))
                    return;

                mOrganizationRegionList.Add(newEntry);

                CloudOrganizationRegionList.Store.ToFile(regionConfFile, mOrganizationRegionList);
            }
        }

        /// <summary>
        /// Removes the first entry whose name matches ignoring case and rewrites the file; an
        /// unknown organization returns without touching the file.
        /// </summary>
        public void RemoveFromCacheAndSaveToFile(string regionConfFile, string organization)
        {
            lock (mOrganizationRegionList)
            {
                CloudOrganizationRegion foundEntry;
                if (!TryFindOrgInLockedList(
                    mOrganizationRegionList,
                    organization,
                    out foundEntry))
                    return;

                // Removes the very entry found by the lookup, not a newly built one.
                mOrganizationRegionList.Remove(foundEntry);

                CloudOrganizationRegionList.Store.ToFile(regionConfFile, mOrganizationRegionList);
            }
        }

        /// <summary>
        /// Read-only lookup under the same lock; on a miss it returns false and sets region to
        /// null.
        /// </summary>
        public bool TryResolveFromCache(
            string organization,
            out CloudOrganizationRegion region)
        {
            lock (mOrganizationRegionList)
            {
                return TryFindOrgInLockedList(
                    mOrganizationRegionList, organization, out region);
            }
        }

        /// <summary>
        /// The caller must already hold the lock on the list. Linear scan where the first match
        /// wins, using OrdinalIgnoreCase, so "Acme@cloud" finds an entry stored as "acme@cloud".
        /// </summary>
        static bool TryFindOrgInLockedList(
            List<CloudOrganizationRegion> list,
            string organization,
            out CloudOrganizationRegion region)
        {
            foreach(CloudOrganizationRegion entry in list)
            {
                if (string.Compare(entry.OrganizationName, organization,
                    System.StringComparison.OrdinalIgnoreCase) != 0)
                    continue;

                region = entry;
                return true;
            }

            region = null;
            return false;
        }

        /// <summary>
        /// One logger shared by Store and Read for every parse and read warning.
        /// </summary>
        static ILog mLog = LogManager.GetLogger("CloudOrganizationRegion");

        public static class Store
        {
            /// <summary>
            /// A missing file gives an empty list. Any exception while opening or parsing is logged
            /// as a warning and also gives an empty list, so entries already parsed from earlier
            /// lines are dropped too.
            /// </summary>
            public static List<CloudOrganizationRegion> FromFile(string filePath)
            {
                if (!System.IO.File.Exists(filePath))
                    return new List<CloudOrganizationRegion>();

                try
                {
                    using (System.IO.StreamReader reader = System.IO.File.OpenText(filePath))
                    {
                        return Read.FromTextReader(filePath, reader);
                    }
                }
                catch(System.Exception ex)
                {
                    mLog.WarnFormat("Can't read region config from file {0}. {1}",
                        filePath, ex.Message);
                    return new List<CloudOrganizationRegion>();
                }
            }

            /// <summary>
            /// Uses the same parser, with "textReader" in place of a path in warnings. Exceptions
            /// are not caught here and reach the caller.
            /// </summary>
            public static List<CloudOrganizationRegion> FromString(string input)
            {
                using (System.IO.TextReader reader = new System.IO.StringReader(input))
                {
                    return Read.FromTextReader("textReader", reader);
                }
            }

            /// <summary>
            /// StreamWriter with a path creates or overwrites the file. Header lines start with //,
            /// so ParseLine skips them on read. IsEncrypted is written as "True" or "False", which
            /// bool.TryParse accepts, so a written file reads back.
            /// </summary>
            public static void ToFile(string filePath, List<CloudOrganizationRegion> list)
            {
                using(System.IO.TextWriter writer = new System.IO.StreamWriter(filePath))
                {
                    writer.WriteLine("// This file is automatically generated by plastic to store the cloud region where every organization you use is stored");
                    writer.WriteLine("// The format is:");
                    writer.WriteLine("// organization=org_name server=server version=version_number encrypted=true|false");
                    writer.WriteLine("// Example:");
                    writer.WriteLine("// organization=codice@cloud server=europe-cloud.example version=2 encrypted=true");

                    foreach(CloudOrganizationRegion entry in list)
                    {
                        writer.WriteLine(
                            "organization={0} server={1} version={2} encrypted={3}",
                            entry.OrganizationName,
                            entry.Server,
                            entry.Version,
                            entry.IsEncrypted);
                    }
                }
            }

            private static class Read
            {
                /// <summary>
                /// Reads to the end, keeping each parsed entry in file order. Comment and bad lines
                /// come back as null and are skipped. Repeated organizations are not merged here.
                /// </summary>
                internal static List<CloudOrganizationRegion> FromTextReader(
                    string filePath,
                    System.IO.TextReader reader)
                {
                    List<CloudOrganizationRegion> regionList = new List<CloudOrganizationRegion>();

                    string line;
                    while((line = reader.ReadLine()) != null)
                    {
                        CloudOrganizationRegion region = ParseLine(filePath, line);
                        if (region == null)
                            continue;

                        regionList.Add(region);
                    }

                    return regionList;
                }

                static CloudOrganizationRegion ParseLine(string filePath, string line)
                {
                    // Trim lets indented comments be skipped as well.
                    if (line.Trim().StartsWith("//"))
                        return null;

                    Dictionary<string, string> propertyMap = new Dictionary<string, string>(4);

                    // Splits on single spaces only, so two spaces in a row, or a trailing space,
                    // produce an empty item that later fails the empty-side check.
                    string[] propertyPairs = line.Split(
                        ' ',
                        System.StringSplitOptions.None);

                    // A blank line splits into one item and ends here with a warning. Lines with
                    // more than four items pass this check and are judged pair by pair below.
                    if (propertyPairs.Length < 4)
                    {
                        mLog.WarnFormat("Can't parse {0}. Line '{1}'", filePath, line);
                        return null;
                    }

                    List<string> keysList = new List<string>
                    {
                        "organization",
                        "server",
                        "version",
                        "encrypted"
                    };

                    foreach (string propertyPair in propertyPairs)
                    {
                        // Only the first two parts are used, so "server=a=b" keeps the value "a".
                        string[] keyAndValue = propertyPair.Split(
                            '=',
                            System.StringSplitOptions.None);

                        if (keyAndValue.Length < 2)
                        {
                            mLog.WarnFormat("Can't parse {0}. Line '{1}'. This key/pair is wrongly formatted: {2}",
                                filePath, line, propertyPair);
                            return null;
                        }

                        if (string.IsNullOrEmpty(keyAndValue[0]) ||
                            string.IsNullOrEmpty(keyAndValue[1]))
                        {
                            mLog.WarnFormat("Can't parse {0}. Line '{1}'. One of the sides of this key/pair is empty: {2}",
                                filePath, line, propertyPair);
                            return null;
                        }

                        // Keys are matched in lower case, so "Server=x" is accepted, while the
                        // value keeps its case.
                        if (!keysList.Contains(keyAndValue[0].ToLower()))
                        {
                            mLog.WarnFormat("Can't parse {0}. Line '{1}'. This key is incorrect: {2}",
                                filePath, line, propertyPair);
                            return null;
                        }

                        // Add throws on a repeated key, as in "version=2 version=3". That
                        // exception leaves ParseLine and ends the whole read: FromFile logs it and
                        // returns an empty list, and FromString passes it on.
                        propertyMap.Add(keyAndValue[0].ToLower(), keyAndValue[1]);
                    }

                    foreach (string key in keysList)
                    {
                        if (propertyMap.ContainsKey(key))
                            continue;

                        mLog.WarnFormat("Can't parse {0}. Line '{1}'. The following key is not defined: {2}",
                            filePath, line, key);
                        return null;
                    }

                    string organization = ServerOrganizationParser.GetOrganizationFromServer(
                        propertyMap["organization"]);

                    // If GetOrganizationFromServer can't do the trick because the server is not
                    // valid, let's use the exact received name. This allows us to write test sending
                    // non-existing domains.
                    if (string.IsNullOrEmpty(organization))
                    {
                        organization = propertyMap["organization"];
                    }

                    var result = new CloudOrganizationRegion();

                    result.OrganizationName = organization;
                    result.Server = propertyMap["server"];

                    // The version must be a whole number for int.TryParse: "2" passes, "v2" logs
                    // and drops the line.
                    if (!int.TryParse(propertyMap["version"], out result.Version))
                    {
                        mLog.WarnFormat("Can't parse {0}. Line '{1}'. Version can't be parsed correctly",
                            filePath, line);
                        return null;
                    }

                    // bool.TryParse accepts "true" or "FALSE" in any case, but rejects "1" or
                    // "yes".
                    if (!bool.TryParse(propertyMap["encrypted"], out result.IsEncrypted))
                    {
                        mLog.WarnFormat("Can't parse {0}. Line '{1}'. IsEncrypted can't be parsed correctly",
                            filePath, line);
                        return null;
                    }

                    return result;
                }
            }
        }
        /// <summary>
        /// The same reference the constructor received, used both as the data and as the lock
        /// target.
        /// </summary>
        readonly List<CloudOrganizationRegion> mOrganizationRegionList;
    }
}
