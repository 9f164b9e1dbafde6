/*
 * Reads payment result changes from the Připsáno service starting at a cursor and returns them
 * either as one row per change or, in meta mode, as a single summary row. Change rows reuse the
 * item columns and FillRow from ProviderItems, then add the change's poradi together with the
 * response's new cursor and flags, repeated in every row.
 */
using System;
using System.Data;
using System.Net.Http;
using ERPIO.AppSDK.Shared.Enums;
using ERPIO.AppSDK.Shared.Interfaces;
using ERPIO.AppSDK.Shared.Models;
using Newtonsoft.Json.Linq;

namespace e1_pripsano
{
	/// <summary>
	/// Zmeny výsledkov platieb od kurzora (GET /vysledky).
	/// </summary>
	public static class ProviderResults
	{
		public const string ParamApiKey = "@ApiKey";
		public const string ParamCursor = "@Kurzor";
		public const string ParamMeta = "@Meta";

		public static Guid PluginGIDModel = Guid.Parse("54F74D66-921A-4148-9712-02DCB41C34EF");
		public const string PubName = "Pripsano_Vysledky";
		public const string SysName = "e1_pripsano_vysledky";
		public const string Description = "Připsáno: zmeny výsledkov platieb od kurzora (GET /vysledky). @Meta=1 vráti iba kurzor, dalsi, ztraceno";

		public static ParamsObject1 AvailableParams = Tools.Params(
			Tools.Param(ParamApiKey, enDataType.String),
			Tools.Param(ParamCursor, enDataType.Int),
			Tools.Param(ParamMeta, enDataType.String));

		/// <summary>
		/// Zmeny od kurzora, jedna zmena na riadok, s novým kurzorom a príznakmi dalsi/ztraceno
		/// v každom riadku. Pri @Meta=1 vráti jediný riadok s kurzorom, príznakmi a počtom zmien.
		/// </summary>
		public static DataTable GetTable(PluginRequest1 request, IPluginHost IHost)
		{
			string metaParam = Tools.GetParam(request, ParamMeta);
			// Meta mode is on for '1' or any casing of 'true'; it also decides which schema a
			// schema-only request receives.
			bool meta = metaParam == "1" || string.Equals(metaParam, "true", StringComparison.OrdinalIgnoreCase);
			if (Tools.IsRequestSchemaOnly(request)) return meta ? NewMetaTable() : NewChangesTable();

			long cursor = 0;
			string c = Tools.GetParam(request, ParamCursor).Trim();
			// An empty cursor means 0; a non-numeric or negative one is rejected before any
			// request is made.
			if (c.Length > 0 && (!long.TryParse(c, out cursor) || cursor < 0))
				throw new ArgumentException("Parameter @Kurzor musí byť celé číslo >= 0.");
			var json = PripsanoClient.Call(HttpMethod.Get, "/vysledky?od=" + cursor,
				Tools.GetParam(request, ParamApiKey), null);
			var zmeny = json["zmeny"] as JArray ?? new JArray();
			int newCursor = (int)Tools.Int(json["kurzor"]);
			bool hasMore = (bool)Tools.Bool(json["dalsi"]);
			// A missing or null ztraceno counts as false.
			bool lost = json["ztraceno"] != null && json["ztraceno"].Type != JTokenType.Null
				&& (bool)Tools.Bool(json["ztraceno"]);

			if (meta)
			{
				DataTable m = NewMetaTable();
				DataRow r = m.NewRow();
				r["kurzor"] = newCursor;
				r["dalsi"] = hasMore;
				r["ztraceno"] = lost;
				// With no changes the changes table would be empty and carry no cursor, so the
				// meta row still reports kurzor together with the number of changes.
				r["pocet_zmien"] = zmeny.Count;
				m.Rows.Add(r);
				return m;
			}
			DataTable dt = NewChangesTable();
			foreach (JObject z in zmeny)
			{
				// FillRow has already added the row to dt, so the extra columns are set on a row
				// that is in the table.
				DataRow row = ProviderItems.FillRow(dt.NewRow(), z, dt, false);
				row["poradi"] = Tools.Int(z["poradi"]);
				row["kurzor"] = newCursor;
				row["dalsi"] = hasMore;
				row["ztraceno"] = lost;
			}
			return dt;
		}

		private static DataTable NewChangesTable()
		{
			DataTable dt = ProviderItems.NewTable(false);
			dt.TableName = "pripsano_vysledky";
			dt.Columns.Add("poradi", typeof(int));
			dt.Columns.Add("kurzor", typeof(int));
			dt.Columns.Add("dalsi", typeof(bool));
			dt.Columns.Add("ztraceno", typeof(bool));
			return dt;
		}

		private static DataTable NewMetaTable()
		{
			return new DataTable("pripsano_vysledky_meta")
			{
				Columns = { { "kurzor", typeof(int) }, { "dalsi", typeof(bool) }, { "ztraceno", typeof(bool) },
					{ "pocet_zmien", typeof(int) } }
			};
		}
	}
}
