// Stand-in for the device features of Xamarin.Essentials (no phone here): only the members the app
// calls, with the package's signatures. Preferences live in memory; the accelerometer takes its
// readings from Accelerometer.Feed; haptics (none while HapticFeedback.IsSupported is false),
// vibration, e-mail, browser, launcher and share print and record what was asked.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// What the app asked of the device, one line each, in order.
    /// </summary>
    public static class DeviceRequests
    {
        public static readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();

        internal static Task Record(string line)
        {
            Console.WriteLine(line);
            Log.Enqueue(line);
            return Task.CompletedTask;
        }
    }

    public static class Preferences
    {
        static readonly ConcurrentDictionary<string, object> values = new ConcurrentDictionary<string, object>();

        static T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out object value) && value is T stored ? stored : defaultValue;

        static void Set<T>(string key, T value)
        {
            if (value == null)
                values.TryRemove(key, out _);
            else
                values[key] = value;
        }

        public static string Get(string key, string defaultValue) => Get<string>(key, defaultValue);
        public static bool Get(string key, bool defaultValue) => Get<bool>(key, defaultValue);
        public static int Get(string key, int defaultValue) => Get<int>(key, defaultValue);
        public static DateTime Get(string key, DateTime defaultValue) => Get<DateTime>(key, defaultValue);

        public static void Set(string key, string value) => Set<string>(key, value);
        public static void Set(string key, bool value) => Set<bool>(key, value);
        public static void Set(string key, int value) => Set<int>(key, value);
        public static void Set(string key, DateTime value) => Set<DateTime>(key, value);
    }

    public enum SensorSpeed
    {
        Default,
        UI,
        Game,
        Fastest
    }

    public readonly struct AccelerometerData
    {
        public AccelerometerData(double x, double y, double z)
        {
            Acceleration = new Vector3((float)x, (float)y, (float)z);
        }

        public Vector3 Acceleration { get; }
    }

    public class AccelerometerChangedEventArgs : EventArgs
    {
        public AccelerometerChangedEventArgs(AccelerometerData reading) => Reading = reading;

        public AccelerometerData Reading { get; }
    }

    public static class Accelerometer
    {
        public static event EventHandler<AccelerometerChangedEventArgs> ReadingChanged;

        public static bool IsMonitoring { get; private set; }

        /// <summary>
        /// Calling Start while already monitoring only records another line here, unlike
        /// Xamarin.Essentials, which throws InvalidOperationException when the accelerometer has
        /// already been started.
        /// </summary>
        public static void Start(SensorSpeed sensorSpeed)
        {
            IsMonitoring = true;
            DeviceRequests.Record("[accelerometer] start " + sensorSpeed);
        }

        public static void Stop()
        {
            IsMonitoring = false;
            DeviceRequests.Record("[accelerometer] stop");
        }

        /// <summary>
        /// Feeds one reading in g, as the sensor would; it reaches the handlers only while
        /// monitoring.
        /// </summary>
        public static void Feed(double x, double y, double z)
        {
            if (IsMonitoring)
                ReadingChanged?.Invoke(null, new AccelerometerChangedEventArgs(new AccelerometerData(x, y, z)));
        }
    }

    public enum HapticFeedbackType
    {
        Click,
        LongPress
    }

    public static class HapticFeedback
    {
        /// <summary>
        /// False stands for a device without haptic feedback, where Perform throws as the package
        /// does there.
        /// </summary>
        public static bool IsSupported { get; set; } = true;

        public static void Perform(HapticFeedbackType type = HapticFeedbackType.Click)
        {
            if (!IsSupported)
                throw new FeatureNotSupportedException();
            DeviceRequests.Record("[haptic] " + type);
        }
    }

    public static class Vibration
    {
        public static void Vibrate() => DeviceRequests.Record("[vibration] vibrate");

        public static void Vibrate(TimeSpan duration) => DeviceRequests.Record("[vibration] vibrate " + duration);
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException()
        {
        }

        public FeatureNotSupportedException(string message) : base(message)
        {
        }

        public FeatureNotSupportedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }

        public List<string> To { get; set; }
    }

    public static class Email
    {
        public static Task ComposeAsync(EmailMessage message) =>
            DeviceRequests.Record("[email] to " + string.Join(",", message.To ?? new List<string>()) + " subject " + message.Subject);
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred,
        External
    }

    public static class Browser
    {
        /// <summary>
        /// The launch mode is ignored: only the URI is recorded, and no browser is opened, whereas
        /// Xamarin.Essentials opens the page in the system-preferred or external browser.
        /// </summary>
        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode) => DeviceRequests.Record("[browser] " + uri);
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri) => DeviceRequests.Record("[launcher] " + uri);
    }

    public abstract class ShareRequestBase
    {
        public string Title { get; set; }
    }

    public class ShareTextRequest : ShareRequestBase
    {
        public string Uri { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareTextRequest request) => DeviceRequests.Record("[share] " + request.Title + " " + request.Uri);
    }
}
