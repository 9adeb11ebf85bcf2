/*
 * Keeps the list of downloaded packages, lets the user download packages from the server, and
 * loads the chosen package before switching to the game scene. At Start the list is read from
 * PlayerPrefs as JSON, and entries whose folder under persistentDataPath is gone are dropped. The
 * list fills a dropdown whose option order matches the list, so a dropdown index is also a list
 * index. When a package that is already held is downloaded again, Merge copies the user's local
 * rows (is_local = 1) from a stored local copy of its database into the new download before the
 * list is saved. LoadDBAndEnterGame hands the selected package's sqlite path to DatabaseManager
 * and loads the game scene when the database reports ready.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class MainMenuManager : MonoBehaviour
{
    /// <summary>
    /// Supplies the coroutines for the server package list and for package downloads; this
    /// component runs them with StartCoroutine.
    /// </summary>
    [SerializeField] private WebRequestManager _webRequestManager;

    [Space]
    [SerializeField] private GameObject _loadingAvailablePackagesPrefab;
    [SerializeField] private AvailablePackageUI _availablePackageUIPrefab;
    [SerializeField] private Transform _availablePackagesContainer;
    [SerializeField] private GameObject _availablePackagesWindow;

    [Space]
    [SerializeField] private GameObject _loadingWindow;
    [SerializeField] private TextMeshProUGUI _progressText;
    [SerializeField] private Image _progressBar;

    [Space]
    [SerializeField] private TMP_Dropdown _packageDropdown;
    [SerializeField] private Button _enterButton;

    [Space]
    [SerializeField] private LocalizedString _clickOnGetPackages;
    
    [Space]
    [SerializeField] private SimpleSQL.SimpleSQLManager _newDB;
    /// <summary>
    /// During Merge this opens the stored local copy of the package database. Its local rows are
    /// read from here, and its link tables have their ids remapped.
    /// </summary>
    [SerializeField] private SimpleSQL.SimpleSQLManager _localDB;

    [Space]
    [SerializeField] private GameObject _messagePanel;
    [SerializeField] private LocalizedString _downloadError;
    [SerializeField] private LocalizeStringEvent _messageLocalizeStringEvent;

    /// <summary>
    /// Seconds the message panel stays visible in ShowMessage.
    /// </summary>
    private float _msgDuration = 3f;
    /// <summary>
    /// The running ShowMessage coroutine. It is kept so that a new message can stop the old one,
    /// whose timer would otherwise hide the panel early.
    /// </summary>
    private Coroutine _msgRoutine;

    /// <summary>
    /// The in-memory list of downloaded packages, saved as JSON under the PlayerPrefs key
    /// "Downloaded_Packages" each time it changes.
    /// </summary>
    private PackagesList _downloadedPackagesList;

    /// <summary>
    /// Set by LoadDBAndEnterGame just before the database is opened. Once set, it turns away
    /// GetAvailablePackages and any further LoadDBAndEnterGame call.
    /// </summary>
    private bool _isDatabaseLoading = false;

    /// <summary>
    /// Restores the package list and builds the dropdown. The listener is added only after
    /// LoadDropdownOptions, so the first fill does not save a selection through it.
    /// </summary>
    private void Start()
    {
        // Load saved packages
        if (PlayerPrefs.HasKey("Downloaded_Packages"))
        {
            // JsonUtility returns null for unusable JSON, and that case falls back to an empty
            // list.
            PackagesList packagesList = JsonUtility.FromJson<PackagesList>(PlayerPrefs.GetString("Downloaded_Packages"));
            
            if (packagesList == null)
            {
                Debug.LogError("Failed to load PackagesList from PlayerPrefs.");
                _downloadedPackagesList = new PackagesList();
            }
            else
            {
                PackagesList existingPackagesList = new PackagesList();

                bool needsRewrite = false;

                foreach (Package package in packagesList.packages)
                {
                    // Each package lives in the folder "SL_{name}_{identifier}" under
                    // persistentDataPath, the same pattern used by LoadDropdownOptions,
                    // LoadDBAndEnterGame and Merge. A saved entry without that folder is dropped.
                    string packagePath = Path.Combine(Application.persistentDataPath, $"SL_{package.name}_{package.identifier}");
                    
                    if (Directory.Exists(packagePath))
                    {
                        existingPackagesList.packages.Add(package);
                    }
                    else
                    {
                        Debug.LogWarning($"Package {package.name} with identifier {package.identifier} does not exist in persistent data path. Removing from list.");
                        needsRewrite = true;
                    }
                }

                // PlayerPrefs is rewritten only when at least one entry was pruned, so the saved
                // JSON matches the folders on disk.
                if (needsRewrite)
                {
                    Debug.Log("Rewriting PlayerPrefs with existing packages list.");
                    PlayerPrefs.SetString("Downloaded_Packages", JsonUtility.ToJson(existingPackagesList));
                    PlayerPrefs.Save();
                }

                if (existingPackagesList.packages.Count == 0)
                {
                    _downloadedPackagesList = new PackagesList();
                }
                else
                {
                    _downloadedPackagesList = existingPackagesList;
                }
            }
        }
        else
        {
            _downloadedPackagesList = new PackagesList();
        }

        // -1 means no package was just downloaded, so LoadDropdownOptions restores the saved
        // selection instead.
        LoadDropdownOptions(-1);

        // Saves the user's choice so it can be restored at the next Start. While the list is
        // empty, the placeholder option at index 0 fails the range check, so it is never saved.
        _packageDropdown.onValueChanged.AddListener(index => {
            if (index < 0 || index >= _downloadedPackagesList.packages.Count)
            {
                return;
            }

            PlayerPrefs.SetInt("Selected_Package_Index", index);
            PlayerPrefs.Save();
        });
    }

    /// <summary>
    /// Opens the available-packages window and fills it from the server, replacing any rows from an
    /// earlier call.
    /// </summary>
    public void GetAvailablePackages()
    {
        if (_isDatabaseLoading)
        {
            Debug.LogWarning("Database is loading. Please wait.");
            return;
        }

        _availablePackagesWindow.SetActive(true);

        // Clears rows left from a previous call before the loading placeholder is added.
        foreach (Transform child in _availablePackagesContainer)
        {
            Destroy(child.gameObject);
        }

        Instantiate(_loadingAvailablePackagesPrefab, _availablePackagesContainer);

        // The callback runs when the request finishes. Its first step clears the placeholder, so
        // the window ends up with only package rows, or with nothing if the request failed.
        StartCoroutine(_webRequestManager.GetAvailablePackages((request) => {
        
            foreach (Transform child in _availablePackagesContainer)
            {
                Destroy(child.gameObject);
            }

            if (request.result == UnityWebRequest.Result.Success)
            {
                // JsonUtility cannot parse a top-level JSON array, so the response array is
                // wrapped as the packages field of an object that maps onto PackagesList.
                string jsonResponse = "{\"packages\":" + request.downloadHandler.text + "}";
                PackagesList packages = JsonUtility.FromJson<PackagesList>(jsonResponse);

                foreach (Package package in packages.packages)
                {
                    AvailablePackageUI availablePackageUI = Instantiate(_availablePackageUIPrefab, _availablePackagesContainer);
                    // Each row receives the downloaded list and DownloadPackage as its callback,
                    // which is how a download starts from this window.
                    availablePackageUI.SetPackage(package, _downloadedPackagesList, DownloadPackage);
                }
            } 
            else
            {
                Debug.LogWarning("Failed to retrieve packages: " + request.error);
            }
        }));
    }

    /// <summary>
    /// Shows the loading window and runs the download coroutine. On success the package is
    /// recorded, with a merge first if it is already held, and the dropdown selects it. On failure
    /// a message is shown and the saved selection is restored.
    /// </summary>
    public void DownloadPackage(Package package)
    {
        _loadingWindow.SetActive(true);

        StartCoroutine(_webRequestManager.DownloadPackage(package, (progress) => {

            // The fraction done is progress divided by the package's file_size. For example, 512
            // of 2048 gives 0.25, a quarter-filled bar and the text "25%".
            float fill = progress / package.file_size;
            _progressBar.fillAmount = fill;
            _progressText.text = string.Format("{0:F0}%", fill * 100);
        }, 
        (success) => {
            if (success)
            {
                // -1 means the package is not held yet; the null-conditional also gives -1 when
                // the list has no packages collection.
                int index = _downloadedPackagesList.packages?.FindIndex(p => p.identifier == package.identifier) ?? -1;

                if (index != -1)
                {
                    // The entry is replaced and saved only if Merge returns true. When Merge fails
                    // the old entry stays, but the dropdown still selects this index.
                    if (Merge(package))
                    {
                        _downloadedPackagesList.packages[index] = package;
                        PlayerPrefs.SetString("Downloaded_Packages", JsonUtility.ToJson(_downloadedPackagesList));
                        PlayerPrefs.Save();
                    }
                }
                else
                {
                    _downloadedPackagesList.packages.Add(package);
                    // The list is kept sorted by identifier, so the new package's position has to
                    // be found again after sorting. For example, identifiers 3 and 9 plus a new 5
                    // give index 1.
                    _downloadedPackagesList.packages.Sort((a, b) => a.identifier.CompareTo(b.identifier));

                    index = _downloadedPackagesList.packages.FindIndex(p => p.identifier == package.identifier);

                    PlayerPrefs.SetString("Downloaded_Packages", JsonUtility.ToJson(_downloadedPackagesList));
                    PlayerPrefs.Save();
                }

                _loadingWindow.SetActive(false);
                _availablePackagesWindow.SetActive(false);

                // Selects the downloaded package in the rebuilt dropdown; the dropdown's change
                // event then saves its index.
                LoadDropdownOptions(index);
            }
            else
            {
                Debug.LogWarning($"Failed to download package {package}.");
                
                // Stops an earlier message first so that its timer cannot hide this one early.
                if (_msgRoutine != null) StopCoroutine(_msgRoutine);
                _msgRoutine = StartCoroutine(ShowMessage(_downloadError));

                _loadingWindow.SetActive(false);
                _availablePackagesWindow.SetActive(false);

                // -1 rebuilds the dropdown with the saved selection, since the list did not
                // change.
                LoadDropdownOptions(-1);
            }
        }));
    }

    /// <summary>
    /// Rebuilds the dropdown options from the package list. A dropdownValue inside the option range
    /// selects that entry; any other value, such as -1, restores the index saved in PlayerPrefs.
    /// </summary>
    private void LoadDropdownOptions(int dropdownValue)
    {
        _packageDropdown.ClearOptions();
        var options = new List<TMP_Dropdown.OptionData>();

        // Returning here leaves the dropdown empty, with no placeholder option.
        if (_downloadedPackagesList.packages == null)
        {
            Debug.LogWarning("No downloaded packages found. Dropdown will be empty.");
            return;
        }

        foreach (Package package in _downloadedPackagesList.packages)
        {
            // The cover is read from cover.png in the package folder. A package without one gets
            // an option with a fully transparent image color, so no image shows.
            string packagePath = Path.Combine(Application.persistentDataPath, $"SL_{package.name}_{package.identifier}", "cover.png");
            Sprite cover = Helper.LoadSprite(packagePath);

            TMP_Dropdown.OptionData option;

            if (cover != null)
            {
                option = new TMP_Dropdown.OptionData(package.name, cover, Color.white);
            }
            else
            {
                option = new TMP_Dropdown.OptionData(package.name, null, new Color(0f, 0f, 0f, 0f));
            }
            options.Add(option);
        }

        // Removed first so that the handler is attached at most once across repeated calls, and
        // stays attached only while the list is empty.
        LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;

        // With no packages, the only option is the localized placeholder, which is re-added on
        // every language change.
        if (options.Count == 0)
        { 
            LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;

            SetClickOnGetPackageMsg();

            return;
        }
        
        // For a nonzero index, setting value raises onValueChanged, and the listener from Start
        // saves the index.
        if (dropdownValue >= 0 && dropdownValue < options.Count)
        {
            _packageDropdown.AddOptions(options);
            _packageDropdown.value = dropdownValue;
            // ClearOptions left the value at 0 without an event, so index 0 raises it here and the
            // selection is saved wherever the package sorts.
            if (dropdownValue == 0) _packageDropdown.onValueChanged.Invoke(0);
            return;
        }
        
        _packageDropdown.AddOptions(options);

        // When no index is saved, the value stays at 0, where ClearOptions left it.
        if (PlayerPrefs.HasKey("Selected_Package_Index"))
        {
            int selectedIndex = PlayerPrefs.GetInt("Selected_Package_Index");

            if (selectedIndex >= 0 && selectedIndex < options.Count)
            {
                _packageDropdown.value = selectedIndex;
                return;
            }

            Debug.LogWarning($"Saved index {selectedIndex} is out of range. Resetting to 0.");

            // An out-of-range saved index can remain after a package has been pruned. Here the
            // selection falls back to the first package.
            _packageDropdown.value = 0;
        }
    }

    /// <summary>
    /// Attached only while the list is empty. It replaces the placeholder with its text in the new
    /// language.
    /// </summary>
    private void OnLocaleChanged(Locale locale)
    {
        if (_downloadedPackagesList.packages != null && _downloadedPackagesList.packages.Count == 0)
        {
            // Clearing first keeps the text in the old language from remaining next to the new
            // one.
            _packageDropdown.ClearOptions();
            SetClickOnGetPackageMsg();
        }
    }

    private void SetClickOnGetPackageMsg()
    {
        // The lookup is asynchronous, so the option is added when it completes, which may be after
        // this method has returned.
        _clickOnGetPackages.GetLocalizedStringAsync().Completed += handle => {
            if (handle.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
            {
                _packageDropdown.AddOptions(new List<TMP_Dropdown.OptionData> { new TMP_Dropdown.OptionData(handle.Result) });
            }
            else
            {
                Debug.LogWarning("Error loading click_get_packages");
                // Falls back to fixed English text when the localized string fails to load.
                _packageDropdown.AddOptions(new List<TMP_Dropdown.OptionData> { new TMP_Dropdown.OptionData("Click on Get Packages") });
            }
        };
    }

    /// <summary>
    /// Stores the selected package's folder name in PackageManager, asks DatabaseManager to open
    /// the package's sqlite file, and waits for OnDatabaseReady to switch scenes.
    /// </summary>
    public void LoadDBAndEnterGame()
    {
        if (_isDatabaseLoading)
        {
            Debug.LogWarning("Database is already loading. Please wait.");
            return;
        }

        if (_downloadedPackagesList.packages == null || _downloadedPackagesList.packages.Count == 0)
        {
            Debug.LogWarning("No downloaded packages available. Cannot enter the game.");
            return;
        }

        // The dropdown value indexes the package list directly, which depends on both being built
        // in the same order.
        int selectedIndex = _packageDropdown.value;

        if (selectedIndex < 0 || selectedIndex >= _downloadedPackagesList.packages.Count)
        {
            Debug.LogWarning("Selected index is out of range.");
            return;
        }

        // Set before the database is requested, so repeated clicks are turned away from here on.
        _isDatabaseLoading = true;

        Package selectedPackage = _downloadedPackagesList.packages[selectedIndex];

        // The folder name is stored as CurrentPackage, and the database path is then built from it
        // as persistentDataPath/<folder>/data/<folder>.sqlite.
        PackageManager.Instance.CurrentPackage = $"SL_{selectedPackage.name}_{selectedPackage.identifier}";

        // The handler is attached before SetDatabase is called, so it is in place whenever the
        // event is raised, including during that call.
        DatabaseManager.Instance.OnDatabaseReady += DatabaseReady;

        string packagePath = Path.Combine(Application.persistentDataPath, PackageManager.Instance.CurrentPackage, "data", $"{PackageManager.Instance.CurrentPackage}.sqlite");

        DatabaseManager.Instance.SetDatabase(packagePath);
    }

    private void DatabaseReady()
    {
        // Detaches from the singleton so that later database loads do not call back into this
        // menu.
        DatabaseManager.Instance.OnDatabaseReady -= DatabaseReady;

        Debug.Log($"Database for package {PackageManager.Instance.CurrentPackage} loaded successfully.");

        SceneManager.LoadScene("Game Scene");
    }

    /// <summary>
    /// Carries the user's local rows into a newly downloaded package database. If no local copy
    /// exists, there is nothing to merge and it returns true. Words, Categories and Phrases are
    /// merged before the link tables, because inserting a new entity rewrites the link rows that
    /// point to it. Dictionaries are merged after them and take part in no links here. The local
    /// copy is finally replaced by the merged file. It returns false after rolling back if any step
    /// throws.
    /// </summary>
    private bool Merge(Package package)
    {
        string packageFileName = $"SL_{package.name}_{package.identifier}";

        string localDBPath = Path.Combine(Application.persistentDataPath, "local", packageFileName, "data", $"{packageFileName}_bytes.bytes");

        // No local copy means no local edits exist yet, so the caller records the download as it
        // is.
        if (!File.Exists(localDBPath)) return true;

        try
        {
            // The downloaded sqlite file is copied to a _bytes.bytes file next to it. That copy is
            // the file that is opened, merged into and later copied over the local copy.
            byte[] newDBBytes = File.ReadAllBytes(Path.Combine(Application.persistentDataPath, packageFileName, "data", $"{packageFileName}.sqlite"));
            string newDBBytesPath = Path.Combine(Application.persistentDataPath, packageFileName, "data", $"{packageFileName}_bytes.bytes");

            Directory.CreateDirectory(Path.GetDirectoryName(newDBBytesPath));
            File.WriteAllBytes(newDBBytesPath, newDBBytes);

            _newDB.databaseFile.name = Path.Combine(Application.persistentDataPath, packageFileName, "data", $"{packageFileName}_bytes");
            _newDB.Initialize(true);

            _localDB.databaseFile.name = Path.Combine(Application.persistentDataPath, "local", packageFileName, "data", $"{packageFileName}_bytes");
            _localDB.Initialize(true);

            // Both databases run inside one transaction each, so the changes are committed
            // together at the end or rolled back in the catch block.
            _localDB.BeginTransaction();
            _newDB.BeginTransaction();

            List<WordData> words;

            string wordSqlQuery = "SELECT * FROM Words WHERE is_local = 1";
            words = _localDB.Query<WordData>(wordSqlQuery);

            foreach (var word in words)
            {
                // A row created on this device and then deleted never reached the server, so there
                // is nothing to carry over.
                if (word.is_delete == 1 && word.original_id == 0) continue;

                // original_id 0 marks a row created on this device. Any other value is the id of
                // the server row it edits, which is matched by original_id in the new database.
                if (word.original_id == 0) // New word
                {
                    string sqlQuery = "INSERT INTO Words (name, image, video_hands, video_mouth, is_delete, is_local, createdAt, updatedAt) VALUES (?, ?, ?, ?, ?, ?, ?, ?)";

                    int affected = _newDB.Execute(sqlQuery, word.name, word.image, word.video_hands, word.video_mouth, word.is_delete, word.is_local, word.createdAt, word.updatedAt);

                    if (affected != 1)
                    {
                        Debug.LogWarning($"Failed to insert word: {word.name}.");
                        continue;
                    }

                    // last_insert_rowid gives the id of the row this connection has just inserted,
                    // which becomes the word's new id.
                    string lastInsertIdQuery = "SELECT last_insert_rowid() AS id";

                    WordData newWord = _newDB.QueryFirstRecord<WordData>(out bool success, lastInsertIdQuery);
    
                    if (success)
                    {
                        // Local link rows still carry the old local word id; moving them to the
                        // new id keeps them attached when the links are merged later. The new id
                        // is written negated, which no local row has, so the next word's remap
                        // cannot move these links again. For example local word 7 inserted as 153
                        // turns every word_id 7 into -153.
                        sqlQuery = "UPDATE WordCategories SET word_id = ? WHERE word_id = ?";
                        _localDB.Execute(sqlQuery, -newWord.id, word.id);

                        sqlQuery = "UPDATE WordPhrases SET word_id = ? WHERE word_id = ?";
                        _localDB.Execute(sqlQuery, -newWord.id, word.id);
                    }
                }
                else // Update word
                {
                    // Overwrites the downloaded row with the local edit, including its delete
                    // flag.
                    string sqlQuery = "UPDATE Words SET name = ?, image = ?, video_hands = ?, video_mouth = ?, is_delete = ?, is_local = ?, createdAt = ?, updatedAt = ? WHERE original_id = ?";
                    _newDB.Execute(sqlQuery, word.name, word.image, word.video_hands, word.video_mouth, word.is_delete, word.is_local, word.createdAt, word.updatedAt, word.original_id);
                }
            }

            List<CategoryItem> categories;

            string categorySqlQuery = "SELECT * FROM Categories WHERE is_local = 1";

            categories = _localDB.Query<CategoryItem>(categorySqlQuery);

            foreach (var category in categories)
            {
                if (category.is_delete == 1 && category.original_id == 0) continue;

                if (category.original_id == 0) // New category
                {
                    string sqlQuery = "INSERT INTO Categories (name, image, is_delete, additional_information, createdAt, updatedAt, is_local) VALUES (?, ?, ?, ?, ?, ?, ?)";

                    int affected = _newDB.Execute(sqlQuery, category.name, category.image, category.is_delete, category.additional_information, category.createdAt, category.updatedAt, category.is_local);

                    if (affected != 1)
                    {
                        Debug.LogWarning($"Failed to insert category: {category.name}.");
                        continue;
                    }

                    string lastInsertIdQuery = "SELECT last_insert_rowid() AS id";

                    CategoryItem newCategory = _newDB.QueryFirstRecord<CategoryItem>(out bool success, lastInsertIdQuery);
    
                    if (success)
                    {
                        // Same negated remap as for words. For example, local category 4 inserted
                        // as 20 turns every category_id 4 into -20.
                        sqlQuery = "UPDATE WordCategories SET category_id = ? WHERE category_id = ?";
                        _localDB.Execute(sqlQuery, -newCategory.id, category.id);
                    }
                }
                else // Update category
                {
                    string sqlQuery = "UPDATE Categories SET name = ?, image = ?, additional_information = ?, createdAt = ?, updatedAt = ?, is_local = ?, is_delete = ? WHERE original_id = ?";
                    _newDB.Execute(sqlQuery, category.name, category.image, category.additional_information, category.createdAt, category.updatedAt, category.is_local, category.is_delete, category.original_id);
                }
            }

            List<PhraseData> phrases;

            string phraseSqlQuery = "SELECT * FROM Phrases WHERE is_local = 1";

            phrases = _localDB.Query<PhraseData>(phraseSqlQuery);

            foreach (var phrase in phrases)
            {
                if (phrase.is_delete == 1 && phrase.original_id == 0) continue;

                if (phrase.original_id == 0) // New phrase
                {
                    string sqlQuery = "INSERT INTO Phrases (name, video, is_delete, additional_information, createdAt, updatedAt, is_local) VALUES (?, ?, ?, ?, ?, ?, ?)";

                    int affected = _newDB.Execute(sqlQuery, phrase.name, phrase.video, phrase.is_delete, phrase.additional_information, phrase.createdAt, phrase.updatedAt, phrase.is_local);

                    if (affected != 1)
                    {
                        Debug.LogWarning($"Failed to insert phrase: {phrase.name}.");
                        continue;
                    }

                    string lastInsertIdQuery = "SELECT last_insert_rowid() AS id";

                    PhraseData newPhrase = _newDB.QueryFirstRecord<PhraseData>(out bool success, lastInsertIdQuery);
    
                    if (success)
                    {
                        // Same negated remap for phrases, applied to the WordPhrases links.
                        sqlQuery = "UPDATE WordPhrases SET phrase_id = ? WHERE phrase_id = ?";
                        _localDB.Execute(sqlQuery, -newPhrase.id, phrase.id);
                    }
                }
                else // Update phrase
                {
                    // Overwrites the downloaded phrase with the local edit, then writes is_local
                    // with its own statement.
                    string sqlQuery = "UPDATE Phrases SET name = ?, video = ?, is_delete = ?, additional_information = ?, createdAt = ?, updatedAt = ? WHERE original_id = ?";
                    _newDB.Execute(sqlQuery, phrase.name, phrase.video, phrase.is_delete, phrase.additional_information, phrase.createdAt, phrase.updatedAt, phrase.original_id);
                    _newDB.Execute("UPDATE Phrases SET is_local = ? WHERE original_id = ?", phrase.is_local, phrase.original_id);
                }
            }

            // Dictionaries are merged last among the entities; their new ids are not read back,
            // because no link table here refers to them.
            List<DictionaryItem> dictionaries;

            string dictionarySqlQuery = "SELECT * FROM Dictionaries WHERE is_local = 1";

            dictionaries = _localDB.Query<DictionaryItem>(dictionarySqlQuery);

            foreach (var dictionary in dictionaries)
            {
                if (dictionary.is_delete == 1 && dictionary.original_id == 0) continue;

                if (dictionary.original_id == 0) // New dictionary
                {
                    string sqlQuery = "INSERT INTO Dictionaries (name, image, is_delete, additional_information, is_local, createdAt, updatedAt) VALUES (?, ?, ?, ?, ?, ?, ?)";

                    _newDB.Execute(sqlQuery, dictionary.name, dictionary.image, dictionary.is_delete, dictionary.additional_information, dictionary.is_local, dictionary.createdAt, dictionary.updatedAt);
                }
                else // Update dictionary
                {
                    string sqlQuery = "UPDATE Dictionaries SET name = ?, image = ?, additional_information = ?, createdAt = ?, updatedAt = ?, is_delete = ? WHERE original_id = ?";
                    _newDB.Execute(sqlQuery, dictionary.name, dictionary.image, dictionary.additional_information, dictionary.createdAt, dictionary.updatedAt, dictionary.is_delete, dictionary.original_id);
                }
            }

            // Link rows are merged only after the three entity tables, so their word and category
            // ids already hold the negated new ids where a remap took place.
            List<WordCategory> wordCategories;

            string wordCategorySqlQuery = "SELECT * FROM WordCategories WHERE is_local = 1";

            wordCategories = _localDB.Query<WordCategory>(wordCategorySqlQuery);

            foreach (var wordCategory in wordCategories)
            {
                if (wordCategory.is_delete == 1 && wordCategory.original_id == 0) continue;

                bool success;

                // A negative id was written by a remap above and is the negated id of a row
                // inserted into the new database, so it is looked up there; any other id is a
                // local row.
                WordData word = wordCategory.word_id < 0 ? _newDB.QueryFirstRecord<WordData>(out success, "SELECT * FROM Words WHERE id = ?", -wordCategory.word_id)
                    : _localDB.QueryFirstRecord<WordData>(out success, "SELECT * FROM Words WHERE id = ?", wordCategory.word_id);
                CategoryItem category = wordCategory.category_id < 0 ? _newDB.QueryFirstRecord<CategoryItem>(out success, "SELECT * FROM Categories WHERE id = ?", -wordCategory.category_id)
                    : _localDB.QueryFirstRecord<CategoryItem>(out success, "SELECT * FROM Categories WHERE id = ?", wordCategory.category_id);

                // A link whose word or category cannot be found in either database is dropped from
                // the merge.
                if (word == null || category == null)
                {
                    Debug.LogWarning($"Skipping WordCategory {wordCategory.id}: missing Word or Category.");
                    continue;
                }

                // Both placeholders are overwritten on every path that reaches the insert or
                // update below.
                int resolvedWordId = -1;
                int resolvedCategoryId = -1;

                // A word with original_id 0 was inserted above and the link already holds its new
                // id, negated; a server word must be found again by original_id, since its id in
                // the new download can differ.
                if (word.original_id == 0)
                {
                    resolvedWordId = -wordCategory.word_id;
                }
                else
                {
                    WordData newWord = _newDB.QueryFirstRecord<WordData>(out success, "SELECT * FROM Words WHERE original_id = ?", word.original_id);

                    if (newWord == null)
                    {
                        Debug.LogWarning($"Could not resolve word with original_id {word.original_id} for WordCategory ID {wordCategory.id}");
                        continue;
                    }
                    resolvedWordId = newWord.id;
                }

                // The category is resolved the same way as the word: a locally created one through
                // its negated id, a server one by original_id.
                if (category.original_id == 0)
                {
                    resolvedCategoryId = -wordCategory.category_id;
                }
                else
                {
                    CategoryItem newCategory = _newDB.QueryFirstRecord<CategoryItem>(out success, "SELECT * FROM Categories WHERE original_id = ?", category.original_id);

                    if (newCategory == null)
                    {
                        Debug.LogWarning($"Could not resolve category with original_id {category.original_id} for WordCategory ID {wordCategory.id}");
                        continue;
                    }
                    resolvedCategoryId = newCategory.id;
                }

                // A locally created link is inserted; a link to a server row updates that row,
                // matched by original_id, with the resolved ids.
                if (wordCategory.original_id == 0)
                {
                    string sqlQuery = "INSERT INTO WordCategories (word_id, category_id, createdAt, updatedAt, is_delete, is_local) VALUES (?, ?, ?, ?, ?, ?)";

                    _newDB.Execute(sqlQuery, resolvedWordId, resolvedCategoryId, wordCategory.createdAt, wordCategory.updatedAt, wordCategory.is_delete, wordCategory.is_local);
                }
                else
                {
                    string sqlQuery = "UPDATE WordCategories SET word_id = ?, category_id = ?, createdAt = ?, updatedAt = ?, is_delete = ?, is_local = ? WHERE original_id = ?";

                    _newDB.Execute(sqlQuery, resolvedWordId, resolvedCategoryId, wordCategory.createdAt, wordCategory.updatedAt, wordCategory.is_delete, wordCategory.is_local, wordCategory.original_id);
                }
            }

            // WordPhrases links are merged the same way as WordCategories, with phrases resolved
            // in place of categories.
            List<WordPhraseLink> wordPhrases;

            string wordPhraseSqlQuery = "SELECT * FROM WordPhrases WHERE is_local = 1";

            wordPhrases = _localDB.Query<WordPhraseLink>(wordPhraseSqlQuery);

            foreach (var wordPhrase in wordPhrases)
            {
                if (wordPhrase.is_delete == 1 && wordPhrase.original_id == 0) continue;

                bool success;

                // A negative id points to a row inserted into the new database, and any other id
                // points to a local row, as for WordCategories.
                WordData word = wordPhrase.word_id < 0 ? _newDB.QueryFirstRecord<WordData>(out success, "SELECT * FROM Words WHERE id = ?", -wordPhrase.word_id)
                    : _localDB.QueryFirstRecord<WordData>(out success, "SELECT * FROM Words WHERE id = ?", wordPhrase.word_id);
                PhraseData phrase = wordPhrase.phrase_id < 0 ? _newDB.QueryFirstRecord<PhraseData>(out success, "SELECT * FROM Phrases WHERE id = ?", -wordPhrase.phrase_id)
                    : _localDB.QueryFirstRecord<PhraseData>(out success, "SELECT * FROM Phrases WHERE id = ?", wordPhrase.phrase_id);

                if (word == null || phrase == null)
                {
                    Debug.LogWarning($"Skipping WordPhrase {wordPhrase.id}: missing Word or Phrase.");
                    continue;
                }

                int resolvedWordId = -1;
                int resolvedPhraseId = -1;

                if (word.original_id == 0)
                {
                    resolvedWordId = -wordPhrase.word_id;
                }
                else
                {
                    WordData newWord = _newDB.QueryFirstRecord<WordData>(out success, "SELECT * FROM Words WHERE original_id = ?", word.original_id);
                    
                    if (newWord == null)
                    {
                        Debug.LogWarning($"Could not resolve word with original_id {word.original_id} for WordPhrase ID {wordPhrase.id}");
                        continue;
                    }
                    resolvedWordId = newWord.id;
                }

                if (phrase.original_id == 0)
                {
                    resolvedPhraseId = -wordPhrase.phrase_id;
                }
                else
                {
                    PhraseData newPhrase = _newDB.QueryFirstRecord<PhraseData>(out success, "SELECT * FROM Phrases WHERE original_id = ?", phrase.original_id);
                    
                    if (newPhrase == null)
                    {
                        Debug.LogWarning($"Could not resolve phrase with original_id {phrase.original_id} for WordPhrase ID {wordPhrase.id}");
                        continue;
                    }
                    resolvedPhraseId = newPhrase.id;
                }

                // A locally created link is inserted, and a server link is updated by its
                // original_id.
                if (wordPhrase.original_id == 0)
                {
                    string sqlQuery = "INSERT INTO WordPhrases (word_id, phrase_id, createdAt, updatedAt, is_delete, is_local) VALUES (?, ?, ?, ?, ?, ?)";
    
                    _newDB.Execute(sqlQuery, resolvedWordId, resolvedPhraseId, wordPhrase.createdAt, wordPhrase.updatedAt, wordPhrase.is_delete, wordPhrase.is_local);
                }
                else
                {
                    string sqlQuery = "UPDATE WordPhrases SET word_id = ?, phrase_id = ?, createdAt = ?, updatedAt = ?, is_delete = ?, is_local = ? WHERE original_id = ?";
    
                    _newDB.Execute(sqlQuery, resolvedWordId, resolvedPhraseId, wordPhrase.createdAt, wordPhrase.updatedAt, wordPhrase.is_delete, wordPhrase.is_local, wordPhrase.original_id);
                }
            }

            // Both transactions are committed only after every table has been merged.
            _localDB.Commit();
            _newDB.Commit();

            // Both databases are closed before their files are copied.
            _localDB.Close();
            _newDB.Close();

            // The merged download replaces the local copy, so the next download of this package
            // merges against the merged result.
            File.Copy(Path.Combine(Application.persistentDataPath, packageFileName, "data", $"{packageFileName}_bytes.bytes"), Path.Combine(Application.persistentDataPath, "local", packageFileName, "data", $"{packageFileName}_bytes.bytes"), overwrite: true);

            Debug.Log($"Database for package {package.name} merged successfully.");

            return true;
        }
        catch (Exception ex)
        {
            // Both transactions are rolled back and false is returned. The caller then keeps the
            // old list entry.
            _localDB.Rollback();
            _newDB.Rollback();
            Debug.LogWarning($"Error mergin database: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Points the message text at the given localized string and shows the panel for _msgDuration
    /// seconds, which is 3.
    /// </summary>
    private IEnumerator ShowMessage(LocalizedString message)
    {
        _messageLocalizeStringEvent.StringReference = message;

        _messagePanel.SetActive(true);
        yield return new WaitForSeconds(_msgDuration);
        _messagePanel.SetActive(false);
    }

    private void Update()
    {
        // Checked every frame, so the enter button is enabled exactly while at least one package
        // is listed.
        _enterButton.interactable = _downloadedPackagesList.packages != null && _downloadedPackagesList.packages.Count > 0;    
    }

    private void OnDestroy()
    {
        CloseDBs();
    }

    private void OnApplicationQuit()
    {
        CloseDBs();
    }

    /// <summary>
    /// Releases both SQL managers. It is called from OnDestroy and OnApplicationQuit.
    /// </summary>
    private void CloseDBs()
    {
        _localDB.Dispose();
        _newDB.Dispose();
        _localDB.Close();
        _newDB.Close();
    }
}
