/*
 * Plugs MySQL into the SqlDataStore base without changing its behaviour.
 */
namespace Codice.CM.Data.MySql
{
    class MySqlDataStore  : SqlDataStore
    {
        public MySqlDataStore()
        {
        }
    }
}
