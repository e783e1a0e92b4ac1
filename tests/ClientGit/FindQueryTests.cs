/*
 * Checks the find-query grammar by running query text through QueryLexer, a CommonTokenStream and
 * QueryParser, then inspecting the parsed Query and the parser's Errors text. Both tests build the
 * parser through NewParser: one checks a full query down to its predicates, the other a condition
 * cut off before its value.
 */
using Antlr.Runtime;

using Codice.Client.BaseCommands;
using Codice.CM.Common;
using Xunit;

namespace Tests.ClientGit
{
    /// <summary>
    /// Find queries read the way the web API's find reads them: QueryLexer tokens into the
    /// generated QueryParser.
    /// </summary>
    public class FindQueryTests
    {
        [Fact]
        public void QueryIsReadIntoConditionsOperatorsAndRepositories()
        {
            // The parentheses make the two changesetid comparisons one parented condition, joined
            // by a single OR to the negated like; the repository names use both quote styles and
            // are expected back unquoted.
            QueryParser parser = NewParser(
                "FIND changesets where (changesetid >= 3 and changesetid < 10) " +
                "or not comment like '%fix%' on repositories 'a':\"b\"");

            Query query = parser.query();

            Assert.Equal(string.Empty, parser.Errors);
            Assert.Equal("changesets", query.ObjectName);
            Assert.Equal(new object[] { "a", "b" }, query.Repositories.ToArray());

            Condition top = (Condition)query.Conditions;
            Assert.Equal(new object[] { "OR" }, top.Operators.ToArray());
            Assert.True(((GenericCondition)top.Conditions[0]).IsParented);

            // The expected order is the order written, with the grouped comparisons first: >=, <,
            // then like.
            Predicate[] predicates = query.Conditions.GetPredicates();
            Assert.Equal(3, predicates.Length);
            Assert.Equal(">=", predicates[0].Operator);
            // The number is expected as a long, so 3L is needed; a boxed int 3 would not compare
            // equal.
            Assert.Equal(3L, predicates[0].Object1.QueryValue);
            Assert.Equal("<", predicates[1].Operator);
            Assert.Equal("like", predicates[2].Operator);
            Assert.Equal("%fix%", predicates[2].Object1.QueryValue);
            Assert.True(predicates[2].IsNegated);
        }

        [Fact]
        public void QueryWithoutAValueReportsAnError()
        {
            QueryParser parser = NewParser("find branches where name = ");

            // The parse is expected to record the missing value in Errors rather than throw.
            parser.query();

            Assert.NotEqual(string.Empty, parser.Errors);
        }

        static QueryParser NewParser(string query)
        {
            return new QueryParser(new CommonTokenStream(
                new QueryLexer(new ANTLRStringStream(query))));
        }
    }
}
