/*
 * Holds a hashed email and the plain-text password for credential login. HashEmail turns the email
 * into an iterated SHA-256 digest in hex.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace RallaTix.Lib.Client.Model.Auth {
    public class CredentialAuthMethod {

        [JsonProperty]
        public string EmailHash { get; set; }

        [JsonProperty]
        public string PasswordText { get; set; }

        public CredentialAuthMethod(string email, string password) {
            EmailHash = HashEmail(email);
            PasswordText = password;
        }

        [JsonConstructor]
        public CredentialAuthMethod() { }

        /// <summary>
        /// Hashes the email's UTF-8 bytes with SHA-256 and then rehashes the digest 50,000 times in
        /// total. It returns 64 uppercase hex characters. Case is not normalized, so "A@b" and
        /// "a@b" give different hashes.
        /// </summary>
        public static string HashEmail(string email) {
            byte[] stageOne = Encoding.UTF8.GetBytes(email);
            SHA256 provider = SHA256.Create();
            for (int i = 0; i < 50000; i++) {
                stageOne = provider.ComputeHash(stageOne);
            }
            return BitConverter.ToString(stageOne).Replace("-", "").ToUpper();
        }
    }

}
