/*
 * Checks how ParameterValueTextHelper parses and formats values typed as text, how
 * DecimalDigitInputRule is built from option lists, and how the xlib catalog factory hands a
 * descriptor on to its fallback factory. The text tests share one hand-built definition with two
 * options. The digit rules come from definitions in the shipped catalog, and the factory test uses
 * the demo factory as its fallback.
 */
using Inverter.Core.Parameters;
using Inverter.Project.Host;
using Inverter.Project.Parameters;

namespace Inverter.Tests;

/// <summary>
/// How values are read from text and checked, and how a catalog chain hands on what it does not hold.
/// </summary>
public sealed class ParameterRuleTests
{
    /// <summary>
    /// Only 0 and 2 are options, so the value 7 in the cases below is accepted as a plain number,
    /// not as an option.
    /// </summary>
    private static readonly ParameterDefinition Channel = new(
        "P0-02", "速度模式运行命令通道选择", "P0", 2,
        Options: [new ParameterOption(0, "操作面板"), new ParameterOption(2, "通讯")]);

    /// <summary>
    /// Option text alone gives the option's value. "2: ..." takes the number before an ASCII colon,
    /// and "0：..." takes it before a full-width colon, whatever text follows. " 7 " is trimmed to
    /// 7.
    /// </summary>
    [Theory]
    [InlineData("通讯", 2)]
    [InlineData("2: 通讯", 2)]
    [InlineData("0：随便", 0)]
    [InlineData(" 7 ", 7)]
    public void TryParseValue_TakesAnOptionTheNumberBeforeAColonOrAPlainNumber(string text, long expected)
    {
        Assert.True(ParameterValueTextHelper.TryParseValue(Channel, text, out var value));
        Assert.Equal(expected, value);
    }

    [Fact]
    public void HexPrefix_IsReadOnlyForHexParametersOrWhereAllowed()
    {
        // The with-expression keeps the key, name, group and address, and only makes the copy hex
        // with no options.
        var hex = Channel with { IsHex = true, Options = null };

        Assert.False(ParameterValueTextHelper.TryParseValue(Channel, "0x10", out _));
        Assert.True(ParameterValueTextHelper.TryParseValue(hex, "0x10", out var value));
        Assert.Equal(16, value);
        // ParseRawValueOrDefault reads the 0x prefix even when isHex is false, unlike
        // TryParseValue on a definition that is not hex.
        Assert.Equal(16, ParameterValueTextHelper.ParseRawValueOrDefault("0x10", isHex: false));
        Assert.Equal("0x10", ParameterValueTextHelper.FormatDisplayValue(hex, 16));
        // An option value is formatted in the same "number: text" form that parsing accepts.
        Assert.Equal("2: 通讯", ParameterValueTextHelper.FormatDisplayValue(Channel, 2));
    }

    [Fact]
    public void DecimalDigitRule_OfTheShippedCatalog_KeepsLeadingZerosAndEachDigitsRange()
    {
        var catalog = InverterApplicationHost.CreateDefault().CatalogFactory.CreateDefaultCatalog();
        catalog.TryGetDefinition("A5-25", out var pulseInput);
        catalog.TryGetDefinition("P8-22", out var decimals);

        Assert.True(DecimalDigitInputRule.TryCreate(pulseInput.Options, out var pulseRule));
        // The rule needs every digit: "012" parses to 12, "12" is refused, and Format pads 12 back
        // to "012".
        Assert.True(pulseRule!.TryParse("012", out var value));
        Assert.Equal(12, value);
        Assert.False(pulseRule.TryParse("12", out _));
        Assert.Equal("012", pulseRule.Format(12));
        // "01" can still grow into a valid value, while "03" cannot.
        Assert.True(pulseRule.IsPotentialText("01"));
        Assert.False(pulseRule.IsPotentialText("03"));

        Assert.True(DecimalDigitInputRule.TryCreate(decimals.Options, out var decimalsRule));
        // 21 passes, while 2 and 23 fail.
        Assert.True(decimalsRule!.IsValidValue(21));
        Assert.False(decimalsRule.IsValidValue(2));
        Assert.False(decimalsRule.IsValidValue(23));
    }

    [Fact]
    public void DecimalDigitRule_IsNotMadeFromOptionsOfUnequalLength()
    {
        // The option texts "01" and "100" differ in length, so no rule can give each digit a fixed
        // position.
        Assert.False(DecimalDigitInputRule.TryCreate(
            [new ParameterOption(1, "a", "01"), new ParameterOption(10, "b", "100")], out _));
        Assert.False(DecimalDigitInputRule.TryCreate(Channel.Options, out _));
    }

    [Fact]
    public void XlibFactory_HandsADescriptorOfItsFallbackBack()
    {
        var archive = Path.Combine(AppContext.BaseDirectory, "InverterLibFiles.xlib");
        var demo = new DemoParameterCatalogFactory();
        var demoDescriptor = Assert.Single(demo.GetAvailableCatalogs());

        var catalog = new XlibParameterCatalogFactory(archive, demo).CreateCatalog(demoDescriptor);

        Assert.Equal(demoDescriptor.CatalogId, catalog.CatalogId);
        // Without a fallback, the same descriptor makes the factory throw FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => new XlibParameterCatalogFactory(archive).CreateCatalog(demoDescriptor));
    }
}
