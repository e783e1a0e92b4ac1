/*
 * Handles one WebSocket session for a plug or trigger client. Every session must start with a
 * login. After that, a client can register, in which case ClientsRegistry records it under the
 * session ID, and it can answer server requests, which are handed to RequestResponse by request
 * id. When the session closes, the registry entry is removed and ClientProcessRestarter is asked
 * to check the client's process. Protocol violations close the session with a status code and a
 * reason.
 */
using System;

using WebSocketSharp;
using WebSocketSharp.Server;

namespace Codice.CM.Server.WebSockets
{
    public class PlugWebSocketBehavior : WebSocketBehavior
    {
        internal PlugWebSocketBehavior(
            AuthenticateClient authenticate,
            ClientsRegistry registry,
            ClientProcessRestarter clientProcessRestarter,
            RequestResponse requestResponse)
        {
            mAuthenticateClient = authenticate;
            mClientsRegistry = registry;
            mClientProcessRestarter = clientProcessRestarter;
            mRequestResponse = requestResponse;

            // IgnoreExtensions makes WebSocketSharp ignore the extensions header offered by the
            // client, so no extension such as compression is negotiated.
            IgnoreExtensions = true;
        }

        protected override void OnOpen()
        {
            // Routes WebSocketSharp's own log output to WebSocketLog, which writes everything at
            // debug level.
            Log.Output = WebSocketLog.Log;
        }

        protected override void OnClose(CloseEventArgs e)
        {
            string stoppedClient;

            // A session is looked up as a plug first, and as a trigger only if that fails. A
            // session that never registered matches neither, and nothing else happens.
            if (mClientsRegistry.TryUnregisterPlug(
                ID, out stoppedClient))
            {
                mClientProcessRestarter.TryEnsurePlugIsStillRunning(stoppedClient);
                return;
            }

            if (mClientsRegistry.TryUnregisterTrigger(
                ID, out stoppedClient))
            {
                mClientProcessRestarter.TryEnsureClientIsStillRunning(stoppedClient);
            }
        }

        protected override void OnError(ErrorEventArgs e)
        {
            Log.Debug("Error: " + e.Message);
            if (e.Exception == null)
                return;

            Log.Debug("Exception message: " + e.Exception.Message);
            Log.Debug("StackTrace: " + e.Exception.StackTrace);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            MessageActionType actionType = Messages.GetActionTypeFromMessage(e.Data);

            // Any message other than a login, sent before a successful login, ends the session
            // with a protocol error.
            if (!mbIsAuthenticated && actionType != MessageActionType.Login)
            {
                Sessions.CloseSession(
                    ID, CloseStatusCode.ProtocolError,
                    "first message must be a login message.");
                return;
            }

            switch (actionType)
            {
                case MessageActionType.Login:
                    // A second login after a successful one returns true without authenticating
                    // again.
                    if (Authenticate(e.Data))
                        return;

                    Sessions.CloseSession(
                        ID, CloseStatusCode.ProtocolError,
                        "authentication failed.");
                    return;

                case MessageActionType.Register:
                    string errorMessage;

                    // A failed registration closes the session, with the reason as the close text.
                    if (Register(e.Data, mClientsRegistry, out errorMessage))
                        return;

                    Sessions.CloseSession(
                        ID, CloseStatusCode.InvalidData,
                        errorMessage);
                    return;

                case MessageActionType.Error:
                    Sessions.CloseSession(
                        ID, CloseStatusCode.ProtocolError,
                        "unknown action message.");
                    return;

                // A response completes the waiting request whose id it carries. Any other action
                // type falls through and is ignored.
                case MessageActionType.Response:
                    mRequestResponse.FinalizeRequest(
                        Messages.GetRequestId(e.Data),
                        e.Data);
                    return;
            }
        }

        private bool Authenticate(string message)
        {
            if (mbIsAuthenticated)
                return true;

            AuthenticateClient.Data data = AuthenticateClient.ParseMessage(message);
            mbIsAuthenticated = mAuthenticateClient.Authenticate(data);

            return mbIsAuthenticated;
        }

        private bool Register(string message, ClientsRegistry registry, out string errorMessage)
        {
            RegisterClient.Data data = RegisterClient.ParseMessage(message);

            if (!RegisterClient.IsValidMessage(data))
            {
                errorMessage = "register message is not valid.";
                return false;
            }

            if (data.Type != ClientType.Trigger)
            {
                // Non-trigger clients must be unique per type and name, while triggers may share a
                // name.
                if (registry.GetClientsByTypeAndName(data.Type, data.Name).Count > 0)
                {
                    errorMessage = string.Format(
                        "there is a plug already registered with the same name " +
                        "'{0}' and the same type '{1}'", data.Name, data.Type);
                    return false;
                }
            }

            mbIsRegistered = true;
            if (data.Type == ClientType.Trigger)
            {
                // Triggers are registered with their event list, and other clients only by type
                // and name.
                registry.RegisterTrigger(ID, data.Name, data.EventList);
            }
            else
            {
                registry.RegisterPlug(ID, data.Type, data.Name);
            }
            errorMessage = string.Empty;

            return true;
        }

        /// <summary>
        /// These are volatile so that a write made while handling one event is seen when a later
        /// event runs on another thread.
        /// </summary>
        volatile bool mbIsAuthenticated;
        volatile bool mbIsRegistered;

        readonly AuthenticateClient mAuthenticateClient;
        readonly ClientsRegistry mClientsRegistry;
        readonly ClientProcessRestarter mClientProcessRestarter;
        readonly RequestResponse mRequestResponse;
    }
}
