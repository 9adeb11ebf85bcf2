/*
 * Fetches the package list and downloads packages from a web API, sending a bearer token with each
 * request. The two callback-only methods hand back the finished UnityWebRequest. The Package
 * overload reports bytes received while it polls, then saves the zip, extracts it into a package
 * folder under persistentDataPath, deletes the zip and reports success or failure. Package and
 * PackagesList are serializable shapes for the API's JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

[Serializable]
public class PackagesList
{
    /// <summary>
    /// Starts as an empty list, so it is not null when no packages are read in.
    /// </summary>
    public List<Package> packages = new List<Package>();
}

[Serializable]
public class Package
{
    public int id;
    /// <summary>
    /// Used to name both the temporary zip file and the extraction folder.
    /// </summary>
    public string name;
    /// <summary>
    /// Appended to the download URL and to the extraction folder name.
    /// </summary>
    public string identifier;
    public string author;
    public string version;
    public int file_size;
    public string file_name;
    public string image_name;
    public int downloads_count;
    public int status;
    public string created_at;
    public string updated_at;
}

/// <summary>
/// HTTP method of a request; its name is sent as the method.
/// </summary>
public enum RequestType
{
    /// <summary>
    /// CreateRequest sends the name from ToString(), here "GET", as the HTTP method.
    /// </summary>
    GET
}

public class WebRequestManager : MonoBehaviour
{
    [SerializeField] string _baseUrl = "https://packages-api.example/api";

    [Space]
    [SerializeField] string _availablePackagesPath = "/packages";
    [SerializeField] string _downloadPath = "/download/package/";

    /// <summary>
    /// Sent on every request as "Authorization: Bearer " followed by this value.
    /// </summary>
    private string _token = "YOUR_API_TOKEN";

    // Get request for up to available packages
    public IEnumerator GetAvailablePackages(Action<UnityWebRequest> callback) {
        // The request is handed to the callback as is and is not disposed here, so the callback
        // owns it.
        UnityWebRequest request = CreateRequest(_baseUrl + _availablePackagesPath, RequestType.GET);

        yield return request.SendWebRequest();

        if (callback != null) {
            callback(request);
        }
    }

    // Get reques to download package
    public IEnumerator DownloadPackage(string packageName, Action<UnityWebRequest> callback) {
        // packageName is appended without encoding, for example base URL + "/download/package/" +
        // "abc".
        UnityWebRequest request = CreateRequest(_baseUrl + _downloadPath + packageName, RequestType.GET);

        yield return request.SendWebRequest();

        if (callback != null) {
            callback(request);
        }
    }

    public IEnumerator DownloadPackage(Package package, Action<float> onProgress, Action<bool> callback) {
        // Disposed when the routine ends, whichever way it ends.
        using UnityWebRequest request = CreateRequest(_baseUrl + _downloadPath + package.identifier, RequestType.GET);

        // Begin download and wait for completion
        var operation = request.SendWebRequest();

        // Checking isDone every frame, instead of yielding the operation, lets progress be
        // reported each frame.
        while (!request.isDone) {
            if (onProgress != null) { // Using float because is not possible to get the total file size.
                // This passes a raw byte count, not a 0 to 1 fraction.
                onProgress(request.downloadedBytes);
            }
            yield return null; // Wait until next poll
        }

        if (request.result != UnityWebRequest.Result.Success) {
            Debug.LogError("Failed to download package: " + request.error);
            if(callback != null) {
                callback(false);
            }
            yield break;
        }

        // For name "Demo" and identifier "x1", the paths are data/Demo_zip and data/SL_Demo_x1.
        var zipPath = Path.Combine(Application.persistentDataPath, package.name + "_zip");
        var extractPath = Path.Combine(Application.persistentDataPath, "SL_" + package.name + "_" + package.identifier);

        try {
            // Name or identifier parts such as ".." could resolve outside the data folder. When
            // they do, nothing is written and the callback gets false.
            if (!IsInsideDirectory(Application.persistentDataPath, zipPath) || !IsInsideDirectory(Application.persistentDataPath, extractPath)) {
                Debug.LogWarning("Package paths resolve outside of the data folder: " + package.name + " / " + package.identifier);
                if(callback != null) {
                    callback(false);
                }
                yield break;
            }

            File.WriteAllBytes(zipPath, request.downloadHandler.data);
            Debug.Log("Saved zip to: " + zipPath);

            // An old extraction is removed first, because ExtractToDirectory throws if a file it
            // would write already exists.
            if(Directory.Exists(extractPath)) {
                Directory.Delete(extractPath, true);
            }

            ZipFile.ExtractToDirectory(zipPath, extractPath);
            Debug.Log("Extracted to: " + extractPath);

            File.Delete(zipPath);
            print("Delete succesfull");

            if(callback != null) {
                callback(true);
            }
        } catch (Exception ex) {
            Debug.LogWarning("Exception during download/unzip: " + ex.Message);
            if(callback != null) {
                callback(false);
            }
        }
    }

    private static bool IsInsideDirectory(string baseDir, string path) {
        // The trailing separator stops a base such as /data from matching a sibling such as
        // /data2/x.
        var fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(path);
        // An ordinal comparison is case-sensitive, so a path that differs only in letter case
        // counts as outside.
        return fullPath.StartsWith(fullBase, StringComparison.Ordinal);
    }

    UnityWebRequest CreateRequest(string path, RequestType type = RequestType.GET, object data = null) {
        // Create uwr
        var request = new UnityWebRequest(path, type.ToString());
        if (data != null) {
            // A body is attached only when data is given, and it is sent as UTF-8 JSON.
            var bodyRaw = Encoding.UTF8.GetBytes(JsonUtility.ToJson(data));
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        }
        // A buffer handler keeps the whole response in memory, which is what makes
        // downloadHandler.data available for the zip write.
        request.downloadHandler = new DownloadHandlerBuffer();
        // Add header for authentication
        request.SetRequestHeader("Authorization", "Bearer " + _token);
        return request;
    }
}
