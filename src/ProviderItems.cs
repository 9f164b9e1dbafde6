/*
 * Exposes payment items of the Připsáno service to the host. GetTable reads one item by its
 * variable symbol, Cancel deletes one, and Send posts one item through SendBatch, which can also
 * post many. Every entry point passes the variable symbol through ValidateVs and hands the API key
 * to PripsanoClient.Call, which returns the parsed JSON. NewTable and FillRow define the item
 * columns and map response fields onto them, and ProviderResults reuses both without the QR
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Text.RegularExpressions;
using ERPIO.AppSDK.Shared.Enums;
using ERPIO.AppSDK.Shared.Interfaces;
using ERPIO.AppSDK.Shared.Models;
using Newtonsoft.Json.Linq;

namespace e1_pripsano
{
	/// <summary>
	/// Položky na úhradu v službe Připsáno. Kľúčom položky je variabilný symbol.
	/// Akcie Odoslať a Zrušiť sú dostupné cez AvailableActions.
	/// </summary>
	public static class ProviderItems
	{
		/// <summary>
		/// Parameter names shared by the data source and both actions; the host passes values under
		/// these names and Tools.GetParam reads them back.
		/// </summary>
		public const string ParamApiKey = "@ApiKey";
		public const string ParamVs = "@Vs";
		public const string ParamAmount = "@Castka";
		public const string ParamDescription = "@Popis";
		public const string ParamIban = "@Iban";

		public static Guid PluginGIDModel = Guid.Parse("815E969B-EF65-4D14-BC43-9D1790137F4D");
		public const string PubName = "Pripsano_Polozky";
		public const string SysName = "e1_pripsano_polozky";
		public const string Description = "Připsáno: stav položky na úhradu a QR platba (GET /polozky/{vs}); akcie Odoslať a Zrušiť";

		public static ParamsObject1 AvailableParams = Tools.Params(
			Tools.Param(ParamApiKey, enDataType.String),
			Tools.Param(ParamVs, enDataType.String));

		public static Guid ActionSendGuid = Guid.Parse("F2C7E956-C508-4C5F-AD4E-33BDB8A9950D");
		public static Guid ActionCancelGuid = Guid.Parse("52B8714B-BF09-4154-80CB-B1CB54EC3A1D");

		public static List<PluginProvider1> AvailableActions = new List<PluginProvider1>
		{
			new PluginProvider1
			{
				SysName = "SendItem",
				PubName = "Send",
				Description = "Odošle položku na úhradu do Připsáno (POST /polozky); existujúcu s rovnakou sumou nechá bezo zmeny",
				PluginGIDModel = ActionSendGuid,
				AvailableParams = Tools.Params(
					Tools.Param(ParamApiKey, enDataType.String),
					Tools.Param(ParamVs, enDataType.String),
					Tools.Param(ParamAmount, enDataType.Decimal),
					Tools.Param(ParamDescription, enDataType.String),
					Tools.Param(ParamIban, enDataType.String))
			},
			new PluginProvider1
			{
				SysName = "CancelItem",
				PubName = "Cancel",
				Description = "Zruší nezaplatenú položku (DELETE /polozky/{vs}); nejde po prijatí akejkoľvek platby",
				PluginGIDModel = ActionCancelGuid,
				AvailableParams = Tools.Params(
					Tools.Param(ParamApiKey, enDataType.String),
					Tools.Param(ParamVs, enDataType.String))
			}
		};

		/// <summary>
		/// Accepts one to ten ASCII digits and nothing else, so text such as '12a' fails; all-zero
		/// values are rejected separately in ValidateVs.
		/// </summary>
		private static readonly Regex VsRegex = new Regex(@"^[0-9]{1,10}$", RegexOptions.Compiled);

		/// <summary>Stav jednej položky volaný s nastaveným parametrom @Vs.</summary>
		public static DataTable GetTable(PluginRequest1 request, IPluginHost IHost)
		{
			DataTable dt = NewTable(true);
			// Schema-only requests get the empty table with all its columns and make no HTTP call.
			if (Tools.IsRequestSchemaOnly(request)) return dt;
			string vs = ValidateVs(Tools.GetParam(request, ParamVs));
			var json = PripsanoClient.Call(HttpMethod.Get,
				"/polozky/" + Uri.EscapeDataString(vs), Tools.GetParam(request, ParamApiKey), null);
			FillRow(dt.NewRow(), json, dt, true);
			return dt;
		}

		/// <summary>Rozparsuje a overí parametre akcie Odoslať.</summary>
		public static ItemIn ParseItem(PluginRequest1 request)
		{
			var it = new ItemIn
			{
				Vs = ValidateVs(Tools.GetParam(request, ParamVs)),
				ApiKey = Tools.GetParam(request, ParamApiKey)
			};
			decimal amount;
			if (!Tools.TryParseDecimal(Tools.GetParam(request, ParamAmount), out amount) || amount <= 0m)
				throw new ArgumentException("Parameter @Castka musí byť číslo väčšie ako 0 (VS " + it.Vs + ").");
			// Rounding to two places changes any value with more decimals: 12.345 rounds to 12.34
			// and fails, while 12.5 is unchanged and passes.
			if (Math.Round(amount, 2) != amount)
				throw new ArgumentException("Parameter @Castka môže mať najviac 2 desatinné miesta (VS " + it.Vs + ").");
			it.Amount = amount;
			string desc = (Tools.GetParam(request, ParamDescription) ?? "").Trim();
			if (desc.Length == 0) throw new ArgumentException("Parameter @Popis je povinný (VS " + it.Vs + ").");
			// The description is trimmed and required, and a longer one is cut to its first 200
			// characters rather than rejected.
			it.Description = desc.Length > 200 ? desc.Substring(0, 200) : desc;
			// Spaces are stripped and letters upper-cased, so 'ab 12 cd' becomes 'AB12CD'; an
			// empty result becomes null so that SendBatch leaves the iban key out of the request.
			string iban = (Tools.GetParam(request, ParamIban) ?? "").Replace(" ", "").ToUpperInvariant();
			it.Iban = iban.Length == 0 ? null : iban;
			return it;
		}

		/// <summary>Akcia Odoslať pre jednu položku (POST /polozky).</summary>
		public static void Send(PluginRequest1 request, IPluginHost IHost)
		{
			ItemIn item = ParseItem(request);
			// SendBatch checks that the response has one result per sent item, so index 0 exists
			// here.
			SendResult r = SendBatch(item.ApiKey, new List<ItemIn> { item })[0];
			// A rejected item becomes an exception carrying the service's error code, or
			// 'odmitnuto' when none was returned, plus the VS; any other action returns silently.
			if (r.Rejected)
				throw new PripsanoException(r.ErrorCode ?? "odmitnuto", 200,
					PripsanoClient.ErrorMessage(r.ErrorCode ?? "odmitnuto", r.ErrorMessage, 0) + " (VS " + item.Vs + ")");
		}

		/// <summary>
		/// Odosiela položky dávkovo (POST /polozky, max. 500 naraz). Výsledok je pre každú položku.
		/// </summary>
		public static List<SendResult> SendBatch(string apiKey, IList<ItemIn> items)
		{
			var results = new List<SendResult>();
			// Items go out in chunks of at most 500 per POST: 1200 items make three calls with
			// 500, 500 and 200 entries, and results are appended in item order.
			for (int start = 0; start < items.Count; start += 500)
			{
				var arr = new JArray();
				int count = Math.Min(500, items.Count - start);
				for (int j = 0; j < count; j++)
				{
					ItemIn it = items[start + j];
					var o = new JObject { ["vs"] = it.Vs, ["castka"] = it.Amount, ["popis"] = it.Description };
					if (it.Iban != null) o["iban"] = it.Iban;
					arr.Add(o);
				}
				var body = new JObject { ["polozky"] = arr };
				var json = PripsanoClient.Call(HttpMethod.Post, "/polozky", apiKey, body);
				var res = json["vysledek"] as JArray ?? new JArray();
				// Results are matched to items by position, so a count mismatch aborts; chunks
				// posted before it have already been sent, and their results are lost with the
				// exception.
				if (res.Count != count)
					throw new InvalidOperationException("Připsáno vrátilo " + res.Count + " výsledkov pre "
						+ count + " odoslaných položiek.");
				for (int j = 0; j < count; j++)
				{
					JObject r = (JObject)res[j];
					JObject err = r["chyba"] as JObject;
					results.Add(new SendResult
					{
						Vs = r.Value<string>("vs") ?? items[start + j].Vs,
						Action = r.Value<string>("akce"),
						ErrorCode = err != null ? err.Value<string>("kod") : null,
						ErrorMessage = err != null ? err.Value<string>("zprava") : null
					});
				}
			}
			return results;
		}

		/// <summary>Akcia Zrušiť (DELETE /polozky/{vs}).</summary>
		public static void Cancel(PluginRequest1 request, IPluginHost IHost)
		{
			string vs = ValidateVs(Tools.GetParam(request, ParamVs));
			PripsanoClient.Call(HttpMethod.Delete,
				"/polozky/" + Uri.EscapeDataString(vs), Tools.GetParam(request, ParamApiKey), null);
		}

		/// <summary>VS musí mať 1 až 10 číslic a nesmie byť iba z núl.</summary>
		public static string ValidateVs(string vs)
		{
			vs = (vs ?? "").Trim();
			// Trim('0') leaves nothing only when every digit is zero, so '000' fails while '0012'
			// passes and is returned with its leading zeros kept.
			if (!VsRegex.IsMatch(vs) || vs.Trim('0').Length == 0)
				throw new ArgumentException("Variabilný symbol musí mať 1 až 10 číslic (nie samé nuly): '" + vs + "'.");
			return vs;
		}

		/// <summary>Tabuľka štandardných stĺpcov položky.</summary>
		public static DataTable NewTable(bool withQr)
		{
			// FillRow writes exactly these columns and ProviderResults extends them; the two QR
			// columns exist only when withQr is set.
			var dt = new DataTable("pripsano_polozka");
			dt.Columns.Add("vs", typeof(string));
			dt.Columns.Add("castka", typeof(decimal));
			dt.Columns.Add("stav", typeof(int));
			dt.Columns.Add("uhrazeno", typeof(decimal));
			dt.Columns.Add("uhrazeno_hotove", typeof(decimal));
			dt.Columns.Add("cas_platby", typeof(DateTime));
			dt.Columns.Add("upravena_castka", typeof(decimal));
			dt.Columns.Add("vydano", typeof(bool));
			dt.Columns.Add("cas_vydani", typeof(DateTime));
			dt.Columns.Add("vydani_zpusob", typeof(string));
			dt.Columns.Add("vydani_poznamka", typeof(string));
			if (withQr)
			{
				dt.Columns.Add("qr", typeof(string));
				dt.Columns.Add("qr_png", typeof(string));
			}
			return dt;
		}

		/// <summary>
		/// Copies the response fields into row through the Tools converters, adds the row to dt and
		/// returns it so callers can fill further columns; row must come from dt.NewRow(), and
		/// withQr must match the flag passed to NewTable for dt, since the QR columns exist only
		/// then.
		/// </summary>
		public static DataRow FillRow(DataRow row, JObject j, DataTable dt, bool withQr)
		{
			row["vs"] = Tools.Str(j["vs"]);
			row["castka"] = Tools.Dec(j["castka"]);
			row["stav"] = Tools.Int(j["stav"]);
			row["uhrazeno"] = Tools.Dec(j["uhrazeno"]);
			row["uhrazeno_hotove"] = Tools.Dec(j["uhrazeno_hotove"]);
			row["cas_platby"] = Tools.Time(j["cas_platby"]);
			row["upravena_castka"] = Tools.Dec(j["upravena_castka"]);
			row["vydano"] = Tools.Bool(j["vydano"]);
			row["cas_vydani"] = Tools.Time(j["cas_vydani"]);
			row["vydani_zpusob"] = Tools.Str(j["vydani_zpusob"]);
			row["vydani_poznamka"] = Tools.Str(j["vydani_poznamka"]);
			if (withQr)
			{
				var qr = j.Value<string>("qr");
				row["qr"] = Tools.Str(j["qr"]);
				// Missing or empty QR text leaves qr_png as DBNull; otherwise QrCode.ToPngBase64
				// renders the text.
				row["qr_png"] = string.IsNullOrEmpty(qr) ? (object)DBNull.Value : QrCode.ToPngBase64(qr, 8, 4);
			}
			dt.Rows.Add(row);
			return row;
		}

		/// <summary>
		/// Validated input for one item, filled by ParseItem; Iban is null when none was given.
		/// </summary>
		public sealed class ItemIn
		{
			public string ApiKey;
			public string Vs;
			public decimal Amount;
			public string Description;
			public string Iban;
		}

		/// <summary>
		/// Per-item outcome of SendBatch; Action holds the service's akce value, and the error
		/// fields are null when the response had no chyba object.
		/// </summary>
		public sealed class SendResult
		{
			public string Vs;
			public string Action;
			public string ErrorCode;
			public string ErrorMessage;
			/// <summary>Položka bola odmietnutá.</summary>
			public bool Rejected
			{
				get { return string.Equals(Action, "odmitnuto", StringComparison.OrdinalIgnoreCase); }
			}
		}
	}
}
