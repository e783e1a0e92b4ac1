/*
 * Selects which set of code reviews a listing returns.
 */
namespace WebAdmin.WebApi.Models
{
    public enum CodeReviewFilter
    {
        All,
        AssignedToMe,
        CreatedByMe,
        AllPending,
    }
}
