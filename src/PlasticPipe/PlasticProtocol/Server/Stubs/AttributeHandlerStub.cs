/*
 * Serves attribute requests on the server side. ProcessMessage sends each protocol method to a
 * private method. That method deserializes the matching request message from the binary reader,
 * calls Notify on the finished callback, and passes the request fields to the wrapped
 * IAttributeHandler. Operations that return nothing answer with a VoidMessage. Lookups wrap their
 * result in an AttributeInfoResponseMessage, an AttributeRealizationInfoListResponseMessage or a
 * ValuesForAttributeResponseMessage. No method here reads from the reader after Notify. Exceptions
 * from deserialization or from the handler are not caught here and reach the caller of
 * ProcessMessage.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Keeps one IAttributeHandler and the range of methods it answers; there is no per-request
    /// state, since every call builds its own message objects.
    /// </summary>
    internal class AttributeHandlerStub : IStub
    {
        /// <summary>
        /// The range's ends are the first and last cases of the switch in ProcessMessage.
        /// </summary>
        internal AttributeHandlerStub(IAttributeHandler handler)
        {
            mAttributeHandler = handler;

            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CreateAttribute;
            mMethodRange.End = PlasticMethods.GetValuesForAttribute;
        }

        public bool Handles(PlasticMethods method)
        {
            // Handles answers through the range, not through the switch below.
            return mMethodRange.Contains(method);
        }

        public INetworkMessage ProcessMessage(
            PlasticMethods method, PlasticBinaryReader reader, IStubReadFinished finished)
        {
            switch(method)
            {
                case PlasticMethods.CreateAttribute:
                    return CreateAttribute(reader, finished);
                case PlasticMethods.DeleteAttribute:
                    return DeleteAttribute(reader, finished);
                case PlasticMethods.RenameAttribute:
                    return RenameAttribute(reader, finished);
                case PlasticMethods.AddAttributesToObjects:
                    return AddAttributesToObjects(reader, finished);
                case PlasticMethods.DeleteAttributeFromObject:
                    return DeleteAttributeFromObject(reader, finished);
                case PlasticMethods.GetAttributeInfo:
                    return GetAttributeInfo(reader, finished);
                case PlasticMethods.GetAttributeInfoByName:
                    return GetAttributeInfoByName(reader, finished);
                case PlasticMethods.GetAttributeRealizationForObjects:
                    return GetAttributeRealizationForObjects(reader, finished);
                case PlasticMethods.GetAttributeRealizationForObjectsByAttName:
                    return GetAttributeRealizationForObjectsByAttName(reader, finished);
                case PlasticMethods.GetAttributeRealizationForValues:
                    return GetAttributeRealizationForValues(reader, finished);
                case PlasticMethods.GetValuesForAttribute:
                    return GetValuesForAttribute(reader, finished);
            }

            // Reached for a method that has no case above, including one that Handles accepted
            // through the range; the caller then gets null instead of a response.
            return null;
        }

        INetworkMessage CreateAttribute(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateAttributeMessage message = new CreateAttributeMessage();
            // Deserialize consumes the request body from the reader; the fields it fills are all
            // the handler call needs.
            message.Deserialize(reader);

            // Notify comes after the request is fully read and before the handler runs; every
            // method in this stub keeps that order.
            finished.Notify();

            // The response carries the AttributeInfo returned by the handler, not the one the
            // client sent.
            AttributeInfo attributeInfo = mAttributeHandler.CreateAttribute(
                message.RepId,
                message.AttributeInfo);

            AttributeInfoResponseMessage response = new AttributeInfoResponseMessage();
            response.AttributeInfo = attributeInfo;
            return response;
        }

        INetworkMessage DeleteAttribute(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteAttributeMessage message = new DeleteAttributeMessage();
            message.Deserialize(reader);

            finished.Notify();

            mAttributeHandler.DeleteAttribute(
                message.RepId,
                message.AttributeId);

            // The handler returns nothing, so an empty VoidMessage is the reply; reaching this
            // line means the handler returned without throwing.
            return new VoidMessage();
        }

        INetworkMessage RenameAttribute(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RenameAttributeMessage message = new RenameAttributeMessage();
            message.Deserialize(reader);

            finished.Notify();

            mAttributeHandler.RenameAttribute(
                message.RepId,
                message.AttributeId,
                message.NewName);

            return new VoidMessage();
        }

        INetworkMessage AddAttributesToObjects(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            AddAttributesToObjectsMessage message = new AddAttributesToObjectsMessage();
            message.Deserialize(reader);

            finished.Notify();

            // A single attribute id goes with several object ids and values; both collections are
            // passed on as received, and pairing them up is left to the handler.
            mAttributeHandler.AddAttributesToObjects(
                message.RepId,
                message.AttributeId,
                message.ObjectIds,
                message.AttributeValues);

            return new VoidMessage();
        }

        INetworkMessage DeleteAttributeFromObject(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteAttributeFromObjectMessage message = new DeleteAttributeFromObjectMessage();
            message.Deserialize(reader);

            finished.Notify();

            // This call passes the object id before the attribute id, the reverse of the order
            // DeleteAttribute and AddAttributesToObjects use.
            mAttributeHandler.DeleteAttributeFromObject(
                message.RepId,
                message.ObjectId,
                message.AttributeId);

            return new VoidMessage();
        }

        INetworkMessage GetAttributeInfo(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAttributeInfoMessage message = new GetAttributeInfoMessage();
            message.Deserialize(reader);

            finished.Notify();

            // Looks up by numeric id; GetAttributeInfoByName below does the same lookup by name
            // and builds the same response type.
            AttributeInfo attrInfo = mAttributeHandler.GetAttributeInfo(
                message.RepId,
                message.AttributeId);

            AttributeInfoResponseMessage response = new AttributeInfoResponseMessage();
            response.AttributeInfo = attrInfo;
            return response;
        }

        INetworkMessage GetAttributeInfoByName(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAttributeInfoByNameMessage message = new GetAttributeInfoByNameMessage();
            message.Deserialize(reader);

            finished.Notify();

            AttributeInfo attrInfo = mAttributeHandler.GetAttributeInfoByName(
                message.RepId,
                message.AttributeName);

            AttributeInfoResponseMessage response = new AttributeInfoResponseMessage();
            response.AttributeInfo = attrInfo;
            return response;
        }

        INetworkMessage GetAttributeRealizationForObjects(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAttributeRealizationForObjectsMessage message = new GetAttributeRealizationForObjectsMessage();
            message.Deserialize(reader);

            finished.Notify();

            // This handler overload returns a non-generic IList.
            IList attrRealizationList = mAttributeHandler.GetAttributeRealizationForObjects(
                message.RepId,
                message.ObjectIds);

            AttributeRealizationInfoListResponseMessage response = new AttributeRealizationInfoListResponseMessage();
            // The explicit cast needs the handler's list to be an actual
            // List<AttributeRealizationInfo>; any other IList throws InvalidCastException, while a
            // null list stays null.
            response.AttrRealizationList = (List<AttributeRealizationInfo>)attrRealizationList;
            return response;
        }

        INetworkMessage GetAttributeRealizationForObjectsByAttName(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAttributeRealizationForObjectsByAttNameMessage message = new GetAttributeRealizationForObjectsByAttNameMessage();
            message.Deserialize(reader);

            finished.Notify();

            // This overload also takes message.Attribute and returns a generic IList.
            IList<AttributeRealizationInfo> attrRealizationList = mAttributeHandler.GetAttributeRealizationForObjects(
                message.RepId,
                message.Attribute,
                message.ObjectIds);

            AttributeRealizationInfoListResponseMessage response = new AttributeRealizationInfoListResponseMessage();
            // With as, a list that is not a List<AttributeRealizationInfo> becomes null in the
            // response instead of throwing.
            response.AttrRealizationList = attrRealizationList as List<AttributeRealizationInfo>;
            return response;
        }

        INetworkMessage GetAttributeRealizationForValues(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAttributeRealizationForValuesMessage message = new GetAttributeRealizationForValuesMessage();
            message.Deserialize(reader);

            finished.Notify();

            // The handler gets attribute values here instead of object ids; the conversion below
            // behaves as in GetAttributeRealizationForObjectsByAttName.
            IList<AttributeRealizationInfo> attrRealizationList = mAttributeHandler.GetAttributeRealizationForValues(
                message.RepId,
                message.Attribute,
                message.Values);

            AttributeRealizationInfoListResponseMessage response = new AttributeRealizationInfoListResponseMessage();
            response.AttrRealizationList = attrRealizationList as List<AttributeRealizationInfo>;
            return response;
        }

        INetworkMessage GetValuesForAttribute(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetValuesForAttributeMessage message = new GetValuesForAttributeMessage();
            message.Deserialize(reader);

            finished.Notify();

            // The untyped IList of values goes into the response without conversion.
            IList attributeValues = mAttributeHandler.GetValuesForAttribute(
                message.RepId,
                message.AttributeName);

            ValuesForAttributeResponseMessage response = new ValuesForAttributeResponseMessage();
            response.AttributeValues = attributeValues;
            return response;
        }

        /// <summary>
        /// Set once in the constructor and read only by Handles.
        /// </summary>
        MethodRange mMethodRange;

        /// <summary>
        /// Every request method forwards to this handler; it is set only in the constructor.
        /// </summary>
        IAttributeHandler mAttributeHandler;
    }
}
