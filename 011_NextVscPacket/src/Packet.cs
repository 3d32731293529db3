/*
 * Represents one message as a constructed BER-TLV element whose tag is the command code and whose
 * primitive children are the Data items. ToArray builds a Tlv tree and encodes it and Write sends
 * those bytes; Read collects stream bytes until Tlv.ContainsFullTlv reports a complete element,
 * then parses it and FromTlv maps it back. timeout, processId and processName are copied by
 * DeepClone but are not part of the bytes ToArray produces.
 */
namespace NextVscPacket
{
    using BerTlv;
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Collections.Generic;

    public class Packet
    {
        public const int defaultTimeout = 5000;
        /// <summary>
        /// Raised by Read when the stream returns 0 bytes, which means the stream has ended.
        /// </summary>
        public class DisconnectedError : System.Exception
        {
            public DisconnectedError() : base()
            {
            }
        }

        public enum Code
        {
            PROFILE_IDS = 0xA1,
            PROFILE_CERTS = 0xA2,
            PROFILE_INFO = 0xA3,
            CERTIFICATE = 0xA4,
            GENERATE_SESSION_PIN = 0xA5,
            AUTHENTICATE_SESSION_PIN = 0xA6,
            SIGN_DATA = 0xA7,
            DECRYPT_DATA = 0xA8,
            ERROR_FROM_PERIPHERAL = 0xA9,
            VERSION = 0xB1,
            PING = 0xB2,
            REFRESH_PROFILE_IDS = 0xB3,
            /// <summary>
            /// RSSI is very weak.
            /// </summary>
            RSSI_LOW = 0xB4,
            /// <summary>
            /// RSSI high enough
            /// </summary>
            RSSI_HIGH = 0xB5,
            ERROR_FROM_CENTRAL = 0xB6,
            ERROR = 0x7F01,
            APP_PROTOCOL_VERSION = 0x7f02,

            // SCARD_BUS and certificate provider packets
            AUTHENTICATE_PIN = 0x7f19,
            CHANGE_PIN = 0x7f1a,
            UNBLOCK_PIN = 0x7f1b,
            DEAUTHENTICATE = 0x7f1c,
            GET_CHALLENGE = 0x7f1d,
            AUTHENTICATE_CHALLENGE = 0x7f1e,

            DEVICE_UNIT = 0x7f30,
            CACHE = 0x7f31,
            CARD_INFO = 0x7f32,
            READ_FILE = 0x7f33,

            WRITE_FILE = 0x7f34,
            CREATE_DIRECTORY = 0x7f35,
            DELETE_DIRECTORY = 0x7f36,
            GET_FILE_INFO = 0x7f37,
            CREATE_FILE = 0x7f38,
            GENERATE_KEY = 0x7f40,
            IMPORT_KEY = 0x7f41,
            CONTAINER_COUNT = 0x7f42,
            CONTAINER = 0x7f43,
            ENUM_FILES = 0x7f44,
            DELETE_FILE = 0x7f45,
            DELETE_CONTAINER = 0x7f46,
            INSERT_CARD = 0x7f47,
            REMOVE_CARD = 0x7f48,
            SHUTDOWN = 0x7f49,
            RESTART_SERVICE = 0x7f50,
            BLE_SERVICE_UUID = 0x7f51,
            
            // Soft TPM Packets
            APP_ID = 0x7F52,

            MC_SERVICE_LOCATION = 0x7f52,           // BLE || TCP
            CREATE_TPM_VSC = 0x7f60,
            DESTROY_TPM_VSC = 0x7f61,
            /// <summary>
            /// Reader device instance ID, of the associated reader on which the card should be present.
            /// </summary>
            READER_DEVICE_INSTANCE_ID = 0x7f62,
            INVALID_CODE = 0x5F10
        }


        public enum Severity
        {
            DEBUG = 0x0,
            INFO = 0x1,
            WARNING = 0x2,
            ERROR = 0x3
        }

        /// <summary>
        /// Becomes the outer TLV tag; its first byte must have bit 0x20 set or ToArray throws, and
        /// values above 0xFF such as 0x7F19 take two tag bytes.
        /// </summary>
        public Code code;       // 8 bit command
        public List<Data> values = new List<Data>();
        public int timeout = defaultTimeout; // ms
        public int processId;
        public string processName = "";

        public Packet DeepClone()
        {
            return new Packet
            {
                code = this.code,
                values = this.values.ConvertAll(a => a.DeepClone()),
                timeout = this.timeout,
                processId = this.processId,
                processName = this.processName
            };
        }

        /// <summary>
        /// Returns the first item with the tag and throws when none exists, so optional items need
        /// a Has check first.
        /// </summary>
        public Data Get(Data.Code tag)
        {
            foreach (var d in values)
            {
                if (d.tag == tag) { return d; }
            }
            throw new Exception(String.Format("Not able to find {0}", tag));
        }

        /// <summary>
        /// Removes every item with the tag, not only the first.
        /// </summary>
        public void Remove(Data.Code tag)
        {
            values.RemoveAll(a => a.tag == tag);
        }
        public bool Has(Data.Code tag)
        {
            return (values.FindIndex(d => d.tag == tag) != -1);
        }

        /// <summary>
        /// Asks only for as many bytes as the element still needs, so bytes of a following message
        /// stay in the stream. Example: for A3 03 C1 01 05 the first read gets A3 03,
        /// ContainsFullTlv reports size 5, and the next read asks for 3 more.
        /// </summary>
        static public async Task<Packet> Read(Stream stream, CancellationToken cancellationToken)
        {
            uint wanted = 2; // at a minimum, we expect two bytes
            List<byte> data = new List<byte>();
            while (true)
            {
                var data_bytes = new Byte[wanted];
                // ReadAsync may return fewer bytes than requested; only the sz bytes received are
                // kept.
                var sz = await stream.ReadAsync(data_bytes, 0, data_bytes.Length, cancellationToken);
                // If 0 we got disconnected (or EOF?)
                if (sz == 0)
                {
                    throw new DisconnectedError();
                }
                data.AddRange(data_bytes.Take(sz));
                if (Tlv.ContainsFullTlv(data.ToArray(), out var tlvSize))
                {
                    break;
                }
                else
                {
                    // tlvSize 0 means the tag or length is still incomplete, so one more byte is
                    // requested.
                    wanted = (uint)(tlvSize > 0 ? tlvSize - data.Count : 1);
                }
            }
            NextVscLogging.Log.Debug("Packet.Read " + BitConverter.ToString(data.ToArray()));

            // Only the first parsed element is used; ContainsFullTlv has already confirmed it is
            // complete.
            return FromTlv(Tlv.Parse(data.ToArray()).First());
        }

        public void Write(Stream stream)
        {
            var sendData = ToArray();
            NextVscLogging.Log.Debug("Packet.Write " + BitConverter.ToString(sendData));
            stream.Write(sendData, 0, sendData.Length);
        }

        public byte[] ToArray()
        {
            // Length 0 is a starting value; Encode replaces it with the children's total size, and
            // with no items it stays 0 so the packet encodes as tag followed by 00.
            var tlv = new Tlv { Tag = (int)code, Length = 0 };
            if (!Tlv.IsConstructedTag(tlv.Tag))
            {
                throw new Exception("Parent tag must be constructed.");
            }

            foreach (var d in values)
            {
                if (d.value == null)
                {
                    NextVscLogging.Log.Error(String.Format("Not adding {0} to TLV, data is null!", d.tag));
                    continue;
                }
                // Data begins with the value and Length equals its size, so Encode copies the
                // whole array.
                var childTlv = new Tlv { Tag = (int)d.tag, Length = d.value.Length, Data = d.value };
                if (Tlv.IsConstructedTag(childTlv.Tag))
                {
                    throw new Exception("Data tag must NOT be constructed.");
                }
                tlv.Children.Add(childTlv);
            }

            // Example: PING holding one VERSION_CODE item with value 01 encodes as B2 03 C1 01 01.
            return tlv.Encode();
        }

        /// <summary>
        /// Maps the element's tag and each direct child's tag and value; a child's own children are
        /// not visited, and tags outside the enums still cast without error.
        /// </summary>
        static public Packet FromTlv(Tlv tlv)
        {
            var ret = new Packet { code = (Code)tlv.Tag };

            foreach (var child in tlv.Children)
            {
                var data = new Data { tag = (Data.Code)child.Tag, value = child.Value };
                ret.values.Add(data);
            }
                

            return ret;
        }
    }
}
