/*
 * Implements the trigger handler interface by forwarding each call to a server. Each method fills
 * a request message from its arguments and creates the matching empty response. It hands both,
 * with the server and a method identifier, to the shared invoker, then reads its result from the
 * response after the call returns. Create, get and list calls return trigger data, while delete,
 * update and execute return nothing.
 */
using System;

using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public class TriggerHandlerProxy : ITriggerHandler, IPlasticProtocolProxy
    {
        public TriggerHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// Returns the trigger from the response rather than the argument, so callers get whatever
        /// the server sends back.
        /// </summary>
        Codice.CM.Common.TriggerInfo ITriggerHandler.CreateTrigger(
            Codice.CM.Common.TriggerInfo trigger)
        {
            CreateTriggerMessage request = new CreateTriggerMessage();
            request.Trigger = trigger;

            TriggerInfoResponseMessage response = new TriggerInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateTrigger, request, response);

            return response.Trigger;
        }

        void ITriggerHandler.DeleteTrigger(Codice.CM.Common.TriggerInfo trigger)
        {
            DeleteTriggerMessage request = new DeleteTriggerMessage();
            request.Trigger = trigger;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeleteTrigger, request, response);
        }

        /// <summary>
        /// Only the GUID is sent, and the reply is empty.
        /// </summary>
        void ITriggerHandler.ExecuteAfterTrigger(Guid trId)
        {
            ExecuteAfterTriggerMessage request = new ExecuteAfterTriggerMessage();
            request.GUID = trId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ExecuteAfterTrigger, request, response);
        }

        /// <summary>
        /// The full list needs no input, so an empty VoidMessage is the request.
        /// </summary>
        Codice.CM.Common.TriggerInfo[] ITriggerHandler.GetFullTriggerList()
        {
            VoidMessage request = new VoidMessage();

            TriggerInfoArrayResponseMessage response = new TriggerInfoArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetFullTriggerList, request, response);

            return response.TriggerArray;
        }

        /// <summary>
        /// One trigger is named by type, event subtype and position. GetTriggerList sends the same
        /// type and subtype without a position and gets an array back.
        /// </summary>
        Codice.CM.Common.TriggerInfo ITriggerHandler.GetTrigger(
            Codice.CM.Common.EnumTriggerType type,
            Codice.CM.Common.EnumTriggerEventType subtype,
            int position)
        {
            GetTriggerMessage request = new GetTriggerMessage();
            request.TriggerType = type;
            request.TriggerSubtype = subtype;
            request.Position = position;

            TriggerInfoResponseMessage response = new TriggerInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetTrigger, request, response);

            return response.Trigger;
        }

        Codice.CM.Common.TriggerInfo[] ITriggerHandler.GetTriggerList(
            Codice.CM.Common.EnumTriggerType type,
            Codice.CM.Common.EnumTriggerEventType subtype)
        {
            GetTriggerListMessage request = new GetTriggerListMessage();
            request.TriggerType = type;
            request.TriggerSubtype = subtype;

            TriggerInfoArrayResponseMessage response = new TriggerInfoArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetTriggerList, request, response);

            return response.TriggerArray;
        }

        /// <summary>
        /// Sends the whole trigger object, and no updated copy comes back.
        /// </summary>
        void ITriggerHandler.UpdateTrigger(Codice.CM.Common.TriggerInfo trigger)
        {
            UpdateTriggerMessage request = new UpdateTriggerMessage();
            request.Trigger = trigger;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UpdateTrigger, request, response);
        }

        /// <summary>
        /// Hands back the invoker given to the constructor.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        private PlasticServer mServer;
        private IInvokeMethod mInvokeMethod;
    }
}
