/*
 * Stand-in for the EFR fiscal register service: command line entry point.
 * Usage: mono Efr.exe --port <n> [--rn-tt]
 * Serves http://localhost:<n>/ until SIGTERM or SIGINT.
 */
using System;
using Mono.Unix;
using Mono.Unix.Native;

namespace Efr
{
    /// <summary>
    /// Returns 2 for a missing or out-of-range port and 1 if the server cannot start; otherwise it
    /// serves until SIGTERM or SIGINT.
    /// </summary>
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

            using (var server = new EfrServer(port, rnTT) { Log = s => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {s}") })
            {
                try { server.Start(); }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"cannot listen on {server.BaseUrl}: {e.Message}");
                    return 1;
                }
                Console.WriteLine($"EFR stand-in {EfrServer.Version} listening on {server.BaseUrl} (RN_TT {(rnTT ? "on" : "off")})");

                UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) });
            }
            Console.WriteLine("EFR stand-in stopped");
            return 0;
        }
    }
}
