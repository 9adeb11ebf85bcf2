/*
 * A Unity page for editing phrases: the user picks a phrase from a dropdown, renames or deletes
 * it, uploads a hands video for it, and links or unlinks words chosen from a list filtered by
 * starting letter. All data is read from and written to DatabaseManager, either in Start or once
 * its OnDatabaseReady event fires. Phrase selection flows from the phrases dropdown into
 * OnPhraseSelected, which loads the video and the associated words. Word item clicks fill the
 * pending add/remove fields, and Update shows the Add and Remove buttons from those fields each
 * frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Expects every serialized reference to be assigned and a Canvas among its parents; the handlers
/// use these fields without null checks.
/// </summary>
public class EditPhrasePageManager : MonoBehaviour
{
    [SerializeField] private TMP_Dropdown _phrasesDropdown;
    [SerializeField] private TMP_InputField _phraseNameInputField;
    [Space]
    [SerializeField] private AddPhraseController _addPhraseControllerPrefab;
    [Space]
    [Header("Edit Phrase Name")]
    [SerializeField] private Button _editPhraseNameButton;
    [SerializeField] private Button _editPhraseNameConfirmButton;
    [SerializeField] private Button _editPhraseNameCancelButton;
    [Space]
    [Header("Delete Phrase")]
    [SerializeField] private GameObject _deletePhrasePanel;
    [SerializeField] private Button _deletePhraseButton;
    [Space]
    [SerializeField] private DynamicVideoDisplay _phraseVideoDisplay;
    [Space]
    [Header("Associated Words")]
    [SerializeField] private WordItemUI _wordUIPrefab;
    [SerializeField] private ScrollRect _associatedWordsScrollView;
    [SerializeField] private Transform _associatedWordsScrollViewContent;
    [SerializeField] private ToggleGroup _associatedWordsToggleGroup;
    [Space]
    [Header("Words To Associate")]
    [SerializeField] private TMP_Dropdown _lettersDropdown;
    [SerializeField] private ScrollRect _wordsToAssociateScrollView;
    [SerializeField] private Transform _wordsToAssociateScrollViewContent;
    [SerializeField] private ToggleGroup _wordsToAssociatedToggleGroup;
    [Space]
    [SerializeField] private Button _addWordButton;
    [SerializeField] private Button _removeWordButton;
    [Space]
    [Header("Feedback Message")]
    [SerializeField] private GameObject _feedbackImage;
    [SerializeField] private TextMeshProUGUI _feedbackText;

    /// <summary>
    /// Built in the same order as the phrases dropdown options, so a dropdown index is also an
    /// index into this list.
    /// </summary>
    List<PhraseData> _phrasesItems = new List<PhraseData>();
    /// <summary>
    /// Stays null until LoadDictionaryItems runs; the letter handlers look entries up by lowercased
    /// letter text.
    /// </summary>
    Dictionary<string, DictionaryItem> _dictionaryItems;
    /// <summary>
    /// Null when no phrase is selected, for example after a delete that leaves no phrases; Update
    /// then hides the word buttons.
    /// </summary>
    PhraseData _currentPhrase;
    Coroutine _msgCoroutine;

    /// <summary>
    /// Cache of the last list loaded for the current phrase; IsWordAssociated checks against it
    /// instead of querying the database.
    /// </summary>
    List<WordData> _associatedWords = new List<WordData>();
    /// <summary>
    /// Set by clicks on items in the associated list; Update shows the Remove button only while
    /// this is non-null.
    /// </summary>
    WordData _currentWordToRemove;
    /// <summary>
    /// Set by clicks on items in the words-to-associate list; Update shows the Add button only
    /// while this is non-null.
    /// </summary>
    WordData _currentWordToAdd;
    Transform _canvasTransform;
    /// <summary>
    /// Localization keys passed to GetLocalizedText for the feedback banner.
    /// </summary>
    string _phraseAddedMsgKey = "phrase_added";
    string _handsVideoLoadedKey = "hand_video_loaded";
    AddPhraseController _currentAddPhraseController;

    void Awake()
    {
        // The add-phrase panel is instantiated under this Canvas transform rather than inside this
        // page.
        _canvasTransform = GetComponentInParent<Canvas>().GetComponent<Transform>();
    }

    void Start()
    {
        if (DatabaseManager.Instance == null)
        {
            Debug.LogError("DatabaseManager Instance is null");
            return;
        }

        // If the database is already loaded the lists are filled now; otherwise each loader runs
        // on OnDatabaseReady and unsubscribes itself there.
        if (DatabaseManager.Instance.IsDatabaseLoaded)
        {
            LoadPhrasesItems();
            LoadDictionaryItems();
        }
        else
        {
            DatabaseManager.Instance.OnDatabaseReady += LoadPhrasesItems;
            DatabaseManager.Instance.OnDatabaseReady += LoadDictionaryItems;
        }

        if (LetterInputManager.Instance != null)
        {
            LetterInputManager.Instance.OnLetterPressed += LetterWasPressed;
        }

        // LoadPhrasesItems calls OnPhraseSelected itself for the first selection, so this listener
        // only covers later user changes.
        _phrasesDropdown.onValueChanged.AddListener(OnPhraseSelected);
    }

    void OnPhraseSelected(int index)
    {
        if (_phrasesItems == null || _phrasesItems.Count == 0)
        {
            Debug.LogWarning("Phrases items list is empty or not initialized.");
            return;
        }

        // Guards against a dropdown value that no longer matches the list, such as after the list
        // was reloaded shorter.
        if (index < 0 || index >= _phrasesItems.Count)
        {
            Debug.LogWarning("Selected index is out of range for phrases items.");
            return;
        }

        _currentPhrase = _phrasesItems[index];
        // Resets the name field to the new phrase's name and leaves any rename in progress.
        CancelEditPhraseName();

        if (!String.IsNullOrEmpty(_currentPhrase.video))
        {
            // is_local 0 resolves the file through the package asset path; any other value
            // resolves it through the local phrases path.
            string videoPath = _currentPhrase.is_local == 0
                ? PackageManager.Instance.GetPhraseAssetPath(_currentPhrase.video)
                : PackageManager.Instance.GetLocalPhraseAssetPath(_currentPhrase.video);

            _phraseVideoDisplay.SetVideoByUrl(videoPath);
        }
        else
        {
            // A phrase without a video must not keep showing the previous phrase's video.
            _phraseVideoDisplay.StopVideo();
        }

        LoadAssociatedWords();
    }

    void LoadAssociatedWords()
    {
        // Sorted case-insensitively by normalized name, so "apple" comes before "Bear".
        List<WordData> associatedWords = DatabaseManager.Instance.GetWordsFromPhrase(_currentPhrase)
            .OrderBy(x => x.normalized_name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        _associatedWords.Clear();
        _associatedWords.AddRange(associatedWords);

        //Delete previous words
        foreach (Transform word in _associatedWordsScrollViewContent)
        {
            WordItemUI wordItemUI = word.GetComponent<WordItemUI>();
            if (wordItemUI != null)
            {
                // Destroy only takes effect at the end of the frame, so the handler is removed
                // first to stop clicks reaching a discarded item.
                wordItemUI.onWordSelected -= SelectAssociatedWord;
            }

            Destroy(word.gameObject);
        }

        //Populate list
        foreach (WordData word in associatedWords)
        {
            WordItemUI wordItemUI = Instantiate(_wordUIPrefab, _associatedWordsScrollViewContent);
            wordItemUI.Setup(word, _associatedWordsToggleGroup);
            wordItemUI.onWordSelected += SelectAssociatedWord;
        }

        // A vertical scrollbar value of 1 is the top, so the rebuilt list starts scrolled up.
        _associatedWordsScrollView.verticalScrollbar.value = 1;
    }

    void LetterWasPressed(char letter)
    {
        //In case a letter is pressed instead of using the dropdown
        if (!DatabaseManager.Instance.IsDatabaseLoaded) return;
        // Lowercased so 'A' and 'a' both match the dictionary key "a".
        string letterString = letter.ToString().ToLower();

        // Only single-letter entries, those without additional information, have a matching option
        // in the letters dropdown.
        if (_dictionaryItems.ContainsKey(letterString)
            && String.IsNullOrEmpty(_dictionaryItems[letterString].additional_information))
        {
            // Setting the value fires onValueChanged when it changes, which runs
            // DropdownValueHasChange and rebuilds the word list for that letter.
            _lettersDropdown.value = _lettersDropdown.options.FindIndex(option => option.text.ToLower() == letterString);
        }
    }

    void SelectAssociatedWord(WordData word)
    {
        if (word == null)
        {
            Debug.LogError("Selected word is null");
            return;
        }

        // Only stored here; the removal happens when RemoveWordFromPhrase is called.
        _currentWordToRemove = word;
    }

    void LoadPhrasesItems()
    {
        //Unsuscribe from the event after loading the phrases items
        DatabaseManager.Instance.OnDatabaseReady -= LoadPhrasesItems;

        _phrasesItems.Clear();
        _phrasesItems = DatabaseManager.Instance.GetAllPhrases();
        _phrasesDropdown.ClearOptions();

        List<string> phrasesNames = new List<string>();
        foreach (PhraseData phrase in _phrasesItems)
        {
            phrasesNames.Add(phrase.name);
        }
        _phrasesDropdown.AddOptions(phrasesNames);
        // ClearOptions reset the value to 0 without raising onValueChanged, so the selection is
        // applied directly; with no phrases, OnPhraseSelected just logs and returns.
        OnPhraseSelected(_phrasesDropdown.value);
    }

    void LoadDictionaryItems()
    {
        //Unsuscribe from the event after loading the dictionary items
        DatabaseManager.Instance.OnDatabaseReady -= LoadDictionaryItems;

        _dictionaryItems = DatabaseManager.Instance.GetAllDictionaryItems();
        _lettersDropdown.ClearOptions();

        List<string> alphabet = new List<string>();
        foreach (var item in _dictionaryItems)
        {
            //Only add single letter words
            if (string.IsNullOrEmpty(item.Value.additional_information))
            {
                // Uppercased for display; DropdownValueHasChange lowercases the option text back
                // to find the dictionary entry.
                alphabet.Add(item.Value.name.ToUpper());
            }
        }

        _lettersDropdown.AddOptions(alphabet);
        // Added once, since this method unsubscribes from OnDatabaseReady and runs only from Start
        // or that event.
        _lettersDropdown.onValueChanged.AddListener(DropdownValueHasChange);
        // Fills the word list for the initially shown letter, as no change event fires for it.
        DropdownValueHasChange(_lettersDropdown.value);
    }

    void DropdownValueHasChange(int index)
    {
        // The option text lowercased must be a key of _dictionaryItems; that entry's name is the
        // search term for words.
        List<WordData> wordsWithStartingLetter = DatabaseManager.Instance?.SearchUnfilteredWords(_dictionaryItems[_lettersDropdown.options[index].text.ToLower()].name);
        UpdateWordToAssociateList(wordsWithStartingLetter);
    }

    /// <summary>
    /// Rebuilds the right-hand list the same way LoadAssociatedWords rebuilds the associated list,
    /// but wired to SelectWordToAssociate.
    /// </summary>
    public void UpdateWordToAssociateList(List<WordData> words)
    {
        //Delete previous words
        foreach (Transform word in _wordsToAssociateScrollViewContent)
        {
            WordItemUI wordItemUI = word.GetComponent<WordItemUI>();
            if (wordItemUI != null)
            {
                wordItemUI.onWordSelected -= SelectWordToAssociate;
            }

            Destroy(word.gameObject);
        }

        //Populate list
        foreach (WordData word in words)
        {
            WordItemUI wordItemUI = Instantiate(_wordUIPrefab, _wordsToAssociateScrollViewContent);
            wordItemUI.Setup(word, _wordsToAssociatedToggleGroup);
            wordItemUI.onWordSelected += SelectWordToAssociate;
        }

        _wordsToAssociateScrollView.verticalScrollbar.value = 1;
    }

    void SelectWordToAssociate(WordData word)
    {
        _currentWordToAdd = word;
    }

    public void EditPhraseButtonPress()
    {
        // Without a selected phrase there is no name to edit, so the edit buttons stay as they
        // are.
        if (_currentPhrase == null) return;

        _editPhraseNameButton.gameObject.SetActive(false);
        _editPhraseNameConfirmButton.gameObject.SetActive(true);
        _editPhraseNameCancelButton.gameObject.SetActive(true);
        _deletePhraseButton.gameObject.SetActive(false);

        _phraseNameInputField.interactable = true;

        // Focuses the input field so the user can type immediately.
        EventSystem.current.SetSelectedGameObject(_phraseNameInputField.gameObject);
    }

    public void CancelEditPhraseName()
    {
        // Restores the stored name, discarding whatever was typed in the field.
        if (_currentPhrase != null)
        {
            _phraseNameInputField.text = _currentPhrase.name;
        }

        _editPhraseNameButton.gameObject.SetActive(true);
        _editPhraseNameConfirmButton.gameObject.SetActive(false);
        _editPhraseNameCancelButton.gameObject.SetActive(false);
        _deletePhraseButton.gameObject.SetActive(true);

        _phraseNameInputField.interactable = false;
    }

    public void ConfirmEditPhraseName()
    {
        // An empty field leaves the edit mode active and changes nothing.
        if (String.IsNullOrEmpty(_phraseNameInputField.text)) return;

        string newName = _phraseNameInputField.text.ToLower().TrimStart();

        // The comparison ignores case and leading spaces: renaming "Hello" to " hello" counts as
        // unchanged and just cancels the edit.
        if (_currentPhrase.name.ToLower() == newName)
        {
            CancelEditPhraseName();
            return;
        }

        print("Word eddited from " + _currentPhrase.name + " to " + _phraseNameInputField.text);

        // The stored name is the text as typed, not the lowercased, trimmed value used for the
        // comparison.
        _currentPhrase.name = _phraseNameInputField.text;
        DatabaseManager.Instance.UpdatePhrase(_currentPhrase);

        _editPhraseNameButton.gameObject.SetActive(true);
        _editPhraseNameConfirmButton.gameObject.SetActive(false);
        _editPhraseNameCancelButton.gameObject.SetActive(false);
        _deletePhraseButton.gameObject.SetActive(true);

        _phraseNameInputField.interactable = false;

        RefreshPhrases();
    }

    void RefreshPhrases()
    {
        // The id is captured before reloading because the renamed phrase may sort to a different
        // position in the new list.
        int currentSelectedPhraseId = _phrasesItems[_phrasesDropdown.value].id;
        _phrasesItems.Clear();
        _phrasesItems = DatabaseManager.Instance.GetAllPhrases();
        _phrasesDropdown.ClearOptions();

        List<string> phrasesNames = new List<string>();
        foreach (PhraseData phrase in _phrasesItems)
        {
            phrasesNames.Add(phrase.name);
        }

        _phrasesDropdown.AddOptions(phrasesNames);

        // The new index is found by id, so the same phrase stays selected even if its position
        // moved.
        int selectedPhraseIndex = _phrasesItems.FindIndex(x => x.id == currentSelectedPhraseId);

        if (selectedPhraseIndex < 0)
        {
            Debug.LogWarning("Phrase not found after editing name, this should not happen.");
            selectedPhraseIndex = 0;
        }

        // After ClearOptions the value is 0, so this raises onValueChanged and reruns
        // OnPhraseSelected only when the index is not 0.
        _phrasesDropdown.value = selectedPhraseIndex;
    }

    public void UploadSignsVideo()
    {
        if (_currentPhrase == null)
        {
            Debug.LogWarning("Current phrase is null, cannot upload video.");
            return;
        }

        // The file browser calls back with the chosen path only on success; nothing happens if
        // GameManager has no instance.
        GameManager.Instance?.OpenFileBrowser(UploadSignsVideo_OnOpenFileSuccesful, FileToSearch.HandsVideo);
    }

    void UploadSignsVideo_OnOpenFileSuccesful(string filePath)
    {
        // Define the destination path where you want to save the file
        string timestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
        string fileExtension = Path.GetExtension(filePath);
        // For a phrase named "hello" and a .mp4 file this gives "<ToFileName result>_<17-digit
        // timestamp>_video.mp4"; the millisecond timestamp keeps repeated uploads for the same
        // phrase from colliding.
        string newFileName = Helper.ToFileName(_currentPhrase.name) + "_" + timestamp + "_video" + fileExtension;
        string destinationPath = Path.Combine(PackageManager.Instance.GetLocalPhrasesPath(), newFileName);

        // File.Copy without the overwrite flag throws if the destination already exists, which
        // stops the remaining steps.
        File.Copy(filePath, destinationPath);

        // Only the file name is stored in the phrase; the display gets the full destination path.
        _currentPhrase.video = newFileName;
        _phraseVideoDisplay.SetVideoByUrl(destinationPath);
        DatabaseManager.Instance.UpdatePhrase(_currentPhrase);

        // A running banner is stopped first so its 3-second timer cannot hide the new message
        // early.
        if (_msgCoroutine != null)
        {
            StopCoroutine(_msgCoroutine);
        }
        _msgCoroutine = StartCoroutine(FeedbackMessageRoutine(DatabaseManager.Instance.GetLocalizedText(_handsVideoLoadedKey)));
    }

    public void AddWordToPhrase()
    {
        if (_currentWordToAdd == null || _currentPhrase == null)
        {
            Debug.LogWarning("No word selected to add or current phrase is null.");
            return;
        }

        // Duplicates are rejected using the cached list, matched by id.
        if (IsWordAssociated(_currentWordToAdd))
        {
            Debug.LogWarning("Word is already associated with the phrase.");
            return;
        }

        DatabaseManager.Instance.AssociateWordToPhrase(_currentWordToAdd, _currentPhrase);

        // Reloads from the database so the new word appears in sorted position and the cache used
        // by IsWordAssociated is updated.
        LoadAssociatedWords();
    }

    public void RemoveWordFromPhrase()
    {
        if (_currentWordToRemove == null || _currentPhrase == null)
        {
            Debug.LogWarning("No word selected to remove or current phrase is null.");
            return;
        }
        if (!IsWordAssociated(_currentWordToRemove))
        {
            Debug.LogWarning("Word is not associated with the phrase.");
            return;
        }

        DatabaseManager.Instance.RemoveWordFromPhrase(_currentWordToRemove, _currentPhrase);
        // Cleared so Update hides the Remove button until another associated word is selected.
        _currentWordToRemove = null;

        LoadAssociatedWords();
    }

    public void OpenAddPhraseController()
    {
        CancelEditPhraseName();

        // The new panel takes its own instance each time; the handler subscribed next is removed
        // when the panel reports closing.
        _currentAddPhraseController = Instantiate(_addPhraseControllerPrefab, _canvasTransform);
        _currentAddPhraseController.OnAddPhraseControllerClosing += AddPhrasePanelHasClose;
    }

    void AddPhrasePanelHasClose(bool phraseWasAdded, PhraseData newPhrase)
    {
        // Unsubscribes from the controller that is closing, which is the last one opened.
        _currentAddPhraseController.OnAddPhraseControllerClosing -= AddPhrasePanelHasClose;

        if (phraseWasAdded)
        {
            if (_msgCoroutine != null)
            {
                StopCoroutine(_msgCoroutine);
            }
            _msgCoroutine = StartCoroutine(FeedbackMessageRoutine(DatabaseManager.Instance.GetLocalizedText(_phraseAddedMsgKey)));

            _phrasesItems.Clear();
            _phrasesItems = DatabaseManager.Instance.GetAllPhrases();
            _phrasesDropdown.ClearOptions();

            List<string> phrasesNames = new List<string>();
            foreach (PhraseData phrase in _phrasesItems)
            {
                phrasesNames.Add(phrase.name);
            }
            _phrasesDropdown.AddOptions(phrasesNames);

            //Automatically Picks the last phrase added
            int selectedPhraseIndex = _phrasesItems.FindIndex(x => x.id == newPhrase.id);

            // The new phrase is looked up by the id the panel returned; if it is missing, the
            // first phrase is selected instead.
            if (selectedPhraseIndex < 0)
            {
                Debug.LogError("Phrase not found after editing name, this should not happen.");
                selectedPhraseIndex = 0;
            }

            _phrasesDropdown.value = selectedPhraseIndex;

            // ClearOptions left the value at 0 without an event, so selecting index 0, such as the
            // only phrase or one that sorts first, does not call OnPhraseSelected; it is called here.
            if (selectedPhraseIndex == 0)
            {
                OnPhraseSelected(0);
            }
        }
    }


    IEnumerator FeedbackMessageRoutine(string message)
    {
        _feedbackText.text = message;
        _feedbackImage.SetActive(true);
        // The banner stays visible for 3 seconds of scaled game time.
        yield return new WaitForSeconds(3);
        _feedbackImage.SetActive(false);
    }

    public void OpenCloseDeletePhraseConfirmationPanel(bool isActive)
    {
        // With no phrase the panel is always closed, regardless of isActive.
        if (_currentPhrase == null)
        {
            Debug.LogWarning("No phrase selected to delete");
            _deletePhrasePanel.SetActive(false);
            return;
        }

        _deletePhrasePanel.SetActive(isActive);
    }

    public void DeleteCurrenPhraseConfirm()
    {
        // Everything after this assumes a phrase is selected; the confirmation panel can only be
        // opened while one is.
        DatabaseManager.Instance.RemovePhrase(_currentPhrase);

        _currentPhrase = null;
        _phraseVideoDisplay.StopVideo();
        _phraseNameInputField.text = string.Empty;

        //Delete phrase words
        foreach (Transform word in _associatedWordsScrollViewContent)
        {
            WordItemUI wordItemUI = word.GetComponent<WordItemUI>();
            if (wordItemUI != null)
            {
                wordItemUI.onWordSelected -= SelectAssociatedWord;
            }

            Destroy(word.gameObject);
        }

        // Reloads the dropdown and, through OnPhraseSelected, selects the first remaining phrase
        // if any, which sets _currentPhrase again.
        LoadPhrasesItems();
        // Passing false closes the panel in both branches of that method, whether or not a phrase
        // remains.
        OpenCloseDeletePhraseConfirmationPanel(false);
    }

    void Update()
    {
        // Without a phrase both word buttons are hidden even if a word is still selected.
        if (_currentPhrase == null)
        {
            _addWordButton.gameObject.SetActive(false);
            _removeWordButton.gameObject.SetActive(false);
            return;
        }


        // Button visibility follows the pending selections every frame instead of being updated by
        // each handler.
        _addWordButton.gameObject.SetActive(_currentWordToAdd != null);
        _removeWordButton.gameObject.SetActive(_currentWordToRemove != null);
    }

    void OnDisable()
    {
        // The banner is hidden here because the routine that would hide it after 3 seconds is
        // stopped next.
        _feedbackImage.SetActive(false);

        if (_msgCoroutine != null)
        {
            StopCoroutine(_msgCoroutine);
        }
    }

    bool IsWordAssociated(WordData word)
    {
        if (word == null) return false;
        // Words are matched by id, not by reference, since the list holds fresh objects from the
        // last database load.
        return _associatedWords.Any(w => w.id == word.id);
    }

    void OnDestroy()
    {
        // The letter input and database singletons outlive this page, so their handlers are
        // removed too.
        _phrasesDropdown.onValueChanged.RemoveListener(OnPhraseSelected);
        if (LetterInputManager.Instance != null)
        {
            LetterInputManager.Instance.OnLetterPressed -= LetterWasPressed;
        }
        if (DatabaseManager.Instance != null)
        {
            DatabaseManager.Instance.OnDatabaseReady -= LoadPhrasesItems;
            DatabaseManager.Instance.OnDatabaseReady -= LoadDictionaryItems;
        }
    }
}
