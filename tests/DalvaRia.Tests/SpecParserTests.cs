/*
 * Checks the version 1 strategy spec parser and the static JSON readers it builds on. TryParseV1
 * either succeeds with a spec, or fails with a null spec, an error code and a non-blank message.
 * The reader tests pin down which value kinds each reader accepts. They also check that missing
 * keys, wrong kinds and non-object elements yield null or empty.
 */
using System.Text.Json;
using DalvaRia.Specs;
using R = DalvaRia.Specs.SYSAFEN_StrategySpecJsonReader;

namespace DalvaRia.Tests;

/// <summary>
/// Unit tests of the spec parser's shape rules and of the spec JSON readers. Specs are written with ' for ".
/// </summary>
public class SpecParserTests
{
    /// <summary>
    /// Clone detaches the root element from the JsonDocument, so it stays usable on its own.
    /// </summary>
    private static JsonElement J(string json) => JsonDocument.Parse(json.Replace('\'', '"')).RootElement.Clone();

    /// <summary>
    /// Cases in order: truncated JSON, an array root, version 2, no strategy key, a blank key, and
    /// an unknown apply_mode.
    /// </summary>
    [Theory]
    [InlineData("{'version':", "SPEC_PARSE_ERROR")]
    [InlineData("[{'version':'1'}]", "SPEC_PARSE_ERROR")]
    [InlineData("{'version':'2','strategy':{'key':'s'}}", "SPEC_VERSION_UNSUPPORTED")]
    [InlineData("{'version':'1'}", "SPEC_STRATEGY_KEY_MISSING")]
    [InlineData("{'version':'1','strategy':{'key':'  '}}", "SPEC_STRATEGY_KEY_MISSING")]
    [InlineData("{'version':'1','apply_mode':'replace','strategy':{'key':'s'}}", "SPEC_APPLY_MODE_INVALID")]
    public void TryParseV1_RejectsBadShape(string json, string code)
    {
        var ok = new SYSAFEN_StrategySpecParser().TryParseV1(json.Replace('\'', '"'), out var spec, out var c, out var message, out _);

        Assert.False(ok);
        Assert.Null(spec);
        Assert.Equal(code, c);
        Assert.False(string.IsNullOrWhiteSpace(message));
    }

    [Fact]
    public void TryParseV1_ReadsItemsAndDefaultsMissingArraysToEmpty()
    {
        // Version is a number here and reads as "1". The padded mixed-case apply_mode, the padded
        // keys and the string trade_fee are all accepted.
        var json = ("{'version':1,'apply_mode':' Desired_State ','strategy':{'key':' s1 ','name':'N','trade_fee':'1.5','use_margin':true},"
                    + "'triggers':[{'key':' t ','type':' weekday ','indicator_key':' i '}, 7],'delete_legs':['a',' ',3]}").Replace('\'', '"');

        Assert.True(new SYSAFEN_StrategySpecParser().TryParseV1(json, out var spec, out _, out _, out _));

        Assert.Equal(("1", "s1", 1.5m, true), (spec!.Version, spec.Strategy.Key, spec.Strategy.TradeFee, spec.Strategy.UseMargin));
        Assert.Empty(spec.LegGroups);
        Assert.Empty(spec.Indicators);
        // Padded values come back trimmed, and an absent name stays null.
        Assert.Equal(("t", "weekday", "i", (string?)null), (spec.Triggers[0].Key, spec.Triggers[0].Type, spec.Triggers[0].IndicatorKey, spec.Triggers[0].Name));
        // The non-object trigger 7 still yields an item, with an empty key and type.
        Assert.Equal(("", ""), (spec.Triggers[1].Key, spec.Triggers[1].Type));
        // Only non-blank strings survive in delete_legs; the blank entry and the number 3 are
        // dropped.
        Assert.Equal(new[] { "a" }, spec.DeleteLegs);
        Assert.Empty(spec.DeleteIndicators);
        // RootRaw keeps the whole input, including keys the spec also maps.
        Assert.Contains("\"delete_legs\"", spec.RootRaw.GetRawText());
    }

    /// <summary>
    /// Integral numbers and numeric strings convert. Fractions, values beyond Int32 such as
    /// 3000000000, other strings, booleans and non-object roots give null.
    /// </summary>
    [Theory]
    [InlineData("{'v':5.0}", 5)]
    [InlineData("{'v':'10'}", 10)]
    [InlineData("{'v':1.5}", null)]
    [InlineData("{'v':3000000000}", null)]
    [InlineData("{'v':'x'}", null)]
    [InlineData("{'v':true}", null)]
    [InlineData("[5]", null)]
    public void ReadInt_AcceptsIntegralValuesOnly(string json, int? expected)
        => Assert.Equal(expected, R.ReadInt(J(json), "v"));

    /// <summary>
    /// A percent unit, given by the unit field or a trailing % on the value, divides by 100 once:
    /// 20 and "20%" both yield 0.2, even with both present. A value with another suffix, or no
    /// value, gives null.
    /// </summary>
    [Theory]
    [InlineData("{'v':20,'u':' Prozent '}", "0.2")]
    [InlineData("{'v':'20%'}", "0.2")]
    [InlineData("{'v':'20%','u':'percent'}", "0.2")]
    [InlineData("{'v':1.5,'u':'raw'}", "1.5")]
    [InlineData("{'v':'5min'}", null)]
    [InlineData("{'u':'%'}", null)]
    public void ReadDecimalWithOptionalUnit_DividesPercentOnce(string json, string? expected)
        => Assert.Equal(expected is null ? null : decimal.Parse(expected, System.Globalization.CultureInfo.InvariantCulture), R.ReadDecimalWithOptionalUnit(J(json), "v", "u"));

    /// <summary>
    /// The ms key wins over the time key when it holds a number. "15:55" gives (15 × 60 + 55) ×
    /// 60000 = 57300000. A full day of 86400000 ms, hour 25 and a numeric time fail with an error,
    /// while absence is success with null.
    /// </summary>
    [Theory]
    [InlineData("{}", true, null)]
    [InlineData("{'t':'15:55'}", true, 57300000)]
    [InlineData("{'ms':null,'t':'16:00'}", true, 57600000)]
    [InlineData("{'ms':60000,'t':'16:00'}", true, 60000)]
    [InlineData("{'ms':86400000}", false, null)]
    [InlineData("{'t':'25:00'}", false, null)]
    [InlineData("{'t':1555}", false, null)]
    public void TryReadMsOfDay_MsWinsAndBadValuesFail(string json, bool ok, int? ms)
    {
        Assert.Equal(ok, R.TryReadMsOfDay(J(json), "ms", "t", out var value, out var error));
        Assert.Equal(ms, value);
        Assert.Equal(ok, error is null);
    }

    [Fact]
    public void Readers_ReturnNullOrEmptyForMissingWrongKindAndNonObjects()
    {
        // Each key holds a kind its reader refuses: s a number, b a string, o an array and a an
        // object.
        var o = J("{'s':1,'b':'true','n':null,'o':[],'a':{},'arr':['09:30-16:00',5,'10:15'],'csv':'9:35, 14:30'}");
        // The same refusals must hold for an array root and for a default JsonElement.
        foreach (var el in new[] { o, J("[1]"), default })
        {
            Assert.Null(R.ReadString(el, "s"));
            Assert.Null(R.ReadBool(el, "b"));
            Assert.Null(R.ReadObject(el, "o"));
            Assert.Null(R.ReadDecimal(el, "b"));
            Assert.Empty(R.EnumerateArray(el, "a"));
            Assert.Null(R.ReadAny(el, "missing"));
            Assert.Null(R.ReadStringArray(el, "s"));
        }
        // An explicit JSON null comes back as an element, unlike a missing key.
        Assert.Equal(JsonValueKind.Null, R.ReadAny(o, "n")!.Value.ValueKind);
        // ReadStringArray drops non-string items and splits a comma string with trimming, while
        // EnumerateArray yields all three items.
        Assert.Equal(new[] { "09:30-16:00", "10:15" }, R.ReadStringArray(o, "arr"));
        Assert.Equal(new[] { "9:35", "14:30" }, R.ReadStringArray(o, "csv"));
        Assert.Equal(3, R.EnumerateArray(o, "arr").Count());
    }
}
