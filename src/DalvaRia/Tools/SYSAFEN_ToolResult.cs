using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DalvaRia.Tools;

public static class SYSAFEN_ToolResult
{
    /// <summary>
    /// Serializes with default property naming, so anonymous member names appear exactly as
    /// written.
    /// </summary>
    public static string Json(object payload)
    {
        return JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    public static string Ok(string entityType = null, long? entityId = null, string summary = null,
        object created = null, IEnumerable<string> warnings = null, IEnumerable<string> nextActions = null,
        object details = null, object data = null, object updatedFields = null, IEnumerable<string> notes = null,
        IEnumerable<string> suggestedNextTools = null, IEnumerable<string> next_steps = null, IEnumerable<string> nextSteps = null)
    {
        // Entity is null only when type, id and name are all null; any one set yields an object
        // with the others as null. Warnings (with notes) and nextActions (with the suggested next
        // tools and steps) always serialize as arrays, empty when null.
        return Json(new
        {
            success = true,
            entity = entityType == null && entityId == null && summary == null
                ? null
                : new { type = entityType, id = entityId, name = summary },
            created,
            warnings = new[] { warnings, notes }.SelectMany(w => w ?? Array.Empty<string>()).ToArray(),
            nextActions = new[] { nextActions, suggestedNextTools, next_steps, nextSteps }.SelectMany(n => n ?? Array.Empty<string>()).ToArray(),
            details,
            data = data ?? updatedFields
        });
    }

    /// <summary>
    /// Code and message are written as given, even when null.
    /// </summary>
    public static string Error(string code, string message, object details = null, object data = null)
    {
        return Json(new
        {
            success = false,
            error = new
            {
                code,
                message,
                details = details ?? data
            }
        });
    }
}
