using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Torvarix
{
	/// <summary>
	/// Klasse für die Prüfung von DAT-Lizenzschlüsseln
	/// </summary>
	public class Licensing : IDisposable
	{
		#region Felder
		/// <summary>
		/// Öffentlicher Schlüssel von Torvarix-Technische-Anwendungen-GmbH
		/// </summary>
		private const string PelvaNiaPublicKey = @"<RSAKeyValue><Modulus>pbvn+PyJasvqhcjJfgPzHnA1ItZcjcYCu+qddIbadZSUdTs5wbUYMBStnXb6yqLhFTh06fhp6VPe4dsqSg7l0zoCqxy5/egUgHeM4cKYkeWeLXrG1axYyVN9Om00pUNZAOsRzKOKWuFBUxVBnF4TgaNB41AKVHC0QgeMdkQ/kaGgpIIEqkjXX0MtUXzFi7bTMrX4H3GNJfGgWfutYLSOmoAxAjJt8Syvac9OIWeKUO/AWrfL0ZQjHBo5/i9VxFl44Ssl/crJfTkk0aEdYoBMDEnw+UojUDtoJFCJZbhM8fKFIuTlMGLy+t/3R/e6f/p5dVUicAEm2Z3QBwJbMCIv34y2yBTpDwr5RsxlzMhGZXi88rwA/WOyFtlRJafYqbHs0fohgtiJgzgsdeOQ1hO/rupBfq8zezqQykyFQghPbK5dVGUjXOaSgtzrJKG4qtIi4IX01dwawgBtjqCM9TTlw2Ysq8ny63GOqT2h+mFNoLRG2fJGLCcWJYvA9z90ahgzQztzCXYblVO1CLf+B2RT9IOVYWkxvHj9pr1SbACoLNUV20li2veOYnYwZc9rhwKeKofxaPCLieQonF76+zPZsXaKA+tivyTg4barlG+k8z3k1qCT1xdmBPsJyWXDq7xpHbV3N5DcsVcm1DMP25X0SLFFQkRm/x7Z3A6Sttazwpc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		/// <summary>
		/// Crypto-Service-Provider zur PelvaNia-Verschlüsselung
		/// </summary>
		private readonly RSACryptoServiceProvider _rsaCspPelvaNia;

		/// <summary>
		/// Crypto-Service-Provider zur Anwendungs-Verschlüsselung
		/// </summary>
		private readonly RSACryptoServiceProvider _rsaCspApp;
		#endregion

		#region Konstruktoren
		/// <summary>
		/// Konstruktor für signierte XML-Dokumente
		/// </summary>
		/// <remarks>Verifiziert ausschliesslich das von der Torvarix-Technische-Anwendungen-GmbH verwendete SHA1-Signaturverfahren</remarks>
		public Licensing()
		{
			// ReSharper disable once UseObjectOrCollectionInitializer
			_rsaCspPelvaNia = new RSACryptoServiceProvider(4096);
			// Only the public modulus and exponent are loaded, so this provider can verify
			// signatures but cannot sign.
			_rsaCspPelvaNia.FromXmlString(PelvaNiaPublicKey);
			// Without an application key, CheckLicence throws on the null provider and always
			// returns false; only CheckLicenceSignatureOnly works with this constructor.
			_rsaCspApp = null;
		}

		/// <summary>
		/// Konstruktor für verschlüsselte und signierte XML-Dokumente
		/// </summary>
		/// <param name="appKeyString">RSA-Schlüssel-Zeichenkette der entsprechenden Anwendung</param>
		/// <remarks>Entschlüsselt das signierte XML-Dokument mit dem öffentlichen Anwendungsschlüssel
		/// und verifiziert mit dem PelvaNia-Schlüssel das von der Torvarix-Technische-Anwendungen-GmbH
		/// verwendete SHA1-Signaturverfahren</remarks>
		public Licensing(string appKeyString)
		{
			// ReSharper disable once UseObjectOrCollectionInitializer
			_rsaCspPelvaNia = new RSACryptoServiceProvider(4096);
			_rsaCspPelvaNia.FromXmlString(PelvaNiaPublicKey);

			// ReSharper disable once UseObjectOrCollectionInitializer
			_rsaCspApp = new RSACryptoServiceProvider(4096);
			// Decrypt needs the private parameters, so appKeyString must contain them. Its modulus
			// size, not the 4096 passed above, decides the block size.
			_rsaCspApp.FromXmlString(appKeyString);
		}
		#endregion

		#region Methoden
		/// <summary>
		/// Lizenzschlüssel überprüfen
		/// </summary>
		/// <param name="licenceKey">zu überprüfender Lizenzschlüssel</param>
		/// <param name="contentXml">originaler Inhalt des signierten Lizenzschlüssels</param>
		/// <returns>Prüfergebnis</returns>
		public bool CheckLicence(string licenceKey, out XmlDocument contentXml)
		{
			// Prüfergebnis
			var checkResult = false;

			// signierte XML-Datei erzeugen
			contentXml = new XmlDocument();

			// den übergebenen Lizenz-Schlüssel testen
			try
			{
				// Zeichen des Schlüssels in ein Byte-array umwandel
				// die sonst übliche String.Split()-Methode kann hier nicht verwendet
				// werden, da die Zeichenkette den String-Separator enthält
				var encryptedBytes = Convert.FromBase64String(licenceKey.Replace(Environment.NewLine, String.Empty));

				// zu entschlüsselndes Datenarray
				var decryptedBytes = new Byte[]{};
				// Blocks are 512 bytes because the application key is expected to be 4096 bits.
				// For example, 1024 encrypted bytes give two blocks, starting at 0 and 512. The
				// key length must be a multiple of 512, since a shorter last block makes
				// GetPartArray throw and the check return false.
				var arrayStartIndex = 0;

				// Schleife über alle zu entschlüsselnden Blöcke
				do
				{
					// Teilarray mit den zu entschlüsselnden Bytes
					var decryptedBytesPart = GetPartArray(encryptedBytes, arrayStartIndex, 512);
					// mit dem Anwendungsschlüssel die überliefert Lizenzkey-Zeichenkette entschlüsseln
					decryptedBytes = decryptedBytes.Concat(_rsaCspApp.Decrypt(decryptedBytesPart, false)).ToArray();

					// die Startposition des Arrays um die Länge der bisher entschlüsseln Daten verschieben			
					arrayStartIndex = arrayStartIndex + 512;
				} while (arrayStartIndex < encryptedBytes.Length);

				// XML-Datei mit dem entschlüsselten Schlüssel laden
				contentXml.LoadXml(GetString(decryptedBytes));

				// Signaturknoten holen
				var singatureNode = contentXml.SelectSingleNode("//Signatur");

				// Without a Signatur node the result stays false, but contentXml keeps the loaded,
				// unverified document.
				if (singatureNode != null)
				{
					// signaturbytes holen
					var bytesDecodesSignature = Convert.FromBase64String(singatureNode.InnerText);

					// Signaturknoten aus der XML-Datei löschen
					if (singatureNode.ParentNode != null)
					{
						// The node must be removed before verifying, because the signature covers
						// the document without it; verifying first would hash the signature into
						// its own data.
						singatureNode.ParentNode.RemoveChild(singatureNode);
					}

					// Xml-Datei verifizieren
					if (contentXml.DocumentElement != null)
					{
						// The signature is checked over the UTF-8 bytes of
						// DocumentElement.OuterXml, hashed with SHA1, so the signer must have
						// serialized the root element without the Signatur node byte for byte the
						// same way.
						if (_rsaCspPelvaNia.VerifyData(GetByteArray(contentXml.DocumentElement.OuterXml), new SHA1CryptoServiceProvider(), bytesDecodesSignature))
						{
							// Prüfung in Ordnung Rückgabe auf true setzen
							checkResult = true;
						}
						else
						{
							// Prüfung nicht in Ordnung, länge der xml-Datei mit Attributen auf 0 setzen
							contentXml = new XmlDocument();
						}
					}
				}
			}
			catch
			{
				// Any failure, such as bad Base64, a decryption error, invalid XML or a short
				// block, is reported as false. contentXml is not reset here.
				checkResult = false;
			}

			// True is returned only after a successful signature verification.
			return checkResult;
		}

		/// <summary>
		/// Lizenzschlüssel überprüfen der nur eine Signatur enthält
		/// </summary>
		/// <param name="licenceKey">string mit zu überprüfender Nachricht in einem XML-Dokument im Base64-Encoding</param>
		/// <param name="contentXml">Dokument mit der Nachricht</param>
		/// <returns>Prüfergebnis</returns>
		public bool CheckLicenceSignatureOnly(string licenceKey, out XmlDocument contentXml)
		{
			// Prüfergebnis
			var checkResult = false;

			// signierte XML-Datei erzeugen
			contentXml = new XmlDocument();

			// den übergebenen Lizenz-Schlüssel testen
			try
			{
				// Zeichen des Schlüssels in ein Byte-array umwandel
				// die sonst übliche String.Split()-Methode kann hier nicht verwendet
				// werden, da die Zeichenkette den String-Separator enthält
				var messageBytes = Convert.FromBase64String(licenceKey.Replace(Environment.NewLine, String.Empty));
				var content = new StringBuilder();
				foreach (var b in messageBytes)
				{
					// Each byte becomes one character from U+0000 to U+00FF, with no UTF-8
					// decoding. A byte above 127 is later re-encoded by GetByteArray as two UTF-8
					// bytes.
					content.Append((char)b);
				}
				// XML-Datei mit dem Inhalt laden
				contentXml.LoadXml(content.ToString());

				// Signaturknoten holen
				var singatureNode = contentXml.SelectSingleNode("//Signatur");

				byte[] bytesDecodesSignature;
				if (singatureNode != null)
				{
					// signaturbytes holen
					bytesDecodesSignature = Convert.FromBase64String(singatureNode.InnerText);

					//Signaturknoten aus der XML-Datei löschen
					if (singatureNode.ParentNode != null)
					{
						singatureNode.ParentNode.RemoveChild(singatureNode);
					}

					// Xml-Datei verifizieren
					if (_rsaCspPelvaNia.VerifyData(GetByteArray(contentXml.DocumentElement.OuterXml), new SHA1CryptoServiceProvider(), bytesDecodesSignature))
					{
						// Prüfung in Ordnung Rückgabe auf true setzen
						checkResult = true;
					}
					else
					{
						// Prüfung nicht in Ordnung, länge der xml-Datei mit Attributen auf 0 setzen
						contentXml = new XmlDocument();
					}
				}
			}
			catch (Exception)
			{
				// As in CheckLicence, every exception becomes false, and contentXml is left as it
				// was when the exception occurred.
				checkResult = false;
			}

			return checkResult;
		}
		#endregion

		#region Privat
		/// <summary>
		/// Holt ein Teil-Byte-Array aus einem Ursprungs-Byte-Array
		/// </summary>
		/// <param name="inputArray">Ursprungs-Byte-Array</param>
		/// <param name="start">Ausgabe der Bytes wird beim start-ten begonnen</param>
		/// <param name="count">Anzahl der auszugebenden Bytes vom start-ten ab gezählt</param>
		/// <returns>Teil-Byte-Array</returns>
		private static byte[] GetPartArray(byte[] inputArray, int start, int count)
		{
			// neues Teil-byte-Array
			var partArray = new Byte[count];

			// Datenaufbereitung, es werden so viele Bytes in das Passwortarray geschrieben,
			// wie im Key vorhanden sind
			for (var i = start; i < start + count; i++)
			{
				// This throws IndexOutOfRangeException if fewer than count bytes remain after
				// start. There is no padding.
				partArray[i - start] = inputArray[i];
			}

			return partArray;
		}

		/// <summary>
		/// Holt eine Zeichenkette aus einem Byte-Array
		/// </summary>
		/// <param name="inputBytes">Byte-Array mit den zu konvertierenden Bytes</param>
		/// <returns>Zeichenkette</returns>
		private static string GetString(IEnumerable<byte> inputBytes)
		{
			var tmpOutputString = new StringBuilder();
			// Convert.ToChar maps each byte value 0–255 directly to the same code point.
			foreach (var chars in inputBytes.Select(item => Convert.ToChar(item)))
			{
				tmpOutputString.Append(chars);
			}

			return tmpOutputString.ToString();
		}

		/// <summary>
		/// Holt ein Byte-Array aus einem String
		/// </summary>
		/// <param name="inputStr">Zeichenkette um die gewandelt werden sollen</param>
		/// <returns>Byte-Array mit den gewandelten Daten</returns>
		private static byte[] GetByteArray(string inputStr)
		{
			return GetByteArray(inputStr, 0, inputStr.Length);
		}

		/// <summary>
		/// Holt ein Byte-Array aus einem String
		/// </summary>
		/// <param name="inputStr">Zeichenkette um die gewandelt werden sollen</param>
		/// <param name="start">Ausgabe der Bytes wird beim start-ten begonnen</param>
		/// <param name="count">Anzahl der auszugebenden Bytes vom start-ten ab gezählt</param>
		/// <returns>Byte-Array mit den gewandelten Daten</returns>
		private static byte[] GetByteArray(string inputStr, int start, int count)
		{
			// Testen ob start und count in reichweite des Strings liegen wenn nicht
			// die Zählung an den anfang des Strings legen
			if (start + count > inputStr.Length)
			{
				// The count is clamped to the end of the string. For example, with length 10,
				// start 4 and count 20, the count becomes 6.
				count = inputStr.Length - start;
			}

			// Bytearray mit der länge * 2 erzeugen, da die Anzahl der Bytes für ein Zeichen im String
			// größer sein können als 2 Bytes pro Zeichen
			var tmpByteArray = new Byte[(2 * count)];

			// Zeichenkette in das Bytearray unter verwendung eines Encoders schreiben
			var outLength = Encoding.UTF8.GetBytes(inputStr, start, count, tmpByteArray, 0);

			// mit Teil-Bytearray-Methode Reststring abschneiden
			return GetPartArray(tmpByteArray, 0, outLength);
		}
		#endregion

		#region IDisposable Member

		public void Dispose()
		{
		}
		#endregion
	}
}
