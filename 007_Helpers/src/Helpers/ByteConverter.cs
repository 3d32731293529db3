/*
 * Converts between strings, byte arrays, structs and unmanaged memory: Base64url and hex text
 * encodings, blittable-layout struct marshalling, reading a struct array from a native pointer,
 * and concatenating or chunking arrays. The struct conversions size buffers with StructByteLength
 * and pin managed arrays so Marshal can copy through a fixed address. GCPinnedHandle wraps that
 * pinning and releases it on Dispose.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Helpers
{
    public static class ByteConverters
    {
        // https://stackoverflow.com/questions/11448060/how-to-generate-base64url-encoded-hmac-sha256-hash-using-c-sharp
        public static byte[] Base64UrlDecode(string str)
        {
            // Restores the '=' padding stripped by Base64UrlEncode: (Length*3)%4 gives 2 for
            // length 6 and 1 for length 7, both reaching 8.
            str = str.PadRight(str.Length + (str.Length * 3) % 4, '=');
            return Convert.FromBase64String(str.Replace("-", "+").Replace("_", "/"));
        }

        public static string Base64UrlEncode(byte[] input)
        {
            return Convert.ToBase64String(input).TrimEnd('=').Replace("+", "-").Replace("/", "_");
        }

        public static byte[] HexToBytes(string hexString)
        {
            // Spaces and colons are removed first, so "0A:FF" and "0A FF" both decode to {0x0A,
            // 0xFF}.
            hexString = hexString.Replace(" ", "").Replace(":", "");
            try
            {
                // Each even index starts a two-digit pair; an odd leftover digit makes Substring
                // throw, which surfaces as the generic exception below.
                return Enumerable.Range(0, hexString.Length)
                    .Where(x => x % 2 == 0)
                    .Select(x => Convert.ToByte(hexString.Substring(x, 2), 16))
                    .ToArray();
            }
            catch
            {
                throw new Exception("Failed to convert hex string to bytes");
            }
        }

        public static string BytesToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        public static T CastToStruct<T>(byte[] data) where T : struct
        {
            return (T)CastToStruct(data, typeof(T));
        }

        public static object CastToStruct(byte[] data, Type type)
        {
            // The input must match the marshalled size exactly; a shorter or longer array is
            // rejected before any memory is read.
            if (StructByteLength(type) != data.Length)
            {
                throw new Exception($"Data length {data.Length} do not mach length of struct {type.Name} that have length {StructByteLength(type)}");
            }

            // Pinning keeps the array from moving while PtrToStructure reads through its address;
            // the using block unpins it afterwards.
            using (GCPinnedHandle<byte[]> pinnedBytes = new GCPinnedHandle<byte[]>(data))
            {
                return Marshal.PtrToStructure(pinnedBytes.Ptr, type);
            }
        }

        public static int StructByteLength(Type type)
        {
            return Marshal.SizeOf(type);
        }

        public static byte[] CastToBytes<T>(T data) where T : struct
        {
            return CastToBytes((object)data);
        }

        public static byte[] CastToBytes(object data)
        {
            byte[] rawData = new byte[ByteConverters.StructByteLength(data.GetType())];
            GCHandle handle = GCHandle.Alloc(rawData, GCHandleType.Pinned);
            try
            {
                // The array is pinned only for this copy, and the handle is freed even if
                // marshalling throws.
                Marshal.StructureToPtr(data, handle.AddrOfPinnedObject(), true);
            }
            finally
            {
                handle.Free();
            }

            return rawData;
        }

        public static T[] PtrToArrayStructure<T>(IntPtr unmanagedArray, int length)
        {
            // Element addresses step by the marshalled size, so with an 8-byte T, index 2 reads
            // from the base plus 16.
            return Enumerable.Range(0, length)
                    .Select(index => unmanagedArray.ToInt64() + (index * Marshal.SizeOf(typeof(T))))
                    .Select(address => new IntPtr(address))
                    .Select(Marshal.PtrToStructure<T>)
                    .ToArray();
        }

        public static T[] Combine<T>(T[] firstArrays, T[] secondArrays)
        {
            return Combine(new T[][] { firstArrays, secondArrays });
        }

        //https://stackoverflow.com/questions/415291/best-way-to-combine-two-or-more-byte-arrays-in-c-sharp
        public static T[] Combine<T>(T[][] arrayOfArrays)
        {
            return arrayOfArrays.SelectMany(x => x).ToArray();
        }

        public static T[][] Split<T>(T[] source, int chunkSize)
        {
            int i = 0;
            // The captured counter numbers elements in order: a chunkSize of 3 splits 7 items into
            // 3, 3 and 1, and a chunkSize of 0 throws on the first division.
            return source.GroupBy(s => i++ / chunkSize)
                         .Select(g => g.ToArray())
                         .ToArray();
        }

    }

    /// <summary>
    /// Pins an object for as long as the instance lives, exposing its fixed address through Ptr.
    /// </summary>
    public sealed class GCPinnedHandle<T>: IDisposable where T : class
    {
        public GCPinnedHandle(T target)
        {
            gcHandle = GCHandle.Alloc(target, GCHandleType.Pinned);
        }

        ~GCPinnedHandle() { Dispose(); }

        public void Dispose()
        {
            // The IsAllocated check lets Dispose run more than once, for example explicitly and
            // then from the finalizer.
            if (gcHandle.IsAllocated) gcHandle.Free();
            GC.SuppressFinalize(this);
        }

        public T Value { get { return (T)gcHandle.Target; } }
        public IntPtr Ptr { get { return gcHandle.AddrOfPinnedObject(); } }
        private GCHandle gcHandle;
    }
}
