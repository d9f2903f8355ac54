namespace PelviTec;

/// <summary>Represents a DSL shift: modifier.</summary>
public sealed record SYSAFEN_DslShiftOffset(int? Minutes, int? Sessions);
