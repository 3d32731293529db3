/*
 * Builds a signing request from a message's JSON parameters: a certificate filter, the expected
 * format and mechanism, an optional nonce and fqdn, descriptive data items, and exactly one item
 * to sign. The constructor parses these in order and throws on a bad format, mechanism, fqdn,
 * description or tbs field.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using ServiceApi;


namespace Fenbebex;

public class SignMessage : Message
{
    public CertFilterfun ProfileFilter { get; }
    protected DataItem[] Descriptions { get; }
    public DataItem Request { get; }
    public DataItem? Description { get; }
    public DataItem ToBeSigned { get; }
    public SignFormat ExpectedSignatureFormat { get; }
    public string? Nonce { get; }
    public SignMechanism SigningMechanism { get; }
    public string? Fqdn { get; }

    internal SignMessage(JObject parameters, CommonParams commonParams)
        : base(commonParams)
    {
        ProfileFilter = CertificateFilter.GetFilter(parameters["filter"]);
        ExpectedSignatureFormat = SignFormatConverter.ParseHermodString(parameters["format"].ToString());
        SigningMechanism = SignMechanismConverter.ParseHermodString(parameters["mechanism"].ToString());

        Nonce = parameters["nonce"]?.ToString();
        Fqdn = parameters["fqdn"]?.ToString();
        if (!CheckedFqdn(Fqdn, commonParams.MessageSource))
        {
            throw new ArgumentException("Fqdn is not valid");
        }

        // The description array is required even though the Description property may stay null.
        if (parameters["description"] is not JArray apielements)
        {
            throw new ArgumentException("Missinf 'description' field");
        }

        Descriptions = DataItem.ParseDataItems(apielements);
        // Only text items keyed "description" count. If several match, the first wins; if none
        // match, Description stays null.
        var description = Descriptions.Where(x => x.Key == "description").Where(x => x.IsText());
        if (description.Any())
        {
            var d = description.First();
            Description = d;
        }
        var requesters = Descriptions.Where(x => x.Key == "requester").Where(x => x.IsText());
        // Request is set only when exactly one text requester item exists; zero or two leave it
        // unassigned.
        if (requesters.Count() == 1)
        {
            Request = requesters.First();
        }

        if (parameters["tbs"] is not JArray apiElements || DataItem.ParseDataItems(apiElements) is not DataItem[] pdiarray)
        {
            throw new ArgumentException("No Valid data in tbs field");
        }
        // For example, a tbs array holding two valid items throws here.
        if (pdiarray.Length != 1)
        {
            throw new ArgumentException("Need one and no more than one field to sign");
        }
        ToBeSigned = pdiarray.First();
    }

    static bool CheckedFqdn(string? fqdn, Uri validUrl)
    {
        // A null or empty fqdn passes. Otherwise it is wrapped in an https URI so CheckUrlOk can
        // test its host against the message source host.
        if (string.IsNullOrEmpty(fqdn))
        {
            // No check requested
            return true;
        }
        return MessageBox.CheckUrlOk(new Uri($"https://{fqdn}"), validUrl.Host);
    }
}
