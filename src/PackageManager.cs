/*
 * Builds file system paths for the active content package under Application.persistentDataPath.
 * There are two trees: downloaded content at data/package/assets/kind/file, and local content at
 * data/local/package/assets/kind/file. Every getter needs CurrentPackage to be set and returns
 * null when it is empty. Getters that take a file name mostly return an empty string for an empty
 * name, so callers can tell a missing package (null) apart from a missing name (""). The local
 * getters also create their folders on disk.
 */
using System.IO;
using UnityEngine;

public class PackageManager : MonoBehaviour {
    /// <summary>
    /// Names the package folder placed directly under persistentDataPath. All path getters read it
    /// on every call, so changing it redirects later lookups.
    /// </summary>
    [SerializeField] public string CurrentPackage = null;

    /// <summary>
    /// Holds the single instance that other components reach through PackageManager.Instance.
    /// </summary>
    public static PackageManager Instance { get; private set; }

    void Awake() {
        // The first instance to wake keeps the slot. Any later copy destroys its whole GameObject,
        // so a duplicate in a scene does not replace it.
        if (Instance == null) { Instance = this; } else { Destroy(gameObject); }
    }

    /// <summary>
    /// This getter differs from the others in two ways: it returns null for an empty file name, and
    /// it puts the file directly in the package folder, not under assets.
    /// </summary>
    public string GetCurrentPackageAssetsPath(string fileName) {
        if (string.IsNullOrEmpty(CurrentPackage)) {
            Debug.LogError("CurrentPackage is not set. Please set it before calling GetCategoriesPath.");
            return null;
        }

        if(string.IsNullOrEmpty(fileName)) {
            Debug.LogError("File name is null or empty. Returning empty for package path.");
            return null;
        }

        return Path.Combine(Application.persistentDataPath, CurrentPackage, fileName);
    }

    /// <summary>
    /// With CurrentPackage "pkg" and fileName "c.png", this returns
    /// data/pkg/assets/categories/c.png. It only builds the path and does not check that the file
    /// exists.
    /// </summary>
    public string GetCategoriesAssetsPath(string fileName) {
        // Ensure CurrentPackage is set
        if (string.IsNullOrEmpty(CurrentPackage)) {
            Debug.LogError("CurrentPackage is not set . Please set it before calling GetCategoriesPath.");
            return null;
        }

        // Ensure file name is valid
        if (string.IsNullOrEmpty(fileName)) {
            Debug.LogWarning("File name is null or empty. Returning null for categories path.");
            // An empty name gives "" rather than null, whatever the log text says.
            return string.Empty;
        }

        // Combine paths
        return Path.Combine(Application.persistentDataPath, CurrentPackage, "assets", "categories", fileName);
    }

    public string GetDictionariesPath(string fileName) {
        // Ensure CurrentPackage is set
        if (string.IsNullOrEmpty(CurrentPackage)) {
            Debug.LogError("CurrentPackage is not set. Please set it before calling GetDictionariesPath.");
            return null;
        }

        // Ensure file name is valid
        if (string.IsNullOrEmpty(fileName)) {
            Debug.LogWarning("File name is null or empty. Returning empty for dictionaries path.");
            return string.Empty;
        }

        // Combine paths
        return Path.Combine(Application.persistentDataPath, CurrentPackage, "assets", "dictionaries", fileName);
    }

    public string GetPhraseAssetPath(string fileName) {
        // Ensure CurrentPackage is set
        if (string.IsNullOrEmpty(CurrentPackage)) {
            Debug.LogError("CurrentPackage is not set. Please set it before calling GetPhrasesPath.");
            return null;
        }

        // Ensure file name is valid
        if (string.IsNullOrEmpty(fileName)) {
            Debug.LogWarning("File name is null or empty. Returning empty for phrase asset path.");
            return string.Empty;
        }

        // Combine paths
        return Path.Combine(Application.persistentDataPath, CurrentPackage, "assets", "phrases", fileName);
    }

    /// <summary>
    /// ChapterController passes chapter image names through this getter before loading them as
    /// sprites.
    /// </summary>
    public string GetStoriesPath(string fileName) {
        // Ensure CurrentPackage is set
        if (string.IsNullOrEmpty(CurrentPackage)) {
            Debug.LogError("CurrentPackage is not set. Please set it before calling GetStoriesPath.");
            return null;
        }

        // Ensure file name is valid
        if (string.IsNullOrEmpty(fileName)) {
            Debug.LogWarning("File name is null or empty. Returning empty for stories path.");
            return string.Empty;
        }

        // Combine paths
        return Path.Combine(Application.persistentDataPath, CurrentPackage, "assets", "stories", fileName);
    }

    public string GetWordAssetsPath(string fileName) {
        // Ensure CurrentPackage is set
        if (string.IsNullOrEmpty(CurrentPackage)) {
            Debug.LogError("CurrentPackage is not set. Please set it before calling GetWordsPath.");
            return null;
        }

        // Ensure file name is valid
        if (string.IsNullOrEmpty(fileName)) {
            Debug.LogWarning("File name is null or empty. Returning empty for word asset path.");
            return string.Empty;
        }

        // Combine paths
        return Path.Combine(Application.persistentDataPath, CurrentPackage, "assets", "words", fileName);
    }

    /// <summary>
    /// Directory.CreateDirectory makes any missing parent folders and does nothing if the folder
    /// already exists, so calling this again is harmless.
    /// </summary>
    public string GetLocalAssetsPath() {
        if (string.IsNullOrEmpty(CurrentPackage)) {
            Debug.LogError("CurrentPackage is not set. Please set it before calling GetLocalAssetsPath.");
            return null;
        }

        // Here "local" comes before the package name, so local files sit apart from the downloaded
        // package folder.
        string path = Path.Combine(Application.persistentDataPath, "local", CurrentPackage, "assets");
        Directory.CreateDirectory(path);
        return path;
    }

    public string GetLocalWordsPath() {
        if (string.IsNullOrEmpty(CurrentPackage)) {
            Debug.LogError("CurrentPackage is not set. Please set it before calling GetLocalWordsPath.");
            return null;
        }

        // GetLocalAssetsPath has already created the assets folder, so this only adds the words
        // folder beneath it.
        string path = Path.Combine(GetLocalAssetsPath(), "words");
        Directory.CreateDirectory(path);
        return path;
    }

    public string GetLocalWordAssetsPath(string fileName) {
        if (string.IsNullOrEmpty(CurrentPackage)) {
            Debug.LogError("CurrentPackage is not set. Please set it before calling GetLocalWordAssetPath.");
            return null;
        }

        // Ensure file name is valid
        if (string.IsNullOrEmpty(fileName)) {
            Debug.LogWarning("File name is null or empty. Returning empty for local word asset path.");
            return string.Empty;
        }

        // The folder is created but the file is not. The returned path may point to a file that
        // does not exist yet.
        var path = Path.Combine(GetLocalAssetsPath(), "words");
        Directory.CreateDirectory(path);
        return Path.Combine(path, fileName);
    }

    public string GetLocalStoriesPath(string fileName) {
        // Ensure CurrentPackage is set
        if (string.IsNullOrEmpty(CurrentPackage)) {
            Debug.LogError("CurrentPackage is not set. Please set it before calling GetLocalStoriesPath.");
            return null;
        }

        // Ensure file name is valid
        if (string.IsNullOrEmpty(fileName)) {
            Debug.LogWarning("File name is null or empty. Returning empty for local stories path.");
            return string.Empty;
        }

        var path = Path.Combine(GetLocalAssetsPath(), "stories");
        Directory.CreateDirectory(path);
        return Path.Combine(path, fileName);
    }

    public string GetLocalPhraseAssetPath(string fileName) {
        if (string.IsNullOrEmpty(CurrentPackage)) {
            Debug.LogError("CurrentPackage is not set. Please set it before calling GetLocalPhraseAssetPath.");
            return null;
        }

        // Ensure file name is valid
        if (string.IsNullOrEmpty(fileName)) {
            Debug.LogWarning("File name is null or empty. Returning empty for local phrase asset path.");
            return string.Empty;
        }

        var path = Path.Combine(GetLocalAssetsPath(), "phrases");
        Directory.CreateDirectory(path);
        return Path.Combine(path, fileName);
    }

    public string GetLocalPhrasesPath() {
        if (string.IsNullOrEmpty(CurrentPackage)) {
            Debug.LogError("CurrentPackage is not set. Please set it before calling GetLocalWordsPath.");
            return null;
        }

        var path = Path.Combine(GetLocalAssetsPath(), "phrases");
        Directory.CreateDirectory(path);
        return path;
    }

    public string GetLocalCategoriesAssetsPath(string fileName) {
        // Ensure CurrentPackage is set
        if (string.IsNullOrEmpty(CurrentPackage)) {
            Debug.LogError("CurrentPackage is not set. Please set it before calling GetLocalCategoriesAssetsPath.");
            return null;
        }

        // Ensure file name is valid
        if (string.IsNullOrEmpty(fileName)) {
            Debug.LogWarning("File name is null or empty. Returning empty for local categories path.");
            return string.Empty;
        }

        // Combine paths
        var path = Path.Combine(GetLocalAssetsPath(), "categories", fileName);
        // Only the parent folder of the full path is created, so a name such as "sub/x.png" makes
        // categories/sub and not a folder called x.png.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        return path;
    }
}
