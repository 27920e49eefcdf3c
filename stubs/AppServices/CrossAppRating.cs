// Stand-in for Plugin.XamarinAppRating, the store's in-app rating dialog, which is not on these
// machines: it reports itself supported, as on a phone, and prints and counts each request.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.XamarinAppRating
{
    public interface IAppRating
    {
        Task PerformInAppRateAsync();
    }

    public static class CrossAppRating
    {
        public static bool IsSupported => true;

        public static IAppRating Current { get; } = new AppRatingImplementation();
    }

    public class AppRatingImplementation : IAppRating
    {
        int requests;

        /// <summary>
        /// How many times the rating dialog was asked for.
        /// </summary>
        public int Requests => requests;

        public Task PerformInAppRateAsync()
        {
            Interlocked.Increment(ref requests);
            Console.WriteLine("[store] in-app rating dialog");
            return Task.CompletedTask;
        }
    }
}
