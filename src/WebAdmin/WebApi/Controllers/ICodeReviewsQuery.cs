/*
 * Code review operations on a repository, each made under the caller's SEID: listing reviews
 * through a CodeReviewFilter, and getting, creating, updating and removing a review, plus adding,
 * editing and removing its comments. Comment edits and removals address the comment by its own id,
 * not the review's.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface ICodeReviewsQuery
    {
        IEnumerable<CodeReviewModel> GetAll(
            RepId repId,
            CodeReviewFilter filter,
            SEID seid);

        CodeReviewModel Get(
            RepId repId,
            int reviewId,
            SEID seid);

        /// <summary>
        /// Create and CreateComment return a long, while the review and comment ids the other
        /// methods take are int.
        /// </summary>
        long Create(
            RepId repId,
            CreateCodeReviewModel model,
            SEID seid);

        bool Update(
            RepId repId,
            int reviewId,
            UpdateCodeReviewModel model,
            SEID seid);

        void Remove(
            RepId repId,
            int reviewId,
            SEID seid);

        long CreateComment(
            RepId repId,
            int reviewId,
            CreateCodeReviewCommentModel model,
            SEID seid);

        bool UpdateComment(
            RepId repId,
            int commentId,
            string newComment,
            SEID seid);

        void RemoveComment(
            RepId repId,
            int commentId,
            SEID seid);
    }
}
