namespace PelviTec;

/// <summary>Represents a DSL window modifier.</summary>
public sealed record SYSAFEN_DslWindow(string Unit, int Size);
