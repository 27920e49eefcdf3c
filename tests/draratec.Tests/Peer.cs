/*
 * Stands up a second socket.io client against the same server as the app, with the fixed token
 * "peer", so a test can act as another device by sending JSON messages and polling for the ones it
 * gets back. Connect copies the server URI from App.Socket's own socket, so the app must have
 * created its socket first. Incoming "message" payloads are parsed and queued in arrival order,
 * and WaitFor scans that queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using SocketIOClient;

namespace draratec.Tests
{
    /// <summary>
    /// A plain socket.io client in the app's namespace, playing the TV screen or the other phone.
    /// </summary>
    public sealed class Peer : IAsyncDisposable
    {
        readonly SocketIO socket;
        public readonly ConcurrentQueue<JsonElement> Received = new ConcurrentQueue<JsonElement>();

        Peer(string url)
        {
            socket = new SocketIO(url, new SocketIOOptions { Path = "/socket", Query = new Dictionary<string, string> { { "token", "peer" } } });
            // Each "message" event carries a JSON string, which is parsed here and its root
            // element queued; a payload that is not JSON would throw inside this handler.
            socket.On("message", response => Received.Enqueue(JsonDocument.Parse(response.GetValue<string>()).RootElement));
        }

        public static async Task<Peer> Connect()
        {
            var peer = new Peer(App.Socket.socket.ServerUri.ToString());
            await peer.socket.ConnectAsync();
            return peer;
        }

        public Task Send(object message) => socket.EmitAsync("message", JsonSerializer.Serialize(message));

        /// <summary>
        /// Polls the queue every 50 ms until the deadline. Matches are not removed, so one message
        /// can satisfy several waits; since skips earlier ones, e.g. since = 2 with three queued
        /// messages checks only the third.
        /// </summary>
        public async Task<JsonElement> WaitFor(string typeName, Func<JsonElement, bool> match = null, int seconds = 20, int since = 0)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                foreach (var message in Received.Skip(since).ToArray())
                    if (message.GetProperty("typeName").GetString() == typeName && (match == null || match(message)))
                        return message;
                await Task.Delay(50);
            }
            throw new TimeoutException("no " + typeName + " in " + seconds + " s");
        }

        public async ValueTask DisposeAsync()
        {
            await socket.DisconnectAsync();
            socket.Dispose();
        }
    }
}
