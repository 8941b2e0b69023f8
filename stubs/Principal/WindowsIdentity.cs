// Stand-in for WindowsIdentity.GetCurrent().User, which throws NotImplementedException on Mono.
// Compiled into PackagesManagerApp only (not into Stubs.dll): the current user's SID is the one
// Unix users get, S-1-22-1-<uid>.
using System.Runtime.InteropServices;

namespace System.Security.Principal
{
    internal class WindowsIdentity
    {
        [DllImport("libc")]
        static extern uint getuid();

        public SecurityIdentifier User { get; private set; }

        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity { User = new SecurityIdentifier("S-1-22-1-" + getuid()) };
        }
    }
}
