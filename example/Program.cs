// Example host: one short console program that does the part of the host program, which can't
// be had here. It creates the plug-in through IgwPlugin1, gives it a local SQLite database
// (HOST_DB, default host.db) through IPluginHost and runs one job from its command line:
//   list                                       the plug-in, its models, parameters and actions
//   log                                        the plug-in's log table
//   MODEL [ACTION] [@Par=value ...] [--search TEXT] [--schema] [--csv FILE]
// With --csv the action goes through SetLargeDataTable: column X of the file binds to @X.
using System.Data;
using ERPIO.AppSDK.Shared.Enums;
using ERPIO.AppSDK.Shared.Interfaces;
using ERPIO.AppSDK.Shared.Models;
using ERPIO.AppSDK.Shared.Plugins.Interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.VisualBasic.FileIO;

var host = new SqliteHost(Environment.GetEnvironmentVariable("HOST_DB") ?? "host.db");
IgwPlugin1 plugin = new e1_pripsano.Plugin();
plugin.RunPluginConfiguration(host);
var models = plugin.GetAvailableModels(host);
try
{
    if (args.Length == 0 || args[0] == "list")
    {
        Console.WriteLine($"{plugin.PluginName} {plugin.PluginVersion} {plugin.PluginGID}\n{plugin.PluginDescription}");
        foreach (var m in models)
        {
            Console.WriteLine($"\n{m.PubName} ({m.SysName}): {m.Description}\n  params: " + string.Join(", ", m.AvailableParams.Params.Select(p => p.ParName + " " + p.DType)));
            foreach (var a in m.AvailableActions)
                Console.WriteLine($"  action {a.PubName}: {a.Description}\n    params: " + string.Join(", ", a.AvailableParams.Params.Select(p => p.ParName + " " + p.DType)));
        }
        return 0;
    }
    if (args[0] == "log")
    {
        Print(host.Query("SELECT * FROM " + e1_pripsano.Log.LogTableName));
        return 0;
    }
    var model = models.FirstOrDefault(m => m.PubName == args[0]) ?? throw new ArgumentException("Neznámy model " + args[0]);
    var request = new PluginRequest1 { PluginGIDModel = model.PluginGIDModel, Params = new ParamsObject1 { Params = new List<EParams1>() } };
    string csv = null;
    for (int i = 1; i < args.Length; i++)
    {
        string a = args[i];
        int eq = a.IndexOf('=');
        if (a.StartsWith('@') && eq > 0)
            request.Params.Params.Add(new EParams1 { ParName = a[..eq], ValName = a[..eq], Val = a[(eq + 1)..] });
        else if (a == "--search") request.Params.Params.Add(new EParams1 { ParName = "@Search", ValName = "__whereany", Val = args[++i] });
        else if (a == "--schema") request.Params.Params.Add(new EParams1 { ParName = "__schemaonly" });
        else if (a == "--csv") csv = args[++i];
        else request.PluginGIDAction = model.AvailableActions.FirstOrDefault(x => x.PubName == a)?.PluginGIDModel ?? throw new ArgumentException("Neznáma akcia " + a);
    }
    if (csv == null)
    {
        Print(plugin.GetDataTable(request, host).Tables[0]);
        return 0;
    }
    var table = new DataTable();
    using (var parser = new TextFieldParser(csv) { Delimiters = new[] { "," }, HasFieldsEnclosedInQuotes = true })
    {
        foreach (string column in parser.ReadFields() ?? Array.Empty<string>())
        {
            table.Columns.Add(column);
            request.Params.Params.Add(new EParams1 { ParName = "@" + column, ValName = column });
        }
        while (!parser.EndOfData) table.Rows.Add(parser.ReadFields());
    }
    plugin.SetLargeDataTable(request, table, host);
    Console.WriteLine(table.Rows.Count + " riadkov spracovaných; chyby riadkov sú v logu (log).");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

static void Print(DataTable table)
{
    Console.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
    foreach (DataRow row in table.Rows)
        Console.WriteLine(string.Join("\t", row.ItemArray));
}

/// <summary>The host's SQLData: runs the plug-in's SQL on a local SQLite database file.</summary>
public class SqliteHost(string path) : IPluginHost, ISQLData
{
    public ISQLData SQLData => this;

    public int ExecuteCommand(enSQLConnectionType connection, string sql, Dictionary<string, object> parameters)
    {
        using var db = Open();
        return Command(db, sql, parameters).ExecuteNonQuery();
    }

    public DataTable Query(string sql)
    {
        using var db = Open();
        var table = new DataTable();
        table.Load(Command(db, sql, new()).ExecuteReader());
        return table;
    }

    SqliteConnection Open()
    {
        var db = new SqliteConnection("Data Source=" + path + ";Pooling=False");
        db.Open();
        return db;
    }

    static SqliteCommand Command(SqliteConnection db, string sql, Dictionary<string, object> parameters)
    {
        var command = db.CreateCommand();
        command.CommandText = sql;
        foreach (var p in parameters) command.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
        return command;
    }
}
