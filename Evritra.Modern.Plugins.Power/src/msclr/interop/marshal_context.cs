using System;
using System.Collections.Generic;

namespace msclr.interop
{
    /// <summary>
    /// Keeps track of allocations made during marshalling. When marshal_context is disposed, all resources
    /// associated with it are freed.
    /// </summary>
    internal class marshal_context : IDisposable
    {
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        public marshal_context()
        {
        }

        /// <summary>
        /// Entries are disposed in insertion order, and non-IDisposable entries are skipped. The
        /// list itself is not cleared.
        /// </summary>
        private void ReleaseNodes()
        {
            foreach (object obj in _clean_up_list)
            {
                IDisposable cleaner = obj as IDisposable;

                if (cleaner != null)
                {
                    cleaner.Dispose();
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Nodes are released only on an explicit Dispose. With no finalizer, an undisposed
            // context keeps its unmanaged memory.
            if (disposing)
            {
                ReleaseNodes();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
