/*
 * Pages through a list of phrases, showing each phrase's name and playing its video. SetPhrases
 * copies the list, resets to the first phrase and opens the panel. The next and previous methods
 * move the index one step, then refresh the navigation buttons and the shown phrase.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PhrasesController : MonoBehaviour
{
    [SerializeField]
    private GameObject _phrasesPanel;
    [SerializeField]
    private DynamicVideoDisplay _phrasesVideoDisplay;
    [SerializeField]
    private TextMeshProUGUI _phraseText;
    [Space]
    [SerializeField]
    private Button _nextPhraseButton;
    [SerializeField]
    private Button _previousPhraseButton;

    private List<PhraseData> _currentPhrases = new List<PhraseData>();
    private int _currentPhraseIndex = 0;

    public void SetPhrases(List<PhraseData> phrases)
    {
        // A copy is kept, so later changes to the caller's list do not shift paging.
        _currentPhrases = new List<PhraseData>(phrases);
        _currentPhraseIndex = 0;

        _phrasesPanel.SetActive(true);
        UpdateUI();
        SetVideoAndText();
    }

    private void UpdateUI()
    {
        _previousPhraseButton.gameObject.SetActive(_currentPhraseIndex != 0);
        // With 3 phrases, index 0 shows only Next and index 2 only Previous; with a single phrase,
        // both are hidden.
        _nextPhraseButton.gameObject.SetActive(!(_currentPhraseIndex == _currentPhrases.Count - 1));
    }

    private void SetVideoAndText()
    {
        _phraseText.text = _currentPhrases[_currentPhraseIndex].name;
        // A phrase without a video stops the previous one, so the old video does not keep playing
        // under the new text.
        if (string.IsNullOrEmpty(_currentPhrases[_currentPhraseIndex].video))
        {
            _phrasesVideoDisplay.StopVideo();
            return;
        }
        string videoPath = _currentPhrases[_currentPhraseIndex].is_local == 0
            ? PackageManager.Instance.GetPhraseAssetPath(_currentPhrases[_currentPhraseIndex].video)
            : PackageManager.Instance.GetLocalPhraseAssetPath(_currentPhrases[_currentPhraseIndex].video);
        _phrasesVideoDisplay.SetVideoByUrl(videoPath);
    }

    public void LoadNextPhrase()
    {
        // Clicks past either end of the list are ignored, keeping the index in range.
        if (_currentPhraseIndex >= _currentPhrases.Count - 1)
        {
            return;
        }
        _currentPhraseIndex++;
        UpdateUI();
        SetVideoAndText();
    }

    public void LoadPreviousPhrase()
    {
        if (_currentPhraseIndex <= 0)
        {
            return;
        }
        _currentPhraseIndex--;
        UpdateUI();
        SetVideoAndText();
    }
}
