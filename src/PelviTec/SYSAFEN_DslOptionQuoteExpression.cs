namespace PelviTec;

/// <summary>Represents a DSL :option_quote/:option identifier reference.</summary>
public sealed record SYSAFEN_DslOptionQuoteExpression(
    SYSAFEN_DslOptionSelector Selector,
    SYSAFEN_DslOptionQuoteField Field,
    DataGranularity Granularity) : SYSAFEN_DslExpression;
