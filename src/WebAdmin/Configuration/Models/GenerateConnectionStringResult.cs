namespace WebAdmin.Configuration.Models
{
    /// <summary>
    /// JSON answer with the connection string built from the storage form.
    /// </summary>
    public class GenerateConnectionStringResult
    {
        public readonly string ConnectionString;

        public GenerateConnectionStringResult(string connectionString)
        {
            ConnectionString = connectionString;
        }
    }
}
