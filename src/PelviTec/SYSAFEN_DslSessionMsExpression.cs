/*
 * Declares another sealed, memberless record deriving from SYSAFEN_DslExpression.
 */
namespace PelviTec
{
    public sealed record SYSAFEN_DslSessionMsExpression : SYSAFEN_DslExpression
    {
    }
}
