// Stand-in for the NextVSC Windows service, which creates and deletes TPM virtual smart cards and
// answers the PDA connector (012) on the named pipe next-vsc\app in 011's TLV packets. It keeps
// its cards as records in memory (profile id -> reader device instance id); no card or reader is
// made. Tests start it in-process.
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using NextVscPacket;

namespace NextVscService;

public sealed class Service : IDisposable
{
    private readonly string _protocolVersion;
    private readonly ConcurrentDictionary<Guid, string> _readers = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _serving;
    private int _created;

    /// <summary>Serves until disposed, answering APP_PROTOCOL_VERSION with the given version.</summary>
    public Service(string protocolVersion)
    {
        _protocolVersion = protocolVersion;
        _serving = Serve();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _serving.Wait();
    }

    private async Task Serve()
    {
        while (true)
        {
            var pipe = new NamedPipeServerStream(@"next-vsc\app", PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(_stop.Token);
            }
            catch (OperationCanceledException)
            {
                pipe.Dispose();
                return;
            }
            _ = Answer(pipe);
        }
    }

    /// <summary>Answers one connection's requests in turn until the client hangs up.</summary>
    private async Task Answer(NamedPipeServerStream pipe)
    {
        using (pipe)
        {
            try
            {
                while (true)
                {
                    Reply(await Packet.Read(pipe, _stop.Token))?.Write(pipe);
                }
            }
            catch (Exception e) when (e is Packet.DisconnectedError or OperationCanceledException or IOException)
            {
            }
        }
    }

    private Packet Reply(Packet request)
    {
        var reply = new Packet { code = request.code };
        switch (request.code)
        {
            case Packet.Code.APP_ID:
                return null; // the client names itself; nothing is answered
            case Packet.Code.VERSION:
                reply.values.Add(Ascii(Data.Code.VERSION_CODE, typeof(Service).Assembly.GetName().Version.ToString()));
                break;
            case Packet.Code.APP_PROTOCOL_VERSION:
                reply.values.Add(Ascii(Data.Code.VERSION_CODE, _protocolVersion));
                break;
            case Packet.Code.CREATE_TPM_VSC:
                if (!new[] { Data.Code.PROFILE_ID, Data.Code.PROFILE_NAME, Data.Code.PIN, Data.Code.ADMIN_KEY }.All(request.Has))
                {
                    return Error(Data.ResultCode.MISSING_PARAMETER);
                }
                _readers[ProfileId(request)] = $@"ROOT\SMARTCARDREADER\{Interlocked.Increment(ref _created) - 1:D4}";
                break;
            case Packet.Code.DESTROY_TPM_VSC:
                if (!_readers.TryRemove(ProfileId(request), out _))
                {
                    return Error(Data.ResultCode.UNKNOWN_PROFILE_ID);
                }
                break;
            case Packet.Code.READER_DEVICE_INSTANCE_ID:
                if (!_readers.TryGetValue(ProfileId(request), out var reader))
                {
                    return Error(Data.ResultCode.UNKNOWN_PROFILE_ID);
                }
                reply.values.Add(Ascii(Data.Code.READER_DEVICE_INSTANCE_ID, reader));
                break;
            case Packet.Code.PROFILE_IDS:
                reply.values.AddRange(_readers.Keys.Select(id => new Data(Data.Code.PROFILE_ID, id)));
                break;
            default:
                return Error(Data.ResultCode.UNABLE_TO_HANDLE);
        }
        return reply;
    }

    private static Guid ProfileId(Packet request) => request.Get(Data.Code.PROFILE_ID).GetGuid();

    private static Data Ascii(Data.Code tag, string text) => new(tag, Encoding.ASCII.GetBytes(text));

    private static Packet Error(Data.ResultCode code) =>
        new() { code = Packet.Code.ERROR, values = { new Data(Data.Code.RESULT_CODE, (int)code) } };
}
