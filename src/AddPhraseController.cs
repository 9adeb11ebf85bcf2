/*
 * Runs a panel for creating a phrase from a typed name, one signs video and a list of associated
 * words, then stores it through DatabaseManager. LoadDictionaryItems fills a letter dropdown once
 * the database is ready. A dropdown change or a key from LetterInputManager chooses the letter
 * whose unfiltered words fill the words-to-associate list. Row selections set _currentWordToAdd
 * and _currentWordToRemove, which AddWordToAssociate and RemoveWordToAssociate act on, and Update
 * enables the buttons every frame. AddPhrase copies the video into the local phrase assets folder,
 * inserts the phrase, links each word, and CloseWindow raises OnAddPhraseControllerClosing,
 * deletes the cached preview video and destroys the panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Controls the AddPhrase UI and handles adding new phrases with associated words and videos.
/// </summary>
public class AddPhraseController : MonoBehaviour
{
    [SerializeField] private TMP_InputField _nameInputField;

    /// <summary>
    /// Plays the picked video from its path as a preview before anything is copied.
    /// </summary>
    [SerializeField] private DynamicVideoDisplay _signsVideoDisplayPreview;
    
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
    
    [SerializeField] private Button _addPhraseButton;
    
    
    /// <summary>
    /// Current selections in the two lists; a removal clears _currentWordToRemove, while
    /// _currentWordToAdd keeps its last value.
    /// </summary>
    private WordData _currentWordToRemove;
    private WordData _currentWordToAdd;
    
    private string _phraseName;
    /// <summary>
    /// Path of the picked video; adding stays blocked while it is null or empty.
    /// </summary>
    private string _signsVideoPath;
    
    private Dictionary<string, DictionaryItem> _dictionaryItems;
    
    /// <summary>
    /// Invoked with true and the stored phrase after a successful add, or with false and null when
    /// closed without adding.
    /// </summary>
    public event Action<bool, PhraseData> OnAddPhraseControllerClosing;
    
    
    
    private void Start()
    {
        _nameInputField.onValueChanged.AddListener(OnNameInputFieldChanged);
        
        // If the database is not ready yet, loading waits for OnDatabaseReady, and the handler
        // unsubscribes itself on its first run.
        if (DatabaseManager.Instance.IsDatabaseLoaded)
        {
            LoadDictionaryItems();
        }
        else
        {
            DatabaseManager.Instance.OnDatabaseReady += LoadDictionaryItems;
        }
        
      
        if (LetterInputManager.Instance != null)
        {             
            LetterInputManager.Instance.OnLetterPressed += LetterWasPressed;
        }
    }
    
    private void OnNameInputFieldChanged(string name)
    {
        _phraseName = name;
    }
    
    private void LoadDictionaryItems()
    {
        // Removes the subscription whether this call came from the event or from Start.
        DatabaseManager.Instance.OnDatabaseReady -= LoadDictionaryItems;
        
        _dictionaryItems = DatabaseManager.Instance.GetAllDictionaryItems();
        
        _lettersDropdown.ClearOptions();
        
        var options = new List<string>();
        
        // Only items with empty or null additional_information become letters, listed in upper
        // case.
        foreach (var kvpDicItem in _dictionaryItems)
        {
            if (string.IsNullOrEmpty(kvpDicItem.Value.additional_information))
            {
                options.Add(kvpDicItem.Value.name.ToUpper());
            }
        }
        
        _lettersDropdown.AddOptions(options);
        
        _lettersDropdown.onValueChanged.AddListener(DropdownValueHasChange);
        
        // Fills the word list for the initially selected letter.
        DropdownValueHasChange(_lettersDropdown.value);
    }
    
    private void LetterWasPressed(char letter)
    {
        if (!DatabaseManager.Instance.IsDatabaseLoaded)
        {
            return;
        }
        
        string letterString = letter.ToString().ToLower();
        
        // Accepts only keys that have a letter item. Setting value selects the matching option,
        // and an index change reaches DropdownValueHasChange through the listener.
        if (_dictionaryItems.ContainsKey(letterString) && string.IsNullOrEmpty(_dictionaryItems[letterString].additional_information))
        {
            _lettersDropdown.value = _lettersDropdown.options.FindIndex(option => option.text.ToLower() == letterString);
        }
    }
    
    private void DropdownValueHasChange(int index)
    {
        // Lowering the upper-case option text recovers the dictionary key, so "C" maps to "c".
        var selectedLetter = _dictionaryItems[_lettersDropdown.options[index].text.ToLower()];
        
        var words = DatabaseManager.Instance?.SearchUnfilteredWords(selectedLetter.name);
        
        SetWordsToAssociateUI(words);
    }
    
    /// <summary>
    /// Old rows lose their selection handler and are destroyed; new rows are made only for words
    /// not already associated.
    /// </summary>
    public void SetWordsToAssociateUI(List<WordData> words)
    {
        foreach (Transform child in _wordsToAssociateScrollViewContent)
        {
            var wordItemUI = child.GetComponent<WordItemUI>();
            
            if (wordItemUI != null)
            {
                wordItemUI.onWordSelected -= SelectWordToAssociate;
            }
            
            // Destroy takes effect at the end of the frame, so the child loop is not disturbed.
            Destroy(child.gameObject);
        }


        foreach (var w in words)
        {
            if (IsWordAssociated(w))
                continue;
            
            var uiInstance = Instantiate(_wordUIPrefab, _wordsToAssociateScrollViewContent);
            
            uiInstance.Setup(w, _wordsToAssociatedToggleGroup);
            
            uiInstance.onWordSelected += SelectWordToAssociate;
        }

    }
    
    private void SelectWordToAssociate(WordData word)
    {
        _currentWordToAdd = word;
    }
    
    /// <summary>
    /// Warns and returns when nothing is selected or the word's id is already present; otherwise it
    /// records the word and adds a row wired for removal.
    /// </summary>
    public void AddWordToAssociate()
    {
        if (_currentWordToAdd == null)
        {
            Debug.LogWarning("No word selected to associate.");
            return;
        }
        
        if (IsWordAssociated(_currentWordToAdd))
        {
            Debug.LogWarning("Word already associated.");
            return;
        }
        
        _associatedWords.Add(_currentWordToAdd);
        
        var uiInstance = Instantiate(_wordUIPrefab, _associatedWordsScrollViewContent);
        
        uiInstance.Setup(_currentWordToAdd, _associatedWordsToggleGroup);
        
        uiInstance.onWordSelected += SelectWordToRemove;
    }
    
    private void SelectWordToRemove(WordData word)
    {
        _currentWordToRemove = word;
    }
    
    /// <summary>
    /// After removing from the list, only the first row holding that exact WordData object is
    /// destroyed; the selection is then cleared.
    /// </summary>
    public void RemoveWordToAssociate()
    {
        if (_currentWordToRemove == null)
        {
            Debug.LogWarning("No word selected to remove.");
            return;
        }
        
        if (!IsWordAssociated(_currentWordToRemove))
        {
            Debug.LogWarning("Word not associated.");
            return;
        }
        
        _associatedWords.Remove(_currentWordToRemove);
        
        foreach (Transform child in _associatedWordsScrollViewContent)
        {
            var wordItemUI = child.GetComponent<WordItemUI>();
            
            if (wordItemUI != null && wordItemUI.CurrentWord == _currentWordToRemove)
            {
                wordItemUI.onWordSelected -= SelectWordToRemove;
                
                Destroy(child.gameObject);
                
                break;
            }
        }
        
        _currentWordToRemove = null;
    }
    
    
    /// Uploads a signs video for the phrase.
    public void UploadSignsVideo()
    {
        // The browser filter passed is the hands-video kind.
        GameManager.Instance?.OpenFileBrowser(UploadSignsVideo_OnOpenFileSuccesful, FileToSearch.HandsVideo);
    }
    
    
    private void UploadSignsVideo_OnOpenFileSuccesful(string filePath)
    {             
        _signsVideoPath = filePath;
        Debug.Log("Selected mouth video: " + _signsVideoPath );
        // Previews the video from the original path.
        _signsVideoDisplayPreview.SetVideoByUrl(_signsVideoPath);
    }
    
    

    /// Adds a new phrase with the specified name, videos, and associated words.
    public void AddPhrase()
    {
        // The same three conditions that gate the add button in Update.
        if (string.IsNullOrEmpty(_phraseName) || string.IsNullOrEmpty(_signsVideoPath) || _associatedWords.Count == 0)
        {
            Debug.LogWarning("Cannot add phrase, missing required fields.");
            return;
            
        }
        
        
        // Timestamp down to milliseconds, used in the copied video's name so repeated adds under
        // one name get different names.
        var id = DateTime.Now.ToString("yyyyMMddHHmmssfff");
        
        var file = Helper.ToFileName(_phraseName.Replace(" ", "_"));
        
        
        var extension = Path.GetExtension(_signsVideoPath); // eg ".mp4"
        
        // For example, extension ".mp4" gives a name ending in "_video.mp4". Only this name is
        // stored on the phrase.
        var videoName = file + "_" + id + "_video" + extension;
        var newVideoPath = PackageManager.Instance.GetLocalPhraseAssetPath(videoName);
        
        // Copies into the local phrase assets folder; without overwrite, File.Copy throws if that
        // name already exists.
        File.Copy(_signsVideoPath, newVideoPath);
        
        // Unlike categories, the phrase name is stored exactly as typed.
        var newPhrase = new PhraseData
        {
            name = _phraseName,
            video = videoName,
            is_delete = 0,
            createdAt = DateTime.Now,
            updatedAt = DateTime.Now,
            additional_information = null,
            is_local = 1

        };
        
        print($"Adding new phrase: {newPhrase.name} with video: {newPhrase.video}, is_delete  = {newPhrase.is_delete}, is_local = {newPhrase.is_local}, createdAt {newPhrase.createdAt}");
        
        // The phrase returned by the database is the one linked to words and handed to listeners.
        var returnPhrase = DatabaseManager.Instance.AddNewPhrase(newPhrase);
        
        if(returnPhrase == null)
        {
            Debug.LogError("Error adding new phrase " + newPhrase.name);
            return;
        }
            
        // A returned phrase with an empty name stops the add before any word is linked.
        if (string.IsNullOrEmpty(returnPhrase.name))
        {
             Debug.LogError("Database had a problem retrieving the new added phrase");
             return;

        }
        
        foreach (var word in _associatedWords)
        {
            DatabaseManager.Instance.AssociateWordToPhrase(word, returnPhrase);
        }
        
        CloseWindow(true, returnPhrase);
    }
    
    
    public void CloseButtonPressed()
    {
        CloseWindow(false, null);
    }   
    
    
    private void CloseWindow(bool phraseWasAdded ,PhraseData newPhrase)
    {
        // Listeners are called first, then the preview copy in the temporary cache is removed if
        // present, whether or not a phrase was added.
        OnAddPhraseControllerClosing?.Invoke(phraseWasAdded, newPhrase);
        
        string videoPath = Path.Combine(Application.temporaryCachePath, "preview_phrase_video.mp4");
        
        if (File.Exists(videoPath))
        {
            File.Delete(videoPath);
        }
        
        Destroy(gameObject);
    }
    
    /// <summary>
    /// Words chosen for the phrase. It is set at declaration, so the lists and Update can use it
    /// from the first frame.
    /// </summary>
    private List<WordData> _associatedWords = new List<WordData>();
    
    private void Update()
    {
        // Re-evaluated every frame, so filling the last missing field enables the add button at
        // once.
        _addPhraseButton.interactable = !string.IsNullOrEmpty(_phraseName) && !string.IsNullOrEmpty(_signsVideoPath) && _associatedWords.Count > 0;
        
        _addWordButton.gameObject.SetActive(_currentWordToAdd != null);
        
        _removeWordButton.gameObject.SetActive(_currentWordToRemove != null);
    }
    
    private bool IsWordAssociated(WordData word)
    {
        if (word == null)
            return false;
        
        // Membership is by id, not by reference.
        return _associatedWords.Any(w => w.id == word.id);
    }

    private void OnDestroy()
    {
        // The panel destroys itself when it closes, so its letter and database handlers go with it.
        if (LetterInputManager.Instance != null)
        {
            LetterInputManager.Instance.OnLetterPressed -= LetterWasPressed;
        }
        if (DatabaseManager.Instance != null)
        {
            DatabaseManager.Instance.OnDatabaseReady -= LoadDictionaryItems;
        }
    }
}
