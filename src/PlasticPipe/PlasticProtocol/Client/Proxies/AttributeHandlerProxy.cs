/*
 * Runs attribute operations on a remote server by turning each interface call into a request
 * message sent through an invoker. Every method fills a request with the repository id and the
 * call's arguments, pairs it with an empty response of the matching type and hands both to
 * mInvokeMethod.Invoke with the server and a PlasticMethods id. Methods that return something read
 * it from the response object after Invoke returns, and the others pass a VoidMessage. No state
 * changes between calls: the server and invoker are fixed at construction.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Holds no data of its own beyond the target server and the invoker, so one instance can serve
    /// any number of calls.
    /// </summary>
    public class AttributeHandlerProxy : IAttributeHandler, IPlasticProtocolProxy
    {
        public AttributeHandlerProxy(
            PlasticServer server,
            IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// objectIds and attributeValues are copied into the request as given, so any pairing
        /// between them is left to the receiver of the message.
        /// </summary>
        void IAttributeHandler.AddAttributesToObjects(RepId repId, long attributeId, LongArray objectIds, string[] attributeValues)
        {
            AddAttributesToObjectsMessage request = new AddAttributesToObjectsMessage();
            request.RepId = repId;
            request.AttributeId = attributeId;
            request.ObjectIds = objectIds;
            request.AttributeValues = attributeValues;
            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.AddAttributesToObjects, request, response);
        }

        /// <summary>
        /// The AttributeInfo returned is the one in the response, not the attrInfo passed in.
        /// </summary>
        AttributeInfo IAttributeHandler.CreateAttribute(RepId repId, AttributeInfo attrInfo)
        {
            CreateAttributeMessage request = new CreateAttributeMessage();
            request.RepId = repId;
            request.AttributeInfo = attrInfo;
            AttributeInfoResponseMessage response = new AttributeInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateAttribute, request, response);
            return response.AttributeInfo;
        }

        /// <summary>
        /// Operations with nothing to return pass a VoidMessage, so a call only reports failure
        /// through what Invoke throws.
        /// </summary>
        void IAttributeHandler.DeleteAttribute(RepId repId, long attributeId)
        {
            DeleteAttributeMessage request = new DeleteAttributeMessage();
            request.RepId = repId;
            request.AttributeId = attributeId;
            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.DeleteAttribute, request, response);
        }

        void IAttributeHandler.DeleteAttributeFromObject(RepId repId, long objectId, long attributeId)
        {
            DeleteAttributeFromObjectMessage request = new DeleteAttributeFromObjectMessage();
            request.RepId = repId;
            request.ObjectId = objectId;
            request.AttributeId = attributeId;
            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.DeleteAttributeFromObject, request, response);
        }

        AttributeInfo IAttributeHandler.GetAttributeInfo(RepId repId, long attributeId)
        {
            GetAttributeInfoMessage request = new GetAttributeInfoMessage();
            request.RepId = repId;
            request.AttributeId = attributeId;
            AttributeInfoResponseMessage response = new AttributeInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetAttributeInfo, request, response);
            return response.AttributeInfo;
        }

        AttributeInfo IAttributeHandler.GetAttributeInfoByName(RepId repId, string attributeName)
        {
            GetAttributeInfoByNameMessage request = new GetAttributeInfoByNameMessage();
            request.RepId = repId;
            request.AttributeName = attributeName;
            AttributeInfoResponseMessage response = new AttributeInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetAttributeInfoByName, request, response);
            return response.AttributeInfo;
        }

        /// <summary>
        /// This overload takes untyped ids and returns the list as a non-generic IList.
        /// </summary>
        IList IAttributeHandler.GetAttributeRealizationForObjects(RepId repId, IList objIds)
        {
            GetAttributeRealizationForObjectsMessage request = new GetAttributeRealizationForObjectsMessage();
            request.RepId = repId;
            request.ObjectIds = objIds;
            AttributeRealizationInfoListResponseMessage response = new AttributeRealizationInfoListResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetAttributeRealizationForObjects, request, response);
            // The response list is cast to the non-generic IList that this interface member
            // returns.
            return (IList)response.AttrRealizationList;
        }

        /// <summary>
        /// Same response type as the overload above, but the request names the attribute and
        /// carries typed ids, and the list is returned as typed.
        /// </summary>
        IList<AttributeRealizationInfo> IAttributeHandler.
            GetAttributeRealizationForObjects(RepId repId, string attribute,
            IList<long> objIds)
        {
            GetAttributeRealizationForObjectsByAttNameMessage request = new GetAttributeRealizationForObjectsByAttNameMessage();
            request.RepId = repId;
            request.Attribute = attribute;
            request.ObjectIds = objIds;
            AttributeRealizationInfoListResponseMessage response = new AttributeRealizationInfoListResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetAttributeRealizationForObjectsByAttName, request, response);
            return response.AttrRealizationList;
        }

        /// <summary>
        /// Looks up realizations by attribute name and a list of values rather than by object ids.
        /// </summary>
        IList<AttributeRealizationInfo> IAttributeHandler.
        GetAttributeRealizationForValues(RepId repId, string attribute, IList<string> values)
        {
            GetAttributeRealizationForValuesMessage request = new GetAttributeRealizationForValuesMessage();
            request.RepId = repId;
            request.Attribute = attribute;
            request.Values = values;
            AttributeRealizationInfoListResponseMessage response = new AttributeRealizationInfoListResponseMessage();
            mInvokeMethod.Invoke(mServer,
                PlasticMethods.GetAttributeRealizationForValues, request, response);
            return response.AttrRealizationList;
        }

        IList IAttributeHandler.GetValuesForAttribute(RepId repId, string attributeName)
        {
            GetValuesForAttributeMessage request = new GetValuesForAttributeMessage();
            request.RepId = repId;
            request.AttributeName = attributeName;
            ValuesForAttributeResponseMessage response = new ValuesForAttributeResponseMessage();
            // The values come back in a response of their own type, separate from the realization
            // list.
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetValuesForAttribute, request, response);
            return response.AttributeValues;
        }

        void IAttributeHandler.RenameAttribute(RepId repId, long attributeId, string newName)
        {
            RenameAttributeMessage request = new RenameAttributeMessage();
            request.RepId = repId;
            request.AttributeId = attributeId;
            request.NewName = newName;
            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.RenameAttribute, request, response);
        }

        /// <summary>
        /// Exposes the invoker so other code can reach the transport this proxy uses.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
