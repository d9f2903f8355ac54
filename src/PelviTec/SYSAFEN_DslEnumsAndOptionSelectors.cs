/*
 * Enums and records describe how the DSL picks an option contract and which value to read from it.
 * A selector names a contract either by numeric id or by a rule. The rule combines a symbol, an
 * underlying data source, call or put, an expiry choice, a strike choice, a quote field and a data
 * granularity. The three abstract selection records round-trip through System.Text.Json with a
 * "$type" discriminator.
 */
using System;
using System.Text.Json.Serialization;

namespace PelviTec
{
    public enum SYSAFEN_DslOptionType
    {
        Call,
        Put
    }

    public enum SYSAFEN_DslOptionQuoteField
    {
        Last,
        Bid,
        Ask,
        Mid,
        Open,
        High,
        Low,
        Close,
        Volume,
        Delta,
        Theta,
        Vega,
        Rho,
        ImpliedVolatility
    }

    /// <summary>
    /// Decimal is the documented name for passing values through unchanged, as Value does.
    /// </summary>
    public enum SYSAFEN_DslOutputType
    {
        Value,
        Decimal,
        Bool,
        Int
    }

    /// <summary>
    /// Only TreatNullAsZero changes the evaluation; Throw and PropagateNulls both let nulls pass.
    /// </summary>
    public enum SYSAFEN_DslNullHandling
    {
        Throw,
        PropagateNulls,
        TreatNullAsZero
    }

    public enum DataGranularity
    {
        Minute,
        Day
    }

    /// <summary>
    /// The "$type" value must be the derived record's class name, such as
    /// "SYSAFEN_DslOptionExpiryFixed", so renaming a derived record changes which JSON it accepts.
    /// The same holds for the two bases below.
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
    [JsonDerivedType(typeof(SYSAFEN_DslOptionExpiryFixed), typeDiscriminator: nameof(SYSAFEN_DslOptionExpiryFixed))]
    [JsonDerivedType(typeof(SYSAFEN_DslOptionExpiryDteRange), typeDiscriminator: nameof(SYSAFEN_DslOptionExpiryDteRange))]
    public abstract record SYSAFEN_DslOptionExpirySelection;

    [JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
    [JsonDerivedType(typeof(SYSAFEN_DslOptionStrikeFixed), typeDiscriminator: nameof(SYSAFEN_DslOptionStrikeFixed))]
    [JsonDerivedType(typeof(SYSAFEN_DslOptionStrikeNearest), typeDiscriminator: nameof(SYSAFEN_DslOptionStrikeNearest))]
    public abstract record SYSAFEN_DslOptionStrikeSelection;

    [JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
    [JsonDerivedType(typeof(SYSAFEN_DslOptionSelectorByContractId), typeDiscriminator: nameof(SYSAFEN_DslOptionSelectorByContractId))]
    [JsonDerivedType(typeof(SYSAFEN_DslOptionSelectorByRule), typeDiscriminator: nameof(SYSAFEN_DslOptionSelectorByRule))]
    public abstract record SYSAFEN_DslOptionSelector;

    /// <summary>
    /// Names one contract by id directly, without the rule fields.
    /// </summary>
    public sealed record SYSAFEN_DslOptionSelectorByContractId(long ContractId) : SYSAFEN_DslOptionSelector;

    public sealed record SYSAFEN_DslOptionSelectorByRule(SYSAFEN_DslOptionRule Rule) : SYSAFEN_DslOptionSelector;

    /// <summary>
    /// Expiry and strike are polymorphic choices; the other fields are plain values.
    /// </summary>
    public sealed record SYSAFEN_DslOptionRule(
        string Symbol,
        string UnderlyingDataSource,
        SYSAFEN_DslOptionType OptionType,
        SYSAFEN_DslOptionExpirySelection ExpirySelection,
        SYSAFEN_DslOptionStrikeSelection StrikeSelection,
        SYSAFEN_DslOptionQuoteField QuoteField,
        DataGranularity Granularity
    );

    public sealed record SYSAFEN_DslOptionExpiryFixed(DateOnly ExpiryDate) : SYSAFEN_DslOptionExpirySelection;

    /// <summary>
    /// Expiry is given as a window in days to expiry rather than a date.
    /// </summary>
    public sealed record SYSAFEN_DslOptionExpiryDteRange(int MinDteDays, int MaxDteDays) : SYSAFEN_DslOptionExpirySelection;

    /// <summary>
    /// Asks for this exact strike.
    /// </summary>
    public sealed record SYSAFEN_DslOptionStrikeFixed(decimal StrikePrice) : SYSAFEN_DslOptionStrikeSelection;

    /// <summary>
    /// Asks for the strike closest to ReferencePrice rather than an exact strike.
    /// </summary>
    public sealed record SYSAFEN_DslOptionStrikeNearest(decimal ReferencePrice) : SYSAFEN_DslOptionStrikeSelection;
}
