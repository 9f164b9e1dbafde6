using System.Data;
using System.Net;
using System.Net.Http.Json;
using e1_pripsano;
using ERPIO.AppSDK.Shared.Models;
using ERPIO.AppSDK.Shared.Plugins.Interfaces;
using Microsoft.AspNetCore.Builder;
using Xunit;

// Starts the Připsáno stand-in on a free loopback port and points PRIPSANO_URL at it.
public sealed class Service : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick any free loopback port. Page 3 makes /vysledky give three
    /// changes per page, which Job8 counts on. The keys become establishments numbered in order, so
    /// k1 is "Provozovna 1", code P1, as Job9 expects. The last pair lowers ASP.NET Core logging to
    /// warnings.
    /// </summary>
    public readonly WebApplication App = Pripsano.Server.Start(new[] { "--port", "0", "--page", "3",
        "--keys", "k1,k2,k3,k4,k5,k6,k7,k8,k9,k10", "--Logging:LogLevel:Default", "Warning" });

    public Service() => Environment.SetEnvironmentVariable("PRIPSANO_URL", App.Urls.First());

    public void Dispose() => App.StopAsync().Wait();
}

// The jobs of JOBS.md through Plugin, joined to the example host's SqliteHost; each test has its own API key.
public class JobTests : IClassFixture<Service>, IDisposable
{
    readonly Service service;
    readonly IgwPlugin1 plugin = new Plugin();
    /// <summary>
    /// GetTempFileName creates an empty file, which SQLite opens as an empty database.
    /// </summary>
    readonly string database = Path.GetTempFileName();
    readonly SqliteHost host;

    /// <summary>
    /// Configuration runs as the example host runs it, before any request. Job2 checks that the log
    /// table exists afterwards.
    /// </summary>
    public JobTests(Service service)
    {
        this.service = service;
        host = new SqliteHost(database);
        plugin.RunPluginConfiguration(host);
    }

    /// <summary>
    /// SqliteHost opens each connection with Pooling=False and disposes it, so no handle keeps the
    /// file open when it is deleted.
    /// </summary>
    public void Dispose() => File.Delete(database);

    static EParams1 P(string name, object val) => new() { ParName = name, ValName = name, Val = val };

    DataTable Get(Guid model, Guid action, params EParams1[] pars)
        => plugin.GetDataTable(new PluginRequest1 { PluginGIDModel = model, PluginGIDAction = action, Params = new ParamsObject1 { Params = pars.ToList() } }, host).Tables[0];

    /// <summary>
    /// With no action (Guid.Empty), the items model reads a single item.
    /// </summary>
    DataTable Item(string key, string vs) => Get(ProviderItems.PluginGIDModel, Guid.Empty, P("@ApiKey", key), P("@Vs", vs));

    /// <summary>
    /// The amount goes in as text, so the tests also exercise the plug-in's parsing of forms such
    /// as "12,50" and "10.00".
    /// </summary>
    void Send(string key, string vs, string amount, string desc = "Faktura") =>
        Get(ProviderItems.PluginGIDModel, ProviderItems.ActionSendGuid, P("@ApiKey", key), P("@Vs", vs), P("@Castka", amount), P("@Popis", desc));

    void Cancel(string key, string vs) => Get(ProviderItems.PluginGIDModel, ProviderItems.ActionCancelGuid, P("@ApiKey", key), P("@Vs", vs));

    DataTable Results(string key, string cursor, params EParams1[] more) =>
        Get(ProviderResults.PluginGIDModel, Guid.Empty, more.Append(P("@ApiKey", key)).Append(P("@Kurzor", cursor)).ToArray());

    // The bank's part, which the plug-in never does: an incoming payment.
    void Pay(string key, string vs, decimal amount)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, service.App.Urls.First() + "/platby") { Content = JsonContent.Create(new { vs, castka = amount }) };
        request.Headers.Add(PripsanoClient.ApiKeyHeader, key);
        new HttpClient().Send(request).EnsureSuccessStatusCode();
    }

    // Columns bound as the example host binds a CSV file: column X to @X, with a fixed @ApiKey.
    void Bulk(Guid action, string key, string columns, params string[] rows)
    {
        // Rows are split on commas, so a trailing comma yields an empty last field, e.g.
        // "k6,601,10,A," gives an empty Iban.
        var table = new DataTable();
        var pars = new List<EParams1> { P("@ApiKey", key) };
        foreach (string column in columns.Split(','))
        {
            table.Columns.Add(column);
            pars.Add(new EParams1 { ParName = "@" + column, ValName = column });
        }
        foreach (string row in rows) table.Rows.Add(row.Split(','));
        plugin.SetLargeDataTable(new PluginRequest1 { PluginGIDModel = ProviderItems.PluginGIDModel, PluginGIDAction = action, Params = new ParamsObject1 { Params = pars } }, table, host);
    }

    /// <summary>
    /// Each log row becomes "method type message", e.g. "GetDataTable ERROR ...". The table lives
    /// in this test's own database, so only this test's entries appear.
    /// </summary>
    string[] Logged() => host.Query("SELECT method || ' ' || type || ' ' || message FROM " + Log.LogTableName).Rows.Cast<DataRow>().Select(r => (string)r[0]).ToArray();

    /// <summary>
    /// Gives the HTTP status carried by the PripsanoException.
    /// </summary>
    static int Refusal(Action call) => Assert.Throws<PripsanoException>(call).Status;

    [Fact]
    public void Job1_Discover()
    {
        Assert.Equal("e1_pripsano 1.0", plugin.PluginName + " " + plugin.PluginVersion);
        Assert.NotEqual(Guid.Empty, plugin.PluginGID);
        Assert.NotEmpty(plugin.PluginDescription);
        string Names(ParamsObject1 p) => string.Join(",", p.Params.Select(x => x.ParName));
        // Each expected string is: model name, model parameters, then each action as
        // name:parameters, in the order GetAvailableModels returns them.
        Assert.Equal(new[] { "Pripsano_Polozky @ApiKey,@Vs Send:@ApiKey,@Vs,@Castka,@Popis,@Iban Cancel:@ApiKey,@Vs",
            "Pripsano_Vysledky @ApiKey,@Kurzor,@Meta", "Pripsano_Zdravi @ApiKey" },
            plugin.GetAvailableModels(host).Select(m => string.Join(" ", m.AvailableActions.Select(a => a.PubName + ":" + Names(a.AvailableParams))
                .Prepend(Names(m.AvailableParams)).Prepend(m.PubName))));
    }

    [Fact]
    public void Job2_Configure()
    {
#pragma warning disable SYSLIB0014
        Assert.True(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Tls12));
#pragma warning restore SYSLIB0014
        Assert.Single(host.Query("SELECT name FROM sqlite_master WHERE name = 'pe1_pripsano_Log'").Rows);
    }

    [Fact]
    public void Job3_ItemStateAndQrPayment()
    {
        Send("k3", "301", "12,50", "Faktura 301");
        DataRow row = Item("k3", "301").Rows.Cast<DataRow>().Single();
        Assert.Equal(12.5m, row["castka"]);
        Assert.Equal(0, row["stav"]);
        Assert.Contains("*AM:12.50*CC:CZK*X-VS:301*MSG:Faktura 301", (string)row["qr"]);
        // The first four bytes of any PNG file are 0x89 followed by "PNG".
        Assert.Equal("\x89PNG", string.Concat(Convert.FromBase64String((string)row["qr_png"]).Take(4).Select(b => (char)b)));
    }

    [Fact]
    public void Job4_SendOneItem()
    {
        Send("k4", "401", "10");
        Send("k4", "401", "10.00");
        Assert.Equal(1, Results("k4", "0", P("@Meta", "1")).Rows[0]["pocet_zmien"]);
        Pay("k4", "401", 5m);
        var refused = Assert.Throws<PripsanoException>(() => Send("k4", "401", "20"));
        Assert.Contains("Částku nelze změnit po přijetí platby. [neplatna_polozka] (VS 401)", refused.Message);
        Assert.Equal(10m, Item("k4", "401").Rows[0]["castka"]);
    }

    [Fact]
    public void Job5_CancelOneItem()
    {
        Send("k5", "501", "10");
        Send("k5", "502", "10");
        Cancel("k5", "501");
        Assert.Equal(404, Refusal(() => Item("k5", "501")));
        Pay("k5", "502", 0.01m);
        Assert.Equal(409, Refusal(() => Cancel("k5", "502")));
        Assert.Single(Item("k5", "502").Rows);
    }

    [Fact]
    public void Job6_SendManyItems()
    {
        // Rows of two keys go in two requests; an unknown key fails only its own group, and the
        // first such failure is thrown once every group has gone.
        var failed = Assert.Throws<PripsanoException>(() => Bulk(ProviderItems.ActionSendGuid, "k6", "ApiKey,Vs,Castka,Popis,Iban",
            "k6,601,10,A,", "k2,602,20,B,", "k6,603,0,zlá suma,", "k6,604,10,zlý IBAN,XX", "nikto,605,10,C,", "k6,606,10,D,"));
        Assert.Equal(401, failed.Status);
        Assert.Single(Item("k6", "601").Rows);
        Assert.Single(Item("k2", "602").Rows);
        Assert.Single(Item("k6", "606").Rows);
        Assert.Equal(404, Refusal(() => Item("k6", "603")));
        Assert.Equal(404, Refusal(() => Item("k6", "604")));
        string[] log = Logged();
        // The message for 603 names the parameter rather than starting with "Připsáno:", so the
        // plug-in is expected to refuse that row before sending it.
        Assert.Contains(log, m => m.StartsWith("SetLargeDataTable ERROR Parameter @Castka") && m.Contains("VS 603"));
        Assert.Contains(log, m => m.StartsWith("SetLargeDataTable ERROR Připsáno: Neplatný IBAN.") && m.Contains("VS 604"));
        Assert.Contains(log, m => m.Contains("neplatny_klic"));
    }

    [Fact]
    public void BulkSendGoesInRequestsOfAtMost500()
    {
        Bulk(ProviderItems.ActionSendGuid, "k8", "Vs,Castka,Popis", Enumerable.Range(1, 501).Select(i => i + ",1,P").ToArray());
        Assert.Empty(Logged());
        Assert.Single(Item("k8", "501").Rows);
    }

    [Fact]
    public void Job7_CancelManyItems()
    {
        Send("k7", "701", "10");
        Send("k7", "702", "10");
        Pay("k7", "701", 1m);
        // 701 has a payment, so only 702 is cancelled. 701's 409 polozka_uhrazena goes to the log
        // instead of stopping the job.
        Bulk(ProviderItems.ActionCancelGuid, "k7", "Vs", "701", "702");
        Assert.Single(Item("k7", "701").Rows);
        Assert.Equal(404, Refusal(() => Item("k7", "702")));
        Assert.Contains(Logged(), m => m.StartsWith("SetLargeDataTable ERROR") && m.Contains("polozka_uhrazena"));
    }

    [Fact]
    public void Job8_PaymentResultsFeed()
    {
        Send("k9", "801", "10");
        Send("k9", "802", "10");
        Pay("k9", "801", 10m);
        Send("k9", "803", "10");
        // The stand-in's page is 3 changes.
        var rows = Results("k9", "0").Rows.Cast<DataRow>().ToList();
        Assert.Equal("1 801 0 3 True False|2 802 0 3 True False|3 801 2 3 True False",
            string.Join("|", rows.Select(r => $"{r["poradi"]} {r["vs"]} {r["stav"]} {r["kurzor"]} {r["dalsi"]} {r["ztraceno"]}")));
        DataRow meta = Results("k9", "3", P("@Meta", "1")).Rows.Cast<DataRow>().Single();
        // From cursor 3 only change 4 remains. The cursor becomes 4, dalsi is false because 4 < 4
        // fails, and the count is 1.
        Assert.Equal("4 False False 1", $"{meta["kurzor"]} {meta["dalsi"]} {meta["ztraceno"]} {meta["pocet_zmien"]}");
        Assert.True((bool)Results("k9", "50", P("@Meta", "true")).Rows[0]["ztraceno"]);
        Assert.Throws<ArgumentException>(() => Results("k9", "-1"));
        Assert.Throws<ArgumentException>(() => Results("k9", "x"));
    }

    [Fact]
    public void Job9_HealthCheck()
    {
        DataRow row = Get(ProviderHealth.PluginGIDModel, Guid.Empty, P("@ApiKey", "k1")).Rows.Cast<DataRow>().Single();
        Assert.Equal("Provozovna 1 P1", row["provozovna"] + " " + row["provozovna_kod"]);
        Assert.IsType<DateTime>(row["cas"]);
        var refused = Assert.Throws<PripsanoException>(() => Get(ProviderHealth.PluginGIDModel, Guid.Empty, P("@ApiKey", "nikto")));
        Assert.Equal((401, "neplatny_klic"), (refused.Status, refused.Code));
        Assert.Contains("Chybějící nebo neznámý API klíč.", refused.Message);
    }

    [Fact]
    public void Job10_Search()
    {
        Send("k10", "1001", "10");
        Send("k10", "1002", "25");
        // The parameter name differs from the example host's @Search, so the search is expected to
        // be found by ValName __whereany alone. No cell of 1001's row contains "1002".
        var rows = Results("k10", "0", new EParams1 { ParName = "@Hladaj", ValName = "__whereany", Val = "1002" }).Rows;
        Assert.Equal("1002", Assert.Single(rows.Cast<DataRow>())["vs"]);
    }

    [Fact]
    public void Job11_ErrorLog()
    {
        Assert.Throws<ArgumentException>(() => Item("k1", "abc"));
        // "abc" fails the VS check before any call, so the log holds exactly this one entry.
        Assert.Equal("GetDataTable ERROR Variabilný symbol musí mať 1 až 10 číslic (nie samé nuly): 'abc'.", Assert.Single(Logged()));
    }

    [Fact]
    public void UnknownModelGivesEmptyTableAndUnknownBulkActionIsRefused()
    {
        // An unknown model gives a table with neither columns nor rows, while an unknown bulk
        // action throws.
        DataTable table = Get(Guid.NewGuid(), Guid.Empty, P("@ApiKey", "k1"));
        Assert.Equal((0, 0), (table.Columns.Count, table.Rows.Count));
        Assert.Throws<InvalidOperationException>(() => Bulk(Guid.NewGuid(), "k1", "Vs", "1"));
    }
}
