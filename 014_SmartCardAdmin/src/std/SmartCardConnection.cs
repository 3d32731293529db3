using msclr.interop;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace std
{
    [NativeCppClass]
    [UnsafeValueType]
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    internal unsafe struct NativeRecord32B
    {
    }
}

namespace msclr.interop.details
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal unsafe struct NativeRecord8
    {
    }
}

namespace b
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal unsafe struct LanguageSupport
    {
    }
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct CardSharedConnection
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct CardUserContext
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct NativeRecord8
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal unsafe struct NativeRecord12
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal unsafe struct NativeRecord20A
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal unsafe struct NativeRecord20B
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 28)]
internal unsafe struct NativeRecord28A
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 28)]
internal unsafe struct NativeRecord28B
{
}

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 128)]
internal unsafe struct NativeRecord128
{
}

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 35)]
internal unsafe struct NativeRecord35
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal unsafe struct NativeRecord36C
{
}

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal unsafe struct NativeRecord36A
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal unsafe struct NativeRecord36B
{
}

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 39)]
internal unsafe struct NativeRecord39
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 40)]
[UnsafeValueType]
internal unsafe struct NativeRecord40
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 41)]
[UnsafeValueType]
internal unsafe struct NativeRecord41
{
}

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 42)]
internal unsafe struct NativeRecord42
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 44)]
internal unsafe struct NativeRecord44
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 46)]
[UnsafeValueType]
internal unsafe struct NativeRecord46
{
}

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 47)]
internal unsafe struct NativeRecord47
{
}

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 49)]
internal unsafe struct NativeRecord49
{
}

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 50)]
internal unsafe struct NativeRecord50
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 64)]
[UnsafeValueType]
internal unsafe struct NativeRecord64
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 68)]
[UnsafeValueType]
internal unsafe struct NativeRecord68
{
}

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 70)]
internal unsafe struct NativeRecord70
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 92)]
[UnsafeValueType]
internal unsafe struct NativeRecord92
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 88)]
[UnsafeValueType]
internal unsafe struct NativeRecord88
{
}

/// <summary>
/// Public so tests can build a connection over a native record; the layout must stay 16 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
[CLSCompliant(false)]
public unsafe struct TestSupportConnection
{
}

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 80)]
internal unsafe struct SmartCardConnectionImpl
{
}

namespace msclr.interop
{
    internal class context_node_base
    {
        /// <summary>
        /// Static and shared by every derived marshaler.
        /// </summary>
        public static bool _Needs_Context = true;
    }

    /// <summary>
    /// Copies a managed string into unmanaged UTF-16 memory that lives until Dispose.
    /// </summary>
    internal class UnicodeStringMarshaler : context_node_base, IDisposable
    {
        private unsafe void* _ip;
        /// <summary>
        /// The caller's pointer is set to the new copy, which stays valid only while this marshaler
        /// is alive.
        /// </summary>
        public unsafe UnicodeStringMarshaler(char** _to_object, string _from_object)
        {
            // A null string gives a zero pointer, which the cleanup step skips.
            _ip = (void*)Marshal.StringToHGlobalUni(_from_object);
            *(sbyte**)_to_object = (sbyte*)_ip;
            GC.KeepAlive(this);
        }

        private void __dtor()
        {
            __dtorDtr();
        }

        private unsafe void __dtorDtr()
        {
            // Only a non-zero buffer is freed; the pointer is not cleared afterwards, so a second
            // Dispose would free it again.
            if (this._ip != (void*)IntPtr.Zero)
            {
                Marshal.FreeHGlobal(new IntPtr(_ip));
            }
            GC.KeepAlive(this);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            if (disposing)
            {
                __dtorDtr();
            }
            else
            {
                __dtorDtr();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Holds a native character array that is released with the array form of delete.
    /// </summary>
    internal class AnsiStringHolder : context_node_base, IDisposable
    {
        private unsafe sbyte* _ptr;
        private unsafe void __dtor()
        {
            Module1.DeleteArray(_ptr);
            GC.KeepAlive(this);
        }

        private unsafe void __dtorDtr()
        {
            Module1.DeleteArray(_ptr);
            GC.KeepAlive(this);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            // The disposing branch repeats the cleanup step inline; both paths release the same
            // array.
            if (disposing)
            {
                Module1.DeleteArray(_ptr);
                GC.KeepAlive(this);
            }
            else
            {
                __dtorDtr();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Collects objects created during marshalling so they can be released together.
    /// </summary>
    internal class marshal_context : IDisposable
    {
        internal readonly System.Collections.Generic.LinkedList<object> _clean_up_list = new System.Collections.Generic.LinkedList<object>();

        public marshal_context()
        {
        }

        private void __dtorDtr()
        {
            // Disposes items in list order; entries that are not IDisposable are skipped.
            System.Collections.Generic.LinkedList<object>.Enumerator enumerator = this._clean_up_list.GetEnumerator();
            if (enumerator.MoveNext())
            {
                do
                {
                    IDisposable disposable = enumerator.Current as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
                while (enumerator.MoveNext());
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Cleanup only runs on an explicit Dispose, never from a finalizer path.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            if (disposing)
            {
                __dtorDtr();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}

namespace SmartCardAdmin
{
    public sealed partial class SmartCardConnection : IDisposable
    {
        /// <summary>
        /// Native connection owned by this object; it is unusable after Dispose.
        /// </summary>
        private unsafe std.NativeConnection* m_implPtr;

        private void __dtor()
        {
            __dtorDtr();
        }

        /// <summary>
        /// Wraps a test-supplied native connection by reinterpreting it as the internal connection
        /// type.
        /// </summary>
        public unsafe SmartCardConnection(TestSupportConnection* con) : this((std.NativeConnection*)con)
        {
        }

        /// <summary>
        /// The pointer stays valid only until Dispose; callers must not hold it past that point.
        /// </summary>
        internal unsafe std.NativeConnection* GetImplPtr()
        {
            return m_implPtr;
        }

        [HandleProcessCorruptedStateExceptions]
        protected void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            // Both branches do the same release, so explicit and finalizer disposal behave alike.
            if (disposing)
            {
                __dtorDtr();
            }
            else
            {
                __dtorDtr();
            }
        }

        public void Dispose()
        {
            // SuppressFinalize comes after the release so a finalizer cannot free the memory a
            // second time.
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
