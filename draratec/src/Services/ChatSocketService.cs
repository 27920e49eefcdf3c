/*
 * Binds the Socket.IO client owned by a SocketService to the chat namespace and raises that
 * client's incoming messages, connects and disconnects as this class's own events. The constructor
 * takes the shared client, points its server address at the backend plus "/chat", and then binds
 * the handlers. Each handler calls a protected virtual On* method that raises the matching event.
 * The token is kept in the client's query options, and SetToken also copies it into
 * Settings.SocketToken.
 */
using draratec.Models;
using SocketIOClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace draratec.Services
{
    public class ChatSocketService
    {
        /// <summary>
        /// Same value as the initial Settings.SocketToken; ResetToken puts it back in the query but
        /// leaves Settings.SocketToken unchanged.
        /// </summary>
        private const string DEFAULT_TOKEN = "request";
        private const string NAMESPACE = "/chat";

        // Events
        public delegate void OnMessageEventHandler(object sender, string e);
        public event OnMessageEventHandler OnMessageHandler;
        public delegate void OnConnectedEventHandler(object sender, EventArgs e);
        public event OnConnectedEventHandler OnConnectedHandler;
        public delegate void OnDisconnectedEventHandler(object sender, string e);
        public event OnDisconnectedEventHandler OnDisconnectedHandler;

        // Socket Client
        private SocketIO socket;

        /* --------------------- Public methods -------------------------- */
        public ChatSocketService(SocketService socketService)
        {
            // The client object is shared with the SocketService, so the address change below and
            // these bindings apply to the client that service holds as well.
            this.socket = socketService.socket;

            // Options
            this.socket.ServerUri = new Uri(Constants.BACKEND_URL + NAMESPACE);

            /* --------------------- Socket Bindings -------------------------- */
            // Message
            socket.On("message", (response) =>
            {
                // The server's payload is read as a string and passed on unparsed.
                String message = response.GetValue<string>();
                OnMessage(message);
            });

            // Socket Connected
            this.socket.OnConnected += (sender, e) =>
            {
                OnConnected(e);
            };

            // Socket Disconnected
            this.socket.OnDisconnected += (sender, e) =>
            {
                OnDisconnected(e);
            };
        }

        protected virtual void OnMessage(string message)
        {
            OnMessageHandler?.Invoke(this, message);
        }

        protected virtual void OnConnected(EventArgs e)
        {
            OnConnectedHandler?.Invoke(this, e);
        }

        protected virtual void OnDisconnected(string e)
        {
            OnDisconnectedHandler?.Invoke(this, e);
        }

        // Set token to use on all socket events
        public void SetToken(string token)
        {
            Dictionary<string, string> query = new Dictionary<string, string>
            {
                { "token", token },
            };

            socket.Options.Query = query;

            Settings.SocketToken = token;
        }

        // Get Token
        public string GetToken()
        {
            var tokenKeyValue = "";
            // TryGetValue sets the out value to null when no "token" key exists, so in that case
            // the method returns null rather than the empty string.
            socket.Options.Query.ToDictionary(x => x.Key, x => x.Value).TryGetValue("token", out tokenKeyValue);
            return tokenKeyValue;
        }

        // Reset token to default
        public void ResetToken()
        {
            Dictionary<string, string> query = new Dictionary<string, string>
            {
                { "token", DEFAULT_TOKEN },
            };

            socket.Options.Query = query;
        }

        /* ----------------------- Socket.io methods ------------------------- */
        /* ----Client will send these messages to communicate with Server----- */

        // Makes connection to socket with token given
        public async Task Connect()
        {
            await socket.ConnectAsync();
        }

        // Get the user id for the Chat
        public string GetUserId()
        {
            return socket.Id;
        }

        // Send message
        public void EmitMessage(Message message)
        {
            // Serializing with the runtime type keeps the properties of any subclass of Message in
            // the JSON; the send task is not awaited, so the call returns before the send
            // completes.
            socket.EmitAsync("message", JsonSerializer.Serialize(message, message.GetType()));
        }

        // Break connection to socket
        public async void Disconnect()
        {
            await socket.DisconnectAsync();
        }
    }
}
