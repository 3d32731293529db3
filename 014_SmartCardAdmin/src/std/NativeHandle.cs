using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal unsafe struct NativeHandle
    {
        /// <summary>
        /// A null target skips the assignment; the source is not checked here.
        /// </summary>
        public static unsafe void Assign(NativeHandle* target, NativeHandle* source)
        {
            if (target != null)
            {
                Module1.AssignNativeHandle(target, source);
            }
        }

        /// <summary>
        /// Does not free the 8-byte block itself; the owner of that memory must do so.
        /// </summary>
        public static unsafe void Destroy(NativeHandle* handle)
        {
            Module1.DestroyNativeHandle(handle);
        }
    }
}
