/*
 * Request carrying the new value for an issue field.
 */
namespace WebAdmin.WebApi.Responses
{
    public class SetIssueFieldRequest
    {
        public string NewValue { get; set; }
    }
}
