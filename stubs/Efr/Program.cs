/*
 * Stand-in for the EFR fiscal register service: command line entry point.
 * Usage: mono Efr.exe --port <n> [--rn-tt]
 * Serves http://localhost:<n>/ until SIGTERM/SIGINT or Enter on a terminal; keeps running when
 * stdin is closed or not a terminal (started in the background).
 */
using System;
using System.IO;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace Efr
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 0;
            bool rnTT = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[++i], out var p)) port = p;
                else if (args[i] == "--rn-tt") rnTT = true;
                else port = -1;
            }
            if (port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: mono Efr.exe --port <n> [--rn-tt]");
                return 2;
            }

            var stop = new ManualResetEvent(false);
            using (var server = new EfrServer(port, rnTT) { Log = s => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {s}") })
            {
                try { server.Start(); }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"cannot listen on {server.BaseUrl}: {e.Message}");
                    return 1;
                }
                Console.WriteLine($"EFR stand-in {EfrServer.Version} listening on {server.BaseUrl} (RN_TT {(rnTT ? "on" : "off")})");

                var signals = new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) };
                new Thread(() => { UnixSignal.WaitAny(signals); stop.Set(); }) { IsBackground = true }.Start();
                if (!Console.IsInputRedirected)
                {
                    // a background job reading the terminal gets EIO instead of being stopped
                    Stdlib.SetSignalAction(Signum.SIGTTIN, SignalAction.Ignore);
                    new Thread(() =>
                    {
                        try
                        {
                            using (var stdin = new StreamReader(Console.OpenStandardInput()))
                                if (stdin.ReadLine() != null) stop.Set();
                        }
                        catch (Exception) { }
                    }) { IsBackground = true }.Start();
                }
                stop.WaitOne();
            }
            Console.WriteLine("EFR stand-in stopped");
            return 0;
        }
    }
}
