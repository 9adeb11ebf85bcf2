/*
 * Drives a word-browsing page that shows one word at a time and lets the user pick it by typing
 * into a search field, choosing one of up to five live suggestions, pressing a letter key, or
 * asking for a random word. Every path ends in SetWord, which fills the image, name and extra-info
 * UI, rebuilds the phrase list, plays media and raises OnWordChanged. The flag
 * _isPresentationModeOn, kept in step by the mode, filter and enable/disable methods, decides
 * whether letter presses may change the word. Warning messages share one coroutine handle so that
 * only one timed message runs at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WordsPageManager : MonoBehaviour
{
    [Header("Search Bar")] [SerializeField]
    private TMP_InputField _searchInputField;

    [SerializeField] private GameObject _suggestionsPanel;
    [SerializeField] private Transform _suggestionsContent;
    [SerializeField] private GameObject _suggestionItemPrefab;

    [Space]
    [Header("Presenting Words UI")]
    [SerializeField] private GameObject _presentingWordsPanel;

    [SerializeField] private Image _wordImage;
    [SerializeField] private TextMeshProUGUI _wordText;
    [SerializeField] private TextMeshProUGUI _additionalInfoText;
    [SerializeField] private GameObject _warningMessageObject;
    [SerializeField] private TextMeshProUGUI _warningMessageText;

    [Space]
    [Header("Complete the Word UI")]
    [SerializeField]
    private GameObject _completeTheWordPanel;

    [Space]
    [Header("Phrases")]
    [SerializeField]
    private Button _openPhrasesPanelButton;
    [SerializeField] private PhrasesController _phrasesController;
    [Space]
    [Header("Filter")]
    [SerializeField]
    private FilterController _filterControllerPanel;
    [Space]

    [SerializeField] private MultiMediaManager _multiMediaManager;

    /// <summary>
    /// Read-only view of the word last passed to SetWord; it is null until a word has been set.
    /// </summary>
    public WordData CurrentWord => _currentWord;
    

    /// <summary>
    /// Letter presses only pick a word while this is true; it is refreshed from the presenting
    /// panel's active state and forced false while the filter panel is open or the component is
    /// disabled.
    /// </summary>
    private bool _isPresentationModeOn = true;
    private List<PhraseData> _currentPhrases = new List<PhraseData>();
    private bool _isKeyboardLocked;
    public Action<bool> ModeChange;
    public Action OnWordChanged;
    /// <summary>
    /// Holds every spawned suggestion object so ClearSuggestions can destroy them before a new list
    /// is built.
    /// </summary>
    private List<GameObject> _suggestionItems = new List<GameObject>();

    private WordData _currentWord;
    private const string _noWordFoundKey = "no_words_with_letter_found";

    private void Start()
    {
        // The submitted string is ignored because OnSearchButtonClicked reads and trims the
        // field's current text itself.
        _searchInputField.onSubmit.AddListener(text => OnSearchButtonClicked());
        _searchInputField.onValueChanged.AddListener(OnSearchTextChanged);
        _searchInputField.onDeselect.AddListener(SearchFieldDeselected);
        _suggestionsPanel.SetActive(false);
        _filterControllerPanel.CloseFilterPanelEvent += CloseFilterPanel;
        
        // If no letter input instance exists when Start runs, this page never subscribes, and
        // letter presses will not change the word.
        if (LetterInputManager.Instance != null)
        {
            LetterInputManager.Instance.OnLetterPressed += LetterWasPressed;
        }
        
    }

    private void OnEnable()
    {
        _isPresentationModeOn = _presentingWordsPanel.activeSelf;
    }

    private void LetterWasPressed(char letter)
    {
        
        // The database check stops a search from running before any words are loaded.
        if (_isKeyboardLocked || !_isPresentationModeOn || !DatabaseManager.Instance.IsDatabaseLoaded) return;
        
        string letterStr = letter.ToString();
        var foundWords = DatabaseManager.Instance.SearchWords(letterStr);

        if (foundWords != null && foundWords.Count > 0)
        {
            // Choose a random word from those that start with the letter
            // Make sure we don't get the same word again
            int attempts = 0;
            int randomIndex;
            
            do
            {
                // The loop redraws while it lands on the word already shown; with a single match
                // it stops after one draw, and with more it stops after at most eleven draws,
                // which can still leave the same word.
                randomIndex = UnityEngine.Random.Range(0, foundWords.Count);
                attempts++;

                if (attempts > 10)
                {
                    Debug.LogWarning("Too many attempts to find a different word");
                    break;
                }
            } while (foundWords[randomIndex] == _currentWord && foundWords.Count > 1);
            
            SetWord(foundWords[randomIndex]);
            Debug.Log($"Found word: {_currentWord.name}");
        }
        else
        {
            Debug.LogWarning($"No words found matching: {letterStr}");
            
            // A running message is stopped first so its timer cannot hide the new one early; for
            // example, with a message shown at 0 s and another at 2 s, the first would otherwise
            // hide the second at 3 s.
            if (_warningRoutine != null)
            {
                StopCoroutine(_warningRoutine);
            }

            _warningRoutine = StartCoroutine(NoWordsFoundWithLetterMessageRoutine(letterStr));
        }
    }

    /// <summary>
    /// Shared by both warning routines so that only one timed warning runs at a time.
    /// </summary>
    private Coroutine _warningRoutine;
    private IEnumerator NoWordsFoundMessageRoutine()
    {
        _warningMessageText.text = DatabaseManager.Instance.GetLocalizedText(_noWordFoundKey);
        _warningMessageObject.SetActive(true);
        yield return new WaitForSeconds(3f);
        _warningMessageObject.SetActive(false);
    }
    
    private IEnumerator NoWordsFoundWithLetterMessageRoutine(string letter)
    {
        // Appends the pressed letter in parentheses after the localized text, so the user sees
        // which key found nothing.
        _warningMessageText.text = DatabaseManager.Instance.GetLocalizedText(_noWordFoundKey) + "  (" + letter + ")";
        _warningMessageObject.SetActive(true);
        yield return new WaitForSeconds(3f);
        _warningMessageObject.SetActive(false);
    }

    private void SearchFieldDeselected(string arg0)
    {
        StartCoroutine(SearchFieldDeselectedRoutine());
    }

    IEnumerator SearchFieldDeselectedRoutine()
    {
        // A click on a suggestion deselects the field first, so the delay keeps the suggestion
        // buttons alive long enough for the click to reach OnSuggestionSelected; realtime waiting
        // ignores the time scale.
        yield return new WaitForSecondsRealtime(0.5f);
        ClearSuggestions();
        _suggestionsPanel.SetActive(false);
    }

    void OnSearchTextChanged(string searchText)
    {
        // Trim leading and trailing whitespace
        searchText = searchText.Trim();

        // Clear previous suggestions
        ClearSuggestions();

        // Whitespace-only input counts as empty once trimmed, so it hides the panel instead of
        // searching.
        if (string.IsNullOrEmpty(searchText))
        {
            _suggestionsPanel.SetActive(false);
            return;
        }

        // Search for words that start with the entered text
        List<WordData> matchingWords = DatabaseManager.Instance?.SearchWords(searchText);

        if (matchingWords != null && matchingWords.Count > 0)
        {
            // Limit the number of suggestions to display
            int maxSuggestions = Mathf.Min(matchingWords.Count, 5);

            for (int i = 0; i < maxSuggestions; i++)
            {
                WordData word = matchingWords[i];

                // Create a suggestion item
                GameObject suggestionItem = Instantiate(_suggestionItemPrefab, _suggestionsContent);

                // Set the suggestion text
                TextMeshProUGUI itemText = suggestionItem.GetComponentInChildren<TextMeshProUGUI>();
                if (itemText != null)
                {
                    itemText.text = word.name;
                }

                // Add button listener
                Button itemButton = suggestionItem.GetComponent<Button>();
                if (itemButton != null)
                {
                    // The loop variable is copied because a for loop shares one variable across
                    // iterations, and every lambda would otherwise read its final value.
                    int index = i;
                    itemButton.onClick.AddListener(() => OnSuggestionSelected(matchingWords[index]));
                }

                _suggestionItems.Add(suggestionItem);
            }

            _suggestionsPanel.SetActive(true);
        }
        else
        {
            _suggestionsPanel.SetActive(false);
        }
    }

    void ClearSuggestions()
    {
        foreach (var item in _suggestionItems)
        {
            Destroy(item);
        }

        _suggestionItems.Clear();
    }

    /// <summary>
    /// SetWord empties the field and the next line writes the word back; writing the text raises
    /// onValueChanged, which rebuilds the suggestions, so the panel is hidden again afterward.
    /// </summary>
    void OnSuggestionSelected(WordData word)
    {
        // When a suggestion is selected, display the word information
        SetWord(word);

        // Update search input field
        _searchInputField.text = word.name;

        // Hide suggestions
        _suggestionsPanel.SetActive(false);
    }



    void OnSearchButtonClicked()
    {
        // Get the search text
        string searchText = _searchInputField.text.Trim();

        if (string.IsNullOrEmpty(searchText))
        {
            Debug.LogWarning("Search text is empty");
            return;
        }

        // Search for words that start with the entered text
        List<WordData> matchingWords = DatabaseManager.Instance.SearchWords(searchText);

        if (matchingWords != null && matchingWords.Count > 0)
        {
            // Only the first match is shown, so the database's result order decides which word a
            // submitted search opens.
            SetWord(matchingWords[0]);
            Debug.Log($"Found word: {_currentWord.name}");
        }
        else
        {
            Debug.LogWarning($"No words found matching: {searchText}");
        }
    }

    /// <summary>
    /// The order matters, because the display and phrase steps read _currentWord, so it has to be
    /// assigned first. Clearing the field at the end also runs OnSearchTextChanged with empty text,
    /// which removes any suggestions.
    /// </summary>
    public void SetWord(WordData word)
    {
        _currentWord = word;
        SetPresentingWords();
        SearchForPhrases();
        _multiMediaManager.PlayMedia();
        OnWordChanged?.Invoke();
        _searchInputField.text = string.Empty;
    }

    private void SetPresentingWords()
    {
        // An is_local value of 0 resolves the image through the package asset path, and any other
        // value uses the local asset path.
        string imagePath = _currentWord.is_local == 0
            ? PackageManager.Instance.GetWordAssetsPath(_currentWord.image)
            : PackageManager.Instance.GetLocalWordAssetsPath(_currentWord.image);

        Sprite loadedSprite = Helper.LoadSprite(imagePath);

        // When loading fails, the previous word's sprite stays on screen, and only a warning is
        // logged.
        if (loadedSprite != null)
        {
            _wordImage.sprite = loadedSprite;
        }
        else
        {
            Debug.LogWarning($"Image not found: {imagePath}");
        }

        _wordText.text = _currentWord.name;

        if (_currentWord.additional_information != null)
        {
            print("Current additional info: " + _currentWord.additional_information);
        }
        else
        {
            print("Current additional info is null");
        }

        // A null or empty value blanks the text, so leftover info from the previous word is never
        // shown.
        if (_currentWord.additional_information != null &&
            !string.IsNullOrEmpty(_currentWord.additional_information))
            _additionalInfoText.text = _currentWord.additional_information;
        else _additionalInfoText.text = string.Empty;
    }

    private void SearchForPhrases()
    {
        // The same list instance is cleared and refilled for each word rather than replaced.
        _currentPhrases.Clear();

        var phrases = DatabaseManager.Instance.GetPhrasesFromWord(_currentWord);
        if (phrases != null && phrases.Count > 0)
        {
            Debug.Log($"Word ({_currentWord.name}) has {phrases.Count} phrases");

            foreach (var phrase in phrases)
            {
                _currentPhrases.Add(phrase);
            }

            // The phrases button is only visible when the current word has at least one phrase.
            _openPhrasesPanelButton.gameObject.SetActive(true);
        }
        else
        {
            Debug.Log("No phrases found for word: " + _currentWord.name);
            _openPhrasesPanelButton.gameObject.SetActive(false);
        }
    }

    public void OpenPhrasesPanel()
    {
        if (_currentPhrases.Count > 0)
        {
            // Passes the field itself, which the next SetWord clears and refills.
            _phrasesController.SetPhrases(_currentPhrases);
        }
        else
        {
            Debug.LogWarning("No phrases available to display");
        }
    }

    /// <summary>
    /// The two panels are toggled as opposites, and listeners of ModeChange receive the new mode
    /// after the panels have switched.
    /// </summary>
    public void SetPresentationMode(bool isPresentationMode)
    {
        _isPresentationModeOn = isPresentationMode;
        _presentingWordsPanel.SetActive(_isPresentationModeOn);
        _completeTheWordPanel.SetActive(!_isPresentationModeOn);
        ModeChange?.Invoke(_isPresentationModeOn);
    }

    /// <summary>
    /// While locked, LetterWasPressed ignores every key press regardless of mode.
    /// </summary>
    public void SetKeyboardLockedActive(bool isActive)
    {
        _isKeyboardLocked = isActive;
    }

    public void SetRandomWord()
    {
        WordData randomWord = DatabaseManager.Instance.GetRandomWord();

        if (randomWord != null)
        {
            SetWord(randomWord);
        }
        else
        {
            Debug.LogWarning("No words available in the database");

            if (_warningRoutine != null)
            {
                StopCoroutine(_warningRoutine);
            }

            // This path uses the message without a letter suffix, because no letter was involved.
            _warningRoutine = StartCoroutine(NoWordsFoundMessageRoutine());
        }
    }

    public void OpenFilterPanel()
    {
        _filterControllerPanel.gameObject.SetActive(true);
        // Turning presentation mode off here keeps letter presses from changing the word behind
        // the open filter panel.
        _isPresentationModeOn = false;
    }

    public void CloseFilterPanel()
    {
        _filterControllerPanel.gameObject.SetActive(false);
        // Restores the flag from the panel state rather than to true, so the mode stays off if the
        // complete-the-word panel is the one showing.
        _isPresentationModeOn = _presentingWordsPanel.activeSelf;
    }

    private void OnDisable()
    {
        _warningMessageObject.SetActive(false);
        // This stops the warning timers and any pending deselect cleanup together; the warning
        // object is hidden first because its routine can no longer do it.
        StopAllCoroutines();
        _isPresentationModeOn = false;
    }
}
