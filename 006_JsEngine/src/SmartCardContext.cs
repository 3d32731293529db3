using System;
using Jint;

namespace JsEngine
{
    /// <summary>
    /// The smart-card context beside the MiniDriver and PKCS#11 ones. No file names script
    /// functions of its own, so it registers none and holds nothing to release.
    /// </summary>
    public class SmartCardContext : IDisposable
    {
        internal void SetupJSEngine(Engine engine)
        {
        }

        public void Dispose()
        {
        }
    }
}
