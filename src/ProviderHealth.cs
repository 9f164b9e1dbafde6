/*
 * Builds a one-row table that checks the service connection. NewTable fixes the six-column schema.
 * GetTable returns that schema empty for a schema-only request; otherwise it makes one GET call to
 * /zdravi with the @ApiKey value and copies the response fields into the row. Plugin registers the
 * provider through the static members and routes requests here by PluginGIDModel.
 */
using ERPIO.AppSDK.Shared.Enums;
using ERPIO.AppSDK.Shared.Models;
using ERPIO.AppSDK.Shared.Interfaces;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Net.Http;

namespace e1_pripsano
{
    //Provider: zdravie - overenie spojenia a API kľúča (jeden riadok)
    public static class ProviderHealth
    {
        public static Guid PluginGIDModel = Guid.Parse("D1A6C0F4-3B52-4E8A-9C77-5E21B8F0A3D6");
        public const string PubName = "Pripsano_Zdravi";
        public const string SysName = "e1_pripsano_zdravi";
        public const string Description = "Připsáno: kontrola spojenia, platnosti kľúča a typu prevádzky (GET /zdravi)";

        /// <summary>
        /// Plugin.BuildRowRequest also uses this name to carry the key from the request into each
        /// per-row request.
        /// </summary>
        public const string ParamApiKey = "@ApiKey";

        public static ParamsObject1 AvailableParams = Tools.Params(Tools.Param(ParamApiKey, enDataType.String));

        private static DataTable NewTable()
        {
            return new DataTable("pripsano_zdravi")
            {
                Columns = { { "verze_api", typeof(string) }, { "provozovna", typeof(string) }, { "provozovna_kod", typeof(string) }, { "typ", typeof(string) }, { "klic", typeof(string) }, { "cas", typeof(DateTime) } }
            };
        }

        public static DataTable GetTable(PluginRequest1 request, IPluginHost IHost)
        {
            DataTable table = NewTable();
            // Returning before the call gives the host the columns without contacting the service.
            if (Tools.IsRequestSchemaOnly(request)) return table;

            // A missing key parameter is passed as an empty string, because GetParam returns "".
            JObject resp = PripsanoClient.Call(HttpMethod.Get, "/zdravi", Tools.GetParam(request, ParamApiKey), null);
            DataRow row = table.NewRow();
            // A field that is missing or JSON null becomes DBNull.
            row["verze_api"] = Tools.Str(resp["verze_api"]);
            row["provozovna"] = Tools.Str(resp["provozovna"]);
            row["provozovna_kod"] = Tools.Str(resp["provozovna_kod"]);
            row["typ"] = Tools.Str(resp["typ"]);
            row["klic"] = Tools.Str(resp["klic"]);
            // The timestamp is converted to server-local time; an unparseable value gives DBNull.
            row["cas"] = Tools.Time(resp["cas"]);
            table.Rows.Add(row);
            return table;
        }
    }
}
