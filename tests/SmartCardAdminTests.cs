using System.Net;
using System.Reflection;
using SmartCardAdmin;
using Xunit;

namespace Tests;

public class SmartCardAdminTests
{
    /// <summary>
    /// Each char is cast to byte, so only codes up to 0xFF survive.
    /// </summary>
    private static SecurePin Pin(string s) => s.Aggregate(new SecurePin(), (p, ch) => p.WithCharAppended((byte)ch));

    /// <summary>
    /// Reads the SecureString back as plain text for comparison.
    /// </summary>
    private static string Text(SecurePin pin) => new NetworkCredential(string.Empty, pin.ToSecureString()).Password;

    [Fact]
    public void AppendAndRemoveBuildNewPinsAndLeaveTheSourceAlone()
    {
        var empty = new SecurePin();
        var one = empty.WithCharAppended((byte)'1');
        var two = one.WithCharAppended((byte)'2');
        var back = two.WithLastRemoved();

        Assert.Equal((0, 1, 2, 1), (empty.Length, one.Length, two.Length, back.Length));
        Assert.Equal("12", Text(two));
        Assert.Equal("1", Text(back));
        // Removing from an empty PIN gives an empty PIN rather than throwing.
        Assert.Equal(0, empty.WithLastRemoved().Length);
        // Each PIN owns its bytes: wiping a derived PIN keeps its source.
        two.Dispose();
        Assert.Equal("1", Text(one));
    }

    [Fact]
    public void EqualityAndEmptinessFollowTheBytes()
    {
        Assert.True(SecurePin.IsNullOrEmpty(null));
        Assert.True(SecurePin.IsNullOrEmpty(new SecurePin()));
        Assert.False(SecurePin.IsNullOrEmpty(Pin("0")));

        Assert.True(SecurePin.AreEqualPins(null, null));
        // Null and an empty PIN are not equal.
        Assert.False(SecurePin.AreEqualPins(null, new SecurePin()));
        Assert.False(SecurePin.AreEqualPins(Pin("12"), null));
        Assert.True(SecurePin.AreEqualPins(Pin("1234"), Pin("1234")));
        Assert.False(SecurePin.AreEqualPins(Pin("1234"), Pin("1235")));
        // PINs of different lengths are unequal even when one is a prefix of the other.
        Assert.False(SecurePin.AreEqualPins(Pin("123"), Pin("1234")));
    }

    [Fact]
    public void ToSecureStringGivesEachByteAsTheCharOfThatCode()
    {
        var pin = new SecurePin().WithCharAppended(0x41).WithCharAppended(0xE9).WithCharAppended(0x30);
        // Each byte is widened to a char without any decoding: 0xE9 becomes U+00E9.
        Assert.Equal("A\u00E90", Text(pin));
    }

    [Fact]
    public void DisposeWipesTheBytesAndLeavesAnEmptyPin()
    {
        var pin = Pin("4711");
        // The private buffer is taken before Dispose, to check afterwards that it was zeroed.
        var buffer = (byte[])typeof(SecurePin).GetField("m_impl", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(pin)!;

        pin.Dispose();

        Assert.All(buffer, b => Assert.Equal(0, b));
        Assert.True(SecurePin.IsNullOrEmpty(pin));
        Assert.Equal(string.Empty, Text(pin));
        // Disposing a second time must not throw.
        pin.Dispose();
    }
}
