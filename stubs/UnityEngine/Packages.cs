// Stand-in for Unity's Localization, Networking and Video packages (not the packages
// themselves). Strings come from plain string-table files, web requests go through HttpClient,
// and the video player reads a clip's real size and length with TagLibSharp.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Events;
using UnityEngine.Localization.Settings;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// <summary>
    /// This is a class in this stub, where the Unity package's handle is a struct. Here every copy
    /// of a handle refers to the same state.
    /// </summary>
    public class AsyncOperationHandle<TObject> : IAwaitable
    {
        Action<AsyncOperationHandle<TObject>> _completed;

        public AsyncOperationStatus Status { get; private set; }
        public TObject Result { get; private set; }
        public bool IsDone => Status != AsyncOperationStatus.None;

        /// <summary>A handler added after completion runs at once.</summary>
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add { if (IsDone) value(this); else _completed += value; }
            remove { _completed -= value; }
        }

        internal void Complete(bool succeeded, TObject result)
        {
            Status = succeeded ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            Result = result;
            _completed?.Invoke(this);
        }
    }
}

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public string Code { get; }
        public CultureInfo CultureInfo => CultureInfo.GetCultureInfo(Code);
        public LocaleIdentifier(string code) { Code = code; }
    }

    public class Locale
    {
        public LocaleIdentifier Identifier { get; }
        public Locale(string code) { Identifier = new LocaleIdentifier(code); }
        public override string ToString() => Identifier.Code;
    }

    /// <summary>A table and an entry of the string tables.</summary>
    [Serializable]
    public class LocalizedString
    {
        public string TableReference;
        public string TableEntryReference;

        public LocalizedString() { }
        public LocalizedString(string table, string entry) { TableReference = table; TableEntryReference = entry; }

        /// <summary>Fails when the entry is missing for the selected locale.</summary>
        public AsyncOperationHandle<string> GetLocalizedStringAsync()
        {
            var handle = new AsyncOperationHandle<string>();
            var text = LocalizationSettings.Lookup(TableReference, TableEntryReference);
            handle.Complete(text != null, text);
            return handle;
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalesProvider
    {
        /// <summary>
        /// The locales are fixed to English and Spanish in this stub. Unity reads the available
        /// locales from the project's localization settings.
        /// </summary>
        public List<Locale> Locales { get; } = new List<Locale> { new Locale("en"), new Locale("es") };
    }

    public class LocalizationSettings
    {
        static Locale _selected;
        static readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> _tables = new();

        /// <summary>Folder of the string tables: one "&lt;table&gt;.tsv" a table, "key" then one column a locale code.</summary>
        public static string StringTablesPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "StringTables");

        public static event Action<Locale> SelectedLocaleChanged;

        public static LocalesProvider AvailableLocales { get; } = new LocalesProvider();

        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation
        {
            get
            {
                // Each read returns a new handle that has already succeeded with a null result.
                // Unity's initialization can still be in progress when it is read.
                var handle = new AsyncOperationHandle<LocalizationSettings>();
                handle.Complete(true, null);
                return handle;
            }
        }

        public static Locale SelectedLocale
        {
            // The first locale is always the default here. Unity picks the starting locale through
            // its configured startup selectors, such as the system language.
            get => _selected ??= AvailableLocales.Locales[0];
            set
            {
                if (value == SelectedLocale) return;
                _selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        internal static string Lookup(string table, string entry)
        {
            if (table == null || entry == null) return null;
            if (!_tables.TryGetValue(table, out var rows))
            {
                rows = new Dictionary<string, Dictionary<string, string>>();
                var file = Path.Combine(StringTablesPath, table + ".tsv");
                if (File.Exists(file))
                {
                    var lines = File.ReadAllLines(file);
                    var codes = lines[0].Split('\t');
                    foreach (var line in lines.Skip(1).Where(l => l.Length > 0))
                    {
                        var cells = line.Split('\t');
                        rows[cells[0]] = codes.Skip(1).Select((c, i) => (c, v: i + 1 < cells.Length ? cells[i + 1] : null))
                            .Where(x => !string.IsNullOrEmpty(x.v)).ToDictionary(x => x.c, x => x.v);
                    }
                }
                _tables[table] = rows;
            }
            return rows.TryGetValue(entry, out var byLocale) && byLocale.TryGetValue(SelectedLocale.Identifier.Code, out var text) ? text : null;
        }

        internal static void Reset()
        {
            _selected = null;
            SelectedLocaleChanged = null;
            _tables.Clear();
        }
    }
}

namespace UnityEngine.Localization.Components
{
    public class LocalizeStringEvent : MonoBehaviour
    {
        [Serializable] public class UnityEventString : UnityEvent<string> { }

        [SerializeField] LocalizedString m_StringReference = new LocalizedString();
        [SerializeField] UnityEventString m_UpdateString = new UnityEventString();

        public UnityEventString OnUpdateString => m_UpdateString;

        /// <summary>Setting it refreshes the text.</summary>
        public LocalizedString StringReference
        {
            get => m_StringReference;
            set
            {
                m_StringReference = value;
                RefreshString();
            }
        }

        public void RefreshString()
        {
            if (m_StringReference?.TableReference == null || m_StringReference.TableEntryReference == null) return;
            var handle = m_StringReference.GetLocalizedStringAsync();
            if (handle.Status == AsyncOperationStatus.Succeeded) m_UpdateString.Invoke(handle.Result);
            else Debug.LogWarning($"No translation of {m_StringReference.TableReference}/{m_StringReference.TableEntryReference} for {LocalizationSettings.SelectedLocale}");
        }

        void OnEnable()
        {
            LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
            RefreshString();
        }

        void OnDisable() => LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;

        void OnLocaleChanged(Locale locale) => RefreshString();
    }
}

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] payload;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    public class DownloadHandler
    {
        internal byte[] bytes = Array.Empty<byte>();
        public byte[] data => bytes;
        public string text => System.Text.Encoding.UTF8.GetString(bytes);
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly UnityWebRequest _request;
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { _request = request; }
        public override bool isDone => _request.isDone;
    }

    /// <summary>Real HTTP through HttpClient, on a worker; the frame loop polls isDone.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        /// <summary>
        /// Every request has a fixed 60-second limit through the shared client. Unity's
        /// UnityWebRequest has a timeout property whose default of 0 means no limit.
        /// </summary>
        static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        long _downloaded;
        volatile bool _done;

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => _done;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref _downloaded);

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        /// <summary>Lets go of the handlers and the body they hold.</summary>
        public void Dispose()
        {
            uploadHandler = null;
            downloadHandler = null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Task.Run(Send);
            return new UnityWebRequestAsyncOperation(this);
        }

        async Task Send()
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null) message.Content = new ByteArrayContent(uploadHandler.payload);
                foreach (var h in _headers)
                {
                    if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value)) message.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using var response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead);
                using var stream = await response.Content.ReadAsStreamAsync();
                var body = new MemoryStream();
                var buffer = new byte[8192];
                int read;
                while ((read = await stream.ReadAsync(buffer)) > 0)
                {
                    body.Write(buffer, 0, read);
                    Interlocked.Add(ref _downloaded, read);
                }
                if (downloadHandler != null) downloadHandler.bytes = body.ToArray();
                if (response.IsSuccessStatusCode) result = Result.Success;
                else
                {
                    result = Result.ProtocolError;
                    error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                }
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
            finally
            {
                _done = true;
            }
        }
    }
}

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }

    /// <summary>A plain stand-in for the playing device: it reads the clip's size and length, reports
    /// prepared and started on later frames and loopPointReached when the clip's time is up.</summary>
    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event EventHandler loopPointReached;

        [SerializeField] string m_Url = string.Empty;
        public VideoSource source;
        /// <summary>
        /// Nothing is ever drawn into targetTexture in this stub, unlike Unity's player, which
        /// renders the video frames into it.
        /// </summary>
        public RenderTexture targetTexture;

        int _prepareFrame = -1;
        bool _playWhenPrepared, _startPending;
        float _playStart;

        public string url { get => m_Url; set => m_Url = value; }
        public uint width { get; private set; }
        public uint height { get; private set; }
        public double length { get; private set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }

        public void Prepare()
        {
            isPrepared = false;
            try
            {
                // The source setting is ignored, and url is always read as a local file path by
                // TagLib. A remote http address therefore fails here and logs an error, while
                // Unity's player can stream it.
                using var file = TagLib.File.Create(url);
                width = (uint)file.Properties.VideoWidth;
                height = (uint)file.Properties.VideoHeight;
                length = file.Properties.Duration.TotalSeconds;
                _prepareFrame = Time.frameCount;
            }
            catch (Exception e)
            {
                _prepareFrame = -1;
                Debug.LogError($"VideoPlayer cannot read {url}: {e.Message}");
            }
        }

        public void Play()
        {
            if (!isPrepared)
            {
                _playWhenPrepared = true;
                if (_prepareFrame < 0) Prepare();
                return;
            }
            isPlaying = true;
            _startPending = true;
            _playStart = Time.time;
        }

        public void Stop()
        {
            isPlaying = isPrepared = _playWhenPrepared = _startPending = false;
            _prepareFrame = -1;
        }

        void Update()
        {
            if (_prepareFrame >= 0 && !isPrepared && Time.frameCount > _prepareFrame)
            {
                _prepareFrame = -1;
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                if (_playWhenPrepared && !isPlaying) { _playWhenPrepared = false; Play(); }
            }
            else if (isPlaying && _startPending)
            {
                _startPending = false;
                started?.Invoke(this);
            }
            else if (isPlaying && Time.time - _playStart >= length)
            {
                isPlaying = false;
                loopPointReached?.Invoke(this);
            }
        }

        void OnDisable() => Stop();
    }
}
