using SocketIOClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace draratec.Services
{
    public class SocketService
    {
        /// <summary>
        /// Server path for the handshake; the namespace is appended to the URL separately.
        /// </summary>
        private const string PATH = "/socket";
        private const string NAMESPACE = "/auth";

        // Events
        public delegate void OnMessageEventHandler(object sender, string e);
        public event OnMessageEventHandler OnMessageHandler;


        // Socket Client
        public SocketIO socket;

        // User Token
        public string token;


        /* --------------------- Public methods -------------------------- */

        // Create the Websocket that will connect to server at backendUrl
        public SocketService(string token)
        {
            // Assigns token
            this.token = token;

            // Initiates a Websocket at given URL
            this.socket = new SocketIO(Constants.BACKEND_URL + NAMESPACE, new SocketIOOptions
            {
                Reconnection = true,                    /* Option to allow reconnect to socket */
                Path = PATH,                            /* Path to talk to server */
                Query = new Dictionary<string, string>
                    {
                        { "token", token },       /* Token to send back to socket so identity can be verified */
                    }

            });

            /* --------------------- Socket Bindings -------------------------- */
            // Listening on "message" event from server
            socket.On("message", (response) =>
            {
                // Reads the first argument as a string; a non-string payload fails here.
                String message = response.GetValue<string>();
                OnMessage(message);
            });
        }

        protected virtual void OnMessage(string message)
        {
            OnMessageHandler?.Invoke(this, message);
        }

        // Set token to use on all socket events
        public void SetToken(string token)
        {
            Dictionary<string, string> query = new Dictionary<string, string>
            {
                { "token", token },
            };

            this.socket.Options.Query = query;

            Settings.SocketToken = token;
        }

        // Get Token
        public string GetToken()
        {
            string tokenKeyValue = "";
            // On a missing key the out parameter is set to null, overwriting the empty default.
            this.socket.Options.Query.ToDictionary(x => x.Key, x => x.Value).TryGetValue("token", out tokenKeyValue);
            return tokenKeyValue;
        }

        // Reset token to default
        public void ResetToken()
        {
            // Restores the token given to the constructor, not a fixed default as the chat service
            // uses.
            Dictionary<string, string> query = new Dictionary<string, string>
            {
                { "token", this.token },
            };

            socket.Options.Query = query;
        }

        /* ----------------------- Socket.io methods ------------------------- */
        /* ----Client will send these messages to communicate with Server----- */

        // Makes connection to socket with token given
        public void Connect()
        {
            // Not awaited, so the method returns before the connection is made and connect
            // failures go unobserved.
            socket.ConnectAsync();
        }

        // Get the user id for the Chat
        public string GetUserId()
        {
            return socket.Id;
        }

        // Send message
        public async void EmitMessage(object message)
        {
            // Any send failure is swallowed, since an exception escaping an async void method
            // could not be caught by the caller.
            try
            {
                await socket.EmitAsync("message", JsonSerializer.Serialize(message));
            }
            catch
            {
            }
        }

        // Break connection to socket
        public async void Disconnect()
        {
            await socket.DisconnectAsync();
        }

        // Check connection to socket
        public bool Connected()
        {
            // Reflects the state at call time; it may still be false just after Connect returns.
            return socket.Connected;
        }
    }
}
