/*
 * Response that holds the result of a merge-allowed check as plain text.
 */
namespace WebAdmin.WebApi.Responses
{
    public class MergeToAllowedResponse
    {
        public string Result { get; set; }
    }
}
