/*
 * Runs a Unity screen for editing word categories. It lists categories as toggles, shows the
 * selected category's image and associated words, and lets the user rename, re-image or delete it.
 * It also associates words picked from a letter-filtered list, removes associated words, and opens
 * a panel for adding categories. Start waits for DatabaseManager before building the category
 * toggles and the letter dropdown. Choosing a category runs LoadCategory and LoadAssociatedWords,
 * while choosing a letter (dropdown or keyboard) runs DropdownValueHasChange and
 * UpdateWordToAssociateList. The handlers share _currentCategory, _currentWordToAdd and
 * _currentWordToRemove, which Update reads each frame to show or hide the add and remove buttons.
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

public class EditCategoryPageManager : MonoBehaviour
{
    /// <summary>
    /// Instantiated under the parent canvas by OpenAddCategoryController, and the live instance is
    /// kept in _currentAddCategoryController until its closing event fires.
    /// </summary>
    [SerializeField] private AddCategoryController _addCategoryControllerPrefab;

    [Header("Category Selection")]
    [SerializeField] private CategoryItemUI _categoryUIPrefab;
    [SerializeField] private ScrollRect _categoryScrollView;
    [SerializeField] private Transform _categoryScrollViewContent;
    [SerializeField] private ToggleGroup _categoryToggleGroup;
    [SerializeField] private Image _categoryImage;

    [Space]
    [Header("Edit Category Name")]
    [SerializeField] private TMP_InputField _categoryNameInputField;
    [SerializeField] private Button _editCategoryNameButton;
    [SerializeField] private Button _editCategoryNameConfirmButton;
    [SerializeField] private Button _editCategoryNameCancelButton;

    [Space]
    [Header("Associated Words")]
    [SerializeField] private WordItemUI _wordUIPrefab;
    [SerializeField] private ScrollRect _associatedWordsScrollView;
    [SerializeField] private Transform _associatedWordsScrollViewContent;
    [SerializeField] private ToggleGroup _associatedWordsToggleGroup;
    /// <summary>
    /// Sorted words of _currentCategory; IsWordAssociated checks membership against this list, so
    /// it is rebuilt after every association change.
    /// </summary>
    private List<WordData> _associatedWords = new();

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

    [Space]
    [Header("Delete Category")]
    [SerializeField] private GameObject _deleteCategoryPanel;
    [SerializeField] private Button _deleteCategoryButton;

    /// <summary>
    /// Built by LoadCategories in the same order as _categories, so an index found in _categories
    /// picks the matching toggle right after a reload.
    /// </summary>
    private List<CategoryItemUI> _categoryToggles = new();
    private List<CategoryItem> _categories = new();
    /// <summary>
    /// Looked up with lowercased strings by LetterWasPressed and DropdownValueHasChange.
    /// </summary>
    private Dictionary<string, DictionaryItem> _dictionaryItems;

    private CategoryItem _currentCategory;
    private WordData _currentWordToRemove;
    private WordData _currentWordToAdd;

    /// <summary>
    /// Localization keys passed to GetLocalizedText for the feedback banner.
    /// </summary>
    private string _categoryAddedKey = "category_added";
    private string _imageLoadedKey = "image_loaded";

    /// <summary>
    /// Holds the running feedback routine so a new message can stop the old one before its 3-second
    /// timer hides the newer text.
    /// </summary>
    private Coroutine _msgCoroutine;
    private AddCategoryController _currentAddCategoryController;
    private Transform _canvasTransform;

    #region Unity Methods

    private void Awake()
    {
        // Cached so the add-category panel is parented to the whole canvas rather than to this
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

        // When the database is not ready yet, both loaders are subscribed, and each one
        // unsubscribes itself on its first run, so each runs once per page.
        if (DatabaseManager.Instance.IsDatabaseLoaded)
        {
            LoadCategories();
            LoadDictionaryItems();
        }
        else
        {
            DatabaseManager.Instance.OnDatabaseReady += LoadCategories;
            DatabaseManager.Instance.OnDatabaseReady += LoadDictionaryItems;
        }

        if (LetterInputManager.Instance != null)
        {
            // Keyboard letters are only hooked if the input singleton exists at Start; it is not
            // retried later.
            LetterInputManager.Instance.OnLetterPressed += LetterWasPressed;
        }
    }

    /// <summary>
    /// Rebuilds the category toggle list from the database; also called after a category is added,
    /// so old toggles and their handlers are dropped first.
    /// </summary>
    private void LoadCategories()
    {
        DatabaseManager.Instance.OnDatabaseReady -= LoadCategories;

        // Clear existing toggles
        foreach (var toggle in _categoryToggles)
        {
            // Unity reports destroyed objects as null, so toggles already destroyed elsewhere are
            // skipped.
            if (toggle != null)
            {
                toggle.onCategorySelected -= LoadCategory;
                Destroy(toggle.gameObject);
            }
        }
        _categoryToggles.Clear();

        // Load categories from DB
        _categories = DatabaseManager.Instance.GetAllCategoryItems();

        // Create new toggles for each category
        foreach (var category in _categories)
        {
            CategoryItemUI categoryItem = Instantiate(_categoryUIPrefab, _categoryScrollViewContent);
            categoryItem.Setup(category, _categoryToggleGroup);
            categoryItem.onCategorySelected += LoadCategory;
            _categoryToggles.Add(categoryItem);
        }
    }

    /// <summary>
    /// Called by a toggle's onCategorySelected. It calls CancelEditCategoryName so the name field
    /// shows the new category and any half-finished rename is dropped.
    /// </summary>
    private void LoadCategory(CategoryItem category)
    {
        _currentCategory = category;
        CancelEditCategoryName();

        if (!string.IsNullOrEmpty(category.image))
        {
            // is_local 0 selects the packaged asset folder and any other value the local folder;
            // uploads copy into the local folder and set is_local to 1 so the image is found
            // there.
            string imagePath = category.is_local == 0 ? PackageManager.Instance.GetCategoriesAssetsPath(category.image) : PackageManager.Instance.GetLocalCategoriesAssetsPath(category.image);
            Sprite categorySprite = Helper.LoadSprite(imagePath);

            if (categorySprite != null)
            {
                _categoryImage.sprite = categorySprite;
                _categoryImage.gameObject.SetActive(true);
            }
            else
            {
                Debug.LogError("Failed to load sprite from path: " + imagePath);
                _categoryImage.gameObject.SetActive(false);
            }
        }
        else
        {
            _categoryImage.gameObject.SetActive(false);
        }

        LoadAssociatedWords();
    }

    /// <summary>
    /// Replaces the associated-word toggles and _associatedWords with the current category's words.
    /// </summary>
    private void LoadAssociatedWords()
    {
        // Clear existing toggles
        foreach (Transform child in _associatedWordsScrollViewContent)
        {
            if (child.TryGetComponent(out WordItemUI wordItem))
            {
                wordItem.onWordSelected -= SelectAssociatedWord;
            }
            Destroy(child.gameObject);
        }
        _associatedWords.Clear();

        // Load associated words from the current category
        _associatedWords = DatabaseManager.Instance.GetWordsFromCategory(_currentCategory).OrderBy(x => x.normalized_name, StringComparer.OrdinalIgnoreCase).ToList();

        // Create new toggles for each associated word
        foreach (var word in _associatedWords)
        {
            WordItemUI wordItem = Instantiate(_wordUIPrefab, _associatedWordsScrollViewContent);
            wordItem.Setup(word, _associatedWordsToggleGroup);
            wordItem.onWordSelected += SelectAssociatedWord;
        }
    }

    /// <summary>
    /// The stored word is what RemoveWordFromCategory acts on and what makes Update show the remove
    /// button.
    /// </summary>
    private void SelectAssociatedWord(WordData word)
    {
        if (word == null)
        {
            Debug.LogError("Selected word is null");
            return;
        }

        _currentWordToRemove = word;
    }

    #endregion

    #region Words and Dropdown

    /// <summary>
    /// Fills the letter dropdown with the uppercased names of dictionary items whose
    /// additional_information is empty, then loads words for the selected option.
    /// </summary>
    private void LoadDictionaryItems()
    {
        DatabaseManager.Instance.OnDatabaseReady -= LoadDictionaryItems;

        _dictionaryItems = DatabaseManager.Instance.GetAllDictionaryItems();
        _lettersDropdown.ClearOptions();

        // Update the dropdown options
        List<string> options = new();
        foreach (var kvp in _dictionaryItems)
        {
            if (string.IsNullOrEmpty(kvp.Value.additional_information))
            {
                options.Add(kvp.Value.name.ToUpper());
            }
        }
        _lettersDropdown.AddOptions(options);

        _lettersDropdown.onValueChanged.AddListener(DropdownValueHasChange);

        // Load words from the first item in the dropdown
        DropdownValueHasChange(_lettersDropdown.value);
    }

    /// <summary>
    /// Maps a pressed key to a dropdown option. Setting the dropdown value raises onValueChanged,
    /// which reloads the word list through DropdownValueHasChange. For example, 'A' becomes "a" and
    /// matches the option "A".
    /// </summary>
    private void LetterWasPressed(char letter)
    {
        if(DatabaseManager.Instance.IsDatabaseLoaded == false)
        {
            return;
        }

        string letterString = letter.ToString().ToLower();

        if (_dictionaryItems.ContainsKey(letterString) && string.IsNullOrEmpty(_dictionaryItems[letterString].additional_information))
        {
            _lettersDropdown.value = _lettersDropdown.options.FindIndex(option => option.text.ToLower() == letterString);
        }
    }

    private void DropdownValueHasChange(int index)
    {
        // Option text is lowercased to get back the dictionary key: the option "B" looks up key
        // "b", and that item's name is passed to SearchUnfilteredWords.
        List<WordData> words = DatabaseManager.Instance?.SearchUnfilteredWords(_dictionaryItems[_lettersDropdown.options[index].text.ToLower()].name);
        UpdateWordToAssociateList(words);
    }

    /// <summary>
    /// Replaces the selectable word toggles with the given words; the current _currentWordToAdd is
    /// left as it was.
    /// </summary>
    public void UpdateWordToAssociateList(List<WordData> words)
    {
        // Clear existing toggles
        foreach (Transform child in _wordsToAssociateScrollViewContent)
        {
            if (child.TryGetComponent(out WordItemUI wordItem))
            {
                wordItem.onWordSelected -= SelectWordToAssociate;
            }
            Destroy(child.gameObject);
        }

        // Create new toggles for each word to associate
        foreach (var word in words)
        {
            WordItemUI wordItem = Instantiate(_wordUIPrefab, _wordsToAssociateScrollViewContent);
            wordItem.Setup(word, _wordsToAssociatedToggleGroup);
            wordItem.onWordSelected += SelectWordToAssociate;
        }

        // A vertical scrollbar value of 1 is the top, so each new list starts scrolled up.
        _wordsToAssociateScrollView.verticalScrollbar.value = 1;
    }

    private void SelectWordToAssociate(WordData word)
    {
        if (word == null)
        {
            Debug.LogError("Selected word is null");
            return;
        }

        _currentWordToAdd = word;
    }
    #endregion

    #region Feedback Message

    /// <summary>
    /// Shows the message for 3 seconds of scaled time, then hides the banner; callers stop any
    /// earlier routine first.
    /// </summary>
    private IEnumerator FeedbackMessageRoutine(string message)
    {
        _feedbackText.text = message;
        _feedbackImage.SetActive(true);
        yield return new WaitForSeconds(3f);
        _feedbackImage.SetActive(false);
    }
    #endregion

    #region Delete Category

    /// <summary>
    /// With no category selected the panel is forced closed even when isActive is true.
    /// </summary>
    public void OpenCloseDeleteCategoryConfirmationPanel(bool isActive)
    {
        if (_currentCategory == null)
        {
            Debug.LogWarning("No category selected to delete");
            _deleteCategoryPanel.SetActive(false);
            return;
        }

        _deleteCategoryPanel.SetActive(isActive);
    }

    /// <summary>
    /// Removes the selected category's toggle and database row, clears the selection, name, image
    /// and associated word items, then turns on the first remaining toggle.
    /// </summary>
    public void DeleteCurrenCategoryConfirm()
    {

        if(_currentCategory == null)
        {
            Debug.LogWarning("No category selected to delete");
            return;
        }

        // Clear existing toggle
        int index = 0;
        foreach (var category in _categoryToggles)
        {
            if (category != null && category.CurrentCategory.id == _currentCategory.id)
            {
                category.onCategorySelected -= LoadCategory;
                Destroy(category.gameObject);
                break;
            }
            index++;
        }
        
        // index is the position where the loop broke on the matching id.
        _categoryToggles.RemoveAt(index);

        DatabaseManager.Instance.RemoveCategory(_currentCategory);

        _currentCategory = null;
        _categoryNameInputField.text = string.Empty;
        _categoryImage.sprite = Helper.LoadSprite("");
        // Clear existing associated words
        foreach (Transform child in _associatedWordsScrollViewContent)
        {
            if (child.TryGetComponent(out WordItemUI wordItem))
            {
                wordItem.onWordSelected -= SelectAssociatedWord;
            }
            Destroy(child.gameObject);
        }

        // Turning this toggle on in its ToggleGroup switches off the others.
        if (_categoryToggles.Count > 0)
        {
            _categoryToggles[0].GetComponent<Toggle>().isOn = true;
        }

        OpenCloseDeleteCategoryConfirmationPanel(false);
    }
    #endregion

    #region Edit Category Name

    /// <summary>
    /// Enters rename mode: swaps the edit and delete buttons for confirm and cancel, unlocks the
    /// field and gives it keyboard focus.
    /// </summary>
    public void EditCategoryNameButtonPress()
    {
        if (_currentCategory == null)
        {
            return;
        }

        _editCategoryNameButton.gameObject.SetActive(false);
        _editCategoryNameConfirmButton.gameObject.SetActive(true);
        _editCategoryNameCancelButton.gameObject.SetActive(true);
        _deleteCategoryButton.gameObject.SetActive(false);
        _categoryNameInputField.interactable = true;
        EventSystem.current.SetSelectedGameObject(_categoryNameInputField.gameObject);
    }

    /// <summary>
    /// Restores the stored name and leaves rename mode. LoadCategory and OpenAddCategoryController
    /// also call it to reset the panel.
    /// </summary>
    public void CancelEditCategoryName()
    {
        if(_currentCategory != null)
        {
            _categoryNameInputField.text = _currentCategory.name;
        }

        _editCategoryNameButton.gameObject.SetActive(true);
        _editCategoryNameConfirmButton.gameObject.SetActive(false);
        _editCategoryNameCancelButton.gameObject.SetActive(false);
        _deleteCategoryButton.gameObject.SetActive(true);
        _categoryNameInputField.interactable = false;
    }

    /// <summary>
    /// Saves a renamed category. The check uses a lowercased, left-trimmed copy, but the raw field
    /// text is stored. So for the name "Animals", input "  animals" counts as unchanged and nothing
    /// is written, while "Animals2" is saved as typed.
    /// </summary>
    public void ConfirmEditCategoryName()
    {
        if(string.IsNullOrEmpty(_categoryNameInputField.text) || _currentCategory == null) { return; }

        string newName = _categoryNameInputField.text.ToLower().TrimStart();

        if (_currentCategory.name.ToLower() == newName)
        {
            CancelEditCategoryName();
            return;
        }

        print("Category eddited from " + _currentCategory.name + " to " + _categoryNameInputField.text);

        // A new object with every field copied is written instead of changing the current one.
        // is_local is forced to 1 and updatedAt is set to now.
        CategoryItem updatedCategory = new()
        {
            id = _currentCategory.id,
            name = _categoryNameInputField.text,
            image = _currentCategory.image,
            is_local = 1 , // Set to 1 to indicate it's a local category
            is_delete = _currentCategory.is_delete,
            additional_information = _currentCategory.additional_information,
            createdAt = _currentCategory.createdAt,
            updatedAt = DateTime.Now
        };

        DatabaseManager.Instance.UpdateCategory(updatedCategory);
        _currentCategory = updatedCategory;

        _editCategoryNameButton.gameObject.SetActive(true);
        _editCategoryNameConfirmButton.gameObject.SetActive(false);
        _editCategoryNameCancelButton.gameObject.SetActive(false);
        _deleteCategoryButton.gameObject.SetActive(true);
        _categoryNameInputField.interactable = false;

        // Refreshes the list toggle so it shows the new name.
        UpdateCategoryUI();
    }

    /// <summary>
    /// Re-runs Setup on each toggle whose category id matches _currentCategory, passing the updated
    /// object.
    /// </summary>
    private void UpdateCategoryUI()
    {
        // Find the current category UI and update it
        foreach (var categoryItem in _categoryToggles)
        {
            if (categoryItem != null && categoryItem.CurrentCategory.id == _currentCategory.id)
            {
                categoryItem.Setup(_currentCategory, _categoryToggleGroup);
            }
        }
    }
    #endregion

    #region Upload Image

    /// <summary>
    /// Opens the platform file browser for an image; UploadImage_OnOpenFileSuccesful runs with the
    /// chosen path.
    /// </summary>
    public void UploadImage()
    {
        if (_currentCategory == null)
        {
            Debug.LogWarning("No category selected to upload image");
            return;
        }

        GameManager.Instance?.OpenFileBrowser(UploadImage_OnOpenFileSuccesful, FileToSearch.Image);
    }

    private void UploadImage_OnOpenFileSuccesful(string filePath)
    {
        // The file name is the category name through Helper.ToFileName, "_", a 17-digit timestamp
        // down to milliseconds, "_image", and the source file's extension, so repeated uploads get
        // distinct names.
        string timestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
        string fileExtension = Path.GetExtension(filePath);
        string fileName = Helper.ToFileName(_currentCategory.name) + "_" + timestamp + "_image" + fileExtension;
        string newFilePath = PackageManager.Instance.GetLocalCategoriesAssetsPath(fileName);

        // File.Copy without the overwrite flag throws if the target exists; the timestamp makes
        // that unlikely.
        File.Copy(filePath, newFilePath);

        _categoryImage.sprite = Helper.LoadSprite(newFilePath);

        // Only image and is_local change from the current category; the stored image is the bare
        // file name, resolved later through GetLocalCategoriesAssetsPath.
        CategoryItem updatedCategory = new()
        {
            id = _currentCategory.id,
            name = _currentCategory.name,
            image = fileName, // Update the image file name
            is_local = 1, // Set to 1 to indicate it's a local category
            is_delete = _currentCategory.is_delete,
            additional_information = _currentCategory.additional_information,
            createdAt = _currentCategory.createdAt,
            updatedAt = DateTime.Now
        };

        DatabaseManager.Instance.UpdateCategory(updatedCategory);
        _currentCategory = updatedCategory;

        // Stops the previous banner routine so its timer cannot hide this message early.
        if (_msgCoroutine != null)
        {
            StopCoroutine(_msgCoroutine);
        }
        _msgCoroutine = StartCoroutine(FeedbackMessageRoutine(DatabaseManager.Instance.GetLocalizedText(_imageLoadedKey)));

        UpdateCategoryUI();
    }
    #endregion

    #region Enter main word

    /// <summary>
    /// Associates the word chosen in the lower list with the current category. It does nothing when
    /// either is missing or the id is already in _associatedWords, and reloads the list after the
    /// database call.
    /// </summary>
    public void AddWordToCategory()
    {
        if (_currentWordToAdd == null || _currentCategory == null)
        {
            Debug.LogWarning("No word selected to add or current phrase is null.");
            return;
        }

        if (IsWordAssociated(_currentWordToAdd))
        {
            Debug.LogWarning("Word is already associated with the phrase.");
            return;
        }

        DatabaseManager.Instance.AssociateWordToCategory(_currentWordToAdd, _currentCategory);
        LoadAssociatedWords();
    }

    /// <summary>
    /// Dissociates the word chosen in the associated list. Clearing _currentWordToRemove afterwards
    /// hides the remove button on the next Update.
    /// </summary>
    public void RemoveWordFromCategory()
    {
        if (_currentWordToRemove == null || _currentCategory == null)
        {
            Debug.LogWarning("No word selected to remove or current phrase is null.");
            return;
        }

        if (!IsWordAssociated(_currentWordToRemove))
        {
            Debug.LogWarning("Word is not associated with the phrase.");
            return;
        }

        DatabaseManager.Instance.RemoveWordFromCategory(_currentWordToRemove, _currentCategory);

        _currentWordToRemove = null;

        LoadAssociatedWords();
    }
    #endregion

    #region New Category

    /// <summary>
    /// Leaves rename mode before opening the add-category panel, and listens for its closing event
    /// to refresh the list.
    /// </summary>
    public void OpenAddCategoryController()
    {
        CancelEditCategoryName();
        _currentAddCategoryController = Instantiate(_addCategoryControllerPrefab, _canvasTransform);
        _currentAddCategoryController.OnAddCategoryControllerClosing += AddCategoryPanelHasClose;
    }

    /// <summary>
    /// The handler is removed first so a closed panel keeps no reference to this page. When a
    /// category was added, it shows the banner, rebuilds the list and turns on the new category's
    /// toggle.
    /// </summary>
    private void AddCategoryPanelHasClose(bool categoryWasAdded, CategoryItem newCategory)
    {
        _currentAddCategoryController.OnAddCategoryControllerClosing -= AddCategoryPanelHasClose;

        if (categoryWasAdded)
        {
            if (_msgCoroutine != null)
            {
                StopCoroutine(_msgCoroutine);
            }
            _msgCoroutine = StartCoroutine(FeedbackMessageRoutine(DatabaseManager.Instance.GetLocalizedText(_categoryAddedKey)));

            LoadCategories();

            // Find the category index by matching the newly added category
            int index = _categories.FindIndex(x => x.id == newCategory.id);

            if (index < 0)
            {
                Debug.LogWarning("Phrase not found after editing name, this should not happen.");
                index = 0; // Fallback to first category
            }

            if (_categoryToggles.Count > 0)
            {
                _categoryToggles[index].GetComponent<Toggle>().isOn = true;
            }
        }
    }

    #endregion

    #region Helpers
    /// <summary>
    /// Compares by id, so a different WordData instance for the same word still counts as
    /// associated.
    /// </summary>
    private bool IsWordAssociated(WordData word)
    {
        if (word == null)
        {
            return false;
        }

        // Check if the word is already in the list of associated words
        return _associatedWords.Any(w => w.id == word.id);
    }

    /// <summary>
    /// Each frame, button visibility is derived from the current selections. With no category both
    /// buttons stay hidden whatever words are selected.
    /// </summary>
    void Update()
    {
        if(_currentCategory == null)
        {
            _addWordButton.gameObject.SetActive(false);
            _removeWordButton.gameObject.SetActive(false);
            return;
        }

        _addWordButton.gameObject.SetActive(_currentWordToAdd != null);
        _removeWordButton.gameObject.SetActive(_currentWordToRemove != null);
    }

    /// <summary>
    /// Hides the banner here because halting the routine would otherwise leave it showing when the
    /// page returns.
    /// </summary>
    private void OnDisable()
    {
        _feedbackImage.SetActive(false);
        if (_msgCoroutine != null) { StopCoroutine(_msgCoroutine); }
    }

    private void OnDestroy()
    {
        // The letter input and database singletons outlive this page, so the handlers go with the
        // page.
        if (LetterInputManager.Instance != null)
        {
            LetterInputManager.Instance.OnLetterPressed -= LetterWasPressed;
        }
        if (DatabaseManager.Instance != null)
        {
            DatabaseManager.Instance.OnDatabaseReady -= LoadCategories;
            DatabaseManager.Instance.OnDatabaseReady -= LoadDictionaryItems;
        }
    }
    #endregion
}
