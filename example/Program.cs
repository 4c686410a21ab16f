using System;
using System.IO;
using System.Xml;

namespace Torvarix.Example
{
	/// <summary>
	/// Beispiel: prüft einen Lizenzschlüssel aus einer Datei und gibt Prüfergebnis und Inhalt aus
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// Einstiegspunkt
		/// </summary>
		/// <param name="args">Datei mit dem Lizenzschlüssel, optional XML-Datei mit dem Anwendungsschlüssel</param>
		private static void Main(string[] args)
		{
			// With a second argument the licence key is checked in full, decrypting it first;
			// without one only its signature is checked.
			var licenceKey = File.ReadAllText(args[0]);
			var withAppKey = args.Length > 1;

			using (var licensing = withAppKey ? new Licensing(File.ReadAllText(args[1])) : new Licensing())
			{
				XmlDocument contentXml;
				var checkResult = withAppKey
					? licensing.CheckLicence(licenceKey, out contentXml)
					: licensing.CheckLicenceSignatureOnly(licenceKey, out contentXml);

				Console.WriteLine(checkResult);
				Console.WriteLine(contentXml.OuterXml);
			}
		}
	}
}
