/*
 * An exception that carries a native status, exposed as both Code and HResult.
 */
using System;

namespace SmartCardAdmin
{
    public sealed class SystemError : Exception
    {
        public readonly int Code;

        public SystemError(int code, string message) : base(message)
        {
            Code = code;
            HResult = code;
        }
    }
}
