namespace CngUtilities;

/// <summary>
/// Hex text naming a certificate: its X509 thumbprint (upper case) or, while only its request
/// exists, the SHA-1 subject key identifier of that request (lower case). Equality ignores case.
/// The text is kept as given, so it reads back unchanged from a key list; hex holds none of the
/// list's delimiters.
/// </summary>
public readonly struct CertificateThumbprint : IEquatable<CertificateThumbprint>
{
    private readonly string _hex;

    private CertificateThumbprint(string hex)
    {
        _hex = hex;
    }

    public static CertificateThumbprint FromString(string s) => new(s);

    public bool Equals(CertificateThumbprint other) =>
        string.Equals(_hex, other._hex, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj) => obj is CertificateThumbprint other && Equals(other);

    public override int GetHashCode() => _hex == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(_hex);

    public override string ToString() => _hex;
}
