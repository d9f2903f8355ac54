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
            // These defaults stay only while no recognised key holds a string. A string that fails
            // to parse resets the value to midnight, because TryParse writes default on failure.
            TimeOnly open = new(9, 30);
            TimeOnly close = new(16, 0);

            if (sessionElement.TryGetProperty("open", out JsonElement openElem) && openElem.ValueKind == JsonValueKind.String)
            {
                TimeOnly.TryParse(openElem.GetString(), out open);
            }

            if (sessionElement.TryGetProperty("close", out JsonElement closeElem) && closeElem.ValueKind == JsonValueKind.String)
            {
                TimeOnly.TryParse(closeElem.GetString(), out close);
            }

            // Keys are read in the order open, sessionOpen, session_open, so the last one present
            // wins. For example, open "10:00" with session_open "09:00" yields 09:00.
            if (sessionElement.TryGetProperty("sessionOpen", out JsonElement openElem2) && openElem2.ValueKind == JsonValueKind.String)
            {
                TimeOnly.TryParse(openElem2.GetString(), out open);
            }
            if (sessionElement.TryGetProperty("sessionClose", out JsonElement closeElem2) && closeElem2.ValueKind == JsonValueKind.String)
            {
                TimeOnly.TryParse(closeElem2.GetString(), out close);
            }
            if (sessionElement.TryGetProperty("session_open", out JsonElement openElem3) && openElem3.ValueKind == JsonValueKind.String)
            {
                TimeOnly.TryParse(openElem3.GetString(), out open);
            }
            if (sessionElement.TryGetProperty("session_close", out JsonElement closeElem3) && closeElem3.ValueKind == JsonValueKind.String)
            {
                TimeOnly.TryParse(closeElem3.GetString(), out close);
            }

            return new SYSAFEN_DslSessionSpec(open, close);
        }

        /// <summary>
        /// Same bounds as the fallbacks in Parse.
        /// </summary>
        public static SYSAFEN_DslSessionSpec DefaultUsEquitiesSession { get; } = new(new TimeOnly(9, 30), new TimeOnly(16, 0));
    }
}
