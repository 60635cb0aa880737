#nullable enable
using Brimevan.Rm.MobileHub.Service.Forms;
using Xunit;

namespace BrimevanRmMobileHubService.Tests
{
    // The net48 port derives server-password hashes with the Rfc2898DeriveBytes constructor in
    // place of Rfc2898DeriveBytes.Pbkdf2; hashes stored by either must keep verifying.
    public class ServerPasswordHashTests
    {
        // Standard PBKDF2-HMAC-SHA256 of "Pa$$w0rd", salt 01..10, 1000 iterations, 32 bytes.
        const string Stored = "pbkdf2-sha256$1000$AQIDBAUGBwgJCgsMDQ4PEA==$UabwWtSdiLFDc/abm1zNhlwU768e/+PUZDntAHCAu1k=";

        [Fact]
        public void StoredPbkdf2HashVerifiesOnlyTheRightPassword()
        {
            Assert.True(SetServerPasswordForm.VerifyPassword("Pa$$w0rd", Stored));
            Assert.False(SetServerPasswordForm.VerifyPassword("Pa$$w0rd!", Stored));
        }
    }
}
