/*
 * Sends trigger events for new changesets, branch attribute changes and code review status
 * changes. Two Need methods report, as bools, whether the last two kinds should be sent.
 */
namespace Codice.CM.Server.WebSockets
{
    public interface IWebSocketTriggerService
    {
        void NotifyNewChangesets(string repoName, string branchName);

        /// <summary>
        /// Takes the repository and branch details along with the attribute name and value.
        /// </summary>
        void NotifyBranchAttributeChanged(
            string repoName,
            long branchId,
            string branchName,
            string attributeName,
            string attributeValue,
            string branchOwner,
            string branchComment);

        /// <summary>
        /// Pairs with NotifyBranchAttributeChanged and returns a bool that a caller can check
        /// before gathering that call's seven arguments.
        /// </summary>
        bool NeedNotifyBranchAttributeChanged();

        bool NeedNotifyCodeReviewChanged();

        /// <summary>
        /// reviewStatusId is passed as a plain int.
        /// </summary>
        void NotifyCodeReviewStatusChanged(
            string repoName,
            long branchId,
            string branchName,
            string branchOwner,
            string branchComment,
            long reviewId,
            string reviewTitle,
            int reviewStatusId);
    }
}
