using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;

namespace e1_pripsano
{
	/// <summary>
	/// Volania REST API služby Připsáno. Adresa služby je v premennej prostredia PRIPSANO_URL.
	/// </summary>
	public static class PripsanoClient
	{
		public const string UrlSetting = "PRIPSANO_URL";
		public const string ApiKeyHeader = "X-Api-Key";

		private static readonly HttpClient Http = new HttpClient();

		/// <summary>
		/// Pošle požiadavku a vráti JSON odpoveď (prázdny objekt pri prázdnej odpovedi). Neúspešná
		/// odpoveď vyhodí PripsanoException s chybou služby {"chyba":{"kod","zprava"}}.
		/// </summary>
		public static JObject Call(HttpMethod method, string path, string apiKey, JObject body)
		{
			string baseUrl = Environment.GetEnvironmentVariable(UrlSetting);
			if (string.IsNullOrWhiteSpace(baseUrl))
				throw new InvalidOperationException("Adresa služby Připsáno nie je nastavená (" + UrlSetting + ").");
			var msg = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + path);
			msg.Headers.Add(ApiKeyHeader, apiKey ?? "");
			if (body != null) msg.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
			using (HttpResponseMessage resp = Http.SendAsync(msg).GetAwaiter().GetResult())
			{
				string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
				JObject json = null;
				try { json = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text); }
				catch (Newtonsoft.Json.JsonReaderException) { }
				int status = (int)resp.StatusCode;
				if (resp.IsSuccessStatusCode && json != null) return json;
				// Odpoveď bez objektu chyba (napr. z proxy) nesie aspoň HTTP stav.
				JToken err = json?["chyba"];
				string code = err?.Value<string>("kod") ?? "http_" + status;
				string message = err?.Value<string>("zprava") ?? resp.ReasonPhrase;
				throw new PripsanoException(code, status, ErrorMessage(code, message, status));
			}
		}

		/// <summary>Čitateľný text chyby služby; status 0 = bez HTTP stavu.</summary>
		public static string ErrorMessage(string code, string message, int status)
		{
			return "Připsáno: " + (string.IsNullOrEmpty(message) ? code : message)
				+ " [" + code + (status > 0 ? ", HTTP " + status : "") + "]";
		}
	}

	/// <summary>Chyba vrátená službou Připsáno.</summary>
	public class PripsanoException : Exception
	{
		public string Code { get; }
		public int Status { get; }

		public PripsanoException(string code, int status, string message) : base(message)
		{
			Code = code;
			Status = status;
		}
	}
}
