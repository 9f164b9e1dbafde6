// Stand-in for the Připsáno payment service, which can't be had here: a small working
// replacement of the REST routes that the plug-in e1_pripsano calls, plus POST /platby for the
// bank's part (an incoming payment), which the real service reads from the bank itself.
// It listens on loopback only and keeps its state in memory.
//   --port N (0 = any free port)  --keys k1,k2 (one establishment a key)
//   --page N (page size of /vysledky)  --ucet IBAN (the establishments' account for QR payments)
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

var app = Pripsano.Server.Start(args);
Console.WriteLine("Připsáno stand-in listening on " + string.Join(", ", app.Urls));
app.WaitForShutdown();

namespace Pripsano
{
    public class Item
    {
        public string Vs = "", Popis = "";
        public string? Iban;
        public decimal Castka, Uhrazeno;
        public DateTimeOffset? CasPlatby;
    }

    public class Establishment(string key, int number)
    {
        public string Key = key, Name = "Provozovna " + number, Code = "P" + number;
        public Dictionary<string, Item> Items = new();
        public List<Dictionary<string, object?>> Changes = new();
        public SemaphoreSlim Gate = new(1);
    }

    public static class Server
    {
        public const int MaxItems = 500;
        static readonly Regex VsRegex = new(@"^[0-9]{1,10}$"), IbanRegex = new(@"^[A-Z]{2}[0-9]{2}[A-Z0-9]{10,30}$");

        public static WebApplication Start(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var config = builder.Configuration;
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, config.GetValue("port", 5080)));
            int page = config.GetValue("page", 100);
            string account = config["ucet"] ?? "CZ6508000000192000145399";
            var keys = (config["keys"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            var establishments = keys.Select((k, i) => new Establishment(k, i + 1)).ToDictionary(e => e.Key);

            var app = builder.Build();
            app.Use(async (ctx, next) =>
            {
                if (!establishments.TryGetValue(ctx.Request.Headers["X-Api-Key"].ToString(), out var e))
                {
                    await Error(401, "neplatny_klic", "Chybějící nebo neznámý API klíč.").ExecuteAsync(ctx);
                    return;
                }
                ctx.Items["e"] = e;
                await e.Gate.WaitAsync();
                try { await next(ctx); }
                finally { e.Gate.Release(); }
            });

            app.MapPost("/polozky", (HttpContext ctx, JsonElement body) =>
            {
                var e = (Establishment)ctx.Items["e"]!;
                if (!body.TryGetProperty("polozky", out var list) || list.ValueKind != JsonValueKind.Array)
                    return Error(400, "neplatny_pozadavek", "Chybí pole polozky.");
                if (list.GetArrayLength() > MaxItems)
                    return Error(400, "prilis_mnoho_polozek", "Nejvýše " + MaxItems + " položek v jednom požadavku.");
                return Results.Json(new { vysledek = list.EnumerateArray().Select(p => Upsert(e, p, account)).ToList() });
            });
            app.MapGet("/polozky/{vs}", (HttpContext ctx, string vs) =>
                Find(ctx, vs, out var e, out var it) ?? Results.Json(Fields(it!, account)));
            app.MapDelete("/polozky/{vs}", (HttpContext ctx, string vs) =>
            {
                if (Find(ctx, vs, out var e, out var it) is IResult missing) return missing;
                if (it!.Uhrazeno != 0)
                    return Error(409, "polozka_uhrazena", "Položku s přijatou platbou nelze zrušit.");
                e.Items.Remove(vs);
                AddChange(e, it, "zruseno", account);
                return Results.Json(new { vs, akce = "zruseno" });
            });
            app.MapPost("/platby", (HttpContext ctx, JsonElement body) =>
            {
                string vs = Text(body, "vs") ?? "";
                if (Find(ctx, vs, out var e, out var it) is IResult missing) return missing;
                if (!body.TryGetProperty("castka", out var c) || !c.TryGetDecimal(out decimal amount) || amount <= 0)
                    return Error(400, "neplatna_castka", "Částka platby musí být kladné číslo.");
                it!.Uhrazeno += amount;
                it.CasPlatby = DateTimeOffset.Now;
                AddChange(e, it, "platba", account);
                return Results.Json(Fields(it, account));
            });
            app.MapGet("/vysledky", (HttpContext ctx, long od) =>
            {
                var e = (Establishment)ctx.Items["e"]!;
                var zmeny = e.Changes.Skip((int)Math.Min(od, e.Changes.Count)).Take(page).ToList();
                long kurzor = zmeny.Count > 0 ? (long)zmeny[^1]["poradi"]! : od;
                return Results.Json(new { zmeny, kurzor, dalsi = kurzor < e.Changes.Count, ztraceno = od > e.Changes.Count });
            });
            app.MapGet("/zdravi", (HttpContext ctx) =>
            {
                var e = (Establishment)ctx.Items["e"]!;
                return Results.Json(new { verze_api = "1", provozovna = e.Name, provozovna_kod = e.Code, typ = "test", klic = "platny", cas = DateTimeOffset.Now });
            });
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        static IResult Error(int status, string kod, string zprava) =>
            Results.Json(new { chyba = new { kod, zprava } }, statusCode: status);

        static string? Text(JsonElement o, string name) =>
            o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        static IResult? Find(HttpContext ctx, string vs, out Establishment e, out Item? it)
        {
            e = (Establishment)ctx.Items["e"]!;
            return e.Items.TryGetValue(vs, out it) ? null : Error(404, "nenalezeno", "Položka s VS " + vs + " neexistuje.");
        }

        // One item of POST /polozky: created, left unchanged, changed or refused.
        static object Upsert(Establishment e, JsonElement p, string account)
        {
            string vs = Text(p, "vs") ?? "", popis = (Text(p, "popis") ?? "").Trim();
            string? iban = Text(p, "iban");
            decimal castka = 0;
            string? refusal =
                !VsRegex.IsMatch(vs) || vs.Trim('0').Length == 0 ? "Neplatný variabilní symbol." :
                !p.TryGetProperty("castka", out var c) || c.ValueKind != JsonValueKind.Number || !c.TryGetDecimal(out castka)
                    || castka <= 0 || Math.Round(castka, 2) != castka ? "Neplatná částka." :
                popis.Length == 0 ? "Chybí popis." :
                iban != null && !IbanRegex.IsMatch(iban) ? "Neplatný IBAN." : null;
            string akce;
            if (refusal == null && e.Items.TryGetValue(vs, out var it))
            {
                if (it.Castka == castka) return new { vs, akce = "beze_zmeny" };
                if (it.Uhrazeno != 0) refusal = "Částku nelze změnit po přijetí platby.";
                akce = "zmeneno";
            }
            else
            {
                it = new Item { Vs = vs };
                akce = "vytvoreno";
            }
            if (refusal != null) return new { vs, akce = "odmitnuto", chyba = new { kod = "neplatna_polozka", zprava = refusal } };
            it.Castka = castka;
            it.Popis = popis;
            it.Iban = iban;
            e.Items[vs] = it;
            AddChange(e, it, akce, account);
            return new { vs, akce };
        }

        static void AddChange(Establishment e, Item it, string akce, string account)
        {
            var change = Fields(it, account);
            change["poradi"] = (long)e.Changes.Count + 1;
            change["akce"] = akce;
            e.Changes.Add(change);
        }

        // The item as GET /polozky/{vs} gives it; stav: 0 unpaid, 1 partly paid, 2 paid.
        static Dictionary<string, object?> Fields(Item it, string account) => new()
        {
            ["vs"] = it.Vs,
            ["castka"] = it.Castka,
            ["stav"] = it.Uhrazeno <= 0 ? 0 : it.Uhrazeno < it.Castka ? 1 : 2,
            ["uhrazeno"] = it.Uhrazeno,
            ["uhrazeno_hotove"] = 0m,
            ["cas_platby"] = it.CasPlatby?.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
            ["upravena_castka"] = null,
            ["vydano"] = false,
            ["cas_vydani"] = null,
            ["vydani_zpusob"] = null,
            ["vydani_poznamka"] = null,
            ["qr"] = "SPD*1.0*ACC:" + (it.Iban ?? account) + "*AM:" + it.Castka.ToString("0.00", CultureInfo.InvariantCulture)
                + "*CC:CZK*X-VS:" + it.Vs + "*MSG:" + it.Popis.Replace('*', ' ')
        };
    }
}
