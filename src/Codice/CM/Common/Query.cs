using System;
using System.Collections;
using System.Collections.Generic;

namespace Codice.CM.Common
{
    /// <summary>
    /// Data query for request data
    /// </summary>
    [Serializable]
    public class Query
    {
        /// <summary>
        /// List of repositories for build the query
        /// </summary>
        public ArrayList Repositories;

        /// <summary>
        /// Object type to be searched, ex: a branch
        /// </summary>
        public EnumQueryObjectType ObjectType;

        /// <summary>
        /// Name of the object that is to be searched, ex: name of the branch
        /// </summary>
        public string ObjectName;

        /// <summary>
        /// A query is composed by "Conditions". This is its root
        /// </summary>
        public GenericCondition Conditions;

        /// <summary>
        /// Clones the query without copying the Conditions
        /// </summary>
        public Query CloneConditions()
        {
            // Only the object type and name are copied. The result has null Repositories and
            // Conditions, to be filled in by the caller.
            Query query = new Query();
            //WARNING: Don't copy repositories!!
            query.ObjectType = this.ObjectType;
            query.ObjectName = ObjectName;

            return query;
        }
    }

    /// <summary>
    /// Generic condition of the query
    ///
    /// A Query based on Conditions can ask for different types conditions
    /// 
    /// </summary>
    [Serializable]
    // Abstract class
    public abstract class GenericCondition
    {
        /// <summary>
        /// Check if the current condition has parenthesis enclosing it
        /// </summary>
        public bool IsParented;

        /// <summary>
        /// Check if the current condition has NOT before it
        /// </summary>
        public bool IsNegated;

        /// <summary>
        /// It gets a list of Predicates that the query is built with
        /// </summary>
        /// <returns>
        /// An array list of predicates
        /// </returns>
        public abstract Predicate[] GetPredicates();

        /// <summary>
        /// Get the format of the condition in a sql form to build the query
        /// </summary>
        /// <returns>
        /// Sql string
        ///</returns>
        public abstract string ToSqlString(IQueryProvider provider);

        /// <summary>
        /// Modifies the condition format in a sql form depending on a two factors:
        ///    - Condition which contains more thand one Condition inside
        ///    - Or the condition is negated
        /// </summary>
        /// <param name="cond">Condition to be preceeded</param>
        /// <returns>
        /// Condition in a sql form preceeded by parentheses if needed
        /// or with a negative condition "NOT" 
        /// </returns>
        public string GetCompleteForm(string cond)
        {
            string completeCond = cond;

            // An empty condition becomes the always-true " 1=1 ", so NOT and parentheses still
            // give valid SQL.
            if (completeCond == null || completeCond == string.Empty)
                completeCond = " 1=1 ";

            // Parentheses are added before NOT, so a condition with both gives "NOT (x)".
            if (IsParented)
                completeCond = string.Format("({0})", completeCond);

            if (IsNegated)
                completeCond = string.Format("NOT {0}", completeCond);

            return completeCond;
        }
    }

    /// <summary>
    /// Query condition
    /// </summary>
    [Serializable]
    public class Condition : GenericCondition
    {
        /// <summary>
        /// The set of ordered generic conditions to create the query
        /// </summary>
        public System.Collections.ArrayList Conditions = new System.Collections.ArrayList();

        /// <summary>
        /// The ordered set of comparision operands between when creating the query
        /// </summary>
        public System.Collections.ArrayList Operators = new System.Collections.ArrayList();

        /// <summary>
        /// It gets for each generic condition the associates certain Predicates
        /// The result is a list of these predicates
        /// </summary>
        /// <returns>
        ///  A list of associated predicates for each generic condition
        /// </returns>
        public override Predicate[] GetPredicates()
        {
            System.Collections.ArrayList list = new System.Collections.ArrayList();

            foreach (GenericCondition cond in Conditions)
            {
                // Predicates are collected depth-first in condition order.
                list.AddRange(cond.GetPredicates());
            }

            // The typed array needs every collected element to be a Predicate.
            return (Predicate[])list.ToArray(typeof(Predicate));
        }

        /// <summary>
        /// Build the Query condition based on the ordered set of generic conditions where between each one
        /// there will one opeator for comparing. 
        /// </summary>
        /// <returns>
        ///  The SQL form of the condition to create a query
        /// </returns>
        public override string ToSqlString(IQueryProvider provider)
        {
            System.String cond = string.Empty;

            for (int i = 0; i < Conditions.Count; i++)
            {
                // Operators[i-1] joins condition i-1 and condition i, so Operators needs one entry
                // fewer than Conditions. For example, conditions A, B, C with operators AND, OR
                // give "A AND B OR C".
                if (i > 0)
                {
                    cond += string.Format(" {0} ", Operators[i - 1]);
                }

                cond += ((GenericCondition)Conditions[i]).ToSqlString(provider);
            }

            // The joined text is wrapped only once, for this condition's own parentheses and NOT
            // flags.
            cond = GetCompleteForm(cond);

            return cond;
        }
    }
    /// <summary>
    /// Predicate of a query
    /// </summary>
    /// <remarks>
    /// Predicate class represents a query restriction to apply to database querys.
    /// This class takes three parameters:
    ///   * Query_attribute
    ///   * Operator 
    /// </remarks>
    [Serializable]
    public class Predicate : GenericCondition
    {
        /// <summary>
        /// This constructor uses a predicate query object with two
        /// query_attributes or instance field.
        /// </summary>
        /// <param name="op">Operator</param>
        /// <param name="value1">Value</param>
        /// <param name="value2">Second value to compare with</param>
        public Predicate(string op, object value1, object value2)
        {
            // op1 > val1
            Operator = op;
            Object1 = new PredicateValue(value1);
            // A null second value leaves Object2 null, which isBetween reads as a one-value
            // predicate.
            if (value2 != null)
                Object2 = new PredicateValue(value2);
        }

        /// <summary>
        /// This constructor uses a predicate query object with one 
        /// query_attribute.
        /// </summary>
        /// <param name="op">Operator</param>
        /// <param name="value1">Value to compare with</param>
        public Predicate(string op, object value1)
            : this(op, value1, null)
        {
        }

        /// <summary>
        /// This constructor uses another predicate query object with two
        /// query_attributes.
        /// </summary>
        /// <param name="field">Field name to compare with (value2)</param>
        /// <param name="op">Operator</param>
        /// <param name="value1">Value to compare with</param>
        /// <param name="value2">Second value to compare with</param>
        public Predicate(string field, string op, object value1, object value2)
            : this(op, value1, value2)
        {
            FieldName = field;
        }

        /// <summary>
        /// This method tells if the preciate doesn't have
        /// a third value.
        /// </summary>
        /// <returns>False if does not have a third value</returns>
        public bool isBetween()
        {
            // True when there is a second value, as in a two-bound comparison.
            return Object2 != null;
        }

        /// <summary>
        /// Field name to compare between Object1 and Object2
        /// </summary>
        public string FieldName;

        /// <summary>
        /// Attribute type of field name
        /// </summary>
        public EnumQueryAttributeType FieldType;

        /// <summary>
        /// Compare operator
        /// </summary>
        public string Operator;

        /// <summary>
        /// Object or value 1 to be compared
        /// </summary>
        public PredicateValue Object1;

        /// <summary>
        /// Object or value 2 to be compared (can be a label name, variable, etc)
        /// </summary>
        public PredicateValue Object2;

        /// <summary>
        /// Get the list of Predicates composing all the query conditions
        /// </summary>
        /// <returns>
        /// List of Predicates
        /// </returns>
        public override Predicate[] GetPredicates()
        {
            Predicate[] rt = new Predicate[] { this };

            return rt;
        }

        /// <summary>
        /// Sql string of a Predicate Condition
        /// </summary>
        /// <returns>
        /// ie: My_Table_Name.Attribute '>' 5
        /// </returns>
        public override string ToSqlString(IQueryProvider provider)
        {
            // The provider builds the SQL text; this only adds the parentheses and NOT.
            return GetCompleteForm(provider.ResolvePredicateToSqlForm(this));
        }
    }

    /// <summary>
    /// Represents a Predicate value (the query and the solved)
    /// </summary>
    [Serializable]
    public class PredicateValue
    {
        /// <summary>
        /// Predicate constructor
        /// </summary>
        /// <param name="val">Value where the query is built on</param>
        public PredicateValue(object val)
        {
            mValue = val;
        }

        /// <summary>
        /// Query value
        /// </summary>
        public object QueryValue
        {
            get
            {
                return mValue;
            }
        }

        /// <summary>
        /// Solved value
        /// </summary>
        public object SolvedValue
        {
            get
            {
                // A DateTime is stored as its ticks and rebuilt as a DateTime on every read.
                if (bIsDateTime)
                {
                    return new DateTime((long)(ulong)mSolved);
                }

                // While no solved value exists, the original query value is returned.
                if (mSolved == null)
                {
                    return mValue;
                }

                return mSolved;
            }

            set
            {
                if (value is DateTime)
                {
                    // Ticks are stored as a boxed ulong, so the getter must unbox it as ulong
                    // before turning it into long.
                    mSolved = (ulong)((DateTime)value).Ticks;
                    bIsDateTime = true;
                }
                else
                {
                    mSolved = value;
                    // Setting null clears the solved value, and the getter falls back to the query
                    // value.
                    bIsDateTime = false;
                }
            }
        }

        object mValue;
        object mSolved;
        bool bIsDateTime;
    }

    /// <summary>
    /// Result partitioned by repository
    /// </summary>
    public class QueryResult
    {
        public System.Collections.IList[] Result;
        public RepositoryInfo[] RepInfos;
        public EnumQueryObjectType ObjectType;
    }

    /// <summary>
    /// Linked results to other relevant info partitioned by repository
    /// </summary>
    public class QueryLinkResult : QueryResult
    {
        /// <summary>
        /// Link list of objects
        /// </summary>
        public System.Collections.IList[] Linked;
    }
}
