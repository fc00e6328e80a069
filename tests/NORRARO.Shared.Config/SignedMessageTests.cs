/*
 * Signs a message while AsymmetricCrypto holds the full RSA key pair, then reinitialises it with
 * the public key alone. It checks that the untouched message verifies and extracts, and that after
 * Data is altered IsValid is false and Extract throws InvalidOperationException wrapping a
 * SecurityException.
 */
using System;
using System.Security.Cryptography;
using NORRARO.Shared.Config;
using NORRARO.WebAPI.Contracts.DTO.Responses;
using Xunit;

namespace NORRARO.Tests.SharedConfig
{
    public class SignedMessageTests
    {
        [Fact]
        public void SignsWithPrivateKeyVerifiesWithPublicAndRefusesTampering()
        {
            var rsa = new RSACryptoServiceProvider(2048);
            AsymmetricCrypto.Init(new[] { rsa.ToXmlString(true) });
            var message = new SignedMessage(new[] { 7, 8 }, 0, SignedMessage.MessageType.PremiumData);

            AsymmetricCrypto.Init(new[] { rsa.ToXmlString(false) });
            Assert.True(message.IsValid);
            Assert.Equal(new[] { 7, 8 }, message.Extract<int[]>());

            message.Data = "[7,9]";
            Assert.False(message.IsValid);
            var ex = Assert.Throws<InvalidOperationException>(() => message.Extract<int[]>());
            Assert.IsType<System.Security.SecurityException>(ex.InnerException);
        }
    }
}
