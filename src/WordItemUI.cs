/*
 * One selectable row in the word list. Setup stores the word, joins the shared toggle group and
 * adds a listener that raises onWordSelected with the stored word when the toggle turns on;
 * OnDestroy removes every toggle listener.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WordItemUI : MonoBehaviour
{
    [Header("UI Elements")]
    [SerializeField] private TextMeshProUGUI wordText;
    [SerializeField] private Toggle _toggle;
    private WordData currentWord;

    /// <summary>
    /// Public delegate field that DictionaryPageManager subscribes to with LoadVideo; it is invoked
    /// only when the toggle turns on.
    /// </summary>
    public Action<WordData> onWordSelected;
    public WordData CurrentWord => currentWord;

    public void Setup(WordData word, ToggleGroup toggleGroup)
    {
        currentWord = word;

        if (_toggle != null)
        {
            _toggle.group = toggleGroup;
            _toggle.onValueChanged.AddListener((isOn) =>
            {
                if (isOn)
                {
                    OnWordSelected();
                }
            });
        }

        SetText(word.name);
    }

    public void SetText(string text)
    {
        if (wordText != null)
        {
            wordText.text = text;
        }
        else
        {
            Debug.LogError("TextMeshProUGUI not assigned in WordItemUI prefab");
        }
    }

    private void OnWordSelected()
    {
        onWordSelected?.Invoke(currentWord);
    }

    private void OnDestroy()
    {
        if (_toggle != null)
        {
            _toggle.onValueChanged.RemoveAllListeners();
        }
    }
}
