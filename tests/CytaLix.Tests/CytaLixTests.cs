/*
 * Tests the program in the assembly named "CytaLix" by writing an unsigned XML file and a
 * parameter file into a fresh temporary directory, invoking the assembly's entry point with the
 * parameter and log paths, and then inspecting the signed output, the result file, the log and
 * whether the parameter file survived. Each test instance gets its own directory and its own
 * self-signed RSA certificate, exported as a PFX. Run must come before Load, because Load reads
 * the files the entry point writes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace CytaLix.Tests
{
	public class CytaLixTests
	{
		private string FDir;
		private string FParamFile;
		private string FResultFile;
		private string FLogFile;
		private string FSignedFile;
		private X509Certificate2 FCert;

		/// <summary>
		/// The certificate is valid from one day before to one day after creation, so it is current
		/// while the test runs. The PFX password is the one the passing tests supply to Run.
		/// </summary>
		public CytaLixTests()
		{
			FDir        = Directory.CreateTempSubdirectory("cytalix").FullName;
			FParamFile  = Path.Combine(FDir, "SignPFile.xml");
			FResultFile = Path.Combine(FDir, "SignRFile.xml");
			FLogFile    = Path.Combine(FDir, "CytaLix.log");
			FSignedFile = Path.Combine(FDir, "signed.xml");

			using RSA rsa = RSA.Create(2048);
			CertificateRequest request = new CertificateRequest("CN=CytaLix Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			FCert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
			File.WriteAllBytes(Path.Combine(FDir, "cert.pfx"), FCert.Export(X509ContentType.Pfx, "secret"));
		}

		/// <summary>
		/// The parameter XML is built by plain concatenation, so paths and password go in
		/// unescaped. Passing another certElement name leaves the certificate path without a
		/// CertFile element.
		/// </summary>
		private void Run(string unsignedXml, string password, string certElement = "CertFile")
		{
			File.WriteAllText(Path.Combine(FDir, "unsigned.xml"), unsignedXml);
			File.WriteAllText(FParamFile,
				"<Params><" + certElement + ">" + Path.Combine(FDir, "cert.pfx") + "</" + certElement + ">" +
				"<CertPassword>" + password + "</CertPassword>" +
				"<UnsignedXmlFile>" + Path.Combine(FDir, "unsigned.xml") + "</UnsignedXmlFile>" +
				"<SignedXmlFile>" + FSignedFile + "</SignedXmlFile></Params>");
			// Invoke takes one array slot per parameter, so the argument array is wrapped as the
			// single argument of Main.
			Assembly.Load("CytaLix").EntryPoint.Invoke(null, new object[] { new string[] { FParamFile, FLogFile } });
		}

		private XmlDocument Load(string file)
		{
			XmlDocument xmlDoc = new XmlDocument();
			// Keeping whitespace matters for verification and for child indexes, since
			// whitespace-only text nodes stay in the tree.
			xmlDoc.PreserveWhitespace = true;
			xmlDoc.Load(file);
			return xmlDoc;
		}

		[Fact]
		public void SignsWithoutPlaceholder()
		{
			Run("<Invoice><Amount>12.50</Amount></Invoice>", "secret");

			XmlDocument signedDoc = Load(FSignedFile);
			XmlNodeList signatures = signedDoc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
			Assert.Equal(1, signatures.Count);
			// With no placeholder, the signature is expected as the last child of the root.
			Assert.Same(signedDoc.DocumentElement.LastChild, signatures[0]);
			SignedXml signedXml = new SignedXml(signedDoc);
			signedXml.LoadXml((XmlElement)signatures[0]);
			// Passing true checks only the signature value and skips chain validation of the
			// self-signed certificate.
			Assert.True(signedXml.CheckSignature(FCert, true));

			XmlNode value = Load(FResultFile).SelectSingleNode("/Result/Value");
			Assert.Equal("1", value.InnerText);
			Assert.Equal("succeeded", value.Attributes["text"].Value);
			Assert.False(File.Exists(FParamFile));
			Assert.Contains("succeeded", File.ReadAllText(FLogFile));
		}

		[Fact]
		public void ReplacesEachPlaceholder()
		{
			Run("<Invoice><A><VALNENEXSignature/></A><B><VALNENEXSignature/></B></Invoice>", "secret");

			XmlDocument signedDoc = Load(FSignedFile);
			Assert.Equal(0, signedDoc.GetElementsByTagName("VALNENEXSignature").Count);
			foreach(string parent in new string[] { "A", "B" })
			{
				XmlNode signature = signedDoc.DocumentElement[parent].FirstChild;
				Assert.Equal("Signature", signature.LocalName);
				Assert.Equal(SignedXml.XmlDsigNamespaceUrl, signature.NamespaceURI);
			}

			// Here index 0 is the "\n\t" text node, so the signature element sits at index 1.
			Run("<Invoice>\n\t<VALNENEXSignature/>\n</Invoice>", "secret");
			signedDoc = Load(FSignedFile);
			SignedXml signedXml = new SignedXml(signedDoc);
			signedXml.LoadXml((XmlElement)signedDoc.DocumentElement.ChildNodes[1]);
			Assert.True(signedXml.CheckSignature(FCert, true));
		}

		[Fact]
		public void ReportsWrongPassword()
		{
			Run("<Invoice/>", "wrong");

			XmlNode value = Load(FResultFile).SelectSingleNode("/Result/Value");
			Assert.Equal("0", value.InnerText);
			// On failure, the text attribute holds an error message rather than "failed", and the
			// log records that same message.
			Assert.NotEqual("failed", value.Attributes["text"].Value);
			Assert.NotEmpty(value.Attributes["text"].Value);
			Assert.Contains("Error occured " + value.Attributes["text"].Value, File.ReadAllText(FLogFile));
		}

		[Fact]
		public void KeepsParamFileWithoutCertFile()
		{
			// Without a CertFile element, no result file is written and the parameter file is not
			// deleted.
			Run("<Invoice/>", "secret", "Certificate");

			Assert.False(File.Exists(FResultFile));
			Assert.True(File.Exists(FParamFile));
			Assert.EndsWith("SignXMLFile-End", File.ReadAllText(FLogFile).TrimEnd());
		}
	}
}
