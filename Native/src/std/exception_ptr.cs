/*
 * Mirrors an eight-byte native exception pointer as an opaque struct. Its copy-assignment and
 * destruction both go to runtime helpers that act on the raw pointers.
 */
namespace std
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [NativeCppClass, StructLayout(LayoutKind.Sequential, Size=8)]
    internal struct exception_ptr
    {
        [SpecialName]
        public static unsafe void assign(exception_ptr* _Target, exception_ptr* _Source)
        {
            DotNetRuntime.__ExceptionPtrCopy(_Target, _Source);
        }

        [SpecialName]
        public static unsafe void destructor(exception_ptr* _Target)
        {
            DotNetRuntime.__ExceptionPtrDestroy(_Target);
        }
    }
}
