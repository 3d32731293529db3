// Stand-in for the NativeLibraryLoader package (NativeLibrary: load a library, find an export),
// which no registry serves. Only the members 007 calls, over LoadLibrary/GetProcAddress on
// Windows and dlopen/dlsym elsewhere.
using System;
using System.Runtime.InteropServices;

namespace NativeLibraryLoader
{
    public class NativeLibrary : IDisposable
    {
        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        private IntPtr handle;

        public NativeLibrary(string name)
        {
            handle = IsWindows ? LoadLibrary(name) : dlopen(name, 2 /* RTLD_NOW */);
            if (handle == IntPtr.Zero)
            {
                throw new DllNotFoundException("Cannot load " + name + (IsWindows ? ": error " + Marshal.GetLastWin32Error() : ": " + Marshal.PtrToStringAnsi(dlerror())));
            }
        }

        /// <summary>
        /// The export as a delegate of type T; throws when the library has no such export.
        /// </summary>
        public T LoadFunction<T>(string name)
        {
            IntPtr address = IsWindows ? GetProcAddress(handle, name) : dlsym(handle, name);
            if (address == IntPtr.Zero)
            {
                throw new EntryPointNotFoundException("No export " + name);
            }
            return (T)(object)Marshal.GetDelegateForFunctionPointer(address, typeof(T));
        }

        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                if (IsWindows) FreeLibrary(handle); else dlclose(handle);
                handle = IntPtr.Zero;
            }
        }

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string name);
        [DllImport("kernel32", CharSet = CharSet.Ansi, BestFitMapping = false)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32")]
        private static extern bool FreeLibrary(IntPtr module);
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string name, int flags);
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr module, string name);
        [DllImport("libdl.so.2")]
        private static extern int dlclose(IntPtr module);
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlerror();
    }
}
