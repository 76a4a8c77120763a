// Stand-in for WSE 3.0's Microsoft.Web.Services3.Security.X509.X509Util,
// which no package registry serves; only the member CytaLix calls is here.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Web.Services3.Security.X509
{
	public class X509Util
	{
		// the certificate's private key, or null if it holds none
		public static AsymmetricAlgorithm GetKey(X509Certificate2 cert)
		{
			return cert.GetRSAPrivateKey();
		}
	}
}
