using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Manages letter input events and notifies listeners when a letter key is pressed.
/// </summary>
public class LetterInputManager : MonoBehaviour
{
    /// <summary>
    /// Only the first instance to wake keeps this slot; later ones destroy their own GameObject.
    /// </summary>
    public static LetterInputManager Instance { get; private set; }

    public event Action<char> OnLetterPressed;

    private void Awake()
    {
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    private void Update()
    {
        // Ignorar si se está escribiendo en un InputField
        if (IsTypingInInputField()) return;

        // Obtener todos los caracteres tecleados en este frame
        string input = Input.inputString;

        // Several keys can arrive in one frame, so each letter is raised separately and in typed
        // order.
        foreach (char c in input)
        {
            if (char.IsLetter(c))
            {
                // Invariant uppercase makes 'a' and 'A' the same letter for listeners, whatever
                // the current culture.
                char up = char.ToUpperInvariant(c);
                Debug.Log($"Letter pressed: {up}");
                OnLetterPressed?.Invoke(up);
            }
        }
    }

    /// <summary>
    /// Either text field type with selection counts as typing, so letters go to the field and not
    /// to listeners.
    /// </summary>
    private bool IsTypingInInputField()
    {
        if (EventSystem.current == null || EventSystem.current.currentSelectedGameObject == null)
            return false;

        var go = EventSystem.current.currentSelectedGameObject;
        return go.GetComponent<TMP_InputField>() != null || go.GetComponent<InputField>() != null;
    }
}
