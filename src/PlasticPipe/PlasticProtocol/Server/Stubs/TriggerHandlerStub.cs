/*
 * Dispatches trigger requests on the server. Handles accepts methods within the range from
 * CreateTrigger to ExecuteAfterTrigger, and ProcessMessage routes each one to a private method.
 * Each such method deserializes the matching request from the reader, calls finished.Notify,
 * invokes the ITriggerHandler given to the constructor, and wraps any result in a response
 * message. Calls that return data copy the request's version into the response; the others return
 * a new VoidMessage. The stub holds no state other than the handler and the method range.
 */
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

using Codice.CM.Common.Serialization;
using Codice.Utils;
using Codice.CM.Interfaces;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    internal class TriggerHandlerStub : IStub
    {
        internal TriggerHandlerStub(ITriggerHandler handler)
        {
            mTriggerHandler = handler;
            mMethodRange = new MethodRange();

            // Handles tests membership through MethodRange.Contains against these two bounds. A
            // method it accepts that has no case in the switch gets null from ProcessMessage.
            mMethodRange.Begin = PlasticMethods.CreateTrigger;
            mMethodRange.End = PlasticMethods.ExecuteAfterTrigger; 
        }

        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains (method);
        }

        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.CreateTrigger:
                    return CreateTrigger(reader, finished);
                case PlasticMethods.DeleteTrigger:
                    return DeleteTrigger(reader, finished);
                case PlasticMethods.UpdateTrigger:
                    return UpdateTrigger(reader, finished);
                case PlasticMethods.GetTrigger:
                    return GetTrigger(reader, finished);
                case PlasticMethods.GetTriggerList:
                    return GetTriggerList(reader, finished);
                case PlasticMethods.GetFullTriggerList:
                    return GetFullTriggerList(reader, finished);
                case PlasticMethods.ExecuteAfterTrigger:
                    return ExecuteAfterTrigger(reader, finished);
                default:
                    // Null is the result for any method without a case, including any accepted by
                    // Handles but not listed above.
                    return null;
            }
        }

        INetworkMessage CreateTrigger(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateTriggerMessage msg = new CreateTriggerMessage();
            msg.Deserialize(reader);

            // Notify runs once the request is fully read and before the handler is called; the
            // reader is not used after this point, so any extra reads must come before it.
            finished.Notify();

            Codice.CM.Common.TriggerInfo result =
                mTriggerHandler.CreateTrigger(msg.Trigger);

            TriggerInfoResponseMessage response =
                new TriggerInfoResponseMessage();

            // The response echoes the request's version so both sides encode the reply with the
            // same version byte.
            response.Version = msg.Version;
            response.Trigger = result;

            return response;
        }

        INetworkMessage DeleteTrigger(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteTriggerMessage msg = new DeleteTriggerMessage();
            msg.Deserialize(reader);

            finished.Notify();

            mTriggerHandler.DeleteTrigger(msg.Trigger);

            // The VoidMessage keeps its default version of 0 whatever version the request carried.
            return new VoidMessage();
        }

        INetworkMessage UpdateTrigger(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UpdateTriggerMessage msg = new UpdateTriggerMessage();
            msg.Deserialize(reader);

            finished.Notify();

            mTriggerHandler.UpdateTrigger(msg.Trigger);

            return new VoidMessage();
        }

        INetworkMessage GetTrigger(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetTriggerMessage msg = new GetTriggerMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The trigger is located by type, subtype and position, all taken from the request.
            Codice.CM.Common.TriggerInfo result =
                mTriggerHandler.GetTrigger(
                    msg.TriggerType, msg.TriggerSubtype, msg.Position);

            TriggerInfoResponseMessage response =
                new TriggerInfoResponseMessage();

            response.Version = msg.Version;
            response.Trigger = result;

            return response;
        }

        INetworkMessage GetTriggerList(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetTriggerListMessage msg = new GetTriggerListMessage();
            msg.Deserialize(reader);

            finished.Notify();

            Codice.CM.Common.TriggerInfo[] triggers =
                mTriggerHandler.GetTriggerList(
                    msg.TriggerType, msg.TriggerSubtype);

            TriggerInfoArrayResponseMessage response =
                new TriggerInfoArrayResponseMessage();

            // The handler's array is passed through as it is; the response message serializes it.
            response.TriggerArray = triggers;
            response.Version = msg.Version;

            return response;
        }

        INetworkMessage GetFullTriggerList(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetFullTriggerListMessage msg = new GetFullTriggerListMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Takes no request parameters beyond the version; the message is still deserialized so
            // the stream is consumed before Notify.
            Codice.CM.Common.TriggerInfo[] triggers =
                    mTriggerHandler.GetFullTriggerList();

            TriggerInfoArrayResponseMessage response =
                new TriggerInfoArrayResponseMessage();

            response.TriggerArray = triggers;
            response.Version = msg.Version;

            return response;
        }

        INetworkMessage ExecuteAfterTrigger(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ExecuteAfterTriggerMessage msg = new ExecuteAfterTriggerMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Only the GUID from the request reaches the handler.
            mTriggerHandler.ExecuteAfterTrigger(msg.GUID);

            return new VoidMessage();
        }

        ITriggerHandler mTriggerHandler;

        MethodRange mMethodRange;
    }
}
