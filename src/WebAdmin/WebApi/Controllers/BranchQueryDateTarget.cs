/*
 * Chooses whether a branch query's date range is applied to branches or to changesets.
 */
namespace WebAdmin.WebApi.Controllers
{
    public enum BranchQueryDateTarget
    {
        Branch,
        Changeset
    }
}
