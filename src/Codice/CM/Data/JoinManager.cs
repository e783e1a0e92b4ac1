/*
 * Records, per join table type, the alias under which that table was joined; adding a type again
 * replaces its earlier alias, and asking for a type never added returns null.
 */
namespace Codice.CM.Data
{
    internal class JoinManager
    {
        internal void AddJoin(EnumJoinTable type, string alias)
        {
            mExistingJoins[type] = new JoinInfo(alias);
        }

        internal JoinInfo GetJoin(EnumJoinTable type)
        {
            return (JoinInfo)mExistingJoins[type];
        }

        System.Collections.Hashtable mExistingJoins = new System.Collections.Hashtable();
    }
    internal class JoinInfo
    {
        public string TableAlias;

        internal JoinInfo(string alias)
        {
            TableAlias = alias;
        }
    }
}
