/*
 * Reads one key-type priority entry from JSON and accepts only RSA keys of 2048, 3072 or 4096 bits
 * with RS256 as the response mechanism. Any other combination makes the constructor throw.
 */
using Newtonsoft.Json.Linq;
using System;
using ServiceApi;

namespace Fenbebex
{
    public class KeyTypePriorityModel
    {
        public string KeyType { get; }
        public int KeyLength { get; }
        public string KeyAlgorithm { get; }
        public KeyTypeAndSize KeyTypeAndSize { get; }
        public KeyTypePriorityModel(JObject keyTypePrio)
        {
            KeyType = Message.GetString(keyTypePrio, "keytype");
            // Get throws ServiceApiException if keylength is absent or null. ToObject converts a
            // JSON number or a numeric string to int.
            KeyLength = Message.Get<JToken>(keyTypePrio, "keylength").ToObject<int>();
            // The key size is checked before responsemechanism, so an unsupported size is reported
            // first.
            KeyTypeAndSize = ToKeyTypeAndSize(KeyType, KeyLength);
            KeyAlgorithm = Message.GetString(keyTypePrio, "responsemechanism");
            if (KeyAlgorithm != "RS256")
            {
                throw new ArgumentException("Only RS256 is supported as response mechanism");
            }
        }
        private static KeyTypeAndSize ToKeyTypeAndSize(string type, int size)
        {
            // ToUpper makes the type check ignore case, so "rsa" is accepted.
            if (type.ToUpper() == "RSA")
            {
                switch (size)
                {
                    case 2048: return KeyTypeAndSize.Rsa2k;
                    case 3072: return KeyTypeAndSize.Rsa3k;
                    case 4096: return KeyTypeAndSize.Rsa4k;
                }
            }
            // Also reached for any type other than RSA, with the same message.
            throw new ArgumentException("Only 2048, 3072 and 4096 bit RSA keys are supported");
        }
  
    }
}
