/*
 * Keeps a shared, static table of RSA keys, where the key id is the array index. It wraps that
 * table for OAEP encryption and decryption and for SHA-1 signing and verification. One of the two
 * init methods must run before any operation. Init loads caller-supplied XML keys, while
 * InitPublic loads the single built-in public key and then tries to swap in a matching private key
 * read from service_unlock.txt in the working directory. Every operation first passes through
 * ValidateCryptoRequest, and calling either init again replaces the whole key table.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RallaTix.Lib.Client.Crypto {
    public static class CryptoHelper {

        #region Init

        /// <summary>
        /// Set only at the end of an init method, and checked by ValidateCryptoRequest before any
        /// key is used.
        /// </summary>
        public static bool IsInitDone { get; private set; }
        /// <summary>
        /// Set to true by Init whatever the supplied keys contain. After InitPublic it is true only
        /// if the local key file passed the pairing check.
        /// </summary>
        public static bool HasPrivateKey { get; private set; }
        private static RSACryptoServiceProvider[] crypto;
        /// <summary>
        /// One hash object shared by every SignData and VerifyData call.
        /// </summary>
        private static SHA1CryptoServiceProvider sha1;

        /// <summary>
        /// Key ids follow array order, so keys[0] becomes key id 0. Each string must be in the XML
        /// format FromXmlString accepts, or that call throws.
        /// </summary>
        public static void Init(string[] keys) {
            crypto = new RSACryptoServiceProvider[keys.Length];
            sha1 = new SHA1CryptoServiceProvider();
            for (int i = 0; i < keys.Length; i++) {
                string key = keys[i];
                var provider = new RSACryptoServiceProvider();
                provider.FromXmlString(key);
                crypto[i] = provider;
            }
            IsInitDone = true;
            HasPrivateKey = true;
        }

        /// <summary>
        /// With only this public key, key id 0 can encrypt and verify, but signing and decrypting
        /// need the private key.
        /// </summary>
        public static void InitPublic() {

            string[] publicKeys = new string[] {
                "<RSAKeyValue><Modulus>kVfIXVp7W3qIK9CMiuWI2qxXct+LsptrHf+DlfqAOpYX1RLPSTg69X7PkXBDiCEcnQTYTRBtNhQ/GSQS2BgtkgHyfowJL/XemONMPf19vsGA2rBwCxDzueWsgbKJZC8ht7NDgoS7x+ERV62oi9QU5kARGjnYRbRtfS4/kAkfsL/F0w4Fl6JMxfujc6RsYKTGQZDMfFet4KAPCBAetVj5e7ujc90n9MEClKCFBPvbaR9F54jYLhLeT8Biwpk9R3E8w928NQyw68DYNPmLddhyqxrI7zGg0HgXxxDpmcajoTK3xUbp4gecSQSXfwzv60UKm/PLOLpvjIvsANwEWEuiSw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"
            };

            crypto = new RSACryptoServiceProvider[publicKeys.Length];
            for (int i = 0; i < publicKeys.Length; i++) {
                var provider = new RSACryptoServiceProvider();
                provider.FromXmlString(publicKeys[i]);
                crypto[i] = provider;
            }
            sha1 = new SHA1CryptoServiceProvider();
            HasPrivateKey = false;
            // Must come after crypto and sha1 are filled, because the check uses crypto[0] and
            // sha1. If it throws, this call never sets IsInitDone.
            TryUnlockingDrmWithLocalKey();
            IsInitDone = true;
        }

        #endregion

        #region Crypto Operations

        /// <summary>
        /// The true flag selects OAEP padding, which limits the plaintext to the modulus size minus
        /// 42 bytes, for example 214 bytes with a 2048-bit key.
        /// </summary>
        public static byte[] Encrypt(byte[] data, int keyId) {
            ValidateCryptoRequest(keyId);
            return crypto[keyId].Encrypt(data, true);
        }

        /// <summary>
        /// Copies raw UTF-16 code units, two bytes per char in machine byte order, not UTF-8. So
        /// "ab" becomes 4 bytes, and the decrypting side must decode the same way.
        /// </summary>
        public static byte[] Encrypt(string data, int keyId) {
            byte[] bytes = new byte[data.Length * sizeof(char)];
            Buffer.BlockCopy(data.ToCharArray(), 0, bytes, 0, bytes.Length);
            return Encrypt(bytes, keyId);
        }

        /// <summary>
        /// Needs a key that holds its private part, and the data must have been encrypted with OAEP
        /// padding.
        /// </summary>
        public static byte[] Decrypt(byte[] data, int keyId) {
            ValidateCryptoRequest(keyId);
            return crypto[keyId].Decrypt(data, true);
        }

        /// <summary>
        /// Needs the private part of the key. Produces a PKCS#1 v1.5 signature over the SHA-1 hash
        /// of data.
        /// </summary>
        public static byte[] Sign(byte[] data, int keyId) {
            ValidateCryptoRequest(keyId);
            return crypto[keyId].SignData(data, sha1);
        }

        public static string SignToBase64(byte[] data, int keyId) {
            return Convert.ToBase64String(Sign(data, keyId));
        }

        /// <summary>
        /// Returns false on a mismatch instead of throwing.
        /// </summary>
        public static bool VerifySignature(byte[] data, int keyId, byte[] signature) {
            ValidateCryptoRequest(keyId);
            return crypto[keyId].VerifyData(data, sha1, signature);
        }

        /// <summary>
        /// Malformed base64 throws FormatException before any key lookup happens.
        /// </summary>
        public static bool VerifyBase64Signature(byte[] data, int keyId, string signatureB64) {
            byte[] signature = Convert.FromBase64String(signatureB64);
            return VerifySignature(data, keyId, signature);
        }

        #endregion

        #region Local unlock

        /// <summary>
        /// Throws through CriticalFailure instead of returning, so callers never index crypto with
        /// an invalid id.
        /// </summary>
        private static void ValidateCryptoRequest(int keyId) {
            if (!IsInitDone) {
                CriticalFailure("CryptoHelper not initialized.");
            }
            if (keyId < 0 || keyId >= crypto.Length) {
                CriticalFailure("Key not found.");
            }
        }

        /// <summary>
        /// Does something only if the file exists and starts with the XML root tag. It checks that
        /// the loaded key pairs with key 0 by signing the fixed bytes of "test" with it and
        /// verifying that signature with the current key 0. On success it replaces key 0 and sets
        /// HasPrivateKey; a key that does not pair throws.
        /// </summary>
        private static void TryUnlockingDrmWithLocalKey() {
            if (File.Exists("service_unlock.txt")) {
                string s = File.ReadAllText("service_unlock.txt");
                if (s.StartsWith("<RSAKeyValue>")) {
                    RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
                    provider.FromXmlString(s);
                    // Captured before any replacement, so the check runs against the key loaded
                    // from publicKeys.
                    RSACryptoServiceProvider defaultKey = crypto[0];
                    const string testData = "test";
                    byte[] testBytes = Encoding.UTF8.GetBytes(testData);
                    byte[] testCipher = provider.SignData(testBytes, sha1);
                    if (defaultKey.VerifyData(testBytes, sha1, testCipher)) {
                        crypto[0] = provider;
                        HasPrivateKey = true;
                    } else {
                        throw new Exception("Local license private key is invalid.");
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// The single place where validation failures become InvalidOperationException.
        /// </summary>
        private static void CriticalFailure(string failureReason) {
            throw new InvalidOperationException(failureReason);
        }

    }

}
