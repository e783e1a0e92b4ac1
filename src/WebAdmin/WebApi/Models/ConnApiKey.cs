/*
 * Wraps a single API key string in an object that can be bound from JSON.
 */
namespace WebAdmin.WebApi.Models
{
    public class ConnApiKey
    {
        public string Key { get; set; }
    }
}
