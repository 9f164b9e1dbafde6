/*
 * Holds shared helpers: reading request parameters by name, detecting schema-only and verbose
 * flags, building parameter declarations, parsing decimals, turning JSON tokens into cell values,
 * and the whole-row text filter applied to every returned table. Log writes rows to a local SQL
 * table named after the assembly file. Both of its methods swallow all exceptions, so logging
 * never makes a plugin call fail.
 */
using ERPIO.AppSDK.Shared.Enums;
using ERPIO.AppSDK.Shared.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace e1_pripsano
{
    public static class Tools
    {
        public static string GetParam(PluginRequest1 request, string paramName)
        {
            try
            {
                // The first parameter matching the name under current-culture case-insensitive
                // comparison wins. A missing request, list or parameter, or any exception, yields
                // "".
                EParams1 p = request?.Params?.Params?.FirstOrDefault(x => string.Equals(x.ParName, paramName, StringComparison.CurrentCultureIgnoreCase));
                return Convert.ToString(p?.Val, CultureInfo.InvariantCulture) ?? "";
            }
            catch
            {
                return "";
            }
        }

        //schema-only fáza GetDataTable (ERPIO kontrakt)
        public static bool IsRequestSchemaOnly(PluginRequest1 request)
        {
            // The presence of a parameter with this name is enough; its value is never checked.
            return request?.Params?.Params != null && request.Params.Params.Any(p => string.Equals(p.ParName, "__schemaonly", StringComparison.CurrentCultureIgnoreCase));
        }

        public static bool IsVerboseLog(PluginRequest1 request)
        {
            string v = GetParam(request, "@verboseLog");
            // Only "1" or "true" in any letter case count; "yes" or "0" give false.
            return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }

        //==== kontrakt parametrov ====
        public static EParams1 Param(string name, enDataType type) => new EParams1 { ParName = name, DType = type };
        public static ParamsObject1 Params(params EParams1[] pars) => new ParamsObject1 { Params = new List<EParams1>(pars) };

        //==== pomocné ====
        public static bool TryParseDecimal(string s, out decimal value)
        {
            value = 0m;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // For example, "1 234,50" loses its spaces to become "1234,50", and because it has a
            // comma but no dot it becomes "1234.50". "1,234.50" keeps its comma and fails, since
            // thousands separators are not allowed.
            s = s.Trim().Replace("\u00A0", "").Replace(" ", "");
            if (s.Contains(",") && !s.Contains(".")) s = s.Replace(',', '.');
            return decimal.TryParse(s, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out value);
        }

        //JSON tokeny do DataTable (null -> DBNull)
        public static object Str(JToken t) => t != null && t.Type != JTokenType.Null ? t.ToString() : DBNull.Value;
        /// <summary>
        /// `Value&lt;T&gt;` converts the token, so a numeric JSON string still yields a number.
        /// </summary>
        public static object Dec(JToken t) => t != null && t.Type != JTokenType.Null ? (object)t.Value<decimal>() : DBNull.Value;
        public static object Int(JToken t) => t != null && t.Type != JTokenType.Null ? (object)t.Value<int>() : DBNull.Value;
        public static object Bool(JToken t) => t != null && t.Type != JTokenType.Null ? (object)t.Value<bool>() : DBNull.Value;

        //cas okamihu ("2026-07-15T10:30:00+02:00") -> server-lokalny DateTime; pri chybe DBNull
        public static object Time(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return DBNull.Value;
            // For example, "10:30+02:00" is 08:30 UTC, which becomes 08:30 on a server running in
            // UTC. A string without an offset is read as local time.
            if (!DateTimeOffset.TryParse(t.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset d))
                return DBNull.Value;
            return d.LocalDateTime;
        }

        //whereany: riadky kde aspoň jeden stĺpec obsahuje hľadaný reťazec (case-insensitive;
        //prázdny filter -> všetky riadky).
        public static DataTable CustomSearch(PluginRequest1 request, DataTable dt)
        {
            if (dt == null) return null;
            // The filter parameter is found by ValName, not by ParName.
            string filter = request?.Params?.Params?.FirstOrDefault(p => p.ValName == "__whereany")?.Val?.ToString();
            if (string.IsNullOrWhiteSpace(filter)) return dt;
            filter = filter.Trim();
            // Clone copies the columns without rows, so the result keeps the source schema.
            var result = dt.Clone();
            foreach (DataRow row in dt.Rows)
            {
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    // A DBNull cell converts to "" and is skipped. After the first match the loop
                    // breaks, so a row is imported once even when several columns match; for
                    // example, filter "abc" matches "xABCy".
                    string cell = Convert.ToString(row[i], CultureInfo.InvariantCulture);
                    if (!string.IsNullOrEmpty(cell) && cell.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.ImportRow(row);
                        break;
                    }
                }
            }
            return result;
        }
    }

    public static class Log
    {
        /// <summary>
        /// For example, an assembly file named e1_pripsano.dll gives the table name
        /// pe1_pripsano_Log.
        /// </summary>
        public static readonly string LogTableName = $"p{System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location)}_Log";

        public enum MessageType
        {
            INFO,
            WARNING,
            ERROR,
            OTHER
        }

        public static void PrepareTable(ERPIO.AppSDK.Shared.Interfaces.IPluginHost IHost)
        {
            try
            {
                // IF NOT EXISTS makes repeated configuration calls harmless.
                IHost.SQLData.ExecuteCommand(enSQLConnectionType.Local, "CREATE TABLE IF NOT EXISTS " + LogTableName + " (id INTEGER PRIMARY KEY, created_date TEXT NOT NULL, method TEXT NOT NULL, location TEXT NOT NULL, type TEXT NOT NULL, message TEXT NOT NULL)", new Dictionary<string, object>());
            }
            catch
            {
                /* logovacia tabulka nesmie zhodit plugin */
            }
        }

        public static void WriteLog(string method, MessageType type, string message, ERPIO.AppSDK.Shared.Interfaces.IPluginHost IHost)
        {
            try
            {
                // The timestamp is server-local time in a sortable text form, and the location is
                // always "Plugin".
                var param = new Dictionary<string, object>
                {
                    {
                        "@Date",
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    },
                    {
                        "@Method",
                        method
                    },
                    {
                        "@Location",
                        "Plugin"
                    },
                    {
                        "@Type",
                        type.ToString()
                    },
                    {
                        "@Msg",
                        message ?? ""
                    }
                };
                // If the log table is absent, the insert fails and the catch below swallows the
                // failure.
                IHost.SQLData.ExecuteCommand(enSQLConnectionType.Local, "INSERT INTO " + LogTableName + " (created_date, method, location, type, message) VALUES (@Date, @Method, @Location, @Type, @Msg)", param);
            }
            catch
            {
                //log sa nesmie zhodit
            }
        }
    }
}
