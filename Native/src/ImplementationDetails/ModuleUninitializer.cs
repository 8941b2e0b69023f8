/*
 * Collects event handlers in a process-wide stack and runs them all when the current application
 * domain unloads or the process exits. The static constructor creates the lock and then the single
 * instance, whose constructor subscribes one callback to both events. AddHandler pushes under the
 * lock, and the callback takes the same lock while it invokes the stack's contents, so the most
 * recently added handler runs first.
 */
namespace ImplementationDetails
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Runtime.ConstrainedExecution;
    using System.Security;
    using System.Threading;

    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// Guards the stack in both AddHandler and the unload callback, and is assigned before the
        /// instance is created.
        /// </summary>
        private static object @lock;

        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                // Exit in finally runs only if Enter actually took the lock, as recorded in lockTaken.
                Monitor.Enter(@lock, ref lockTaken);
                // Preparing the delegate when it is added lets it be invoked later inside the
                // constrained region of the unload callback.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            @lock=new object();
            _ModuleUninitializer=new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler=SingletonDomainUnload;
            AppDomain.CurrentDomain.DomainUnload+=handler;
            AppDomain.CurrentDomain.ProcessExit+=handler;
        }

        [SecurityCritical, PrePrepareMethod()]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                IEnumerator enumerator=GetEnumerator();
                try
                {
                    // A handler that throws ends the loop, and the finally blocks still dispose
                    // the enumerator and release the lock.
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)(enumerator.Current))(source, arguments);
                    }
                }
                finally
                {
                    // The cast check also covers enumerators that do not implement IDisposable.
                    IDisposable disposable=enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }
}
