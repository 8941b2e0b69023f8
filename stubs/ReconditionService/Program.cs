// Stand-in for the power manager's gauge reset (recondition) service, the product maker's: listens on
// the pipe ReconditionPipe<user>, decodes each 4-byte command as the Think plug-in's
// GaugeResetArgs.ToBytes packs it (command in bits 8-15, battery slot in bits 0-3) and keeps the
// recondition state in the registry values the plug-in reads back: Start writes Battery, Stage and
// StageNum; Stop of the running slot clears them.
using System;
using System.IO.Pipes;
using Microsoft.Win32;

namespace ReconditionService
{
    internal static class Program
    {
        private const string StateKey = @"SOFTWARE\Evritra\PWRMGRV\ConfKeys\Data\ReconditionState";

        private static void Main()
        {
            string pipeName = "ReconditionPipe" + Environment.UserName;
            Console.WriteLine("listening on pipe " + pipeName);
            // The next instance is made before this one is let go, so the pipe keeps listening
            // between two commands sent one after the other.
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 2);
            while (true)
            {
                pipe.WaitForConnection();
                var next = new NamedPipeServerStream(pipeName, PipeDirection.In, 2);
                using (pipe)
                {
                    var bytes = new byte[4];
                    int read = 0;
                    for (int count = 1; read < bytes.Length && count > 0; read += count)
                    {
                        count = pipe.Read(bytes, read, bytes.Length - read);
                    }
                    if (read == bytes.Length)
                    {
                        int value = BitConverter.ToInt32(bytes, 0);
                        Apply((value & 0xFFF0) >> 8, value & 0x0F);
                    }
                }
                pipe = next;
            }
        }

        private static void Apply(int command, int battery)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(StateKey))
            {
                if (command == 1)
                {
                    key.SetValue("Battery", battery.ToString());
                    key.SetValue("Stage", "0");
                    key.SetValue("StageNum", "0");
                }
                else if (battery.ToString().Equals(key.GetValue("Battery")))
                {
                    key.DeleteValue("Battery", false);
                    key.DeleteValue("Stage", false);
                    key.DeleteValue("StageNum", false);
                }
                Console.WriteLine("{0} battery {1}", command == 1 ? "start" : "stop", battery);
            }
        }
    }
}
