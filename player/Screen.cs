/*
 * Lists every GameObject under Engine.Roots by a slash path, numbering repeated sibling names, and
 * uses those paths both to print the active scene as text and to look an object up again. Objects
 * walks the hierarchy depth first. Show prints a line for each active object that Describe has
 * something to report about. Find rebuilds the whole list on every call, so a printed path leads
 * to the same object only while the names and order of its siblings and ancestors stay as they
 * were.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Player
{
    /// <summary>Prints the screen and finds objects by the paths it prints.</summary>
    public static class Screen
    {
        /// <summary>Every live object by its path; siblings of one name get #2, #3, ...</summary>
        public static List<(string path, GameObject go)> Objects()
        {
            var result = new List<(string, GameObject)>();
            void Walk(IEnumerable<GameObject> siblings, string prefix)
            {
                // The counts are kept per call, so numbering restarts for each set of siblings.
                // For two children named "Item" under "List", the first is "List/Item" and the
                // second "List/Item#2".
                var seen = new Dictionary<string, int>();
                foreach (var go in siblings)
                {
                    seen[go.name] = seen.TryGetValue(go.name, out var n) ? n + 1 : 1;
                    var path = prefix + go.name + (seen[go.name] > 1 ? "#" + seen[go.name] : string.Empty);
                    result.Add((path, go));
                    // Children are walked with this object's path as their prefix, skipping any
                    // that compare equal to null.
                    Walk(go.transform.Cast<Transform>().Select(t => t.gameObject).Where(g => g != null), path + "/");
                }
            }
            Walk(Engine.Roots, string.Empty);
            return result;
        }

        /// <summary>
        /// For an unknown path, FirstOrDefault gives a default tuple, so the result is null;
        /// Session.Target relies on that.
        /// </summary>
        public static GameObject Find(string path) => Objects().FirstOrDefault(o => o.path == path).go;

        public static string Show()
        {
            var text = new StringBuilder($"== {SceneManager.GetActiveScene().name} ==\n");
            foreach (var (path, go) in Objects())
            {
                // Inactive objects are left out of the print but not out of Objects, so they still
                // count toward sibling numbering and the printed paths match what Find expects.
                if (!go.activeInHierarchy) continue;
                var parts = Describe(go);
                // An object with nothing to describe prints no line of its own, but its children
                // still carry its path.
                if (parts.Count > 0) text.Append(path).Append("  ").AppendLine(string.Join("  ", parts));
            }
            return text.ToString();
        }

        static List<string> Describe(GameObject go)
        {
            var parts = new List<string>();
            string disabled(Selectable s) => s.interactable ? string.Empty : " (disabled)";
            // An empty label adds nothing, so blank texts don't fill the print.
            if (go.GetComponent<TMP_Text>() is { } label && label.text.Length > 0) parts.Add($"text \"{label.text}\"");
            if (go.GetComponent<TMP_InputField>() is { } input)
            {
                // The "(selected)" mark needs an EventSystem; without one, no field shows as
                // selected.
                bool selected = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == go;
                parts.Add($"input \"{input.text}\"{disabled(input)}{(selected ? " (selected)" : string.Empty)}");
            }
            if (go.GetComponent<Button>() is { } button) parts.Add("button" + disabled(button));
            if (go.GetComponent<Toggle>() is { } toggle) parts.Add("toggle " + (toggle.isOn ? "on" : "off") + disabled(toggle));
            if (go.GetComponent<TMP_Dropdown>() is { } dropdown)
            {
                parts.Add($"dropdown [{string.Join(" | ", dropdown.options.Select(o => o.text))}] value {dropdown.value}{disabled(dropdown)}");
            }
            if (go.GetComponent<Image>() is { } image)
            {
                if (image.sprite != null) parts.Add($"image {Size(image.sprite.texture)}");
                // Colour is reported only when it differs from plain white.
                if (image.color != Color.white) parts.Add("color " + image.color);
                // Fill is printed only when partial, with two decimals and a dot in any culture:
                // 0.5 gives "fill 0.50".
                if (image.fillAmount < 1f) parts.Add("fill " + image.fillAmount.ToString("0.00", CultureInfo.InvariantCulture));
            }
            if (go.GetComponent<VideoPlayer>() is { } video && video.url.Length > 0)
            {
                parts.Add($"video {Path.GetFileName(video.url)} {(video.isPlaying ? "playing" : "stopped")}");
            }
            if (go.GetComponent<Scrollbar>() is { } bar) parts.Add("scrollbar " + bar.value.ToString("0.00", CultureInfo.InvariantCulture));
            return parts;
        }

        static string Size(Texture2D texture) => $"{texture.width}x{texture.height} #{texture.ShortHash()}";
    }
}
