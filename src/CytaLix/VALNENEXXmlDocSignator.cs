using System;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Web.Services3.Security.X509;

namespace CytaLix
{
	class VALNENEXXmlDocSignator
	{
		private VALNENEXLogFileWriter FLogFileWriter;
		private string FCertFile;
		private string FCertPassword;
		private string FLastError;
		private const string BMDSIGNATURENODE = "VALNENEXSignature";
		

		public VALNENEXXmlDocSignator(string logFile)
		{
			FLogFileWriter = new VALNENEXLogFileWriter(logFile);
		}

		public bool SignXmlDoc(XmlDocument xmlDoc)
		{
			bool signResult = true;
			try
			{
				// Sign a copy without the placeholders, whose place the signature takes.
				XmlDocument xmlDocToSign = (XmlDocument)xmlDoc.CloneNode(true);
				// Whitespace handling must match the saved document, or the digest will not match
				// its bytes.
				xmlDocToSign.PreserveWhitespace = xmlDoc.PreserveWhitespace;
				XmlNodeList xmlNLToSign = xmlDocToSign.GetElementsByTagName(BMDSIGNATURENODE);
				// The node list is live. Removing item 0 shrinks it, so the loop ends once every
				// placeholder is gone.
				while(xmlNLToSign.Count > 0)
					xmlNLToSign[0].ParentNode.RemoveChild(xmlNLToSign[0]);

				// Create a SignedXml object.
				SignedXml signedXml = new SignedXml(xmlDocToSign);

				// Add the key to the SignedXml document.
				X509Certificate2 cert = new X509Certificate2(FCertFile, FCertPassword);
				signedXml.SigningKey = X509Util.GetKey(cert);

				// Create a reference to be signed.
				Reference reference = new Reference("");

				// Add an enveloped transformation to the reference.
				XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
				reference.AddTransform(env);

				// Add the reference to the SignedXml object.
				signedXml.AddReference(reference);

				// Add a KeyInfoName clause carrying the certificate's friendly name.
				KeyInfo keyInfo = new KeyInfo();
				// Only the friendly name goes in, which may be empty. No certificate data is
				// embedded.
				keyInfo.AddClause(new KeyInfoName(cert.FriendlyName));
				signedXml.KeyInfo = keyInfo;

				// Compute the signature.
				signedXml.ComputeSignature();

				// Get the XML representation of the signature and save
				// it to an XmlElement object.
				XmlElement xmlSignature = signedXml.GetXml();

				// The signature belongs to the copy's document and must be imported before it can
				// be inserted here.
				XmlNode xmlNodeSignature = xmlDoc.ImportNode(xmlSignature, true);

				XmlNodeList xmlNLBMDSignature = xmlDoc.GetElementsByTagName(BMDSIGNATURENODE);
				if(xmlNLBMDSignature.Count > 0)
				{
					while(xmlNLBMDSignature.Count > 0)
					{
						
						XmlNode xmlNBMDSignatureParent = xmlNLBMDSignature[0].ParentNode;
						// Each placeholder gets its own clone, since a node can have only one
						// parent. Replacing it also drops it from the live list.
						xmlNBMDSignatureParent.ReplaceChild(xmlNodeSignature.CloneNode(true), xmlNLBMDSignature[0]);
					}
				}
				else if(xmlDoc.DocumentElement != null)
					xmlDoc.DocumentElement.AppendChild(xmlNodeSignature);
				
			}
			catch(Exception exc)
			{
				FLastError = exc.Message;
				Console.WriteLine(FLastError);
				signResult = false;
			}
			return signResult;
		}
		
		public bool SignXmlFile(string unsignedXmlFile, string signedXmlFile)
		{
			bool signResult = true;
			try
			{
				// Open the XML file.
				XmlDocument xmlDoc = new XmlDocument();
				// Whitespace is kept so that the signed content and the saved file agree.
				xmlDoc.PreserveWhitespace = true;
				xmlDoc.XmlResolver = null;
				xmlDoc.Load(unsignedXmlFile);

				signResult = SignXmlDoc(xmlDoc);

				// Saved even when signing returned false.
				xmlDoc.Save(signedXmlFile);
			}
			catch(Exception exc)
			{
				FLastError = exc.Message;
				Console.WriteLine(exc.Message);
				signResult = false;
			}
			return signResult;
		}

		public string CertFile
		{
			get {return FCertFile;}
			set {FCertFile = value;}
		}

		public string CertPassword
		{
			get {return FCertPassword;}
			set {FCertPassword = value;}
		}

		public string LastError
		{
			get {return FLastError;}
		}

	}
}
