/*
 * Creates a label by filling a MarkerInfo with the repository id and the request's name, changeset
 * and comment. It passes this to the server's marker handler under the caller's SEID and hands
 * back the marker the handler returns.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Requests;

namespace WebAdmin.WebApi.Controllers
{
    internal static class LabelsControl
    {
        internal static MarkerInfo CreateLabel(RepId repId, CreateLabelRequest labelRequest, SEID seid)
        {
            var mkInfo = new MarkerInfo();
            mkInfo.RepId = repId;
            mkInfo.Name = labelRequest.Name;
            mkInfo.Changeset = labelRequest.Changeset;
            mkInfo.Comment = labelRequest.Comment;

            return AuthenticatedCall.Run(
                seid, () => GetMarkerHandler().CreateMarker(repId, mkInfo));
        }

        private static IMarkerHandler GetMarkerHandler()
        {
            return (IMarkerHandler)ServiceGarage.Get().FindExternalService(
                        "MarkerHandler");
        }
    }
}
