/*
 * Runs one headless session of the game and drives its UI through typed text commands. The
 * constructor resets Engine, sets the Application paths and version, registers the scenes with the
 * server URL, loads "Boot" and steps a few frames so the menu is ready. Execute splits a line into
 * a command, a Screen path and an argument. It finds the target through Screen.Find and acts on
 * its UI components as a pointer or keyboard would, returning text to print. Run and RunUntil
 * advance frames. WaitSeconds and QuitRequested are only stored here, for the caller to read.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using NativeFileDialog;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Player
{
    /// <summary>One run of the game: the engine's state, the scenes, and the typed commands.</summary>
    public sealed class Session
    {
        /// <summary>
        /// Copied into Application.version by the constructor.
        /// </summary>
        public const string Version = "1.0.0";

        public bool QuitRequested { get; private set; }
        /// <summary>Set by "wait": how long the frames run before the next command.</summary>
        public float WaitSeconds { get; set; }

        /// <summary>Resets the engine, applies the settings and loads the first scene, "Boot".</summary>
        public Session(string dataPath, string serverUrl)
        {
            Engine.Reset();
            Application.persistentDataPath = Path.GetFullPath(dataPath);
            Application.temporaryCachePath = Path.Combine(Path.GetTempPath(), "sign-dictionary-cache");
            Application.version = Version;
            // The data folder is created before any scene loads.
            Directory.CreateDirectory(Application.persistentDataPath);
            Scenes.Register(serverUrl);
            SceneManager.LoadScene("Boot");
            // Boot loads "Main Menu" from its Start; the menu starts on the frame after, and the
            // language list fills one frame later.
            for (int i = 0; i < 5; i++) Engine.Step(0f);
        }

        /// <summary>Runs frames of game time without waiting in real time (tests use it).</summary>
        public void Run(float seconds, float frame = 1f / 30f)
        {
            // Whole frames are stepped while the running total is below seconds, so the last frame
            // can run past it. With 0.05 seconds and 1/30 frames, steps happen at t = 0 and t ≈
            // 0.033, then stop at ≈ 0.067. A value of 0 runs no frame.
            for (float t = 0; t < seconds; t += frame) Engine.Step(frame);
        }

        /// <summary>Runs frames until the condition holds, giving web requests real time to finish.</summary>
        public bool RunUntil(Func<bool> condition, float timeoutSeconds = 20f)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // The condition is tested before the clock, so a condition that already holds
                // returns true without a frame. The timeout counts real time, not game time.
                if (clock.Elapsed.TotalSeconds > timeoutSeconds) return false;
                Engine.Step(1f / 30f);
                // The short sleep leaves real time for web requests, which game frames alone would
                // not give.
                Thread.Sleep(2);
            }
            return true;
        }

        public string Execute(string line)
        {
            // The split makes at most three parts: command, path and the rest. A path cannot
            // contain a space, but text can. "type Form/Name hello world" gives the text "hello
            // world".
            var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return string.Empty;
            try
            {
                switch (parts[0])
                {
                    case "show": return Screen.Show();
                    case "click": return Click(Target(parts));
                    case "toggle": return Press<Toggle>(Target(parts), t => t.Press());
                    case "select":
                        return Press<TMP_Dropdown>(Target(parts), d =>
                        {
                            // A missing or non-numeric index throws and is reported as "select
                            // failed".
                            d.value = int.Parse(parts[2], CultureInfo.InvariantCulture);
                            d.Hide();
                        });
                    case "type":
                        return Press<TMP_InputField>(Target(parts), f =>
                        {
                            Select(f.gameObject);
                            // Without text the field is cleared. It is selected first, as a click
                            // on it would do.
                            f.text = parts.Length > 2 ? parts[2] : string.Empty;
                        });
                    case "submit": return Press<TMP_InputField>(Target(parts), f => f.onSubmit.Invoke(f.text));
                    case "deselect":
                        Select(null);
                        return string.Empty;
                    case "key":
                        // The argument is taken raw from the trimmed line after "key ", so it
                        // keeps inner spaces. "key a b" feeds "a b".
                        Input.Feed(parts.Length > 1 ? line.Trim().Substring(4) : string.Empty);
                        return string.Empty;
                    case "space":
                        Input.Feed(" ", KeyCode.Space);
                        return string.Empty;
                    case "hover": return Pointer(Target(parts), true);
                    case "unhover": return Pointer(Target(parts), false);
                    case "file":
                        // The text after "file" is passed as the host's answer. No argument passes
                        // null, which cancels the open dialog. Any non-null reason means the
                        // dialog stayed open.
                        var answer = FileDialog.Answer(parts.Length > 1 ? line.Trim().Substring(5).Trim() : null);
                        return answer == null ? string.Empty : "refused: " + answer + "\n";
                    case "wait":
                        // A missing or non-numeric value throws and is reported as "wait failed".
                        WaitSeconds = float.Parse(parts[1], CultureInfo.InvariantCulture);
                        return string.Empty;
                    case "quit":
                        Engine.Quit();
                        QuitRequested = true;
                        return string.Empty;
                    default:
                        return $"unknown command: {parts[0]} (show, click, toggle, select, type, submit, deselect, key, space, hover, unhover, file, wait, quit)\n";
                }
            }
            catch (Exception e)
            {
                // Any exception a command throws becomes one line of output, so a script of
                // commands keeps going.
                return $"{parts[0]} failed: {e.Message}\n";
            }
        }

        /// <summary>
        /// Paths are those printed by show. Find also returns inactive objects, so they are refused
        /// here.
        /// </summary>
        static GameObject Target(string[] parts)
        {
            if (parts.Length < 2) throw new ArgumentException("a path is needed");
            var go = Screen.Find(parts[1]) ?? throw new ArgumentException("no object at " + parts[1]);
            if (!go.activeInHierarchy) throw new InvalidOperationException(parts[1] + " is not active");
            return go;
        }

        /// <summary>
        /// Without an EventSystem, nothing is selected.
        /// </summary>
        static void Select(GameObject go) => EventSystem.current?.SetSelectedGameObject(go);

        /// <summary>A press first moves the selection to the object, as a pointer press does.</summary>
        static string Click(GameObject go)
        {
            // An object with no Selectable is clicked without an interactable check. Each Button,
            // Toggle and TMP_Dropdown on it is acted on. An object with none of them is only
            // selected.
            var selectable = go.GetComponent<Selectable>();
            if (selectable != null && !selectable.interactable) throw new InvalidOperationException(go.name + " is not interactable");
            Select(go);
            go.GetComponent<Button>()?.Press();
            go.GetComponent<Toggle>()?.Press();
            go.GetComponent<TMP_Dropdown>()?.Show();
            return string.Empty;
        }

        /// <summary>
        /// The object must have a T, and it must be interactable. The action runs after the
        /// selection moves to it.
        /// </summary>
        static string Press<T>(GameObject go, Action<T> action) where T : Selectable
        {
            var component = go.GetComponent<T>() ?? throw new ArgumentException($"{go.name} has no {typeof(T).Name}");
            if (!component.interactable) throw new InvalidOperationException(go.name + " is not interactable");
            Select(go);
            action(component);
            return string.Empty;
        }

        static string Pointer(GameObject go, bool enter)
        {
            // Enter or exit is sent only to handler components on the target itself, not its
            // parents, and without checking whether it is interactable.
            var data = new PointerEventData(EventSystem.current);
            foreach (var handler in go.GetComponents<IEventSystemHandler>().ToList())
            {
                if (enter && handler is IPointerEnterHandler e) e.OnPointerEnter(data);
                if (!enter && handler is IPointerExitHandler x) x.OnPointerExit(data);
            }
            return string.Empty;
        }
    }
}
