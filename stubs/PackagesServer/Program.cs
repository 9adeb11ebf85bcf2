// Starts the packages server stand-in: dotnet run --project stubs/PackagesServer [-- --port 5080
// --packages <folder> --token <token>]. It runs until it is stopped (Ctrl+C).
using System;
using System.IO;
using System.Threading;

namespace PackagesServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 5080;
            string folder = Path.Combine(AppContext.BaseDirectory, "packages");
            string token = Server.DefaultToken;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--packages": folder = args[i + 1]; break;
                    case "--token": token = args[i + 1]; break;
                    default: throw new ArgumentException("Unknown setting " + args[i]);
                }
            }
            using var server = new Server(folder, port, token);
            server.Start();
            Console.WriteLine($"Packages server on http://127.0.0.1:{port}/api, serving {Path.GetFullPath(folder)}");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
        }
    }
}
