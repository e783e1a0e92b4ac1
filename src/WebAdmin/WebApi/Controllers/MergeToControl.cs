/*
 * Runs a server-side merge of a branch, changeset, label or shelve into a destination branch, and
 * answers whether the merge rules allow a merge between two branches. MergeTo turns the request
 * into a MergeSource holding the source changeset id, the destination branch and its head
 * changeset, and the merge options. DoMerge then calls the item handler with the caller's SEID and
 * maps the outcome to a MergeToResponse status. A non-shelve merge gets a trigger GUID attached
 * before the merge, and the after-trigger runs with that same GUID once the merge succeeds.
 * CanTakePlace reads the organization's merge rules and checks them against two resolved branches.
 */
namespace WebAdmin.WebApi.Controllers
{
    using System;

    using Codice.CM.Common;
    using Codice.CM.Common.Serialization;
    using Codice.CM.Server;
    using Codice.CM.Server.Merge;
    using WebAdmin.WebApi.Controllers.Queries;
    using WebAdmin.WebApi.Requests;
    using WebAdmin.WebApi.Responses;

    using MergeRuleOperations = Codice.CM.Server.Merge.MergeRuleOperations;
    using StoreMergeRulesService = Codice.CM.Server.MergeRules.StoreMergeRulesService;

    internal static class MergeToControl
    {
        internal static MergeToResponse MergeTo(
            RepositoryInfo repInfo,
            MergeToRequest request,
            SEID seid)
        {
            // Any exception while resolving the source or destination lands here and becomes an
            // Error response carrying the message. Examples are a CmException with BR_NOT_FOUND,
            // or a NotSupportedException for a shelve created from a shelve. DoMerge gives
            // CmExceptions thrown by the merge itself a finer status. Other exceptions from the
            // merge still end up here.
            try
            {
                MergeSource mergeSource = GetMergeSource(repInfo, request, seid);
                return DoMerge(mergeSource, request.Comment, seid);
            }
            catch (Exception ex)
            {
                MergeToResponse response = new MergeToResponse();
                response.Status = MergeToResultStatus.Error;
                response.Message = ex.Message;
                return response;
            }
        }

        static MergeToResponse DoMerge(MergeSource mergeSource, string comment, SEID seid)
        {
            // A fresh GUID is made for each call. It links the trigger data filled into the source
            // before the merge to the after-trigger run that follows it.
            Guid triggersGuid = Guid.NewGuid();
            bool isShelveResult = IsShelveResult(mergeSource.mergeOptions);

            // Shelve results skip the trigger setup, and they also skip the after-trigger because
            // of the early return below.
            if (!isShelveResult)
            {
                MergeToHackTriggerTransaction.FillMergeSource(mergeSource, triggersGuid);
            }

            try
            {
                MergeToResult result = AuthenticatedCall.Run(seid,
                    () => GetItemHandler().MergeTo(
                        new SerializedMergeSource(mergeSource), comment));

                MergeToResponse response = new MergeToResponse();
                response.Status = GetResponseStatusFromMergeResult(result.MergeResult);
                // CreatedChangesetId is narrowed to int for the response.
                response.ChangesetNumber = (int)result.CreatedChangesetId;

                // For example, a created id of -7 is reported as shelve 7, and no after-trigger is
                // run.
                if (isShelveResult)
                {
                    // csetid temporary < 0. It must be inverted to shelveid
                    response.ChangesetNumber = -response.ChangesetNumber;
                    return response;
                }

                // The after-trigger runs only after a non-shelve merge has returned. A CmException
                // from the trigger is caught below, so the response then carries that exception's
                // status even though the changeset was already created.
                AuthenticatedCall.Run(seid,
                    () => GetTriggerHandler().ExecuteAfterTrigger(triggersGuid));

                return response;
            }
            catch (CmException ex)
            {
                // Known exception keys map to DestinationChanges or Conflicts; any other key maps
                // to Error. The message is copied in every case.
                return GetResponseFromException(ex);
            }
        }

        /// <summary>
        /// Returns the merge-rule check result as the name of the CheckMerge.Result value. Blank
        /// branch names, or names that do not resolve to a branch, give NotInitializedCorrectly
        /// rather than an exception. The rules are read for the current organization before the
        /// branches are looked up. Exceptions are not caught here, so they reach the caller.
        /// </summary>
        internal static MergeToAllowedResponse CanTakePlace(
            RepositoryInfo repInfo,
            string sourceBranch,
            string destinationBranch,
            SEID seid)
        {
            if (string.IsNullOrWhiteSpace(sourceBranch) ||
                string.IsNullOrWhiteSpace(destinationBranch))
            {
                return BuildInvalidParamsMergeAllowedResponse();
            }

            MergeRuleOperations mergeRuleOperations = new MergeRuleOperations(
                GetAttributeHandler(),
                GetItemHandler());

            Codice.CM.Server.MergeRules.IStoreMergeRules storeMergeRules =
                StoreMergeRulesService.Get();

            Codice.CM.Server.MergeRules.MergeRule[] rules = storeMergeRules.Read(
                Codice.CM.Server.OrganizationContext.GetCurrentOrganization());

            // FindBranch returns null for an unknown branch, and the check below turns that into
            // NotInitializedCorrectly.
            BranchInfo src = ObjectFinder.FindBranch(repInfo.Id, sourceBranch, seid);
            BranchInfo dst = ObjectFinder.FindBranch(repInfo.Id, destinationBranch, seid);

            if (src == null || dst == null)
            {
                return BuildInvalidParamsMergeAllowedResponse();
            }

            Codice.CM.Server.MergeRules.CheckMerge.Result result =
                AuthenticatedCall.Run(seid,
                    () => Codice.CM.Server.MergeRules.CheckMerge.CanTakePlace(
                        repInfo,
                        src,
                        dst,
                        rules,
                        mergeRuleOperations));

            // The enum value is sent as its name, such as NotInitializedCorrectly, so clients
            // compare strings.
            return new MergeToAllowedResponse()
                {
                    Result = result.ToString()
                };
        }

        static MergeToAllowedResponse BuildInvalidParamsMergeAllowedResponse()
        {
            return new MergeToAllowedResponse()
                {
                    Result =
                        Codice.CM.Server.MergeRules.CheckMerge.Result
                            .NotInitializedCorrectly.ToString()
                };
        }

        static MergeToResponse GetResponseFromException(CmException ex)
        {
            MergeToResponse response = new MergeToResponse();
            response.Message = ex.Message;
            response.Status = GetResponseStatusFromExceptionKey(ex.KeyMessage);
            return response;
        }

        /// <summary>
        /// Both MERGE_DST_CHANGES_NOT_ALLOWED and MERGE_NEEDED map to DestinationChanges. Any
        /// unlisted key, and a null key, falls to Error.
        /// </summary>
        static MergeToResultStatus GetResponseStatusFromExceptionKey(string keyMessage)
        {
            switch (keyMessage)
            {
                case "MERGE_DST_CHANGES_NOT_ALLOWED":
                    return MergeToResultStatus.DestinationChanges;

                case "MERGE_NEEDED":
                    return MergeToResultStatus.DestinationChanges;

                case "MERGE_TO_FOUND_CONFLICTS":
                    return MergeToResultStatus.Conflicts;

                default:
                    return MergeToResultStatus.Error;
            }
        }

        /// <summary>
        /// AncestorCalculated is reported as OK only when ResultConflicts is non-null; with null it
        /// is reported as MergeNotNeeded. Any unlisted status throws NotSupportedException. That
        /// exception is not a CmException, so DoMerge does not catch it, and MergeTo's catch turns
        /// it into an Error response.
        /// </summary>
        static MergeToResultStatus GetResponseStatusFromMergeResult(MergeResult mergeResult)
        {
            switch (mergeResult.ResultStatus)
            {
                case MergeResultStatus.AncestorCalculated:
                    if (mergeResult.ResultConflicts != null)
                    {
                        return MergeToResultStatus.OK;
                    }
                    return MergeToResultStatus.MergeNotNeeded;

                case MergeResultStatus.MergeNotNeeded:
                case MergeResultStatus.MergeNotNeededAlreadyConnected:
                    return MergeToResultStatus.MergeNotNeeded;

                case MergeResultStatus.AncestorNotFound:
                case MergeResultStatus.NotConnected:
                    return MergeToResultStatus.AncestorNotFound;

                case MergeResultStatus.MergeToResultMergeNeeded:
                    return MergeToResultStatus.MultipleHeads;

                default:
                    throw new NotSupportedException(
                        "Unsupported merge status " + mergeResult.ResultStatus.ToString());
            }
        }

        /// <summary>
        /// The source is resolved before the destination, so a request with both missing reports
        /// the source error. The options are computed last, so the shelve-from-shelve
        /// NotSupportedException is raised only after both lookups succeed.
        /// </summary>
        static MergeSource GetMergeSource(RepositoryInfo repInfo, MergeToRequest request, SEID seid)
        {
            MergeSource mergeSource = new MergeSource();
            mergeSource.repInfo = repInfo;
            mergeSource.srcCsetId = GetMergeSource(
                repInfo.Id, request.SourceType, request.Source, seid);

            FillMergeDestination(
                repInfo.Id, request.Destination, seid, mergeSource);

            mergeSource.mergeOptions = GetMergeOptions(request);

            return mergeSource;
        }

        /// <summary>
        /// The destination must be a branch. The merge targets that branch and its current head
        /// changeset as read at this moment.
        /// </summary>
        static void FillMergeDestination(
            RepId repId, string destination, SEID seid, MergeSource mergeSource)
        {
            BranchInfo destinationBranchInfo = GetBranchInfo(repId, destination, seid);

            mergeSource.dstBrId = destinationBranchInfo.Id;
            mergeSource.dstCsetId = destinationBranchInfo.Changeset;
        }

        /// <summary>
        /// Branches and labels resolve to the changeset they point at. Changesets and shelves
        /// resolve to their own ChangesetId, which for a shelve is the negative id found by
        /// GetShelveInfo.
        /// </summary>
        static long GetMergeSource(RepId repId, MergeToSourceType sourceType, string source, SEID seid)
        {
            switch (sourceType)
            {
                case MergeToSourceType.Branch:
                    return GetBranchInfo(repId, source, seid).Changeset;

                case MergeToSourceType.Changeset:
                    return GeChangesetInfo(repId, source, seid).ChangesetId;

                case MergeToSourceType.Label:
                    return GetLabelInfo(repId, source, seid).Changeset;

                case MergeToSourceType.Shelve:
                    return GetShelveInfo(repId, source, seid).ChangesetId;

                default:
                    throw new NotSupportedException("Not supported source type " + sourceType.ToString());
            }
        }

        static BranchInfo GetBranchInfo(RepId repId, string brName, SEID seid)
        {
            BranchInfo brInfo = ObjectFinder.FindBranch(repId, brName, seid);

            if (brInfo == null)
                throw new CmException("BR_NOT_FOUND", brName);

            return brInfo;
        }

        /// <summary>
        /// Accepts only non-negative integers. Text such as "abc" or "-3" raises the same
        /// CHANGESET_DOESNTEXIST error as a changeset that does not exist.
        /// </summary>
        static ChangesetInfo GeChangesetInfo(RepId repId, string cset, SEID seid)
        {
            long src;
            if (!long.TryParse(cset, out src) || src < 0)
                throw new CmException("CHANGESET_DOESNTEXIST", cset);

            ChangesetInfo changesetInfo = ObjectFinder.FindChangeset(repId, src, seid);
            if (changesetInfo == null)
                throw new CmException("CHANGESET_DOESNTEXIST", cset);

            return changesetInfo;
        }

        static MarkerInfo GetLabelInfo(RepId repId, string lbName, SEID seid)
        {
            MarkerInfo labelInfo = ObjectFinder.FindLabel(repId, lbName, seid);
            if (labelInfo == null)
                throw new CmException("LABEL_DOESNTEXIST", lbName);

            return labelInfo;
        }

        /// <summary>
        /// Shelves are looked up as changesets with the negated id, so shelve "5" is searched as
        /// changeset -5. Values below 2, such as "1" or "0", are rejected with SHELVE_DOESNTEXIST,
        /// the same bound ShelvesController enforces.
        /// </summary>
        static ChangesetInfo GetShelveInfo(RepId repId, string shelve, SEID seid)
        {
            long src;
            if (!long.TryParse(shelve, out src) || src < 2)
                throw new CmException("SHELVE_DOESNTEXIST", shelve);

            ChangesetInfo shelveInfo = ObjectFinder.FindChangeset(repId, -src, seid);
            if (shelveInfo == null)
                throw new CmException("SHELVE_DOESNTEXIST", shelve);

            return shelveInfo;
        }

        /// <summary>
        /// Every merge gets Recursive, StartingMerge and SolveConflictsInServer. It also gets
        /// MergeShelveInServer or MergeChangesetInServer, depending on whether the source is a
        /// shelve. SkipMergeRulesCheck takes effect only together with CreateShelve. For example, a
        /// branch source with CreateShelve and SkipMergeRulesCheckCreatingShelve both set adds
        /// CreateShelve and SkipMergeRulesCheck. SkipMergeRulesCheckCreatingShelve without
        /// CreateShelve is ignored.
        /// </summary>
        static MergeOptions GetMergeOptions(MergeToRequest request)
        {
            MergeOptions options = MergeOptions.Recursive |
                                                   MergeOptions.StartingMerge |
                                                   MergeOptions.SolveConflictsInServer;

            options |= request.SourceType == MergeToSourceType.Shelve ?
                MergeOptions.MergeShelveInServer : MergeOptions.MergeChangesetInServer;

            if (request.CreateShelve)
            {
                if (request.SourceType == MergeToSourceType.Shelve)
                {
                    throw new NotSupportedException(
                        "Shelve cannot be created from a shelve source");
                }

                options |= MergeOptions.CreateShelve;

                if (request.SkipMergeRulesCheckCreatingShelve)
                {
                    options |= MergeOptions.SkipMergeRulesCheck;
                }
            }

            if (request.EnsureNoDstChanges)
            {
                options |= MergeOptions.EnsureNoDstChanges;
            }

            return options;
        }

        /// <summary>
        /// This decides both whether trigger data is set up and whether the created id is negated
        /// into a shelve id.
        /// </summary>
        static bool IsShelveResult(MergeOptions options)
        {
            return MergeOptionsChecker.IsOptionSet(options, MergeOptions.CreateShelve);
        }

        /// <summary>
        /// The service is looked up by name from ServiceGarage and cast on each call; no instance
        /// is cached.
        /// </summary>
        static Codice.CM.Interfaces.IItemHandler GetItemHandler()
        {
            return (Codice.CM.Interfaces.IItemHandler)ServiceGarage.Get()
                .FindExternalService("ItemHandler");
        }

        static Codice.CM.Interfaces.ITriggerHandler GetTriggerHandler()
        {
            return (Codice.CM.Interfaces.ITriggerHandler)ServiceGarage.Get()
                .FindExternalService("TriggerHandler");
        }

        static Codice.CM.Interfaces.IAttributeHandler GetAttributeHandler()
        {
            return (Codice.CM.Interfaces.IAttributeHandler)ServiceGarage.Get()
                .FindExternalService("AttributeHandler");
        }
    }
}
