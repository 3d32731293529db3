using System;

namespace SmartCardAdmin
{
    /// <summary>
    /// Carries a numeric error code in Code.
    /// </summary>
    public sealed class SystemError : Exception
    {
        public readonly int Code;
    }
}
