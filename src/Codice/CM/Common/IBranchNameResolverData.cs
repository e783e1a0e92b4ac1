/*
 * A branch id, its parent branch id and a read-write branch name.
 */
namespace Codice.CM.Common
{
    public interface IBranchNameResolverData
    {
        string BranchName { get; set; }
        long ParentBranchId { get; }
        long BranchId { get; }
    }
}
