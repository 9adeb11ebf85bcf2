/*
 * Runs the player in tests. A loopback packages server serves a temporary copy of the sample
 * packages, and a Game wrapper boots a player Session on a data folder of its own and drives it
 * through text commands. One ServerFixture is shared by every class in the "game" collection,
 * while each test builds its own Game and advances frames with Do, Until and Run. It reads the UI
 * back through Find, Get, Text, Active and Children. Game records Unity log messages from the
 * moment it is built, so failed waits and commands can print the latest lines. Disposing a Game
 * resets the engine and deletes its data folder, and disposing the fixture stops the server and
 * deletes its copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The packages server stand-in on loopback, over a copy of the sample packages.</summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Each fixture gets a unique temp folder, so tests can edit the server's copy (SetVersion,
        /// moved package folders) without touching the packages beside the test assembly.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "packages-" + Guid.NewGuid().ToString("N"));
        readonly PackagesServer.Server _server;
        public string Url { get; }

        public ServerFixture()
        {
            var source = Path.Combine(AppContext.BaseDirectory, "packages");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(Folder, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Binding port 0 on loopback makes the OS pick a free port, which is read and released
            // so the server can bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new PackagesServer.Server(Folder, port);
            _server.Start();
            Url = $"http://127.0.0.1:{port}/api";
        }

        /// <summary>
        /// Every "version": "..." value in the package's package.json is rewritten, and the pattern
        /// needs exactly one space after the colon. Callers restore "1.0.0" in a finally block
        /// because the whole collection shares this server copy.
        /// </summary>
        public void SetVersion(string identifier, string version)
        {
            var file = Path.Combine(Folder, identifier, "package.json");
            var text = File.ReadAllText(file);
            File.WriteAllText(file, System.Text.RegularExpressions.Regex.Replace(text, "\"version\": \"[^\"]*\"", $"\"version\": \"{version}\""));
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// xUnit creates one ServerFixture for all test classes marked [Collection("game")] and hands
    /// the same instance to each of their constructors.
    /// </summary>
    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<ServerFixture> { }

    /// <summary>One run of the player's scenes on a data folder of its own, driven as a user drives it.</summary>
    public sealed class Game : IDisposable
    {
        public const string Rows = "Canvas/_availablePackagesWindow/AvailablePackages/Viewport/_availablePackagesContainer";
        public const string Words = "Canvas/WordsPage";
        public const string Presenting = Words + "/_presentingWordsPanel";

        public readonly string Data;
        public readonly List<string> Log = new List<string>();
        public Session Session { get; private set; }
        readonly string _url;

        public Game(ServerFixture server, string data = null, string url = null)
        {
            Data = data ?? Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"));
            _url = url ?? server.Url;
            // The handler is subscribed before the Session is created, so messages logged while
            // the scenes boot are captured too.
            Application.logMessageReceived += OnLog;
            Session = new Session(Data, _url);
        }

        void OnLog(string message, string stack, LogType type) => Log.Add($"{type}: {message}");

        /// <summary>Quits and starts again on the same data folder.</summary>
        public void Restart()
        {
            // The new Session gets the same Data and _url, so the restarted run loads whatever the
            // previous one saved in that folder.
            Session.Execute("quit");
            Session = new Session(Data, _url);
        }

        /// <summary>Runs a player command, then a few frames.</summary>
        public void Do(string command)
        {
            var output = Session.Execute(command);
            // Any command other than "show" must produce no output; otherwise the test fails with
            // that output and the last eight log lines.
            Assert.True(output.Length == 0 || command == "show", output + "\nlog:\n" + string.Join("\n", Log.TakeLast(8)));
            Session.Run(0.1f);
        }

        public void Run(float seconds) => Session.Run(seconds);
        /// <summary>
        /// Fails with the last fifteen log lines when RunUntil reports that the condition never
        /// became true.
        /// </summary>
        public void Until(Func<bool> condition) => Assert.True(Session.RunUntil(condition), "timed out; log:\n" + string.Join("\n", Log.TakeLast(15)));

        public GameObject Find(string path) => Player.Screen.Find(path);
        /// <summary>
        /// A missing object throws an xUnit failure that names the path, while an existing object
        /// without the component gives null from GetComponent.
        /// </summary>
        public T Get<T>(string path) => (Find(path) ?? throw new Xunit.Sdk.XunitException("no object at " + path)).GetComponent<T>();
        public string Text(string path) => Get<TMP_Text>(path).text;
        public bool Active(string path) => Find(path)?.activeInHierarchy == true;
        /// <summary>
        /// Only direct, active children are listed. For "A/B", "A/B/Row" is included but
        /// "A/B/Row/Text" is not, because the part after "A/B/" must contain no slash.
        /// </summary>
        public IEnumerable<string> Children(string path) => Player.Screen.Objects().Where(o => o.go.activeInHierarchy && o.path.StartsWith(path + "/") && !o.path.Substring(path.Length + 1).Contains('/')).Select(o => o.path);
        public string Scene => SceneManager.GetActiveScene().name;

        public void ListPackages()
        {
            Do("click Canvas/GetPackagesButton");
            // Listing counts as done once at least one instantiated package row exists under Rows.
            Until(() => Children(Rows).Any(r => r.Contains("/AvailablePackage(Clone)")));
        }

        /// <summary>
        /// The row lookup skips rows that have no _countryText child, so Text is never asked for a
        /// missing object, and LINQ's First throws when no row matches.
        /// </summary>
        public string Row(string country) => Children(Rows).First(r => Find(r + "/_countryText") != null && Text(r + "/_countryText") == country);

        /// <summary>Lists the server's packages and downloads one, as a user does.</summary>
        public void Download(string country)
        {
            ListPackages();
            Do($"click {Row(country)}/_downloadButton");
            Until(() => !Active("Canvas/_loadingWindow"));
            Run(0.1f);
        }

        public void Enter()
        {
            Do("click Canvas/_enterButton");
            Until(() => Scene == "Game Scene");
            Run(0.3f);
        }

        /// <summary>Downloads a package and enters the game with it.</summary>
        public Game Play(string country = "Chile")
        {
            Download(country);
            Enter();
            // Returning the same Game lets a test write using var game = new
            // Game(_server).Play();.
            return this;
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            Engine.Reset();
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
        }
    }
}
