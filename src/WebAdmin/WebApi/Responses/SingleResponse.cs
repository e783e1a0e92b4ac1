/*
 * Response that wraps a single string value in a JSON object.
 */
namespace WebAdmin.WebApi.Responses
{
    public class SingleResponse
    {
        public string Value { get; set; }
    }
}
