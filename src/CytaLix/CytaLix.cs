/*
 * Reads a parameter XML file that names a certificate, its password and the paths of an unsigned
 * and a signed document, then passes them to the signer. It reports the outcome in a result XML
 * file written beside the parameter file. Main builds the logger from the second argument and runs
 * one signing pass on the first. Each step is logged, and exceptions are caught and logged instead
 * of being rethrown.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;


namespace CytaLix
{
	class CytaLix
	{

		VALNENEXLogFileWriter FLogFileWriter;


		public CytaLix(string logFile)
		{
			FLogFileWriter  = new VALNENEXLogFileWriter(logFile);
		}


		private void SignXMLFile(string xmlParamFile)
		{
			FLogFileWriter.Log("SignXMLFile-Begin");

			try
			{
				XmlDocument xmlParam           = new XmlDocument();
				// A null resolver stops loading from fetching external DTDs or entities that the
				// parameter file refers to.
				xmlParam.XmlResolver = null;
				xmlParam.Load(xmlParamFile);
				XmlNode     xmlParamDocRoot    = xmlParam.DocumentElement;
				VALNENEXXmlDocSignator xmlSignator = new VALNENEXXmlDocSignator(FLogFileWriter.LogFile);

				// SelectSingleNode returns null when an element is missing, and the
				// NullReferenceException that follows lands in the catch below, so no result file
				// is written and the parameter file is kept.
				xmlSignator.CertFile      = xmlParamDocRoot.SelectSingleNode("/Params/CertFile").InnerText;
				xmlSignator.CertPassword  = xmlParamDocRoot.SelectSingleNode("/Params/CertPassword").InnerText;
				StringBuilder xmlResultFile = new StringBuilder(xmlParamFile);
				// Every "PFile" anywhere in the path is replaced, so "in\PFile7.xml" gives
				// "in\RFile7.xml".
				xmlResultFile.Replace("PFile", "RFile");

				if(xmlSignator.SignXmlFile(
					xmlParamDocRoot.SelectSingleNode("/Params/UnsignedXmlFile").InnerText,
					xmlParamDocRoot.SelectSingleNode("/Params/SignedXmlFile").InnerText
					))
				{
					// Value "1" means success; "0" means failure, with the reason in the text
					// attribute.
					WriteXmlResultFile(xmlResultFile.ToString(), "1", "succeeded");
					FLogFileWriter.Log("succeeded");
				}
				else
				{
					if(xmlSignator.LastError != "")
					{
						WriteXmlResultFile(xmlResultFile.ToString(), "0", xmlSignator.LastError);
						FLogFileWriter.Log("Error occured " + xmlSignator.LastError);
					}
					else
					{
						WriteXmlResultFile(xmlResultFile.ToString(), "0", "failed");
						FLogFileWriter.Log("failed");
					}
				}

				// The parameter file is reached and deleted only when no exception came earlier in
				// the try block.
				File.Delete(xmlParamFile);
			}
			catch(Exception exc)
			{
				FLogFileWriter.Log(exc.Message);
			}
			FLogFileWriter.Log("SignXMLFile-End");
		}



		private void  WriteXmlResultFile(string xmlResultFile, string result, string lastError)
		{
			try
			{
				XmlDocument     xmlResult   = new XmlDocument();
				xmlResult.CreateXmlDeclaration("1.0", "UTF-8", "yes");
				XmlElement      xmlRoot     = xmlResult.CreateElement("Result");
				xmlResult.AppendChild(xmlRoot);

				XmlNode xmlResultValue      = xmlResult.CreateElement("Value");
				xmlResultValue.InnerText    = result;

				XmlAttribute xmlLastError   = xmlResult.CreateAttribute("text");
				xmlLastError.Value          = lastError;

				xmlResultValue.Attributes.Append(xmlLastError);
				xmlRoot.AppendChild(xmlResultValue);
				// The saved shape is <Result><Value text="...">1</Value></Result>, and Save
				// overwrites any existing file.
				xmlResult.Save(xmlResultFile);
			}
			catch(Exception exc)
			{
				FLogFileWriter.Log(exc.Message);
			}
		}

		static void Main(string[] args)
		{
			// args[0] is the parameter file and args[1] is the log file; with fewer than two
			// arguments this throws before any logger exists.
			CytaLix cytaLix = new CytaLix(args[1]);
			cytaLix.SignXMLFile(args[0]);

		}
	}
}
