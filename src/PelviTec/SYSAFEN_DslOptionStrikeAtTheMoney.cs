#nullable enable

namespace PelviTec;

// Represents an at-the-money options strike selection.
public sealed record SYSAFEN_DslOptionStrikeAtTheMoney : SYSAFEN_DslOptionStrikeSelection
{
}
