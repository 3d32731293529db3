/*
 * Decodes the base64 "encryptednonce" parameter into bytes; invalid base64 makes the constructor
 * throw.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Fenbebex;

public class EpinMessage : Message
{
    public EpinMessage(JObject parameters, CommonParams commonParams) : base(commonParams)
    {
        EncryptedNonce = Convert.FromBase64String(GetString(parameters, "encryptednonce"));
    }

    public byte[] EncryptedNonce { get; }
}
