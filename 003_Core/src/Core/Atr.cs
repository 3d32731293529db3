/*
 * Holds a byte array as a value compared by content, reading null as empty; equality, hashing, hex
 * text and prefix tests all use Bytes.
 */
namespace Core;

public readonly struct Atr
{
    private readonly byte[] _bytes;

    public Atr(byte[] bytes)
    {
        _bytes= bytes;
    }

    public byte[] Bytes => _bytes ?? [];

    public override bool Equals(object obj)
    {
        return obj is Atr other && Bytes.SequenceEqual(other.Bytes);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.AddBytes(Bytes);
        return hash.ToHashCode();
    }

    public override string ToString()
    {
        return Convert.ToHexString(Bytes).ToUpper();
    }

    /// <summary>
    /// An empty other matches every value.
    /// </summary>
    public bool StartsWith(Atr other)
    {
        return Bytes.Length >= other.Bytes.Length && Bytes.Take(other.Bytes.Length).SequenceEqual(other.Bytes);
    }
}
