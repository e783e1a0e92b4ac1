/*
 * Character flags for the seid sgroup column ('T' group, 'F' user) and two internal name strings.
 */
namespace Codice.CM.Data.Security
{
    public class SecurityConsts
    {
        public const char IS_GROUP = 'T';
        public const char IS_USER = 'F';

        internal const string EVERY_USER_OR_GROUP = "EVERY_USER_OR_GROUP";
        internal const string OWNER = "OWNER";

        SecurityConsts()
        {
        }
    }
}
