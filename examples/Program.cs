// Does the management service's part for a try: loads a plug-in assembly, creates its IPlugin
// class once, sends it each request file on its own thread, in order, and prints every response.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Evritra.Modern.ImController.PluginUtilities;

namespace RunPlugin
{
    internal static class Program
    {
        private static readonly object PrintLock = new object();

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: RunPlugin.exe <plugin.dll> <request.xml> [<request.xml> ...]");
                return 1;
            }

            var pluginType = Assembly.LoadFrom(args[0]).GetTypes()
                .First(type => typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract);
            var plugin = (IPlugin)Activator.CreateInstance(pluginType);
            var cancelEvent = new ManualResetEvent(false);

            var threads = args.Skip(1).Select(file => new Thread(() =>
            {
                var answer = plugin.HandleAppRequest(File.ReadAllText(file),
                    intermediate => Print(file, "intermediate", intermediate), cancelEvent);
                Print(file, "final", answer);
            })).ToList();
            // Requests go in the order given: each gets a second to finish before the next is sent.
            threads.ForEach(thread => { thread.Start(); thread.Join(1000); });
            threads.ForEach(thread => thread.Join());
            return 0;
        }

        private static bool Print(string file, string kind, string response)
        {
            lock (PrintLock)
                Console.WriteLine("--- {0} response to {1}:{2}{3}", kind, file, Environment.NewLine, response);
            return true;
        }
    }
}
