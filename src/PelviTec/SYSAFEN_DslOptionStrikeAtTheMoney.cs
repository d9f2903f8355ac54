#nullable enable
using System.Diagnostics.CodeAnalysis;
using PelviTec; // DSL base types

namespace PelviTec;

// _______________________________________________________________________________________________________
// Represents an at-the-money options strike selection.
public sealed record SYSAFEN_DslOptionStrikeAtTheMoney : SYSAFEN_DslOptionStrikeSelection
{
}
