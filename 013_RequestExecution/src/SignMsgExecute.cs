/*
 * Turns a sign message into a response. It first checks the signing mechanism against four
 * accepted values. It then signs the data in the requested format: JWS through the key accessor,
 * or PKCS#7, XML-DSig or raw RSA through the selected certificate's key information. Each outcome
 * is packaged as either a SignResponse or an error response. Two helpers build SignAuthRequest
 * objects for authentication and sign messages and wire in the caller's accept and reject
 * callbacks.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Core;
using Fenbebex;
using HermodConnection;
using ServiceApi;
using ServiceApi.Models.Requests;
using HashAlgorithmNames = Windows.Security.Cryptography.Core.HashAlgorithmNames;

namespace RequestExecution;

internal static class SignMsgExecute
{
    /// <summary>
    /// Unsupported mechanisms and signing failures become error responses instead of exceptions. A
    /// SignResponse results only when the mechanism check and the format-specific signer both
    /// succeed.
    /// </summary>
    public static async Task<MessageResponse> Execute(SignMessage msg, CertificateInformationModel selected, IKeyAccessor key)
    {
        // TokenNotPresentException and UserCancelException pass through to the caller. Every other
        // exception becomes a SigningFailure response with the full exception text.
        try
        {
            switch (msg.SigningMechanism)
            {
                // Only these four mechanisms pass, and any other value returns
                // UnexpectedMessageParam before any signer runs. Adding one here also means
                // checking SignRawRSAAsync, which gives PKCS#1 padding to every mechanism other
                // than PS256.
                case SignMechanism.RS256 or SignMechanism.PS256 or SignMechanism.CKM_SHA256_RSA_PKCS or SignMechanism.RSA_SHA256:
                    break;
                default:
                    return MessageResponse.CreateErrorResponse(ErrorDetail.UnexpectedMessageParam,
                                                               $"Unexpected card mechanism: '{msg.SigningMechanism}'");
            }

            // JWS signs through the key accessor; the other formats use the selected certificate's
            // key information. An unknown format throws, and the catch turns that into
            // SigningFailure.
            string signedString =
                    msg.ExpectedSignatureFormat switch
                    {
                        SignFormat.Jws => await Jws.JwsSign(key, msg.ToBeSigned.GetDataAsBytes(), msg.Fqdn, msg.Nonce, msg.SigningMechanism),
                        SignFormat.Pkcs7 => await Pkcs7.Pkcs7Sign(selected.KeyInformation,
                                                                  selected.Certificate,
                                                                  HashAlgorithmNames.Sha256,
                                                                  msg.ToBeSigned.GetDataAsBytes(),
                                                                  string.Empty,
                                                                  msg.Fqdn,
                                                                  msg.Nonce,
                                                                  msg.SigningMechanism),
                        SignFormat.XmlDsig => await Xmldsig.XmldsigSign(selected.KeyInformation,
                                                                        selected.Certificate,
                                                                        msg.ToBeSigned,
                                                                        msg.Fqdn,
                                                                        msg.Nonce),
                        SignFormat.Raw => await SignRawRSAAsync(selected.KeyInformation,
                                                                msg.ToBeSigned.GetDataAsBytes(),
                                                                msg.SigningMechanism),
                        _ => throw new InvalidOperationException(
                                $"Got enum value not includet in switch {msg.ExpectedSignatureFormat}")
                    };
            // XmlDsig ignores the requested mechanism and always signs PKCS#1 with SHA-256, so the
            // response reports RSA_SHA256 instead.
            var mechanism = msg.ExpectedSignatureFormat == SignFormat.XmlDsig
                                    ? SignMechanism.RSA_SHA256
                                    : msg.SigningMechanism;
            // The success response gets the signed string, the mechanism chosen above, the
            // original message and the selected certificate.
            return SignResponse.Create(signedString, mechanism, msg, selected.Certificate);
        }
        catch (Exception e) when (e is not (TokenNotPresentException or UserCancelException))
        {
            return MessageResponse.CreateErrorResponse(ErrorDetail.SigningFailure, $"Exception while signing: {e}");
        }
    }

    private static async Task<string> SignRawRSAAsync(IKeyInformation key, byte[] tbs, SignMechanism mechanism)
    {
        // Only PS256 selects PSS padding; RS256, CKM_SHA256_RSA_PKCS and RSA_SHA256 all use PKCS#1
        // v1.5. The hash is always SHA-256.
        var padding = mechanism == SignMechanism.PS256
                              ? RSASignaturePadding.Pss
                              : RSASignaturePadding.Pkcs1;
        // The data, the SHA-256 hash name and the padding go to SignAndDecrypt.Sign. The signature
        // bytes come back as plain Base64 with no envelope around them.
        var signedBytes = await SignAndDecrypt.Sign(key, tbs, HashAlgorithmName.SHA256, padding);
        return Convert.ToBase64String(signedBytes);
    }


    #region Helpers
    /// <summary>
    /// Builds the request for an authentication message with the skip-select flag set to true. It
    /// attaches the message's picture, if any, as the image to sign, and a missing description or
    /// picture stays null.
    /// </summary>
    public static SignAuthRequest GetAuthRequest(AuthMessage authMsg,
                                                 SignAuthRequest.AcceptFun accept,
                                                 Func<Task<ServiceApiResult>> reject)
    {
        bool skipSelect = true;
        return new SignAuthRequest(skipSelect, authMsg.ProfileFilter, authMsg.Request.ToSigningText(),
                           authMsg.Description?.ToSigningText(), accept, reject)
               { ImageToSign = authMsg.Picture?.ToSigningImage() };
    }


    /// <summary>
    /// Differs from GetAuthRequest only in passing false for the skip-select flag and in attaching
    /// the data to be signed as TextToSign instead of an image.
    /// </summary>
    public static SignAuthRequest GetSignRequest(SignMessage signMsg,
                                                 SignAuthRequest.AcceptFun accept,
                                                 Func<Task<ServiceApiResult>> reject)
    {
        bool skipSelect = false;
        return new SignAuthRequest(skipSelect, signMsg.ProfileFilter, signMsg.Request.ToSigningText(),
                                   signMsg.Description?.ToSigningText(), accept, reject)
        { TextToSign = signMsg.ToBeSigned.ToSigningText() };
    }
    #endregion
}
