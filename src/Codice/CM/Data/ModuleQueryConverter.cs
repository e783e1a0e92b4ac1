/*
 * Rewrites SQL text so that known table names carry a module prefix ("mod", then the module id,
 * then a separator character) when the RepId refers to a module; for any other RepId the query
 * comes back unchanged. SplittedQuery cuts a statement into three parts: the text up to and
 * including the table keyword, the table section, and the rest from the end keyword on.
 * ConvertTablePart prefixes table names only within that table section. Convert handles one
 * statement, ConvertWithSubSelect repeats the split over nested FROM sections, and
 * ConvertPrefixedTable fills a [MODULE] placeholder instead.
 */
using System.Text;

namespace Codice.CM.Data
{
    public class ModuleQueryConverter
    {
        public static string Convert(
            Codice.CM.Common.RepId repId,
            string query,
            char moduleSeparator)
        {
            if (!repId.IsModule())
                return query;

            // A statement that does not start with select, update, insert or delete, or that lacks
            // its table keyword, is returned unchanged.
            SplittedQuery splited = SplittedQuery.FromQuery(query);

            if (splited == null)
                return query;

            string convertedTable = ConvertTablePart(repId, splited.TablePart, moduleSeparator);

            return splited.First + convertedTable + splited.End;
        }

        public static string ConvertWithSubSelect(
            Codice.CM.Common.RepId repId,
            string query,
            char moduleSeparator)
        {
            if (!repId.IsModule())
                return query;

            string finalQuery = string.Empty;
            string tempQuery = query;
            SplittedQuery splited;

            while (true)
            {
                // Each pass converts the next FROM to WHERE section; End starts at that WHERE, so
                // the next pass finds the FROM of a following subselect. Example: "SELECT a FROM x
                // WHERE b IN (SELECT c FROM y WHERE d)" converts x in the first pass and y in the
                // second.
                splited = SplittedQuery.FromSelect(tempQuery);

                if (splited == null)
                    break;

                string convertedTable = ConvertTablePart(repId, splited.TablePart, moduleSeparator);

                finalQuery += splited.First + convertedTable;

                // If the last section has no known table, the loop stops and the remaining text is
                // kept as is. Other sections without a known table are passed and the loop goes on.
                if (convertedTable == splited.TablePart && splited.End == null)
                {
                    finalQuery += splited.End;
                    tempQuery = string.Empty;
                    break;
                }

                tempQuery = splited.End;
            }

            // With no FROM anywhere nothing was appended, so the original text is returned.
            if (finalQuery == string.Empty)
                return query;

            return finalQuery + tempQuery;
        }

        public static string ConvertPrefixedTable(
            Codice.CM.Common.RepId repId,
            string query,
            char moduleSeparator)
        {
            // For a non-module RepId the prefix is empty, so "[MODULE]changeset" becomes plain
            // "changeset" without any IsModule check.
            return query.Replace("[MODULE]", GetModulePrefix(repId, moduleSeparator));
        }

        public static string GetTableName(
            Codice.CM.Common.RepId repId,
            string table,
            char moduleSeparator)
        {
            if (!repId.IsModule())
                return table;

            return GetModulePrefix(repId, moduleSeparator) + table;
        }

        internal static string GetModuleName(Codice.CM.Common.RepId repId)
        {
            if (repId.IsModule())
                return string.Format("mod{0}", repId.ModuleId);

            return string.Empty;
        }

        static string GetModulePrefix(Codice.CM.Common.RepId repId, char moduleSeparator)
        {
            string name = GetModuleName(repId);

            if (name == string.Empty)
                return  string.Empty;

            return name + moduleSeparator;
        }

        /// <summary>
        /// A table name is replaced only when preceded by a space and followed by a space, ")" or
        /// "(", so "link" is not touched inside "linkrealization" and names already prefixed are
        /// not prefixed again. A space is appended first so that a name ending the section still
        /// matches " {0} ", and it is removed at the end. Example: with module 3 and separator '.',
        /// the section " changeset c " becomes " mod3.changeset c ".
        /// </summary>
        static string ConvertTablePart(
            Codice.CM.Common.RepId repId,
            string tablePart,
            char moduleSeparator)
        {
            StringBuilder result = new StringBuilder(tablePart);
            result.Append(' ');

            string[] valid = new string[]{ " {0} ", " {0})", " {0}(" };

            foreach (string name in TableNames)
            {
                foreach (string pattern in valid)
                {
                    string oldValue = string.Format(pattern, name);
                    string newValue = string.Format(pattern, GetTableName(repId, name, moduleSeparator));
                    result.Replace(oldValue, newValue);
                }
            }

            result.Remove(result.Length - 1, 1);

            return result.ToString();
        }

        internal class SplittedQuery
        {
            internal string First;
            internal string TablePart;
            internal string End;

            internal static SplittedQuery FromQuery(string query)
            {
                string trimmedQuery = query.TrimStart();

                // Only the leading keyword decides the delimiters: FROM and WHERE for select and
                // delete, UPDATE and " SET" for update, INTO and "(" for insert.
                if (trimmedQuery.StartsWith("select", System.StringComparison.CurrentCultureIgnoreCase))
                    return SelectQuery(query, "FROM", "WHERE");

                if (trimmedQuery.StartsWith("update", System.StringComparison.CurrentCultureIgnoreCase))
                    return SelectQuery(query, "UPDATE", " SET");

                if (trimmedQuery.StartsWith("insert", System.StringComparison.OrdinalIgnoreCase))
                    return SelectQuery(query, "INTO", "(");

                if (trimmedQuery.StartsWith("delete", System.StringComparison.CurrentCultureIgnoreCase))
                    return SelectQuery(query, "FROM", "WHERE");

                return null;
            }

            internal static SplittedQuery FromSelect(string query)
            {
                return SelectQuery(query, "FROM", "WHERE");
            }

            static SplittedQuery SelectQuery(
                string query, string tablePartDelimiter, string endPartDelimiter)
            {
                if (query == null)
                    return null;

                // The first case-insensitive match wins; First keeps everything through the
                // delimiter, and a missing end delimiter leaves End null, with the table section
                // running to the end of the text.
                int fromIx = query.IndexOf(tablePartDelimiter, System.StringComparison.CurrentCultureIgnoreCase);

                if (fromIx == -1)
                    return null;

                fromIx += tablePartDelimiter.Length;

                int whereIx = query.IndexOf(endPartDelimiter, fromIx, System.StringComparison.CurrentCultureIgnoreCase);

                SplittedQuery result = new SplittedQuery();

                if (whereIx == -1)
                {
                    result.First = query.Substring(0, fromIx);
                    result.TablePart = query.Substring(fromIx);
                    return result;
                }

                result.First = query.Substring(0, fromIx);
                result.TablePart = query.Substring(fromIx, whereIx - fromIx);
                result.End = query.Substring(whereIx);

                return result;
            }
        }

        static readonly string[] TableNames = new string[]
        {
            "attribute",
            "attributerealizations",
            "revisiondata",
            "branch",
            "item",
            "link",
            "linkrealization",
            "revisionmerge",
            "marker",
            "object",
            "revision",
            "moverealization",
            "changeset",
            "replicationsource",
            "replicationlog",
            "databaseinfo",
            "acl",
            "aclentry",
            "aclinhentry",
            "securedpath",
            "securedpathbranchentry",
            "permissionset",
            "seid",
            "review",
            "reviewcomment",
            "reviewuser",
            "reviewprogress",
            "reviewprogressdetail"
        };
    }
}
