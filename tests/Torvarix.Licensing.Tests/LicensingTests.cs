using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Xunit;

namespace Torvarix.Tests
{
	/// <summary>
	/// Tests der Lizenzprüfung mit hier erzeugten Schlüsseln; der PelvaNia-Schlüssel bleibt in Kraft
	/// </summary>
	public class LicensingTests
	{
		/// <summary>
		/// Im Test erzeugtes Anwendungsschlüsselpaar
		/// </summary>
		private static readonly RSACryptoServiceProvider AppKey = new RSACryptoServiceProvider(4096);

		/// <summary>
		/// Lizenzinhalt, länger als ein 512-Byte-Block
		/// </summary>
		private static readonly string Content = "<Lizenz><Kunde>" + new string('x', 700) + "</Kunde></Lizenz>";

		/// <summary>
		/// Lizenzinhalt mit einer Signatur, die nicht von Torvarix stammt, sondern mit dem Anwendungsschlüssel erstellt ist
		/// </summary>
		private static string ForgedSigned(string content)
		{
			// Signed with the application key, so the signature is well-formed yet must be refused
			// as not from Torvarix.
			var signature = AppKey.SignData(Encoding.UTF8.GetBytes(content), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
			return content.Replace("</Lizenz>", "<Signatur>" + Convert.ToBase64String(signature) + "</Signatur></Lizenz>");
		}

		/// <summary>
		/// Verschlüsselt das XML blockweise (höchstens 501 Bytes je 512-Byte-Block, PKCS#1 v1.5) und kodiert es in Base64
		/// </summary>
		private static string Encrypt(string xml)
		{
			var plainBytes = Encoding.ASCII.GetBytes(xml);
			var encryptedBytes = new List<byte>();
			// 501 is the 512-byte block of the 4096-bit key less 11 bytes of PKCS#1 v1.5 padding;
			// Content's 732 bytes give two blocks, 1024 bytes of ciphertext.
			for (var i = 0; i < plainBytes.Length; i += 501)
			{
				// false selects PKCS#1 v1.5 instead of OAEP, matching the 11-byte overhead.
				encryptedBytes.AddRange(AppKey.Encrypt(plainBytes.Skip(i).Take(501).ToArray(), false));
			}

			return Convert.ToBase64String(encryptedBytes.ToArray());
		}

		[Fact]
		public void SignatureOnly_ForgedSignature_IsRefusedAndContentEmptied()
		{
			var licenceKey = Convert.ToBase64String(Encoding.ASCII.GetBytes(ForgedSigned(Content)));

			var checkResult = new Licensing().CheckLicenceSignatureOnly(licenceKey, out var contentXml);

			Assert.False(checkResult);
			Assert.Equal(string.Empty, contentXml.OuterXml);
		}

		[Fact]
		public void Encrypted_ForgedSignature_IsRefusedAndContentEmptied()
		{
			var checkResult = new Licensing(AppKey.ToXmlString(true)).CheckLicence(Encrypt(ForgedSigned(Content)), out var contentXml);

			Assert.False(checkResult);
			Assert.Equal(string.Empty, contentXml.OuterXml);
		}

		[Fact]
		public void Encrypted_WithoutSignature_IsRefusedWithAllBlocksDecrypted()
		{
			var checkResult = new Licensing(AppKey.ToXmlString(true)).CheckLicence(Encrypt(Content), out var contentXml);

			Assert.False(checkResult);
			// Matching the whole content proves every block was decrypted and joined, though the
			// check still fails.
			Assert.Equal(Content, contentXml.OuterXml);
		}

		[Fact]
		public void MalformedKeysAndMissingAppKey_AreRefused()
		{
			var licensing = new Licensing();

			Assert.False(licensing.CheckLicenceSignatureOnly("kein Base64!", out XmlDocument contentXml));
			// Without an application key even a correctly encrypted licence key is refused.
			Assert.False(licensing.CheckLicence(Encrypt(Content), out contentXml));
			Assert.False(new Licensing(AppKey.ToXmlString(true)).CheckLicence("kein Base64!", out contentXml));
		}
	}
}
