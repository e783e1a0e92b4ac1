using PlasticPipe.PlasticProtocol.Messages;

namespace Codice.CM.Server
{
    /// <summary>
    /// Classifies server method calls as writes, either by name or by PlasticMethods value. Callers
    /// such as the write-method wait rely on it to tell whether a change is in progress. The two
    /// overloads keep separate lists that are not identical, so adding a write method means editing
    /// both switch statements.
    /// </summary>
    internal static class WriteMethod
    {
        /// <summary>
        /// Matching is exact and case-sensitive. A null or unknown name matches no case and returns
        /// false.
        /// </summary>
        internal static bool Is(string methodName)
        {
            switch (methodName)
            {
                case "CreateAttribute":
                case "DeleteAttribute":
                case "RenameAttribute":
                case "AddAttributesToObjects":
                case "DeleteAttributeFromObject":

                case "CreateBranch":
                case "DeleteBranch":
                case "RenameBranch":
                case "UpdateBranchHead":

                case "SetObjectData":
                case "SetObjectsData":
                case "RemoveFilesData":

                case "TryCheckIn":
                case "CheckIn":
                // Obliterate, and further down ImportPackageOperation and RemoteFetchOperation,
                // appear only in this string list. The enum overload returns false for any value
                // not named in its own list.
                case "Obliterate":
                case "ChangeRevisionType":

                // ExecuteQuery and, further down, GetNewRepositoryIds are counted as writes here,
                // so calls with these names also keep the write-method wait blocked.
                case "ExecuteQuery":

                case "UpdateObject":

                case "MergeTo":

                case "ArchiveData":
                case "UnarchiveData":

                case "GetNewRepositoryIds":

                case "MoveChangeset":
                case "DeleteChangeset":
                case "ResetRepositoryDateIfEmpty":

                case "CreateLink":
                case "DeleteLink":
                case "RenameLink":
                case "LinkObjects":
                case "UnlinkObjects":

                case "CreateMarker":
                case "DeleteMarker":
                case "RenameMarker":
                case "MarkChangeset":

                case "StartImportPackage":
                case "StartFetch":

                case "CreateRepository":
                case "AddRepository":
                case "DeleteRepository":
                case "RenameRepository":

                    // code review API begins -->
                case "CreateReview":
                case "DeleteReview":
                case "EditReview":
                case "CreateComment":
                case "DeleteComment":
                case "EditComment":

                case "CreateCodeReviewComment":
                case "CreateCodeReviewCommentReply":
                case "SetCodeReviewCommentAppliedInChangeset":
                    // <-- code review API ends

                case "SetPermissions":
                case "RemovePermissions":
                case "RemoveInheritance":
                case "AddInheritance":
                case "ReplaceInheritance":
                case "SetOwner":
                case "ActivateUser":
                case "DeactivateUser":
                case "CreateSecuredPath":
                case "UpdateSecuredPath":
                case "DeleteSecuredPath":

                case "CreateTrigger":
                case "DeleteTrigger":
                case "UpdateTrigger":

                case "CheckInChangedTree":
                // These names with time ticks are listed separately from their plain forms. Each
                // variant must be present to count as a write.
                case "CreateBranchWithUtcTicks":
                case "CreateMarkerWithUtcTimeTicks":
                case "LinkObjectsWithUtcTimeTicks":
                case "ImportPackageOperation":
                case "RemoteFetchOperation":
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Holds 66 enum values against 69 names in the string overload.
        /// </summary>
        internal static bool Is(PlasticMethods method)
        {
            switch (method)
            {
                case PlasticMethods.CreateRepository:
                case PlasticMethods.AddRepository:
                case PlasticMethods.DeleteRepository:
                case PlasticMethods.RenameRepository:
                case PlasticMethods.CreateBranch:
                case PlasticMethods.CreateBranchWithUtcTicks:
                case PlasticMethods.DeleteBranch:
                case PlasticMethods.RenameBranch:
                case PlasticMethods.UpdateBranchHead:
                case PlasticMethods.CreateTrigger:
                case PlasticMethods.DeleteTrigger:
                case PlasticMethods.UpdateTrigger:
                case PlasticMethods.CreateLink:
                case PlasticMethods.DeleteLink:
                case PlasticMethods.RenameLink:
                case PlasticMethods.LinkObjects:
                case PlasticMethods.LinkObjectsWithUtcTimeTicks:
                case PlasticMethods.UnlinkObjects:
                case PlasticMethods.CreateAttribute:
                case PlasticMethods.DeleteAttribute:
                case PlasticMethods.RenameAttribute:
                case PlasticMethods.AddAttributesToObjects:
                case PlasticMethods.DeleteAttributeFromObject:
                case PlasticMethods.CreateMarker:
                case PlasticMethods.CreateMarkerWithUtcTimeTicks:
                case PlasticMethods.DeleteMarker:
                case PlasticMethods.RenameMarker:
                case PlasticMethods.MarkChangeset:
                case PlasticMethods.CreateReview:
                case PlasticMethods.DeleteReview:
                case PlasticMethods.EditReview:
                case PlasticMethods.CreateComment:
                case PlasticMethods.DeleteComment:
                case PlasticMethods.EditComment:
                case PlasticMethods.SetObjectData:
                case PlasticMethods.SetObjectsData:
                case PlasticMethods.RemoveFilesData:
                case PlasticMethods.TryCheckIn:
                case PlasticMethods.CheckIn:
                case PlasticMethods.CheckInChangedTree:
                case PlasticMethods.ChangeRevisionType:
                case PlasticMethods.ExecuteQuery:
                case PlasticMethods.UpdateObject:
                case PlasticMethods.MergeTo:
                case PlasticMethods.ArchiveData:
                case PlasticMethods.UnarchiveData:
                case PlasticMethods.GetNewRepositoryIds:
                case PlasticMethods.DeleteChangeset:
                case PlasticMethods.ResetRepositoryDateIfEmpty:
                case PlasticMethods.SetPermissions:
                case PlasticMethods.RemovePermissions:
                case PlasticMethods.RemoveInheritance:
                case PlasticMethods.AddInheritance:
                case PlasticMethods.ReplaceInheritance:
                case PlasticMethods.SetOwner:
                case PlasticMethods.ActivateUser:
                case PlasticMethods.DeactivateUser:
                case PlasticMethods.CreateSecuredPath:
                case PlasticMethods.UpdateSecuredPath:
                case PlasticMethods.DeleteSecuredPath:
                case PlasticMethods.StartFetch:
                case PlasticMethods.StartImportPackage:
                case PlasticMethods.MoveChangeset:
                case PlasticMethods.CreateCodeReviewComment:
                case PlasticMethods.CreateCodeReviewCommentReply:
                case PlasticMethods.SetCodeReviewCommentAppliedInChangeset:
                    return true;
            }
            // Any enum value not listed above, including values added to PlasticMethods later, is
            // treated as not a write.
            return false;
        }
    }
}
