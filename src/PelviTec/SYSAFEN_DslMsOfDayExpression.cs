/*
 * Declares a sealed expression record with no members of its own.
 */
namespace PelviTec
{
    public sealed record SYSAFEN_DslMsOfDayExpression : SYSAFEN_DslExpression
    {
    }
}
