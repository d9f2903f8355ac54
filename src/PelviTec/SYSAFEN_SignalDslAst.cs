/*
 * Immutable syntax-tree node records for a signal expression language, each deriving from
 * SYSAFEN_DslExpression. Nodes nest by holding child expressions, and records compare by member
 * values.
 */
namespace PelviTec
{
    public sealed record SYSAFEN_DslIfExpression(SYSAFEN_DslExpression Condition, SYSAFEN_DslExpression ThenExpression, SYSAFEN_DslExpression ElseExpression)
        : SYSAFEN_DslExpression;

    public sealed record SYSAFEN_DslShiftExpression(SYSAFEN_DslExpression Expression, SYSAFEN_DslShiftOffset Offset)
        : SYSAFEN_DslExpression;

    /// <summary>
    /// Operator is a free string; the record does not check it against any known set.
    /// </summary>
    public sealed record SYSAFEN_DslRollingExpression(string Operator, SYSAFEN_DslExpression Expression, SYSAFEN_DslWindow Window)
        : SYSAFEN_DslExpression;

    public sealed record SYSAFEN_DslPctChangeExpression(SYSAFEN_DslExpression Expression, SYSAFEN_DslShiftOffset Offset)
        : SYSAFEN_DslExpression;

    public sealed record SYSAFEN_DslCrossUpExpression(SYSAFEN_DslExpression Left, SYSAFEN_DslExpression Right)
        : SYSAFEN_DslExpression;

    public sealed record SYSAFEN_DslCrossDownExpression(SYSAFEN_DslExpression Left, SYSAFEN_DslExpression Right)
        : SYSAFEN_DslExpression;

    /// <summary>
    /// Period is a plain int that is stored without any range check.
    /// </summary>
    public sealed record SYSAFEN_DslEmaExpression(SYSAFEN_DslExpression Expression, int Period)
        : SYSAFEN_DslExpression;

    /// <summary>
    /// Minutes and Mode are stored unvalidated, so any checking must happen wherever these nodes
    /// are consumed.
    /// </summary>
    public sealed record SYSAFEN_DslOpeningRangeExpression(SYSAFEN_DslExpression Expression, int Minutes, string Mode)
        : SYSAFEN_DslExpression;

    public sealed record SYSAFEN_DslSessionValueExpression(string Mode, SYSAFEN_DslExpression Expression)
        : SYSAFEN_DslExpression;
}
