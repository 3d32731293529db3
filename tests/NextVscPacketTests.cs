using NextVscPacket;
using NextVscPacket.BerTlv;
using Xunit;

namespace Tests;

public class NextVscPacketTests
{
    [Fact]
    public async Task PacketSurvivesWriteAndRead()
    {
        var label = new byte[300];
        new Random(1).NextBytes(label);
        var profileId = Guid.NewGuid();
        var packet = new Packet { code = Packet.Code.CREATE_TPM_VSC };
        packet.values.Add(new Data(Data.Code.PROFILE_ID, profileId));
        packet.values.Add(new Data(Data.Code.PROFILE_NAME, label));
        packet.values.Add(new Data(Data.Code.RESULT_CODE, 0x13));

        var stream = new MemoryStream();
        packet.Write(stream);
        stream.Position = 0;
        var read = await Packet.Read(stream, CancellationToken.None);

        Assert.Equal(Packet.Code.CREATE_TPM_VSC, read.code);
        Assert.Equal(profileId, read.Get(Data.Code.PROFILE_ID).GetGuid());
        Assert.Equal(label, read.Get(Data.Code.PROFILE_NAME).value);
        Assert.Equal(0x13, read.Get(Data.Code.RESULT_CODE).GetInt());
        Assert.False(read.Has(Data.Code.PIN));
        Assert.Throws<Exception>(() => read.Get(Data.Code.PIN));
    }

    [Fact]
    public void TlvEncodesTwoByteTagsAndLongLengths()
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
    }

    [Fact]
    public void PacketRefusesPrimitiveCodeAndTruncatedInput()
    {
        Assert.Throws<Exception>(() => new Packet { code = Packet.Code.INVALID_CODE }.ToArray());
        var encoded = new Tlv { Tag = 0xC3, Length = 5, Data = new byte[5] }.Encode();
        Assert.Throws<Exception>(() => Tlv.Parse(encoded[..4]));
    }

    [Fact]
    public async Task ReadOfClosedStreamReportsDisconnect()
    {
        await Assert.ThrowsAsync<Packet.DisconnectedError>(() => Packet.Read(new MemoryStream(), CancellationToken.None));
    }
}
