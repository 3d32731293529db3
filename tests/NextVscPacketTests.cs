using NextVscPacket;
using NextVscPacket.BerTlv;
using Xunit;

namespace Tests;

public class NextVscPacketTests
{
    [Theory]
    [InlineData(0x13, 0)]
    [InlineData(0x1234, 127)]
    [InlineData(0x123456, 128)]
    [InlineData(0x01020304, 300)]
    [InlineData(-1, 70000)]
    public async Task PacketSurvivesWriteAndShortReads(int number, int labelLength)
    {
        var label = new byte[labelLength];
        new Random(1).NextBytes(label);
        var profileId = Guid.NewGuid();
        var packet = new Packet { code = Packet.Code.CREATE_TPM_VSC };
        packet.values.Add(new Data(Data.Code.PROFILE_ID, profileId));
        packet.values.Add(new Data(Data.Code.PROFILE_NAME, label));
        packet.values.Add(new Data(Data.Code.RESULT_CODE, number));

        var stream = new TrickleStream();
        packet.Write(stream);
        stream.Position = 0;
        var read = await Packet.Read(stream, CancellationToken.None);

        Assert.Equal(Packet.Code.CREATE_TPM_VSC, read.code);
        Assert.Equal(profileId, read.Get(Data.Code.PROFILE_ID).GetGuid());
        Assert.Equal(label, read.Get(Data.Code.PROFILE_NAME).value);
        Assert.Equal(number, read.Get(Data.Code.RESULT_CODE).GetInt());
        Assert.False(read.Has(Data.Code.PIN));
        Assert.Throws<Exception>(() => read.Get(Data.Code.PIN));
    }

    /// <summary>Hands out at most half of what is asked, as a pipe may.</summary>
    private sealed class TrickleStream : MemoryStream
    {
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            base.ReadAsync(buffer, offset, Math.Max(1, count / 2), ct);
    }

    [Fact]
    public void TlvEncodesTwoByteTagsLongLengthsAndWideInts()
    {
        var tlv = new Tlv { Tag = 0x5F27, Length = 200, Data = new byte[200] };
        var encoded = tlv.Encode();

        Assert.Equal(new byte[] { 0x5F, 0x27, 0x81, 200 }, encoded.Take(4));
        Assert.True(Tlv.ContainsFullTlv(encoded, out var size));
        Assert.Equal(204, size);
        Assert.False(Tlv.ContainsFullTlv(encoded[..100], out size));
        Assert.Equal(204, size);

        var parsed = Tlv.Parse(encoded).Single();
        Assert.Equal(0x5F27, parsed.Tag);
        Assert.Equal(200, parsed.Value.Length);
        Assert.Equal(encoded, parsed.Encode());
        var packet = new Packet { code = Packet.Code.CREATE_TPM_VSC, values = { new Data(Data.Code.RESULT_CODE, 7) } }.ToArray();
        Assert.Equal(packet, Tlv.Parse(packet).Single().Encode());

        Assert.Equal(new byte[] { 1, 2, 3, 4 }, Tlv.SaveInt(0x01020304));
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, Tlv.SaveInt(-1));
    }

    [Fact]
    public void PacketRefusesPrimitiveCodeAndTruncatedInput()
    {
        Assert.Throws<Exception>(() => new Packet { code = Packet.Code.INVALID_CODE }.ToArray());
        var encoded = new Tlv { Tag = 0xC3, Length = 5, Data = new byte[5] }.Encode();
        Assert.Throws<Exception>(() => Tlv.Parse(encoded[..4]));
        // 0xA1 is no long-form length: it would need 33 length bytes.
        Assert.Throws<Exception>(() => Tlv.Parse(new byte[] { 0xC3, 0xA1, 0x01, 0x00 }));
    }

    [Fact]
    public async Task ReadOfClosedStreamReportsDisconnect()
    {
        await Assert.ThrowsAsync<Packet.DisconnectedError>(() => Packet.Read(new MemoryStream(), CancellationToken.None));
    }
}
