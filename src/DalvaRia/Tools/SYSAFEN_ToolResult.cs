/*
 * Turns tool outcomes into indented JSON strings: Ok and Error build anonymous objects with a
 * success flag and hand them to Json, so callers get a fixed shape either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DalvaRia.Tools;

public static class SYSAFEN_ToolResult
{
    public static string Json(object payload)
    {
        return JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    public static string Ok(string entityType = null, long? entityId = null, string entityName = null,
        object created = null, IEnumerable<string> warnings = null, IEnumerable<string> nextActions = null,
        object details = null, object data = null)
    {
        // entity is null only when type, id and name are all null; if one is set, the others are
        // written as nulls. Null warnings or nextActions become empty arrays.
        return Json(new
        {
            success = true,
            entity = entityType == null && entityId == null && entityName == null
                ? null
                : new { type = entityType, id = entityId, name = entityName },
            created,
            warnings = (warnings ?? Array.Empty<string>()).ToArray(),
            nextActions = (nextActions ?? Array.Empty<string>()).ToArray(),
            details,
            data
        });
    }

    public static string Error(string code, string message, object details = null)
    {
        // Unlike Ok, there is no entity or arrays here, only a nested error object.
        return Json(new
        {
            success = false,
            error = new
            {
                code,
                message,
                details
            }
        });
    }
}
