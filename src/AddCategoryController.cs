/*
 * Runs a panel where the user names a new category, picks an image and builds a list of words to
 * associate with it, then stores the category and its word links through DatabaseManager. Once the
 * database is ready, LoadDictionaryItems fills a letter dropdown from dictionary items. Picking a
 * letter in the dropdown, or pressing a key through LetterInputManager, fills the
 * words-to-associate list with that letter's unfiltered words, leaving out words already in
 * _associatedWords. Selecting a row in either list sets _currentWordToAdd or _currentWordToRemove,
 * which the add and remove actions then use. AddCategory copies the image, inserts the category,
 * links each word, then raises OnAddCategoryControllerClosing and destroys the panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Controls the AddCategory UI and handles adding new categories with associated words.
/// </summary>
public class AddCategoryController : MonoBehaviour
{
    [SerializeField] private TMP_InputField _nameInputField;
    
    [SerializeField] private Image _imagePreview;
    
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
    
    [SerializeField] private Button _addCategoryButton;
    
    
    /// <summary>
    /// Word last selected in the associated list and in the words-to-associate list, set by each
    /// row's onWordSelected handler; Update shows the remove and add buttons only while the
    /// matching field is non-null.
    /// </summary>
    private WordData _currentWordToRemove;
    private WordData _currentWordToAdd;
    
    /// <summary>
    /// Mirrors the name input on every edit, so Update and AddCategory read this field instead of
    /// the input.
    /// </summary>
    private string _categoryName;
    /// <summary>
    /// Full path of the picked image; it stays null until a file is chosen, which keeps the
    /// add-category button disabled.
    /// </summary>
    private string _imagePath;
    
    /// <summary>
    /// Dictionary items looked up by the lowercased dropdown text and by the lowercased pressed
    /// letter; it stays null until LoadDictionaryItems runs.
    /// </summary>
    private Dictionary<string, DictionaryItem> _dictionaryItems;
    
    /// <summary>
    /// Raised once from CloseWindow, with true and the stored category after a successful add, or
    /// with false and null when the panel is closed.
    /// </summary>
    public event Action<bool, CategoryItem> OnAddCategoryControllerClosing;
    
    private void Start()
    {
        _nameInputField.onValueChanged.AddListener(OnNameInputFieldChanged);
        
        // Loads at once if the database is ready; otherwise waits for OnDatabaseReady, and
        // LoadDictionaryItems removes its own subscription when it runs.
        if (DatabaseManager.Instance.IsDatabaseLoaded)
        {
            LoadDictionaryItems();
        }
        else
        {
            DatabaseManager.Instance.OnDatabaseReady += LoadDictionaryItems;
        }
        
      
        // Keyboard letters are optional, because LetterInputManager may have no instance;
        // OnDestroy removes this handler.
        if (LetterInputManager.Instance != null)
        {             
            LetterInputManager.Instance.OnLetterPressed += LetterWasPressed;
        }
    }
    
    private void OnNameInputFieldChanged(string name)
    {
        _categoryName = name;
    }
    
    private void LoadDictionaryItems()
    {
        // Removing the handler here makes the method usable both directly and from the event;
        // removing a handler that was never added does nothing.
        DatabaseManager.Instance.OnDatabaseReady -= LoadDictionaryItems;
        
        _dictionaryItems = DatabaseManager.Instance.GetAllDictionaryItems();
        
        // The option list is rebuilt from scratch on each load.
        _lettersDropdown.ClearOptions();
        
        var options = new List<string>();
        
        // Only dictionary items with null or empty additional_information become letters; the
        // upper-case text is lowered again later to look the item up by key.
        foreach (var kvpDicItem in _dictionaryItems)
        {
            if (string.IsNullOrEmpty(kvpDicItem.Value.additional_information))
            {
                options.Add(kvpDicItem.Value.name.ToUpper());
            }
        }
        
        _lettersDropdown.AddOptions(options);
        
        _lettersDropdown.onValueChanged.AddListener(DropdownValueHasChange);
        
        // Called directly so the word list shows the currently selected letter's words without
        // waiting for the user to change the dropdown.
        DropdownValueHasChange(_lettersDropdown.value);
    }
    
    private void LetterWasPressed(char letter)
    {
        // Keys are ignored until the database reports it is loaded, since _dictionaryItems is only
        // filled once it is ready.
        if (!DatabaseManager.Instance.IsDatabaseLoaded)
        {
            return;
        }
        
        string letterString = letter.ToString().ToLower();
        
        // Only letters shown in the dropdown are accepted. For example, 'B' becomes "b", matches
        // the option "B", and selecting its index makes the dropdown's onValueChanged listener
        // refresh the word list if the index changed.
        if (_dictionaryItems.ContainsKey(letterString) && string.IsNullOrEmpty(_dictionaryItems[letterString].additional_information))
        {
            _lettersDropdown.value = _lettersDropdown.options.FindIndex(option => option.text.ToLower() == letterString);
        }
    }
    
    private void DropdownValueHasChange(int index)
    {
        // Maps the option back to its item by lowering the upper-case text, so "A" looks up key
        // "a", then searches words by that item's name.
        var selectedLetter = _dictionaryItems[_lettersDropdown.options[index].text.ToLower()];
        
        var words = DatabaseManager.Instance?.SearchUnfilteredWords(selectedLetter.name);
        
        SetWordsToAssociateUI(words);
    }
    
    /// <summary>
    /// Clears the words-to-associate list, then creates one row for each word not yet associated,
    /// wired to SelectWordToAssociate.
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
            
            // Unity defers Destroy to the end of the frame, so destroying children while looping
            // over them does not disturb the loop.
            Destroy(child.gameObject);
        }


        foreach (var w in words)
        {
            // Words already chosen are left out, matched by id through IsWordAssociated.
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
    /// The id check keeps a word from being added twice. The word's row stays in the
    /// words-to-associate list until that list is rebuilt. The new row in the associated list is
    /// wired to SelectWordToRemove.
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
    /// Takes the selected word out of _associatedWords, destroys the first associated row whose
    /// CurrentWord is that same object, then clears the selection so the remove button hides on the
    /// next Update.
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
        
    
    
    /// Uploads the image for the category.
    public void UploadImage()
    {
        // Opens the file browser filtered to images; nothing happens when GameManager.Instance is
        // null.
        GameManager.Instance?.OpenFileBrowser(UploadImage_OnOpenFileSuccesful, FileToSearch.Image);
    }
    
    private void UploadImage_OnOpenFileSuccesful(string filePath)
    {
        _imagePath = filePath;
                    
        Debug.Log("Selected image: " + _imagePath );
        
        var fileData = File.ReadAllBytes(_imagePath);
        
        // LoadImage replaces the starting 2x2 size with the decoded image's own size.
        var texture = new Texture2D(2, 2);


        texture.LoadImage(fileData);
        
        // The sprite covers the whole texture with a centered pivot.
        _imagePreview.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }
    
    
    
    /// Adds a new category with the specified name, image, and associated words.
    public void AddCategory()
    {
        // Repeats the checks Update uses for the button state.
        if (string.IsNullOrEmpty(_categoryName) || string.IsNullOrEmpty(_imagePath) || _associatedWords.Count == 0)
        {
            Debug.LogWarning("Cannot add phrase, missing required fields.");
            return;
            
        }
        
        
        // A 17-digit timestamp from year down to millisecond, so repeated adds under one name get
        // different file names unless they fall in the same millisecond.
        var id = DateTime.Now.ToString("yyyyMMddHHmmssfff");
        
        var file = Helper.ToFileName(_categoryName.Replace(" ", "_"));
        
        
        var extension = Path.GetExtension(_imagePath); // eg ".gif"
        
        // The extension keeps its leading dot, so ".png" gives a name ending in "_.png".
        var imageName = file + "_" + id + "_" + extension;
        var newImagePath = PackageManager.Instance.GetLocalCategoriesAssetsPath(imageName);
        
        // File.Copy without overwrite throws if the target exists. Only imageName, not the full
        // path, is stored on the category.
        File.Copy(_imagePath, newImagePath);
        

        // Capitalizes the first character, so "fruits" becomes "Fruits"; the file name above was
        // built before this change. _categoryName is known to be non-empty here.
        _categoryName = char.ToUpper(_categoryName[0]) + _categoryName.Substring(1);
        
        var newCategory = new CategoryItem
        {
            name = _categoryName,
            image = imageName,
            is_delete = 0,
            createdAt = DateTime.Now,
            updatedAt = DateTime.Now,
            additional_information = null,
            is_local = 1
        };
        
        // The returned category is used from here on, because the word links need the stored
        // record.
        var returnCategory = DatabaseManager.Instance.AddNewCategory(newCategory);
        
        if (returnCategory == null)
        {
            Debug.LogError("Some how the phrase that we pass to the DB was null");
            return;
        }
        
        // An empty name on the returned record is treated as a failed read-back, and the panel
        // stays open.
        if (string.IsNullOrEmpty(returnCategory.name))
        {
             Debug.LogError("Database had a problem retrieving the new added phrase");
             return;

        }
        
        // Each word is linked only after the category exists.
        foreach (var word in _associatedWords)
        {
            DatabaseManager.Instance.AssociateWordToCategory(word, returnCategory);
        }
        
        CloseWindow(true, returnCategory);
    }
    
    public void CloseButtonPressed()
    {
        CloseWindow(false, null);
    }   
    
    private void CloseWindow(bool categoryWasAdded ,CategoryItem newCategory)
    {
        // Listeners run before Destroy, and since Destroy is deferred the panel is still alive
        // during their callbacks.
        OnAddCategoryControllerClosing?.Invoke(categoryWasAdded, newCategory);
        Destroy(gameObject);
    }
    
   
    
    /// <summary>
    /// Words chosen for the new category. It is set at declaration, so it exists before Start and
    /// before any list is built.
    /// </summary>
    private List<WordData> _associatedWords = new List<WordData>();
    
    /// <summary>
    /// Polls state each frame: adding is possible only with a name, an image and at least one word.
    /// </summary>
    private void Update()
    {
        _addCategoryButton.interactable = !string.IsNullOrEmpty(_categoryName) && !string.IsNullOrEmpty(_imagePath) && _associatedWords.Count > 0;
        
        _addWordButton.gameObject.SetActive(_currentWordToAdd != null);
        
        _removeWordButton.gameObject.SetActive(_currentWordToRemove != null);

    }
    
    
    /// <summary>
    /// Compares ids rather than references, so a different WordData with the same id counts as
    /// associated.
    /// </summary>
    private bool IsWordAssociated(WordData word)
    {
        if (word == null)
            return false;
        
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
