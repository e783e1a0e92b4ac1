/*
 * Checks that MySQL is reachable by opening and closing a connection to the mysql database; a
 * failure surfaces as the exception from Open.
 */
using MySql.Data.MySqlClient;

namespace Codice.CM.Data.MySql
{
    class MySqlDataManager : DataManager
    {
        public override void TestConnection()
        {
            string connString = mDataConn.GetConnectionString("mysql");
            MySqlConnection conn = new MySqlConnection(connString);
            conn.Open();
            conn.Close();
        }
    }
}
