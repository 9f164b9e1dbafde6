using System;
using QRCoder;

namespace e1_pripsano
{
	/// <summary>QR kód platby ako PNG (QRCoder).</summary>
	public static class QrCode
	{
		/// <summary>
		/// Base64 PNG QR kódu textu, scale pixelov na modul. QRCoder kreslí tichú zónu so
		/// štandardnou šírkou 4 moduly, keď border &gt; 0.
		/// </summary>
		public static string ToPngBase64(string text, int scale, int border)
		{
			using (var generator = new QRCodeGenerator())
			using (QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
				return Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(scale, border > 0));
		}
	}
}
