/*
 * Builds an enveloping XML-DSig signature. The data, fqdn and optional nonce go into an Object
 * element, and the signer certificate goes into KeyInfo. SHA-256 digests of both serialized
 * elements fill the two References of SignedInfo. SignedInfo is then serialized, signed through
 * SignAndDecrypt.Sign with PKCS#1 padding, and its Base64 signature is stored in SignatureValue.
 * The parts are assembled under Signature, moved into the xmldsig namespace, and the XML
 * declaration is prepended; because the digest and signature elements start empty and are filled
 * in place, the step order in XmldsigSign matters.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Core;
using Fenbebex;
using ServiceApi;
using CryptographicBuffer = Windows.Security.Cryptography.CryptographicBuffer;
using CryptographicHash = Windows.Security.Cryptography.Core.CryptographicHash;
using HashAlgorithmNames = Windows.Security.Cryptography.Core.HashAlgorithmNames;
using HashAlgorithmProvider = Windows.Security.Cryptography.Core.HashAlgorithmProvider;

namespace RequestExecution;

public static class Xmldsig
{
    /// <summary>
    /// The digests, the signed SignedInfo bytes and the final output are all serialized with these
    /// options, so changing them changes every digest and the signature.
    /// </summary>
    private static readonly SaveOptions SaveOptions = SaveOptions.DisableFormatting | SaveOptions.OmitDuplicateNamespaces;

    /// <summary>
    /// Prepended only to the returned string, so it is not part of SignedInfo or of either digest.
    /// </summary>
    private const string Header = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>\n";

    public static async Task<string> XmldsigSign(IKeyInformation key, X509Certificate2 x509Cert, DataItem toBeSigned, string fqdn, string nonce)
    {
        var ns = "http://www.w3.org/2000/09/xmldsig#";
        XElement xDataDigestValue = new XElement("DigestValue");
        XElement xKeyDigestValue = new XElement("DigestValue");
        XElement xSignatureValue = new XElement("SignatureValue");
        var xNamespace = (XNamespace)ns;
        XElement xSignature = new XElement(xNamespace + "Signature");

        var xSignedInformation = SignedInformation(xNamespace, xDataDigestValue, xKeyDigestValue);

        var xSignedData = SignedData(xNamespace, toBeSigned, fqdn, nonce);

        var xKeyInformation = KeyInformation(xNamespace, x509Cert);

        // Must run before SignedInfo is serialized below, because it fills the DigestValue
        // elements already held inside SignedInfo. Calling it later would sign empty digests.
        Encrypt(xSignedData, xKeyInformation, xDataDigestValue, xKeyDigestValue);

        // SignedInfo, already namespaced by SignedInformation, is serialized once to UTF-8 and
        // signed with SHA-256 and PKCS#1 padding. The text signed is exactly what SaveOptions
        // produces.
        var bytes = Encoding.UTF8.GetBytes(xSignedInformation.ToString(SaveOptions));
        var signedBytedString = await SignAndDecrypt.Sign(key, bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        xSignatureValue.SetValue(Convert.ToBase64String(signedBytedString));

        // Children are added in the order SignedInfo, SignatureValue, KeyInfo, Object, which is
        // the order they appear in the output.
        xSignature.Add(xSignedInformation);
        xSignature.Add(xSignatureValue);
        xSignature.Add(xKeyInformation);
        xSignature.Add(xSignedData);
        // SignatureValue was created without a namespace and only moves into the xmldsig namespace
        // here. The other parts were already moved when they were built.
        SetNameSpace(xSignature, xNamespace);
        return Header + xSignature.ToString(SaveOptions);
    }

    /// <summary>
    /// Computes SHA-256 digests, first of the serialized Object and then of the serialized KeyInfo.
    /// GetValueAndReset clears the hasher after each value, which lets one hasher produce both
    /// digests independently.
    /// </summary>
    private static void Encrypt(XElement xSignedData,
                                XElement xKeyInformation,
                                XElement xDataDigestValue,
                                XElement xKeyDigestValue)
    {
        var hasher = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha256).CreateHash();
        hasher.Append(CryptographicBuffer.CreateFromByteArray(Encoding.UTF8.GetBytes(xSignedData.ToString(SaveOptions))));
        xDataDigestValue.SetValue(CryptographicBuffer.EncodeToBase64String(hasher.GetValueAndReset()));
        hasher.Append(CryptographicBuffer.CreateFromByteArray(Encoding.UTF8.GetBytes(xKeyInformation.ToString(SaveOptions))));
        xKeyDigestValue.SetValue(CryptographicBuffer.EncodeToBase64String(hasher.GetValueAndReset()));
    }

    /// <summary>
    /// The two References point by fragment to the Id attributes set in KeyInformation and
    /// SignedData, so the URI strings and those Ids must stay equal. The empty-string content makes
    /// the method elements serialize with separate start and end tags rather than self-closing.
    /// </summary>
    private static XElement SignedInformation(XNamespace xNamespace, XElement xDataDigestValue, XElement xKeyDigestValue)
    {
        var xSignedInformation = new XElement(xNamespace + "SignedInfo",
                                              new XElement("CanonicalizationMethod",
                                                           new XAttribute("Algorithm",
                                                                          "http://www.w3.org/TR/2001/REC-xml-c14n-20010315"),
                                                           string.Empty),
                                              new XElement("SignatureMethod",
                                                           new XAttribute("Algorithm", "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256"),
                                                           string.Empty),
                                              new XElement("Reference",
                                                           new XAttribute("URI", "#nxKeyInfo"),
                                                           new XElement("Transforms",
                                                                        new XElement("Transform",
                                                                                     new XAttribute("Algorithm",
                                                                                                    "http://www.w3.org/TR/2001/REC-xml-c14n-20010315"),
                                                                                     string.Empty)),
                                                           new XElement("DigestMethod",
                                                                        new XAttribute("Algorithm",
                                                                                       "http://www.w3.org/2001/04/xmlenc#sha256"),
                                                                        string.Empty),
                                                           xKeyDigestValue),
                                              new XElement("Reference",
                                                           new XAttribute("URI", "#nxSignedData"),
                                                           new XElement("Transforms",
                                                                        new XElement("Transform",
                                                                                     new XAttribute("Algorithm",
                                                                                                    "http://www.w3.org/TR/2001/REC-xml-c14n-20010315"),
                                                                                     string.Empty)),
                                                           new XElement("DigestMethod",
                                                                        new XAttribute("Algorithm",
                                                                                       "http://www.w3.org/2001/04/xmlenc#sha256"),
                                                                        string.Empty),
                                                           xDataDigestValue));
        // Renames every element here, including the two passed-in DigestValue elements, so
        // SignedInfo is namespaced before it is serialized for signing.
        SetNameSpace(xSignedInformation, xNamespace);
        return xSignedInformation;
    }

    /// <summary>
    /// Puts the certificate's raw encoded bytes, as Base64, inside X509Data. Its Id is the target
    /// of the #nxKeyInfo reference.
    /// </summary>
    private static XElement KeyInformation(XNamespace xNamespace, X509Certificate2 x509Cert)
    {
        var keyInformation = new XElement("KeyInfo",
                                          new XAttribute("xmlns", xNamespace.NamespaceName),
                                          new XAttribute("Id", "nxKeyInfo"),
                                          new XElement(xNamespace + "X509Data",
                                                       new XElement("X509Certificate", Convert.ToBase64String(x509Cert.RawData))));
        SetNameSpace(keyInformation, xNamespace);
        return keyInformation;
    }


    private static XElement SignedData(XNamespace xNamespace, DataItem toBeSigned, string fqdn, string nonce)
    {
        var content = new XElement("objectSignedData");
        // The element name carries the Visible flag. For example, visible data with text abc
        // becomes <visible>abc</visible>, and otherwise <invisible>abc</invisible>.
        var visible = toBeSigned.Visible ? "visible" : "invisible";
        content.Add(new XElement(visible, toBeSigned.GetDataAsString()));
        // nameof turns the parameter names into element names, so renaming fqdn or nonce changes
        // the signed XML.
        // fqdn is always written, an absent one as empty text so that it serializes as
        // <fqdn></fqdn>, the form a verifier canonicalises it to before digesting.
        content.Add(new XElement(nameof(fqdn), fqdn ?? string.Empty));
        // The nonce element is left out when the nonce is null or empty.
        if (!string.IsNullOrEmpty(nonce))
        {
            content.Add(new XElement(nameof(nonce), nonce));
        }

        // The Id nxSignedData matches the #nxSignedData reference in SignedInfo. The Encoding and
        // MimeType attributes are fixed strings.
        var xSignedData = new XElement("Object",
                                       new XAttribute("xmlns", xNamespace.NamespaceName),
                                       new XAttribute("Encoding", "utf8"),
                                       new XAttribute("Id", "nxSignedData"),
                                       new XAttribute("MimeType", "plain/text"),
                                       content);
        SetNameSpace(xSignedData, xNamespace);
        return xSignedData;
    }

    /// <summary>
    /// Replaces the namespace of the element and of each descendant while keeping local names.
    /// Attributes are left unqualified, so Id, URI and Algorithm stay as written.
    /// </summary>
    private static void SetNameSpace(XElement xElement, XNamespace xNamespace)
    {
        foreach (XElement element in xElement.DescendantsAndSelf())
        {
            element.Name = XName.Get(element.Name.LocalName, xNamespace.NamespaceName);
        }
    }
}
