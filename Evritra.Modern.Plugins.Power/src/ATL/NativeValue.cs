/*
 * Defines a 4-byte sequential value type whose copy and release are handed, through raw pointers,
 * to native helper calls.
 */
using System.Runtime.InteropServices;

namespace ATL
{
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct NativeValue
    {
        public static unsafe void CopyValue(NativeValue* target, NativeValue* source)
        {
            Module1.re(target, source);
        }

        public static unsafe void ReleaseValue(NativeValue* value)
        {
            Module1.rd(value);
        }
    }
}
