// A plain stand-in for the language-model services, not a model: the console entry point.
// Usage: dotnet run --project stubs/ModelServer -- PORT   (PORT 0 picks a free one; default 8790)
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace ModelServer
{
    internal static class Program
    {
        public static int Main(string[] args)
        {
            var port = 8790;
            if (args.Length > 0 && (!int.TryParse(args[0], out port) || port < 0 || port > 65535))
            {
                Console.Error.WriteLine("usage: ModelServer [PORT]   (a number 0-65535; 0 picks a free port)");
                return 2;
            }

            StandInServer server;
            try { server = StandInServer.StartNew(port); }
            catch (HttpListenerException ex)
            {
                Console.Error.WriteLine("cannot listen on 127.0.0.1:" + port + ": " + ex.Message);
                return 1;
            }
            Console.WriteLine("listening on " + server.BaseUrl);

            // Runs until Ctrl+C or SIGTERM; standard input is not read, so it also runs detached.
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; stop.Set(); });
            stop.Wait();
            server.Stop();
            Console.WriteLine("stopped");
            return 0;
        }
    }
}
