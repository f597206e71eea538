/*
 * Accepts a server certificate only when no validation problem is reported; UpdateClient installs
 * it process-wide.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Dalmemex.Tools
{
	public class trustedCertificatePolicy : ICertificatePolicy
	{
		public trustedCertificatePolicy()
		{
		}

		public bool CheckValidationResult(ServicePoint sp,X509Certificate certificate,WebRequest request,int problem)
		{
			// Any nonzero problem code rejects the certificate.
			return problem == 0;
		}
	}
}
