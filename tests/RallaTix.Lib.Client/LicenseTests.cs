/*
 * Checks the license client's signature check and how each login method's refusal comes back from
 * a stub license server. The signing test swaps CryptoHelper's keys: a message signed under a
 * freshly generated key must not validate once InitPublic loads its public key.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using RallaTix.Lib.Client;
using RallaTix.Lib.Client.Crypto;
using RallaTix.Lib.Client.Model;
using RallaTix.Lib.Client.Model.Auth;
using Stubs.LicenseServer;
using Xunit;

namespace NORRARO.Tests.RallaTix
{
    public class LicenseTests
    {
        [Fact]
        public void ContainerNotSignedByBuiltInKeyIsRefused()
        {
            CryptoHelper.Init(new[] { new RSACryptoServiceProvider(2048).ToXmlString(true) });
            var foreign = new CryptoMessage(new ServiceContainerDTO("machine"), 0, CryptoMessage.MessageType.PremiumData);

            CryptoHelper.InitPublic();
            Assert.False(foreign.IsValid);
            Assert.Throws<InvalidOperationException>(() => foreign.Extract<ServiceContainerDTO>());

            // Changing the signed payload does not make the message valid either.
            foreign.Data = foreign.Data.Replace("machine", "other");
            Assert.False(foreign.IsValid);
        }

        [Fact]
        public async Task EachAuthMethodIsPostedAndRefused()
        {
            // The stub listens on a fixed port, and its address goes into RALLATIX_API_URL before
            // the client is made.
            using (var server = new LicenseServer(38291))
            {
                Environment.SetEnvironmentVariable("RALLATIX_API_URL", server.BaseUrl);
                var client = new RallaTixClient("tests");
                var steam = new SteamAuthTicketAuthMethod { AppId = 1, TicketHex = "00" };

                Assert.Equal(LicenseResult.InvalidEmailOrPassword, (await client.GetLicense(new AuthData("m", new CredentialAuthMethod("a@b.c", "pw")))).Status);
                Assert.Equal(LicenseResult.UnrecognizedInvoiceId, (await client.GetLicense(new AuthData("m", new InvoiceIdAuthMethod("42")))).Status);
                Assert.Equal(LicenseResult.UnrecognizedRedeemableCode, (await client.GetLicense(new AuthData("m", new RedeemableCodeAuthMethod("CODE")))).Status);
                var refused = await client.GetLicense(new AuthData("m", steam));
                // Steam tickets are refused with InternalError and no signed container.
                Assert.Equal(LicenseResult.InternalError, refused.Status);
                Assert.Null(refused.SignedLicenseContainer);

                // A null AuthData gets no license status at all; the client throws with the
                // bad-request code.
                var error = await Assert.ThrowsAsync<RallaTixException>(() => client.GetLicense(null));
                Assert.Equal("REQ_ERR_BadRequest", error.UserFacingErrorCode);
            }
            // After the stub is disposed nothing answers, and the failure carries the code
            // REQ_ERR_0.
            var noServer = await Assert.ThrowsAsync<RallaTixException>(() => new RallaTixClient("tests").GetLicense(new AuthData("m", new InvoiceIdAuthMethod("42"))));
            Assert.Equal("REQ_ERR_0", noServer.UserFacingErrorCode);
        }
    }
}
