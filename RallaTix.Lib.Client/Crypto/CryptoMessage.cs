/*
 * Wraps a JSON payload together with a base64 RSA signature of it and the key id used, so the
 * receiver can check it before deserializing. The signing constructor needs a private key for
 * keyId, and Extract and IsValid need CryptoHelper to be initialized.
 */
using System;
using System.Security;
using System.Text;
using Newtonsoft.Json;

namespace RallaTix.Lib.Client.Crypto {
    public class CryptoMessage {

        [JsonProperty]
        public MessageType Type { get; private set; }

        [JsonProperty]
        public string Data { get; set; }

        [JsonProperty]
        public string Signature { get; set; }

        [JsonProperty]
        public int KeyId { get; set; }

        public enum MessageType {
            PremiumData
        }

        public CryptoMessage(object objectToSign, int keyId, MessageType type) {
            Data = JsonConvert.SerializeObject(objectToSign);
            // The signature covers the UTF-8 bytes of this exact JSON string, so Data must travel
            // unchanged for IsValid to hold.
            Signature = CryptoHelper.SignToBase64(Encoding.UTF8.GetBytes(Data), keyId);
            KeyId = keyId;
            Type = type;
        }

        public CryptoMessage() { }

        /// <summary>
        /// The catch also wraps the SecurityException thrown above. A bad signature, bad JSON or
        /// bad key id therefore all reach the caller as InvalidOperationException carrying the
        /// cause.
        /// </summary>
        public T Extract<T>() {
            try {
                if (IsValid) {
                    return JsonConvert.DeserializeObject<T>(Data);
                } else {
                    throw new SecurityException("Message authenticity cannot be confirmed.");
                }
            } catch (Exception internalEx) {
                throw new InvalidOperationException("Unexpected data. Probably update required.", internalEx);
            }
        }

        /// <summary>
        /// Left out of JSON and recomputed on every read; a null Data throws here.
        /// </summary>
        [JsonIgnore]
        public bool IsValid => CryptoHelper.VerifyBase64Signature(Encoding.UTF8.GetBytes(Data), KeyId, Signature);

    }

}
