// Stand-in for the packages server (not the real service): GET <base>/packages lists the packages
// of its folder, GET <base>/download/package/<identifier> sends one as a zip. Each package is a
// folder with package.json (its metadata), rows.sql (its rows) and its pictures and videos; the
// database is built from schema.sql and rows.sql at request time. Bound to 127.0.0.1 only.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace PackagesServer
{
    public sealed class Server : IDisposable
    {
        public const string DefaultToken = "YOUR_API_TOKEN";

        readonly HttpListener _listener = new HttpListener();
        readonly string _folder;
        readonly string _token;
        readonly ConcurrentDictionary<string, int> _downloads = new ConcurrentDictionary<string, int>();
        readonly ConcurrentDictionary<string, (DateTime, byte[])> _zips = new ConcurrentDictionary<string, (DateTime, byte[])>();

        public int Port { get; }

        public Server(string packagesFolder, int port, string token = DefaultToken)
        {
            _folder = Path.GetFullPath(packagesFolder);
            _token = token;
            Port = port;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Loop);
        }

        public void Dispose() => _listener.Close();

        async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = context.Request.Url.AbsolutePath.TrimEnd('/');
                if (context.Request.Headers["Authorization"] != "Bearer " + _token)
                {
                    Send(response, 401, "text/plain", Encoding.UTF8.GetBytes("Unauthorized"));
                }
                else if (path.EndsWith("/packages"))
                {
                    var list = new JsonArray(PackageFolders().Select(d => (JsonNode)Metadata(d)).ToArray());
                    Send(response, 200, "application/json", Encoding.UTF8.GetBytes(list.ToJsonString()));
                }
                else if (path.Contains("/download/package/"))
                {
                    var identifier = Uri.UnescapeDataString(path.Substring(path.LastIndexOf('/') + 1));
                    var folder = PackageFolders().FirstOrDefault(d => (string)Metadata(d)["identifier"] == identifier);
                    if (folder == null)
                    {
                        Send(response, 404, "text/plain", Encoding.UTF8.GetBytes("No package " + identifier));
                        return;
                    }
                    var zip = BuildZip(folder);
                    _downloads.AddOrUpdate(identifier, 1, (_, n) => n + 1);
                    Send(response, 200, "application/zip", zip);
                }
                else
                {
                    Send(response, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                try { Send(response, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message)); } catch (Exception) { }
            }
        }

        static void Send(HttpListenerResponse response, int status, string type, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        string[] PackageFolders() => Directory.GetDirectories(_folder).Where(d => File.Exists(Path.Combine(d, "package.json"))).OrderBy(d => d).ToArray();

        /// <summary>Read at request time, so a version bump shows without a restart.</summary>
        JsonObject Metadata(string folder)
        {
            var meta = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "package.json"))).AsObject();
            var identifier = (string)meta["identifier"];
            var packageName = $"SL_{meta["name"]}_{identifier}";
            meta["downloads_count"] = (int)meta["downloads_count"] + (_downloads.TryGetValue(identifier, out var n) ? n : 0);
            meta["file_size"] = BuildZip(folder).Length;
            meta["file_name"] = packageName + ".zip";
            meta["image_name"] = "cover.png";
            return meta;
        }

        /// <summary>Built again only when a file of the package changes, so the listed file_size is
        /// the length of the zip that is sent.</summary>
        byte[] BuildZip(string folder)
        {
            var stamp = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Append(Path.Combine(_folder, "schema.sql")).Max(File.GetLastWriteTimeUtc);
            if (_zips.TryGetValue(folder, out var cached) && cached.Item1 == stamp) return cached.Item2;
            var zip = Zip(folder);
            _zips[folder] = (stamp, zip);
            return zip;
        }

        /// <summary>The zip holds data/SL_&lt;name&gt;_&lt;identifier&gt;.sqlite, cover.png and assets/.</summary>
        byte[] Zip(string folder)
        {
            var meta = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "package.json")));
            var packageName = $"SL_{meta["name"]}_{meta["identifier"]}";
            var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            {
                zip.CreateEntry("data/");
                var entry = zip.CreateEntry($"data/{packageName}.sqlite");
                using (var stream = entry.Open())
                {
                    var bytes = BuildDatabase(folder);
                    stream.Write(bytes, 0, bytes.Length);
                }
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var relative = Path.GetRelativePath(folder, file).Replace('\\', '/');
                    if (relative == "package.json" || relative == "rows.sql") continue;
                    zip.CreateEntryFromFile(file, relative, CompressionLevel.Optimal);
                }
            }
            return buffer.ToArray();
        }

        byte[] BuildDatabase(string folder)
        {
            var file = Path.Combine(Path.GetTempPath(), $"package-{Guid.NewGuid():N}.sqlite");
            try
            {
                using (var db = new SQLite.SQLiteConnection(file))
                {
                    foreach (var script in new[] { Path.Combine(_folder, "schema.sql"), Path.Combine(folder, "rows.sql") })
                    {
                        var result = SQLitePCL.raw.sqlite3_exec(db.Handle, File.ReadAllText(script), out var error);
                        if (result != SQLitePCL.raw.SQLITE_OK) throw new InvalidDataException($"{script}: {error}");
                    }
                }
                return File.ReadAllBytes(file);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
