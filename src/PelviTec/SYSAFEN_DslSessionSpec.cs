using System;
using System.Text.Json;

namespace PelviTec
{
    public sealed record SYSAFEN_DslSessionSpec(TimeOnly SessionOpen, TimeOnly SessionClose)
    {
        /// <summary>
        /// Parses a "session" object and interprets its "open" + "close"
        /// properties (or their "sessionOpen"/"session_open" variants) as
        /// market session boundaries.
        /// </summary>
        public static SYSAFEN_DslSessionSpec Parse(JsonElement sessionElement)
        {
            // These defaults stay only while no recognised key holds a string. A string that is not
            // a time of day is an error.
            TimeOnly open = DefaultUsEquitiesSession.SessionOpen;
            TimeOnly close = DefaultUsEquitiesSession.SessionClose;

            if (sessionElement.TryGetProperty("open", out JsonElement openElem) && openElem.ValueKind == JsonValueKind.String)
            {
                open = ParseBound(openElem, "open");
            }

            if (sessionElement.TryGetProperty("close", out JsonElement closeElem) && closeElem.ValueKind == JsonValueKind.String)
            {
                close = ParseBound(closeElem, "close");
            }

            // Keys are read in the order open, sessionOpen, session_open, so the last one present
            // wins. For example, open "10:00" with session_open "09:00" yields 09:00.
            if (sessionElement.TryGetProperty("sessionOpen", out JsonElement sessionOpenElem) && sessionOpenElem.ValueKind == JsonValueKind.String)
            {
                open = ParseBound(sessionOpenElem, "sessionOpen");
            }
            if (sessionElement.TryGetProperty("sessionClose", out JsonElement sessionCloseElem) && sessionCloseElem.ValueKind == JsonValueKind.String)
            {
                close = ParseBound(sessionCloseElem, "sessionClose");
            }
            if (sessionElement.TryGetProperty("session_open", out JsonElement sessionOpenSnakeElem) && sessionOpenSnakeElem.ValueKind == JsonValueKind.String)
            {
                open = ParseBound(sessionOpenSnakeElem, "session_open");
            }
            if (sessionElement.TryGetProperty("session_close", out JsonElement sessionCloseSnakeElem) && sessionCloseSnakeElem.ValueKind == JsonValueKind.String)
            {
                close = ParseBound(sessionCloseSnakeElem, "session_close");
            }

            return new SYSAFEN_DslSessionSpec(open, close);
        }

        private static TimeOnly ParseBound(JsonElement element, string key) =>
            TimeOnly.TryParse(element.GetString(), out TimeOnly time) ? time : throw new ArgumentException($"session.{key} ist keine gültige Uhrzeit: '{element.GetString()}'.");

        /// <summary>
        /// The US equities regular session, 09:30-16:00.
        /// </summary>
        public static SYSAFEN_DslSessionSpec DefaultUsEquitiesSession { get; } = new(new TimeOnly(9, 30), new TimeOnly(16, 0));
    }
}
