/*
 * Defines an expression language's data: a source spec read from a JSON object, and an immutable
 * expression tree of constants, source field references, intraday bucket statistics, and unary and
 * binary operators that nest other expressions.
 */
using System;
using System.Text;
using System.Text.Json;

namespace PelviTec;

public sealed record SYSAFEN_DslSourceSpec(string Id, string Kind, string? DataSource = null, string? Field = null)
{
    public static SYSAFEN_DslSourceSpec Parse(JsonElement element)
    {
        // A missing or non-string "id" or "kind" becomes an empty string, so {"id": 5} yields Id
        // "".
        var id = element.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String ? (idEl.GetString() ?? "") : "";
        var kind = element.TryGetProperty("kind", out var kindEl) && kindEl.ValueKind == JsonValueKind.String ? (kindEl.GetString() ?? "") : "";
        // Unlike id and kind, an absent or non-string data_source or field stays null.
        var dataSource = element.TryGetProperty("data_source", out var dsEl) && dsEl.ValueKind == JsonValueKind.String ? dsEl.GetString() : null;
        var field = element.TryGetProperty("field", out var fEl) && fEl.ValueKind == JsonValueKind.String ? fEl.GetString() : null;
        return new SYSAFEN_DslSourceSpec(id, kind, dataSource, field);
    }
}

public abstract record SYSAFEN_DslExpression;
public sealed record SYSAFEN_DslConstantExpression(decimal Value) : SYSAFEN_DslExpression;
public sealed record SYSAFEN_DslConstantBoolExpression(bool Value) : SYSAFEN_DslExpression;
public sealed record SYSAFEN_DslSourceExpression(string DataSource, string Field) : SYSAFEN_DslExpression;
public sealed record SYSAFEN_DslIntradayBucketStatExpression(
    string DataSource,
    string Metric,
    int? LookbackYears = null,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    int? WeekdayBitmask = null) : SYSAFEN_DslExpression;
/// <summary>
/// Operator is an unchecked string, and Argument may be any expression, so trees nest to any depth.
/// </summary>
public sealed record SYSAFEN_DslUnaryExpression(string Operator, SYSAFEN_DslExpression Argument) : SYSAFEN_DslExpression;
public sealed record SYSAFEN_DslBinaryExpression(string Operator, SYSAFEN_DslExpression Left, SYSAFEN_DslExpression Right) : SYSAFEN_DslExpression;
