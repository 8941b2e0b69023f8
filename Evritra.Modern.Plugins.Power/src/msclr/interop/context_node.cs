using System;
using System.Runtime.InteropServices;

namespace msclr.interop
{
    // base class of all context nodes.
    internal class context_node_base
    {
        public context_node_base()
        {
        }

        public static bool _Needs_Context = true;
    }

    // Holds a native buffer created during marshalling.
    internal class NativeBuffer : context_node_base, IDisposable
    {
        private unsafe sbyte* _ptr;

        protected virtual unsafe void Dispose(bool disposing)
        {
            Module1.su(_ptr);
            _ptr = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    // Holds a native unicode copy of a managed string.
    internal class NativeUnicodeString : context_node_base, IDisposable
    {
        private IntPtr _ip;

        /// <summary>
        /// The string is copied into unmanaged memory, and *_to_object points into that memory
        /// until this node is disposed. A null string gives a zero pointer.
        /// </summary>
        public unsafe NativeUnicodeString(char** _to_object, string _from_object)
        {
            _ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)_ip.ToPointer();
        }

        private void Clean()
        {
            // A zero handle comes from a null source string, or was freed by an earlier dispose,
            // and has nothing to free.
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ip);
                _ip = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Memory is freed whether or not disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Clean();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
