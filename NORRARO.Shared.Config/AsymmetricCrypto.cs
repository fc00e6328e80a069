/*
 * Holds a set of RSA keys in static state and runs OAEP encryption and decryption, plus SHA-1
 * signing and verification, with the key chosen by index. Either Init, with XML key strings, or
 * InitPublic, with one built-in key, must run first. Every operation then checks through
 * ValidateCryptoRequest that setup happened and that the index is inside the key array, and throws
 * InvalidOperationException otherwise. A later Init call replaces all keys, so indexes refer to
 * the most recent call's array.
 */
using System;
using System.Security.Cryptography;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace NORRARO.Shared.Config
{
    public static class AsymmetricCrypto
    {
        /// <summary>
        /// Indexed by key id: the position of the key string in the array passed to Init, or 0 for
        /// the single built-in key.
        /// </summary>
        private static RSACryptoServiceProvider[ ] crypto;
        private static SHA1CryptoServiceProvider   sha1;

        private static bool isInitDone;
        
        /// <summary>
        /// An empty array still marks setup as done, but then every key id fails the range check.
        /// </summary>
        public static void Init(string[ ] keys)
        {
            crypto = new RSACryptoServiceProvider[keys.Length];
            sha1   = new SHA1CryptoServiceProvider();

            for (int i = 0; i < keys.Length; i++)
            {
                var key = keys[i];
                var c   = new RSACryptoServiceProvider();

                c.FromXmlString(key);
                crypto[i] = c;
            }

            isInitDone = true;
        }

        /// <summary>
        /// The built-in XML holds only a modulus and an exponent. With it, key 0 can encrypt and
        /// verify, while Decrypt and Sign fail inside the RSA provider for lack of a private key.
        /// </summary>
        public static void InitPublic()
        {
            var keys = new[]
            {
                "<RSAKeyValue><Modulus>kVfIXVp7W3qIK9CMiuWI2qxXct+LsptrHf+DlfqAOpYX1RLPSTg69X7PkXBDiCEcnQTYTRBtNhQ/GSQS2BgtkgHyfowJL/XemONMPf19vsGA2rBwCxDzueWsgbKJZC8ht7NDgoS7x+ERV62oi9QU5kARGjnYRbRtfS4/kAkfsL/F0w4Fl6JMxfujc6RsYKTGQZDMfFet4KAPCBAetVj5e7ujc90n9MEClKCFBPvbaR9F54jYLhLeT8Biwpk9R3E8w928NQyw68DYNPmLddhyqxrI7zGg0HgXxxDpmcajoTK3xUbp4gecSQSXfwzv60UKm/PLOLpvjIvsANwEWEuiSw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"
            };

            crypto = new RSACryptoServiceProvider[keys.Length];

            for (int i = 0; i < keys.Length; i++)
            {
                string key = keys[i];
                var    c   = new RSACryptoServiceProvider();

                c.FromXmlString(key);
                crypto[i] = c;
            }

            sha1       = new SHA1CryptoServiceProvider();
            isInitDone = true;
        }

        public static byte[] Encrypt(byte[] data, int keyId)
        {
            ValidateCryptoRequest(keyId);

            // true selects OAEP padding rather than PKCS#1 v1.5, so the other side must decrypt
            // with OAEP too.
            return crypto[keyId].Encrypt(data, true);
        }

        public static byte[] Encrypt(string data, int keyId)
        {
            // Copies the raw UTF-16 code units, two bytes per char: "AB" becomes 4 bytes, with no
            // length prefix or terminator.
            var buffer = new byte[data.Length * 2];

            Buffer.BlockCopy(data.ToCharArray(), 0, buffer, 0, buffer.Length);

            return Encrypt(buffer, keyId);
        }

        public static byte[] Decrypt(byte[] data, int keyId)
        {
            ValidateCryptoRequest(keyId);

            return crypto[keyId].Decrypt(data, true);
        }

        public static byte[] Sign(byte[] data, int keyId)
        {
            ValidateCryptoRequest(keyId);

            return crypto[keyId].SignData(data, sha1);
        }

        public static string SignToBase64(byte[] data, int keyId)
        {
            return Convert.ToBase64String(Sign(data, keyId));
        }

        public static bool VerifySignature(byte[] data, int keyId, byte[] signature)
        {
            ValidateCryptoRequest(keyId);
            return crypto[keyId].VerifyData(data, sha1, signature);
        }

        public static bool VerifyBase64Signature(byte[] data, int keyId, string signatureB64)
        {
            // Bad Base64 throws FormatException here, before the key id is checked.
            byte[] sig = Convert.FromBase64String(signatureB64);

            return VerifySignature(data, keyId, sig);
        }

        static void ValidateCryptoRequest(int keyId)
        {
            if (!isInitDone) CriticalFailure("Assymetric crypto not initialized.");
            if (keyId < 0 || keyId >= crypto.Length) CriticalFailure("Key not found.");
        }

        static void CriticalFailure(string failureReason)
        {
            throw new InvalidOperationException(failureReason);
        }
    }
}
