/*
 * Defines the numeric tags for items carried inside a packet and a small holder pairing one such
 * tag with its raw value bytes. Ints pass through Tlv.SaveInt and Tlv.GetInt as big-endian bytes,
 * and Guids through Guid.ToByteArray and the Guid(byte[]) constructor.
 */
namespace NextVscPacket
{
    using System.Linq;

    public class Data
    {
        /// <summary>
        /// Apart from INVALID_CODE, every first tag byte here (0xC1 to 0xD7, 0x5F) has bit 0x20
        /// clear, so Tlv.IsConstructedTag treats these tags as primitive, which Packet.ToArray
        /// requires; two-byte values such as 0x5F1B are written as two tag octets.
        /// </summary>
        public enum Code
        {
            VERSION_CODE = 0xc1,
            PROFILE_ID = 0xc2,
            PROFILE_NAME = 0xc3,
            CERT_HASH = 0xc4,
            CERT_BYTES = 0xc5,
            SESSION_PIN = 0xc6,
            REQUEST_ID = 0xc7,
            EXPIRES_TIME = 0xc8,
            SIGN_TBS = 0xca,
            SIGNED_BYTES = 0xcb,
            DECRYPT_DATA = 0xCD,
            DECRYPTED_BYTES = 0xCE,
            MESSAGE_SEVERITY = 0xCF,
            RESULT_CODE = 0xD0,
            MESSAGE = 0xD1,
            APP_ID = 0xD2,
            PROCESS_NAME = 0xD4,
            PROCESS_ID = 0xD6,
            FLAGS = 0xD7,
            /// <summary>
            /// Container Type
            /// 1 = Data Container
            /// 2 = Key Container
            /// </summary>
            CONTAINER_TYPE = 0x5F01,
            DIRECTORY = 0x5F02,
            CONTAINER_NUMBER = 0x5F03,
            DATA = 0x5F1B,
            CARD_GUID = 0x5F22,
            DEVICE_UNIT = 0x5F23,
            CONNECTION_TYPE = 0x5F26,
            PIN = 0x5F27,
            PUK = 0x5F28,
            NEW_PIN = 0x5F29,
            REMAINING_PIN_ATTEMPTS = 0x5F2A,
            CHALLENGE = 0x5F2B,
            CHALLENGE_RESPONSE = 0x5F2C,
            ADMIN_KEY = 0x5F2D,
            RETRY_COUNT = 0x5F2E,
            FILE_NAME = 0x5F30,
            KEY_SIZE = 0x5F31,
            KEY_SPEC = 0x5F32,
            CONTAINER_INDEX = 0x5F33,
            COUNT = 0x5F34,
            SIGNING_FLAGS = 0x5F35,
            HASH_ALGORITHM = 0x5F36,
            PADDING_TYPE = 0x5F37,
            PADDING_HASH_ALGORITHM = 0x5F38,
            PADDING_PSS_SALT_SIZE = 0x5F39,
            PADDING_OAEP_LABEL = 0x5F3A,
            FILE_SIZE = 0x5F3B,
            FILE_ACCESS = 0x5f3c,
            PROFILE_TYPE = 0x5F40,
            /// <summary>
            /// Reader device instance ID, of the associated reader on which the card should be present.
            /// </summary>
            READER_DEVICE_INSTANCE_ID = 0x5F41,
            INVALID_CODE = 0x7f10
        }

        public enum BackendType
        {
            BLE = 0,
            TPM = 1,
            MC = 2
        }

        public enum Flags
        {
            IS_WINLOGON = 1
        }

        public enum ResultCode
        {
            OK = 0x00,
            NO_PROFILES_FOUND = 0x1,
            NO_NAME_FOUND_FOR_PROFILE = 0x02,
            UNABLE_TO_FIND_CERT = 0x03,
            MISSING_PARAMETER = 0x04,
            UNABLE_TO_HANDLE = 0x05,
            SESSION_PIN_MISMATCH = 0x06,
            BAD_CERT_HASH = 0x07,
            BYTE_LENGTH_MISMATCH = 0x08,
            UNSUPPORTED_ALGORITHM = 0x09,
            SESSION_EXPIRED = 0x0A,
            UNKNOWN_ERROR = 0x0B,
            UNSUPPORTED_VERSION = 0x0C,
            UNSUPPORTED_TAG = 0x0D,
            END_USER_REJECTED = 0x0E,
            DRIVER_ERROR = 0x0f,
            GENERAL_ERROR = 0x10,
            MINIDRIVER_ERROR = 0x11,
            SERVER_COMMUNICATION_ERROR = 0x12,
            UNKNOWN_PROFILE_ID = 0x13,
            PROCESS_NAME_MISSING = 0x14,
            PROCESS_ID_MISSING = 0x15,
            BLE_TURNED_OFF = 0x16,
            NOT_FOUND = 0x17,
            WRONG_PIN = 0x18,
            UNAUTHENTICATED = 0x19,
            WRONG_CHALLENGE_RESPONSE = 0x1a,
            INVALID_NEW_PIN = 0x1b,
            PACKET_PARSE_ERROR = 0x20,
            PIN_BLOCKED = 0x21,
            DIRECTORY_NOT_FOUND = 0x22,
            FILE_NOT_FOUND = 0x23,
            FILE_ALREADY_EXISTS = 0x24,
            CONTAINER_NOT_FOUND = 0x25,
            INVALID_CIPHERTEXT_SIZE = 0x26,
            DIRECTORY_NOT_EMPTY = 0x27
        }

        /// <summary>
        /// Written as the child TLV tag when Packet.ToArray encodes the item.
        /// </summary>
        public Code tag;
        /// <summary>
        /// Raw value bytes; Packet.ToArray leaves the item out and logs an error when this is null.
        /// </summary>
        public byte[] value;
        public Data()
        {
        }

        public Data(Code tag, int value)
        {
            this.tag = tag;
            // Stores the int in 1 to 4 big-endian bytes, so 5 becomes 05 and 300 becomes 01 2C.
            SaveInt(value);
        }

        public Data(Code tag, byte[] value)
        {
            this.tag = tag;
            this.value = value;
        }

        public Data(Code tag, System.Guid value)
        {
            this.tag = tag;
            this.value = value.ToByteArray();
        }

        public Data DeepClone()
        {
            // The value array is copied, so bytes in the clone can change without affecting this
            // instance; tag is an enum and copies by value.
            return new Data
            {
                tag = this.tag,
                value = this.value.ToArray()
            };
        }

        /// <summary>
        /// Reads value as one big-endian number; with more than four bytes only the last four
        /// affect the result.
        /// </summary>
        public int GetInt()
        {
            return BerTlv.Tlv.GetInt(value);
        }

        public void SaveInt(int val)
        {
            value = BerTlv.Tlv.SaveInt(val);
        }

        public System.Guid GetGuid()
        {
            // Guid(byte[]) needs exactly 16 bytes and reads them in the layout ToByteArray writes,
            // so values set through the Guid constructor round-trip.
            return new System.Guid(value);
        }
    }
}
