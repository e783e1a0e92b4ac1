/*
 * Connects the web API controllers to the server's attribute handler. The handler is fetched from
 * ServiceGarage by service name on every call and invoked through AuthenticatedCall with the
 * caller's SEID. Callers first resolve an attribute id and a target object id, then read or write
 * the attribute value for that one object. -1 is the shared not-found value for both ids. Only
 * GetAttributeId catches and logs exceptions; the other handler calls let them propagate to the
 * controller's catch.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.LogWrapper;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Requests;

namespace WebAdmin.WebApi.Controllers
{
    internal static class AttributesControl
    {
        /// <summary>
        /// Returns -1 both when the handler finds no attribute of that name and when the lookup
        /// throws, so callers cannot tell a missing attribute from a failed call. A failure is
        /// logged as an error with the message, and at debug level with the stack trace.
        /// </summary>
        internal static long GetAttributeId(
            RepId repId, string attributeName, SEID seid)
        {
            try
            {
                var attInfo = AuthenticatedCall.Run(
                    seid, () => GetAttributeHandler()
                    .GetAttributeInfoByName(repId, attributeName));

                return attInfo != null ? attInfo.Id : -1;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to retrieve attribute {0} for repository {1} " +
                    "with seid '{2}': {3}", 
                    attributeName, repId, seid, ex.Message);

                mLog.DebugFormat(
                    "Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return -1;
            }
        }

        internal static long GetObjectId(
            RepId repId, 
            AttributeTargetType objectType, 
            string objectName, 
            SEID seid)
        {
            // Maps the target kind to its lookup. Each lookup returns -1 when the object is
            // missing, while any other AttributeTargetType value throws instead of returning -1.
            switch (objectType)
            {
                case AttributeTargetType.Branch:
                    return GetBranchId(repId, objectName, seid);
                case AttributeTargetType.Label:
                    return GetLabelId(repId, objectName, seid);
                case AttributeTargetType.Changeset:
                    return GetChangesetObjId(repId, objectName, seid);
                default:
                    throw new Exception(string.Format(
                        "Not supported type {0}", objectType));
            }
        }

        internal static string GetAttributeValueForObject(
            RepId repId, string attributeName, long objId, SEID seid)
        {
            // The handler takes a batch of object ids, so the single id is wrapped in a
            // one-element array and only element 0 of the result is read. No result, or a null
            // entry, yields an empty string rather than null.
            var attRealization = AuthenticatedCall.Run(
                seid, () => GetAttributeHandler().GetAttributeRealizationForObjects(
                    repId, attributeName, new long[] { objId }));

            if (attRealization == null || attRealization.Count == 0)
                return string.Empty;

            if (attRealization[0] == null)
                return string.Empty;

            return attRealization[0].Value;
        }

        internal static void SetAttributeValueForObject(
            RepId repId, long attId, long objId, string value, SEID seid)
        {
            // The ids and values are passed as parallel one-element arrays, pairing objId with
            // value.
            AuthenticatedCall.Run(
                seid, () => GetAttributeHandler().AddAttributesToObjects(
                    repId, attId, new LongArray(new[] { objId }), new[] { value }));
        }

        internal static bool CreateAttribute(
            RepId repId, CreateAttributeRequest request, SEID seid)
        {
            var attrInfo = new AttributeInfo();
            attrInfo.Name = request.Name;
            attrInfo.Comment = request.Comment;

            var attributeInfo = AuthenticatedCall.Run(
                seid, () => GetAttributeHandler().CreateAttribute(repId, attrInfo));

            // Success means the handler returned an attribute whose name equals the requested one
            // under string.Equals, which is case-sensitive and ordinal. A null return gives false.
            return attributeInfo != null && attributeInfo.Name.Equals(request.Name);
        }

        private static long GetBranchId(RepId repId, string objectName, SEID seid)
        {
            var branch = ObjectFinder.FindBranch(repId, objectName, seid);

            if (branch == null)
                return -1;

            return branch.Id;
        }

        private static long GetLabelId(RepId repId, string objectName, SEID seid)
        {
            var label = ObjectFinder.FindLabel(repId, objectName, seid);

            if (label == null)
                return -1;

            return label.Id;
        }

        private static long GetChangesetObjId(RepId repId, string objectName, SEID seid)
        {
            // Changesets are addressed by their numeric id, so a name such as "42" looks up
            // changeset 42. Any text that does not parse as a long, like "cs:42", gives -1 without
            // a lookup.
            if (!long.TryParse(objectName, out long csetId))
                return -1;

            var cset = ObjectFinder.FindChangeset(repId, csetId, seid);

            if (cset == null)
                return -1;

            return cset.Id;
        }

        private static IAttributeHandler GetAttributeHandler()
        {
            return (IAttributeHandler)ServiceGarage.Get().FindExternalService(
                        "AttributeHandler");
        }

        private static readonly ILog mLog = LogManager.GetLogger(
            "webui");
    }
}
