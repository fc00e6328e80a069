/*
 * Wraps an object as a JSON string together with an asymmetric signature over its UTF-8 bytes and
 * the id of the signing key. The signing constructor serializes and signs. A receiver deserializes
 * the message, and Extract checks IsValid before turning Data back into a typed object. The
 * signature covers the exact Data text, so changing Data or KeyId after signing makes IsValid
 * false.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using NORRARO.Shared.Config;

namespace NORRARO.WebAPI.Contracts.DTO.Responses
{
    public class SignedMessage
    {
        public enum MessageType
        {
            PremiumData
        }
        public MessageType Type { get; private set; }
        public String Data { get; set; }
        public String Signature { get; set; }
        public int KeyId { get; set; }

        /// <summary>
        /// Data must be serialized before signing, because the signature is computed over exactly
        /// these UTF-8 bytes. KeyId is stored so the verifier uses the matching key.
        /// </summary>
        public SignedMessage(object objectToSign, int keyId, MessageType type)
        {
            Data = JsonConvert.SerializeObject(objectToSign);
            Signature = AsymmetricCrypto.SignToBase64(Encoding.UTF8.GetBytes(Data), keyId);
            KeyId = keyId;
            Type = type;
        }

        public SignedMessage()
        { }

        /// <summary>
        /// The SecurityException thrown on a bad signature is caught by the catch below and
        /// wrapped. Callers therefore get InvalidOperationException both for a failed check and for
        /// JSON that does not fit T, with the cause in InnerException.
        /// </summary>
        public T Extract<T>()
        {
            try
            {
                if (IsValid)
                    return JsonConvert.DeserializeObject<T>(Data);
                else
                    throw new System.Security.SecurityException("Message authenticity cannot be confirmed.");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Unexpcted data. Probably update required.", ex);
            }
        }

        /// <summary>
        /// Not serialized. The signature is verified again on every read against the current Data,
        /// KeyId and Signature.
        /// </summary>
        [JsonIgnore]
        public bool IsValid
        {
            get
            {
                return AsymmetricCrypto.VerifyBase64Signature(Encoding.UTF8.GetBytes(Data),KeyId , Signature);
            }
        }
    }
}
