/*
 * Holds a branch and a review together in one internal object.
 */
using Codice.CM.Common;

namespace WebAdmin.WebApi.Controllers.Find
{
    class BranchWithReview
    {
        internal BranchInfo Branch;
        internal ReviewInfo Review;
    }
}
