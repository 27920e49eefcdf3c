using System.Collections.Generic;

namespace draratec.Services
{
    /// <summary>
    /// Analytics events, implemented by each platform head and got through DependencyService.
    /// </summary>
    public interface IFirebaseAnalyticsService
    {
        void LogEvent(string eventId);

        void LogEvent(string eventId, IDictionary<string, string> parameters);

        void LogEvent(string eventId, string paramName, string value);
    }
}
