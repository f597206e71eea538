/*
 * Checks two process-wide settings made by UpdateClient: granting a named permission set to a URL,
 * and a certificate policy that accepts only a zero problem code. Tests in the assembly run one
 * after another because they change global state.
 */
using System.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalmemex.Tools.Tests
{
	public class SecurityTests
	{
		[Fact]
		public void SecSetter_GrantsKnownPermissionSetOnly()
		{
			UpdateClient uc = new UpdateClient("http://127.0.0.1:1/updateservice");
			Assert.True(uc.SecSetter("Test","Test","FullTrust","http://127.0.0.1/*"));
			Assert.False(uc.SecSetter("Test","Test","NoSuchPermissionSet","http://127.0.0.1/*"));
		}

		[Fact]
		public void CertificatePolicy_AcceptsOnlyCertificateWithoutProblem()
		{
			new UpdateClient(true);
			ICertificatePolicy policy = ServicePointManager.CertificatePolicy;
			Assert.True(policy.CheckValidationResult(null,null,null,0));
			Assert.False(policy.CheckValidationResult(null,null,null,unchecked((int)0x800B010F)));
		}
	}
}
