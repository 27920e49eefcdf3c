// Stand-in for Microsoft.AppCenter, Microsoft.AppCenter.Analytics and Microsoft.AppCenter.Crashes,
// an outside analytics service that is not on these machines: Start prints and records what was
// asked and calls no network.
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        /// <summary>
        /// One line per Start call: the secret and the services' names.
        /// </summary>
        public static readonly ConcurrentQueue<string> Started = new ConcurrentQueue<string>();

        public static void Start(string appSecret, params Type[] services)
        {
            string line = "[appcenter] start " + appSecret + " " + string.Join(",", services.Select(s => s.Name));
            Console.WriteLine(line);
            Started.Enqueue(line);
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
    }
}
