// Stand-in for the framework's NamedPipeClientStream constructor that takes PipeAccessRights, which
// Mono refuses (PlatformNotSupportedException), and the members GaugeResetTool calls. Compiled into
// the Think plug-in only (it takes this type over the framework's); it opens the same pipe for
// writing with Mono's own NamedPipeClientStream, built with PipeDirection.Out.
using System;
using System.Security.Principal;

namespace System.IO.Pipes
{
    internal sealed class NamedPipeClientStream
    {
        private static readonly Type FrameworkType = typeof(PipeStream).Assembly.GetType("System.IO.Pipes.NamedPipeClientStream");
        private readonly PipeStream mPipe;

        public NamedPipeClientStream(string serverName, string pipeName, PipeAccessRights desiredAccessRights,
            PipeOptions options, TokenImpersonationLevel impersonationLevel, HandleInheritability inheritability)
        {
            mPipe = (PipeStream)Activator.CreateInstance(FrameworkType, serverName, pipeName, PipeDirection.Out,
                options, impersonationLevel, inheritability);
        }

        public void Connect(int timeout)
        {
            try
            {
                FrameworkType.GetMethod("Connect", new[] { typeof(int) }).Invoke(mPipe, new object[] { timeout });
            }
            catch (Reflection.TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            mPipe.Write(buffer, offset, count);
        }

        public void Flush()
        {
            mPipe.Flush();
        }

        public void Close()
        {
            mPipe.Close();
        }
    }
}
