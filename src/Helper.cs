using System.IO;
using UnityEngine;

/// <summary>
/// Shared helpers for the pages.
/// </summary>
public static class Helper
{
    /// <summary>
    /// Decodes the file into a Texture2D and returns a Sprite over the whole texture with a centred
    /// pivot. An empty path, a missing file or data that does not decode give null.
    /// </summary>
    public static Sprite LoadSprite(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return null;
        }

        var texture = new Texture2D(2, 2);

        if (!texture.LoadImage(File.ReadAllBytes(path)))
        {
            return null;
        }

        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// Turns each character that a file name cannot hold, such as a path separator, into an
    /// underscore, so a file named after user text stays in the folder it is copied to.
    /// </summary>
    public static string ToFileName(string name)
    {
        return string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
    }
}
