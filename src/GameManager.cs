using System;
using NativeFileDialog;
using UnityEngine;

/// <summary>
/// The kinds of file the pages ask the file browser for.
/// </summary>
public enum FileToSearch
{
    Image,
    MouthVideo,
    HandsVideo
}

/// <summary>
/// Game Scene singleton that opens the system's file dialog for the edit pages and add panels.
/// </summary>
public class GameManager : MonoBehaviour
{
    public static GameManager Instance { get; private set; }

    private static readonly string[] _imageExtensions = { ".png", ".jpg", ".jpeg", ".gif" };
    private static readonly string[] _videoExtensions = { ".mp4", ".mov", ".webm" };

    void Awake()
    {
        if (Instance == null) { Instance = this; } else { Destroy(gameObject); }
    }

    /// <summary>
    /// Opens the file dialog filtered by kind; onSuccess gets the chosen path only when a file was
    /// chosen.
    /// </summary>
    public void OpenFileBrowser(Action<string> onSuccess, FileToSearch fileToSearch)
    {
        string[] extensions = fileToSearch == FileToSearch.Image ? _imageExtensions : _videoExtensions;

        FileDialog.OpenFile("Select " + fileToSearch, extensions, path =>
        {
            if (!string.IsNullOrEmpty(path))
            {
                onSuccess?.Invoke(path);
            }
        });
    }
}
