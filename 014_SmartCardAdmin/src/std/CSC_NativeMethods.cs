using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal unsafe struct _Fac_node
    {
    }
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 64)]
internal unsafe struct EHExceptionRecord
{
}

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal unsafe struct _s__CatchableType
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal unsafe struct __std_exception_data
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 28)]
internal unsafe struct _s__ThrowInfo
{
}

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal unsafe struct __std_type_info_data
{
}

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal unsafe struct _GUID
{
}

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal unsafe struct __s_GUID
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal unsafe struct _EXCEPTION_POINTERS
{
}

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal unsafe struct _s__RTTIBaseClassDescriptor
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal unsafe struct _s__RTTICompleteObjectLocator2
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal unsafe struct _s__RTTIClassHierarchyDescriptor
{
}

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal unsafe struct type_info
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 40)]
internal unsafe struct _CERT_CONTEXT
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal unsafe struct HWND__
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct ICLRRuntimeHost
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct ICorRuntimeHost
{
}
