// Stand-in for the host's native file dialog (not a real dialog): a request stays open until the
// host answers it with a path, or cancels it. A path that does not exist, or whose ending is
// outside the filter, is refused and the dialog stays open.
using System;
using System.IO;
using System.Linq;

namespace NativeFileDialog
{
    public static class FileDialog
    {
        static string[] _extensions;
        static Action<string> _onClosed;

        public static bool IsOpen => _onClosed != null;
        public static string Title { get; private set; }
        public static string[] Extensions => _extensions;

        /// <summary>Opens the dialog; onClosed gets the chosen path, or null when it is cancelled.</summary>
        public static void OpenFile(string title, string[] extensions, Action<string> onClosed)
        {
            Title = title;
            _extensions = extensions;
            _onClosed = onClosed;
        }

        /// <summary>The host's answer. Null or empty cancels. Returns why a path is refused, or null.</summary>
        public static string Answer(string path)
        {
            if (!IsOpen) return "No file dialog is open.";
            if (!string.IsNullOrEmpty(path))
            {
                if (!File.Exists(path)) return $"No such file: {path}";
                if (!_extensions.Contains(Path.GetExtension(path).ToLowerInvariant())) return $"Not one of {string.Join(" ", _extensions)}: {path}";
            }
            var onClosed = _onClosed;
            _onClosed = null;
            onClosed(string.IsNullOrEmpty(path) ? null : path);
            return null;
        }
    }
}
