/*
 * Reports whether a plan has finished, whether it succeeded, and an explanation.
 */
namespace WebAdmin.WebApi.Responses
{
    public class GetPlanStatusResponse
    {
        public bool IsFinished { get; set; }
        public bool Succeeded { get; set; }
        public string Explanation { get; set; }
    }
}
