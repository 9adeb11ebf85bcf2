using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using NativeFileDialog;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// dotnet run --project player [-- --data &lt;folder&gt; --server &lt;base url&gt;]: runs the frames in
    /// real time and reads one command a line from standard input; the end of the input quits.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string data = "data";
            string server = Scenes.DefaultServerUrl;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--data": data = args[i + 1]; break;
                    case "--server": server = args[i + 1]; break;
                    default: throw new ArgumentException("Unknown setting " + args[i]);
                }
            }

            Application.logMessageReceived += (message, _, type) =>
                Console.WriteLine(type == LogType.Log ? $"[log] {message}" : $"[{type.ToString().ToLowerInvariant()}] {message}");

            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            var session = new Session(data, server);
            var clock = Stopwatch.StartNew();
            double last = 0, waitUntil = 0;
            bool dialogShown = false;
            while (true)
            {
                double now = clock.Elapsed.TotalSeconds;
                Engine.Step((float)(now - last));
                last = now;
                if (FileDialog.IsOpen && !dialogShown)
                {
                    Console.WriteLine($"[file dialog] {FileDialog.Title} ({string.Join(" ", FileDialog.Extensions)}): answer with 'file PATH', or 'file' to cancel");
                }
                dialogShown = FileDialog.IsOpen;
                if (now >= waitUntil)
                {
                    if (lines.TryTake(out var line))
                    {
                        if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                        Console.Write(session.Execute(line));
                        if (session.QuitRequested) return;
                        waitUntil = now + session.WaitSeconds;
                        session.WaitSeconds = 0;
                    }
                    else if (lines.IsCompleted)
                    {
                        session.Execute("quit");
                        return;
                    }
                }
                Thread.Sleep(15);
            }
        }
    }
}
