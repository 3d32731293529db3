/*
 * Reads and writes BER-TLV bytes: ParseTlv walks a buffer into a tree of Tlv objects, recursing
 * into elements whose first tag byte has bit 0x20 set, and Encode turns a tree back into bytes by
 * encoding the children first and then prefixing tag and length. A parsed Tlv keeps its whole
 * encoded element in Data plus an offset to the value, and Value returns a fresh copy of those
 * value bytes. ContainsFullTlv tells a stream reader whether a buffer already holds one complete
 * element, and GetInt and SaveInt convert between ints and big-endian bytes.
 */
using System;
using System.Collections.Generic;

namespace NextVscPacket.BerTlv
{
    public class Tlv
    {
        /// <summary>
        /// Start of the value inside Data: the header size for parsed elements, 0 for objects from
        /// the public constructor, whose Data must therefore begin with the value.
        /// </summary>
        private readonly int _valueOffset;
        public Tlv()
        {
        }

        private Tlv(int tag, int length, int valueOffset, byte[] data)
        {
            Tag = tag;
            Length = length;
            Data = data;
            _valueOffset = valueOffset;
        }

        public byte[] Data { get; set; }
        public int Tag { get; set; }
        public int Length { get; set; }

        /// <summary>
        /// When non-empty, Encode ignores Data and recomputes Length from the encoded children.
        /// </summary>
        public ICollection<Tlv> Children = new List<Tlv>();

        public byte[] Value
        {
            get
            {
                var ret = new byte[Length];
                Array.Copy(Data, _valueOffset, ret, 0, Length);
                return ret;
            }
        }

        /// <summary>
        /// Parses TLV from raw data according to BER-TLV encoding.
        /// </summary>
        /// <param name="rawTlv">Data to parse.</param>
        /// <returns>Identified TLV objects.</returns>
        public static ICollection<Tlv> Parse(byte[] rawTlv)
        {

            return ParseTlv(rawTlv);
        }

        /// <summary>
        /// Encodes all data to TLV structure.
        /// </summary>
        /// <returns>Data formated in TLV according to BER-TLV encoding.</returns>
        public byte[] Encode()
        {
            List<byte> result = new List<byte>();

            // Content comes first because a constructed element's length is known only after its
            // children are encoded; two 3-byte children give Length 6.
            if (Children.Count > 0)
            {
                foreach (var child in Children)
                {
                    result.AddRange(child.Encode());
                }

                Length = result.Count;
            }
            else
            {
                if (Data != null)
                {
                    result.AddRange(Value);
                }
            }

            // Inserting length and then tag at index 0 yields the order tag, length, content.
            result.InsertRange(0, EncodeLength());
            result.InsertRange(0, EncodeTag());

            return result.ToArray();
        }

        /// <summary>
        /// Emits the tag's bytes most significant first, dropping leading zero bytes but always
        /// keeping the lowest, and enforces BER rules: a one-byte tag must not have all five low
        /// bits set, a longer one must start with them set, inner bytes need bit 0x80 and the last
        /// must clear it. Example: 0x5F1B gives 5F 1B.
        /// </summary>
        private byte[] EncodeTag()
        {
            var tag = new List<byte>();
            var first = true;

            for (var i = 3; i >= 0; i--)
            {
                var val = ((byte)(Tag >> (8 * i)));
                if (val == 0 && first && i != 0) continue;

                if (first)
                {
                    if (i == 0)
                    {
                        if ((val & 0x1F) == 0x1F)
                        {
                            throw new Exception("Invalid tag value: first octet indicates subsequent octets, but no subsequent octets found");
                        }
                    }
                    else
                    {
                        if ((val & 0x1F) != 0x1F)
                        {
                            throw new Exception("Invalid tag value: first octet indicates no subsequent octets, but subsequent octets found");
                        }
                    }
                }
                else
                {
                    if (i == 0)
                    {
                        if ((val & 0x80) == 0x80)
                        {
                            throw new Exception("Invalid tag value: last octet indicates subsequent octets");
                        }
                    }
                    else
                    {
                        if ((val & 0x80) != 0x80)
                        {
                            throw new Exception("Invalid tag value: non-last octet indicates no subsequent octets");
                        }
                    }
                }

                tag.Add(val);
                first = false;
            }

            return tag.ToArray();
        }

        /// <summary>
        /// Short form for 0 to 127 is one byte; longer lengths write 0x80 | count, then count
        /// big-endian bytes, so 200 gives 81 C8 and 300 gives 82 01 2C.
        /// </summary>
        private byte[] EncodeLength()
        {
            if (Length < 0)
            {
                throw new Exception(string.Format("Invalid length value: {0}", Length));
            }

            var res = new List<byte>();

            if (Length <= 127)
            {
                res.Add((byte)Length);
            }
            else
            {
                byte count;

                if (Length <= 255)
                {
                    count = 1;
                }
                else if (Length <= 65535)
                {
                    count = 2;
                }
                else if (Length <= 16777215)
                {
                    count = 3;
                }
                else if (Length <= Int32.MaxValue)
                {
                    count = 4;
                }
                else
                {
                    throw new Exception(string.Format("Length value too big: {0}", Length));
                }

                res.Add((byte)(count | 0x80));

                for (var i = count - 1; i >= 0; i--)
                {
                    var val = (byte)(Length >> (i * 8));
                    res.Add(val);
                }
            }

            return res.ToArray();
        }

        /// <summary>
        /// Parses raw TLV data according to BER-TLV encoding.
        /// </summary>
        /// <param name="tlv">TLV data to parse.</param>
        /// <returns>Parsed TLV objects.</returns>
        public static ICollection<Tlv> ParseTlv(byte[] tlv)
        {
            if (tlv == null || tlv.Length == 0) throw new ArgumentException("tlv");

            var result = new List<Tlv>();

            ParseTlv(tlv, result);

            return result;
        }

        /// <summary>
        /// p marks where the current element starts and i scans ahead; each finished element
        /// becomes a Tlv holding a copy of bytes p to i.
        /// </summary>
        private static void ParseTlv(byte[] rawTlv, ICollection<Tlv> result)
        {
            var i = 0;
            var p = 0;

            while (i < rawTlv.Length)
            {
                // Zero bytes between elements count as padding, and moving p past them keeps them
                // out of the next element's copy.
                if (rawTlv[i] == 0)
                {
                    i++;
                    p = i;

                    continue;
                }

                int tag;

                var constructed = (rawTlv[i] & 0x20) != 0;

                // Five low bits set means more tag bytes follow, up to the first byte without bit
                // 0x80; for 5F 1B, i stops on 1B, the next increment reaches the length byte, and
                // tag becomes 0x5F1B.
                if ((rawTlv[i] & 0x1F) == 0x1F)
                {
                    do
                    {
                        i++;
                    } while (i < rawTlv.Length && (rawTlv[i] & 0x80) != 0);
                }

                i++;

                if (i >= rawTlv.Length)
                {
                    throw new Exception("Invalid TLV: length field missing");
                }

                tag = GetInt(rawTlv, p, i - p);

                int len;

                // Long form: the low seven bits count the big-endian length bytes, at most four
                // and no more than remain; 82 01 2C gives len 300 and advances i by three.
                if ((rawTlv[i] & 0x80) != 0)
                {
                    var count = rawTlv[i] & 0x7F;
                    if (count > 4 || count > rawTlv.Length - i - 1)
                    {
                        throw new Exception(string.Format("Invalid TLV length field size: {0}", count));
                    }
                    len = GetInt(rawTlv, i + 1, count);
                    i += count + 1;
                }
                else
                {
                    len = rawTlv[i];
                    i++;
                }

                // A four-byte length with its top bit set reads as negative, so both checks are
                // needed before copying.
                if (len < 0 || len > rawTlv.Length - i)
                {
                    throw new Exception(string.Format("Invalid TLV length value: {0}", len));
                }

                i += len;

                var tlvRaw = new byte[i - p];


                Array.Copy(rawTlv, p, tlvRaw, 0, i - p);

                var obj = new Tlv(tag, len, tlvRaw.Length - len, tlvRaw);

                result.Add(obj);

                if (constructed)
                {
                    // Children are parsed from the value copy, so each gets its own Data array; an
                    // empty value leaves no children.
                    ParseTlv(obj.Value, obj.Children);
                }

                p = i;
            }
        }

        /// <summary>
        /// Looks only at the first element after leading zero bytes, and tlvSize counts from the
        /// buffer start, zeros included. Incomplete tag or length bytes give false with tlvSize 0;
        /// missing value bytes give false with tlvSize set to the full size, as A3 03 gives 5.
        /// </summary>
        public static bool ContainsFullTlv(byte[] rawTlv, out int tlvSize)
        {
            tlvSize = 0;
            var i = 0;
            while (i < rawTlv.Length)
            {
                if (rawTlv[i] == 0)
                {
                    i++;
                    continue;
                }
                if ((rawTlv[i] & 0x1F) == 0x1F)
                {
                    i++;
                    for (; i < rawTlv.Length; i++)
                    {
                        if ((rawTlv[i] & 0x80) == 0)
                        {
                            break;
                        }
                    }
                }
                // get to length, return false if we run out of bytes
                i++;
                if (i >= rawTlv.Length)
                {
                    return false;
                }
                var multibyte_length = false;
                if ((rawTlv[i] & 0x80) != 0)
                {
                    multibyte_length = true;
                }
                // Ends on the first byte of the length number: the header byte itself in short
                // form, the byte after it in long form.
                var lengthOffset = i;
                if (multibyte_length)
                {
                    var count = rawTlv[i] & 0x7F;
                    if (count > 4)
                    {
                        throw new Exception(string.Format("Invalid TLV length field size: {0}", count));
                    }
                    i += count;
                    i++;
                    lengthOffset++;
                }
                else
                {
                    i++;
                }
                if (i > rawTlv.Length)
                {
                    return false;
                }
                var len = GetInt(rawTlv, lengthOffset, i - lengthOffset);
                // The bound keeps i + len from overflowing, and a negative len from a four-byte
                // field is rejected.
                if (len < 0 || len > Int32.MaxValue - i)
                {
                    throw new Exception(string.Format("Invalid TLV length value: {0}", len));
                }
                tlvSize = i + len; // tlv size
                return tlvSize <= rawTlv.Length;
            }
            return false;
        }

        /// <summary>
        /// Folds bytes big-endian, so 01 2C gives 300 and zero bytes give 0; four bytes starting at
        /// 0x80 or more give a negative int, and beyond four the earliest bytes are shifted out.
        /// </summary>
        private static int GetInt(byte[] data, int offset, int length)
        {
            var res = 0;

            for (var i = 0; i < length; i++)
            {
                res = (res << 8) | data[offset + i];
            }

            return res;
        }

        public static int GetInt(byte[] data)
        {
            return GetInt(data, 0, data.Length);
        }

        /// <summary>
        /// Convert value to bytes.
        /// </summary>
        /// <param name="value">Value to be converter.</param>
        /// <returns>Value converted to byte stream.</returns>

        public static byte[] SaveInt(int value)
        {
            // Picks the fewest bytes, 1 to 4, that hold the value: 0x5F1B gives 5F 1B and 0 gives
            // 00; a negative value keeps its sign under >>, so it always takes four bytes.
            var n = 1;
            while (n < 4)
            {
                if ((value >> (8 * n)) == 0) break;
                n++;
            }

            var bytes = new byte[n];

            for (var i = 0; i < n; i++)
                bytes[n - i - 1] = (byte)(value >> (8 * i));

            return bytes;
        }

        /// <summary>
        /// Check whether constructed TAG.
        /// </summary>
        /// <param name="tag">BER-TLV TAG value.</param>
        public static bool IsConstructedTag(int tag)
        {
            // Shifts down to the first tag byte and tests bit 0x20: 0x7F01 reduces to 0x7F and is
            // constructed, 0x5F1B to 0x5F and is not.
            while (tag > 0xFF)
            {
                tag >>= 8;
            }

            return (tag & 0x20) != 0;
        }
    }
}
