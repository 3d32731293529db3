/*
 * Client for a local named-pipe service that manages token profiles. CreateAndConnect opens the
 * pipe, announces the app ID, logs the service version and rejects an incompatible protocol before
 * returning the instance. Each public operation builds a request packet and writes it to the one
 * shared pipe. It then reads exactly one reply under a timeout and passes it through HandleErrors,
 * which turns error or mismatched replies into exceptions.
 */
using NextVscPacket;
using NextVscLogging;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NextVscPdaConnector
{
    public sealed class Connector : IDisposable
    {
        /// <summary>
        /// Closes the pipe; the stream field is readonly and created once, so a disposed instance
        /// cannot be reconnected.
        /// </summary>
        public void Dispose()
        {
            _stream.Dispose();
        }

        /// <summary>
        /// The assembly version doubles as the local protocol version compared against the service
        /// in AssertCompatibleProtocolVersion.
        /// </summary>
        public static Version Version
        {
            get { return typeof(Connector).Assembly.GetName().Version; }
        }

        public static IEnumerable<string> LogFiles()
        {
            return LogUtil.LogFiles();
        }

        /// <summary>
        /// Steps run in order: connect and send the app ID, log the service version, then check the
        /// protocol. Any failure, including a connect timeout or an incompatible protocol, disposes
        /// the instance and rethrows, so callers never receive a half-initialised connector.
        /// </summary>
        public static async Task<Connector> CreateAndConnect()
        {
            var connector = new Connector();
            try
            {
                await connector.Connect();
                var nextVscVersion = await connector.FetchNextVscVersion();
                Log.Information($"NextVSC version {nextVscVersion}");
                await connector.AssertCompatibleProtocolVersion();
                return connector;
            }
            catch
            {
                connector.Dispose();
                throw;
            }
        }

        private async Task Connect()
        {
            // Waits at most 1000 ms for the pipe; the stream throws TimeoutException if no server
            // accepts the connection in time.
            await _stream.ConnectAsync(1000);
            Log.Information("Connected to NextVSC service");
            // The app ID is written without reading any reply, before the first request goes out.
            SendAppId();
        }

        private async Task AssertCompatibleProtocolVersion()
        {
            var nextVscProtocolVersion = await FetchProtocolVersion();
            // ToString(3) needs major, minor and build components in the version, otherwise it
            // throws ArgumentException.
            var nextVscProtocolVersionS = nextVscProtocolVersion.ToString(3);
            var localProtocolVersionS = Version.ToString(3);
            Log.Information(
                $"NextVSC protocol versions: local={localProtocolVersionS}, service={nextVscProtocolVersionS}");
            if (!IsCompatibleProtocolVersion(Version, nextVscProtocolVersion))
            {
                throw new ConnectorException(
                    $"Incompatible protocol: local={localProtocolVersionS}, remote={nextVscProtocolVersionS}");
            }
        }

        /// <summary>
        /// Majors must match and the service minor must be at least the local one. Local 1.2 with
        /// service 1.3 passes, local 1.4 with service 1.3 fails, and 2.0 against 1.9 fails. Build
        /// and revision are ignored.
        /// </summary>
        public static bool IsCompatibleProtocolVersion(Version localVersion, Version remoteVersion)
        {
            return localVersion.Major == remoteVersion.Major && localVersion.Minor <= remoteVersion.Minor;
        }

        /// <summary>
        /// The profile ID is generated here, not by the service, and returned only after a
        /// non-error reply. The timeout is two minutes, against three seconds for the queries.
        /// </summary>
        public async Task<Guid> CreateToken(byte[] pin, byte[] adminKey, string profileName)
        {
            var tokenId = Guid.NewGuid();
            var requestPacket = CreateProfileRequest(Packet.Code.CREATE_TPM_VSC, tokenId);
            requestPacket.values.Add(new Data(Data.Code.PROFILE_NAME, Encoding.UTF8.GetBytes(profileName)));
            requestPacket.values.Add(new Data(Data.Code.PIN, pin));
            requestPacket.values.Add(new Data(Data.Code.ADMIN_KEY, adminKey));
            var timeout = TimeSpan.FromMinutes(2);
            await SendRecvRequest(requestPacket, timeout);
            return tokenId;
        }

        /// <summary>
        /// The request task is returned unawaited, so reply errors such as UnknownTokenIdException
        /// surface when the caller awaits it.
        /// </summary>
        public Task DeleteToken(Guid tokenId)
        {
            var receivedPacketTask = SendRecvRequest(
                CreateProfileRequest(Packet.Code.DESTROY_TPM_VSC, tokenId),
                TimeSpan.FromSeconds(30));
            return receivedPacketTask;
        }

        public async Task<string> FetchReaderDeviceInstanceId(Guid tokenId)
        {
            var responsePacket = await SendRecvRequest(
                CreateProfileRequest(Packet.Code.READER_DEVICE_INSTANCE_ID, tokenId),
                TimeSpan.FromSeconds(3));
            // The reply value is decoded as ASCII text.
            return Encoding.ASCII.GetString(responsePacket.Get(Data.Code.READER_DEVICE_INSTANCE_ID).value);
        }

        public async Task<bool> TokenExists(Guid tokenId)
        {
            // Fetches every profile ID and checks only PROFILE_ID entries; an empty list yields
            // false rather than an error.
            var responsePacket = await SendRecvRequest(Packet.Code.PROFILE_IDS, TimeSpan.FromSeconds(3));
            return responsePacket.values.
              Where(value => value.tag == Data.Code.PROFILE_ID).
              Any(value => tokenId.Equals(value.GetGuid()));
        }

        private async Task<Version> FetchNextVscVersion()
        {
            var responsePacket = await SendRecvRequest(Packet.Code.VERSION, TimeSpan.FromSeconds(3));
            if (!responsePacket.Has(Data.Code.VERSION_CODE))
            {
                throw new ResponseException("NextVscVersion response contains no version");
            }
            // The Version constructor throws if the ASCII text is not a dotted version such as
            // 1.2.3.
            return new Version(Encoding.ASCII.GetString(responsePacket.Get(Data.Code.VERSION_CODE).value));
        }

        private async Task<Version> FetchProtocolVersion()
        {
            var responsePacket = await SendRecvRequest(Packet.Code.APP_PROTOCOL_VERSION, TimeSpan.FromSeconds(3));
            if (!responsePacket.Has(Data.Code.VERSION_CODE))
            {
                throw new ResponseException("ProtocolVersion response contains no version");
            }
            return new Version(Encoding.ASCII.GetString(responsePacket.Get(Data.Code.VERSION_CODE).value));
        }

        /// <summary>
        /// Holds a single PROFILE_ID value under the given code; callers may append more values, as
        /// CreateToken does.
        /// </summary>
        private static Packet CreateProfileRequest(Packet.Code code, Guid profileId)
        {
            return new Packet()
            {
                code = code, values = { new Data(Data.Code.PROFILE_ID, profileId) }
            };
        }

        private Task<Packet> SendRecvRequest(Packet.Code code, TimeSpan timeout)
        {
            return SendRecvRequest(new Packet() { code = code }, timeout);
        }

        /// <summary>
        /// Requests and replies are paired only by order on the one shared pipe, so a request must
        /// finish before the next one starts. The timeout covers only the read, not the write.
        /// </summary>
        private async Task<Packet> SendRecvRequest(Packet request, TimeSpan timeout)
        {
            SendPacket(request);
            // The source is disposed when the method ends, which also stops its timer.
            using var cancel = new CancellationTokenSource(timeout);
            var packet = await Packet.Read(_stream, cancel.Token);
            HandleErrors(packet, request.code);
            return packet;
        }

        private void SendPacket(Packet p)
        {
            Log.Information($"Sending {p.code}");
            p.Write(_stream);
            // Flushing pushes the written bytes out before the caller starts reading the reply.
            _stream.Flush();
        }

        private void SendAppId()
        {
            var p = new Packet { code = Packet.Code.APP_ID };
            p.values.Add(new Data { tag = Data.Code.APP_ID, value = Encoding.UTF8.GetBytes("PDA") });
            SendPacket(p);
        }

        /// <summary>
        /// Error packets are checked first because their code never equals the request code; an
        /// UNKNOWN_PROFILE_ID result maps to UnknownTokenIdException, any other code to
        /// ResponseException with the optional message.
        /// </summary>
        private static void HandleErrors(Packet response, Packet.Code expectedCode)
        {
            if (response.code == Packet.Code.ERROR)
            {
                var resultCode = (Data.ResultCode)response.Get(Data.Code.RESULT_CODE).GetInt();
                if (resultCode == Data.ResultCode.UNKNOWN_PROFILE_ID)
                {
                    throw new UnknownTokenIdException();
                }
                else
                {
                    string message = null;
                    if (response.Has(Data.Code.MESSAGE))
                    {
                        message = Encoding.UTF8.GetString(response.Get(Data.Code.MESSAGE).value);
                    }
                    throw new ResponseException($"Error response. Result code: {resultCode}. {message ?? ""}");
                }
            }
            else if (response.code != expectedCode)
            {
                throw new ResponseException($"Unexpected response code: {response.code}");
            }
        }

        /// <summary>
        /// Targets a pipe on the local machine ("."). It stays unconnected until Connect runs.
        /// </summary>
        private readonly NamedPipeClientStream _stream = new NamedPipeClientStream(
                    ".", @"next-vsc\app",
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous | PipeOptions.WriteThrough);
    }
}
