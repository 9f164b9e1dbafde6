/*
 * Checks the plug-in's parsing, validation, time and search helpers, none of which needs the
 * Připsáno service. Request builds parameters with only ParName and Val set, so ValName stays
 * null, unlike the JobTests helper. The last test uses GetDataTable in its schema-only phase, with
 * no service address and an unknown key. That phase is expected to give columns without a call.
 */
using System.Data;
using e1_pripsano;
using ERPIO.AppSDK.Shared.Models;
using Newtonsoft.Json.Linq;
using Xunit;

// Rules that need no Připsáno service.
public class RuleTests
{
    static PluginRequest1 Request(params (string Name, object Val)[] pars) =>
        new() { Params = new ParamsObject1 { Params = pars.Select(p => new EParams1 { ParName = p.Name, Val = p.Val }).ToList() } };

    static PluginRequest1 Item(string vs = "42", string amount = "10", string desc = "Faktura", string iban = null) =>
        Request(("@ApiKey", "k"), ("@Vs", vs), ("@Castka", amount), ("@Popis", desc), ("@Iban", iban));

    [Fact]
    public void VariableSymbolIsOneToTenDigitsNotAllZeros()
    {
        // Spaces are trimmed and leading zeros kept. The refused inputs are empty, all zeros,
        // eleven digits, and a letter.
        Assert.Equal("0042", ProviderItems.ValidateVs(" 0042 "));
        foreach (string bad in new[] { "", "000", "12345678901", "12a" })
            Assert.Throws<ArgumentException>(() => ProviderItems.ValidateVs(bad));
    }

    [Fact]
    public void ItemAmountMustBePositiveWithAtMostTwoDecimals()
    {
        // A space as thousands separator and a decimal comma are accepted, so "1 234,50" gives
        // 1234.5. "10.005" is refused for its third decimal.
        Assert.Equal(1234.5m, ProviderItems.ParseItem(Item(amount: "1 234,50")).Amount);
        foreach (string bad in new[] { "0", "-1", "abc", "10.005" })
            Assert.Throws<ArgumentException>(() => ProviderItems.ParseItem(Item(amount: bad)));
    }

    [Fact]
    public void ItemDescriptionIsRequiredAndCutAt200()
    {
        Assert.Throws<ArgumentException>(() => ProviderItems.ParseItem(Item(desc: "  ")));
        // 250 characters come back cut to 200.
        Assert.Equal(200, ProviderItems.ParseItem(Item(desc: new string('x', 250))).Description.Length);
    }

    [Fact]
    public void ItemIbanLosesSpacesAndEmptyIsLeftOut()
    {
        // "sk12 34" becomes "SK1234": spaces removed and letters upper-cased. A blank IBAN becomes
        // null.
        Assert.Equal("SK1234", ProviderItems.ParseItem(Item(iban: "sk12 34")).Iban);
        Assert.Null(ProviderItems.ParseItem(Item(iban: " ")).Iban);
    }

    [Fact]
    public void DecimalRefusesGroupingAndExponents()
    {
        // Unlike the space grouping at 726, comma grouping with a decimal point and exponent
        // notation are both refused.
        Assert.False(Tools.TryParseDecimal("1,234.5", out _));
        Assert.False(Tools.TryParseDecimal("1e3", out _));
    }

    [Fact]
    public void TimeIsConvertedToLocalAndBadTextIsNull()
    {
        // An offset time becomes the local DateTime. Text that doesn't parse, and JSON null, give
        // DBNull.Value, which a DataTable cell can hold.
        Assert.Equal(DateTimeOffset.Parse("2026-07-15T10:30:00+02:00").LocalDateTime, Tools.Time(new JValue("2026-07-15T10:30:00+02:00")));
        Assert.Equal(DBNull.Value, Tools.Time(new JValue("včera")));
        Assert.Equal(DBNull.Value, Tools.Time(JValue.CreateNull()));
    }

    [Fact]
    public void SearchKeepsRowsWithTextInAnyCellInAnyCase()
    {
        var table = new DataTable { Columns = { "a", "b" } };
        table.Rows.Add("Faktura 1", "x");
        table.Rows.Add("y", "zálohová fAKTura");
        table.Rows.Add("z", null);
        var search = new PluginRequest1 { Params = new ParamsObject1 { Params = new() { new EParams1 { ValName = "__whereany", Val = " FAKT " } } } };
        // " FAKT " is trimmed and matched in any case, so rows 1 and 2 match, and the null cell of
        // row 3 matches nothing. With no search parameter all 3 rows stay.
        Assert.Equal(2, Tools.CustomSearch(search, table).Rows.Count);
        Assert.Equal(3, Tools.CustomSearch(Request(), table).Rows.Count);
    }

    [Fact]
    public void SchemaOnlyPhaseGivesColumnsWithoutCall()
    {
        // No service address and an unknown key: any call would fail.
        var plugin = new Plugin();
        // Each connection to ":memory:" opens a separate empty database, and
        // RunPluginConfiguration is never called here.
        var host = new SqliteHost(":memory:");
        foreach (var (model, meta, columns) in new[] { (ProviderItems.PluginGIDModel, "", 13), (ProviderResults.PluginGIDModel, "", 15),
            (ProviderResults.PluginGIDModel, "1", 4), (ProviderHealth.PluginGIDModel, "", 6) })
        {
            var request = Request(("__schemaonly", null), ("@ApiKey", "nikto"), ("@Meta", meta));
            request.PluginGIDModel = model;
            DataTable table = plugin.GetDataTable(request, host).Tables[0];
            Assert.Equal((columns, 0), (table.Columns.Count, table.Rows.Count));
        }
    }
}
