// Stand-in for the Android head's Firebase analytics service, an outside service that is not on
// these machines: prints and records each event with its parameters and calls no network.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using draratec.Services;

namespace draratec.Droid
{
    public class FirebaseAnalyticsService : IFirebaseAnalyticsService
    {
        /// <summary>
        /// "event" or "event key=value ...", in order.
        /// </summary>
        public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();

        public void LogEvent(string eventId) => LogEvent(eventId, new Dictionary<string, string>());

        public void LogEvent(string eventId, string paramName, string value) =>
            LogEvent(eventId, new Dictionary<string, string> { { paramName, value } });

        public void LogEvent(string eventId, IDictionary<string, string> parameters)
        {
            string line = string.Join(" ", new[] { eventId }.Concat(parameters.Select(p => p.Key + "=" + p.Value)));
            Console.WriteLine("[analytics] " + line);
            Events.Enqueue(line);
        }
    }
}
