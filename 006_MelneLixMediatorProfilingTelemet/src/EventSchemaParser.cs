/*
 * Turns raw mediator event data into values the telemetry layer uses. It maps a numeric event id
 * to a fixed event name and says whether a payload of a given length is long enough for the longer
 * positional layout. It also parses payload strings into nullable numbers and booleans and builds
 * a session id from a process id and a start time. All members are static and stateless, and the
 * enum's numbers are the ids every switch casts to int.
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace MelneLix.Mediator.Profiling.Telemetry
{
    public static class EventSchemaParser
    {
        /// <summary>
        /// A known id (1 to 13) always wins and rawName is ignored. Any other id keeps the text
        /// before the first '/', so "Custom/Stop" gives "Custom", a name without '/' comes back
        /// unchanged, and null gives an empty string.
        /// </summary>
        public static string NormalizeEventName(string rawName, int eventId)
        {
            switch (eventId)
            {
                case (int)MediatorEventId.HandlerStart: return "HandlerStart";
                case (int)MediatorEventId.HandlerStop: return "HandlerStop";
                case (int)MediatorEventId.BehaviorStart: return "BehaviorStart";
                case (int)MediatorEventId.BehaviorStop: return "BehaviorStop";
                case (int)MediatorEventId.HandlerException: return "HandlerException";
                case (int)MediatorEventId.NotificationPublished: return "NotificationPublished";
                case (int)MediatorEventId.StreamCompleted: return "StreamCompleted";
                case (int)MediatorEventId.StreamStarted: return "StreamStarted";
                case (int)MediatorEventId.StreamBehaviorCompleted: return "StreamBehaviorCompleted";
                case (int)MediatorEventId.StreamProgress: return "StreamProgress";
                case (int)MediatorEventId.NotificationDispatchStarted: return "NotificationDispatchStarted";
                case (int)MediatorEventId.NotificationHandlerStart: return "NotificationHandlerStart";
                case (int)MediatorEventId.NotificationHandlerStop: return "NotificationHandlerStop";
            }

            var raw = rawName ?? string.Empty;
            var slash = raw.IndexOf('/');
            if (slash < 0) return raw;
            return raw.Substring(0, slash);
        }

        /// <summary>
        /// The mapper uses this to choose the longer positional layout. For example, HandlerStop
        /// with 5 values returns true and with 4 returns false. An id outside the enum always
        /// returns false.
        /// </summary>
        public static bool IsV2PayloadCount(int eventId, int count)
        {
            switch (eventId)
            {
                case (int)MediatorEventId.HandlerStart: return count >= 3;
                case (int)MediatorEventId.HandlerStop: return count >= 5;
                case (int)MediatorEventId.BehaviorStart: return count >= 4;
                case (int)MediatorEventId.BehaviorStop: return count >= 5;
                case (int)MediatorEventId.HandlerException: return count >= 5;
                case (int)MediatorEventId.NotificationPublished: return count >= 4;
                case (int)MediatorEventId.StreamCompleted: return count >= 13;
                case (int)MediatorEventId.StreamStarted: return count >= 3;
                case (int)MediatorEventId.StreamBehaviorCompleted: return count >= 13;
                case (int)MediatorEventId.StreamProgress: return count >= 10;
                case (int)MediatorEventId.NotificationDispatchStarted: return count >= 3;
                case (int)MediatorEventId.NotificationHandlerStart: return count >= 6;
                case (int)MediatorEventId.NotificationHandlerStop: return count >= 6;
                default: return false;
            }
        }

        /// <summary>
        /// Null, empty or unparsable text gives null instead of throwing. Parsing uses the
        /// invariant culture, so "1.5" parses but "1,5" does not.
        /// </summary>
        public static double? ParseDouble(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? (double?)value
                : null;
        }

        public static int? ParseInt(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? (int?)value
                : null;
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "False" in any letter case, but "1" or "yes" give null.
        /// </summary>
        public static bool? ParseBool(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            return bool.TryParse(s, out var value) ? (bool?)value : null;
        }

        /// <summary>
        /// A null start time gives "pid-42-unknown" for process 42. Otherwise the stamp is the UTC
        /// time as 14 digits, from year down to second.
        /// </summary>
        public static string BuildSessionId(int processId, DateTimeOffset? startedAtUtc)
        {
            var stamp = startedAtUtc?.UtcDateTime.ToString("yyyyMMddHHmmss") ?? "unknown";
            return $"pid-{processId}-{stamp}";
        }

        /// <summary>
        /// Nested in the parser class, and its members have the same names as the strings
        /// NormalizeEventName returns.
        /// </summary>
        public enum MediatorEventId
        {
            HandlerStart = 1,
            HandlerStop = 2,
            BehaviorStart = 3,
            BehaviorStop = 4,
            HandlerException = 5,
            NotificationPublished = 6,
            StreamCompleted = 7,
            StreamStarted = 8,
            StreamBehaviorCompleted = 9,
            StreamProgress = 10,
            NotificationDispatchStarted = 11,
            NotificationHandlerStart = 12,
            NotificationHandlerStop = 13
        }
    }
}
