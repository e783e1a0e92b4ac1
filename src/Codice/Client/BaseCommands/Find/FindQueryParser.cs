/*
 * Turns a find query string into a Query in two steps. First the ANTLR-generated QueryLexer and
 * QueryParser build it. Then QuerySemanticManager checks that same Query against the seid resolver
 * and the custom date format. Read performs only the syntactic step, and Parse runs both in order.
 */
using Codice.CM.Common;
using static Codice.CM.Common.AttributeChecker;

namespace Codice.Client.BaseCommands.Find
{
    /// <summary>
    /// Based on Antlr-3.0  
    /// </summary>
    internal static class FindQueryParser
    {
        internal static Query Parse(
            string query, ISeidResolver seidResolver, string customDateFormat)
        {
            Query queryResult = Read(query);
            QuerySemanticManager.DoSemanticAnalysis(queryResult, query, seidResolver, customDateFormat);
            return queryResult;
        }

        internal static Query Read(string stringQuery)
        {
            Antlr.Runtime.ICharStream input = new Antlr.Runtime.ANTLRStringStream(stringQuery);
            QueryLexer lexer = new QueryLexer(input);
            Antlr.Runtime.CommonTokenStream tokens = new Antlr.Runtime.CommonTokenStream(lexer);
            QueryParser parser = new QueryParser(tokens);

            try
            {
                Query resultQuery = parser.query();

                // The parser gathers its errors into a string instead of throwing, so any
                // non-empty text is turned into a CmException that carries it.
                if (parser.Errors != string.Empty)
                    throw new CmException("FIND_PARSER_ERROR", parser.Errors);

                return resultQuery;
            }
            catch (System.NullReferenceException)
            {
                throw new CmException("FIND_PARSER_NULL_ERROR");
            }
        }
    }
}
