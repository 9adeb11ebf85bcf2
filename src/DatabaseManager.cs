/*
 * Loads a SQLite content database into in-memory caches and serves lookups, accent-insensitive
 * prefix search, random picks and letter or category filtering from them. The caches hold words,
 * dictionary letters, UI texts, categories, word-category links, stories with their chapters, and
 * phrases. SetDatabase must run first. It copies the given file into a per-package folder under
 * the persistent data path, or reuses the copy already there, initializes the SQL manager on it
 * and calls LoadDatabase, which rebuilds every cache in a fixed order and raises OnDatabaseReady.
 * Edits write to the database with is_local set to 1, and deletes only set is_delete. The word,
 * phrase and category caches are then patched in place instead of being reloaded.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System;
using SimpleSQL;
using UnityEngine.UI;
using System.Linq;

/// <summary>
/// Singleton component that expects a SimpleSQLManager on the same GameObject. All SQL goes through
/// that manager, and every cache below is filled from its queries.
/// </summary>
public class DatabaseManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake to run; any later instance destroys its own GameObject and never
    /// becomes the instance.
    /// </summary>
    public static DatabaseManager Instance { get; private set; }
    
    // Data for each table
    private List<WordData> _wordItems = new List<WordData>();
    
    // Dictionary mapping first letter to list of words
    private Dictionary<char, List<WordData>> _wordsByFirstLetter = new Dictionary<char, List<WordData>>();
    // Dictionary with normalization map for accent-insensitive search
    private Dictionary<char, char> _normalizationMap;
    /// <summary>
    /// Maps UI entry names to their text. GetLocalizedText falls back to the key itself when a name
    /// is missing.
    /// </summary>
    private Dictionary<string, string> _localizationTexts = new Dictionary<string, string>();
    /// <summary>
    /// Keyed by the dictionary name exactly as stored, so lookups are case-sensitive; a later row
    /// with the same name replaces an earlier one.
    /// </summary>
    private Dictionary<string, DictionaryItem> _dictionaryItems = new Dictionary<string, DictionaryItem>();
    /// <summary>
    /// Arrives ordered by name from SQL; after an add or update it is re-sorted by name, ignoring
    /// case.
    /// </summary>
    private List<CategoryItem> _categories = new List<CategoryItem>();
    
    /// <summary>
    /// Keys are upper-cased dictionary names. In filtered search a word whose first letter has no
    /// key is rejected, while IsLetterEnabled reports an unknown key as enabled.
    /// </summary>
    private Dictionary<string, bool> _activeLetterFilters = new Dictionary<string, bool>();
    /// <summary>
    /// Category id to enabled flag. An id with no entry counts as enabled, both in the filter
    /// checks and in IsCategoryEnabled.
    /// </summary>
    private Dictionary<int, bool> _activeCategoryFilters = new Dictionary<int, bool>();
    /// <summary>
    /// Master switch for letter filtering; SearchWords and GetRandomWord take the filtered path
    /// when this or the category switch is on. LoadDatabase resets it to false.
    /// </summary>
    private bool _isFilterByLettersEnabled;
    /// <summary>
    /// Master switch for category filtering, reset to false by LoadDatabase like the letter switch.
    /// </summary>
    private bool _isFilterByCategoriesEnabled;
    
    /// <summary>
    /// Raw link rows as loaded. The category filter scans this whole list once per candidate word,
    /// and later associations made through this class do not appear here until the next load.
    /// </summary>
    private List<WordCategory> _wordCategoryLinks = new List<WordCategory>();
    /// <summary>
    /// Word id to the category ids of its links, in link order. A word linked twice to one category
    /// lists that id twice.
    /// </summary>
    private Dictionary<int, List<int>> _wordToCategoryIds = new Dictionary<int, List<int>>();
    /// <summary>
    /// Each story is paired with its chapters ordered by number. Keys are StoryData objects, so
    /// lookups depend on StoryData's own equality.
    /// </summary>
    private Dictionary<StoryData, List<ChapterData>> _storiesData = new Dictionary<StoryData, List<ChapterData>>();
    /// <summary>
    /// Phrase cache kept by the add, update and remove methods; GetAllPhrases bypasses it and
    /// queries the table each time.
    /// </summary>
    private List<PhraseData> _phrasesData = new List<PhraseData>();
    
    /// <summary>
    /// Becomes true only at the end of a LoadDatabase that threw nothing, and false again at the
    /// start of the next load.
    /// </summary>
    private bool _isDatabaseLoaded = false;
    
    private SimpleSQLManager _sqlManager;
    
    /// <summary>
    /// Returns the live dictionary rather than a copy, so a caller's changes alter the cache; it
    /// returns null before loading.
    /// </summary>
    public Dictionary<StoryData, List<ChapterData>> StoriesData
    {
        get
        {
            if (!_isDatabaseLoaded)
            {
                Debug.LogWarning("Attempting to access stories data before database is loaded");
                return null;
            }
            return _storiesData;
        }
    }
    
    /// <summary>
    /// Nothing in this class clears this flag after CloseDB.
    /// </summary>
    public bool IsDatabaseLoaded => _isDatabaseLoaded;
    
    /// <summary>
    /// Raised after the loaded flag is set, so handlers can already read every cache. It fires once
    /// per successful load.
    /// </summary>
    public event Action OnDatabaseReady;

    /// <summary>
    /// A duplicate is destroyed before it fetches a SQL manager, so only the surviving instance
    /// holds one.
    /// </summary>
    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            // GetComponent returns null when the component is absent, and Start reports that case.
            _sqlManager = GetComponent<SimpleSQLManager>();
        }
        else
        {
            Debug.LogWarning("Multiple instances of DatabaseManager detected. Destroying this instance.");
            Destroy(gameObject);
        }
    }
    
    /// <summary>
    /// Only checks for the manager; loading waits for an explicit SetDatabase call.
    /// </summary>
    void Start()
    {
        if (_sqlManager == null)
        {
            Debug.LogError("SimpleSQLManager not found on GameObject");
            return;
        }
    }
    
    /// <summary>
    /// For package "abc", the copy lives at local/abc/data/abc_bytes.bytes under the persistent
    /// data path. The manager's databaseFile.name is given that same path without the ".bytes"
    /// extension.
    /// </summary>
    public void SetDatabase(string sqliteFilePath)
    {
        // When the copy already exists, sqliteFilePath is never read; the stored copy is opened as
        // is and keeps any local edits.
        if (File.Exists(Path.Combine(Application.persistentDataPath, "local", PackageManager.Instance.CurrentPackage, "data", PackageManager.Instance.CurrentPackage + "_bytes.bytes")))
        {
            _sqlManager.databaseFile.name = Path.Combine(Application.persistentDataPath, "local", PackageManager.Instance.CurrentPackage, "data", PackageManager.Instance.CurrentPackage + "_bytes");
            _sqlManager.Initialize(true);
            LoadDatabase();
            return;
        }
            // Copy branch: an exception from reading, writing or initializing is logged, and
            // LoadDatabase does not run, so the loaded flag keeps its old value.
            try
            {
                // Read file as bytes
                byte[] fileBytes = File.ReadAllBytes(sqliteFilePath);
                
                // Save bytes to the database file
                string dbPath = Path.Combine(Application.persistentDataPath, "local", PackageManager.Instance.CurrentPackage, "data", PackageManager.Instance.CurrentPackage + "_bytes.bytes");
                
                // Create directory if it doesn't exist
                Directory.CreateDirectory(Path.GetDirectoryName(dbPath));
                
                // Write bytes to the file
                File.WriteAllBytes(dbPath, fileBytes);
                
                // The file must be written before this point, because Initialize opens whatever
                // the name points to.
                _sqlManager.databaseFile.name = Path.Combine(Application.persistentDataPath, "local", PackageManager.Instance.CurrentPackage, "data", PackageManager.Instance.CurrentPackage + "_bytes");
                _sqlManager.Initialize(true);
                
                LoadDatabase();
            }
            catch (Exception e)
            {
                Debug.LogError($"Error updating database: {e.Message}");
            }
    }
    
    /// <summary>
    /// Order matters. LoadAllWords makes the first NormalizeText call, which rebuilds the
    /// normalization map from the new database. LoadFilters needs dictionary items and categories
    /// already loaded. The word, UI, dictionary, story and phrase loaders rethrow and abort the
    /// load. The category and link loaders swallow their errors and leave empty lists.
    /// </summary>
    private void LoadDatabase()
    {
        try
        {
            _isDatabaseLoaded = false;
            _isFilterByLettersEnabled = false;
            _isFilterByCategoriesEnabled = false;
            
            // Nulling the map makes the next NormalizeText call rebuild it, so a different
            // database never reuses old letter mappings.
            _normalizationMap = null;
            _wordItems.Clear();
            _wordsByFirstLetter.Clear();
            _dictionaryItems.Clear();
            _storiesData.Clear();
            // The UI text cache is cleared inside LoadUserInterfaces, and the category and link
            // lists are replaced by their own loaders.
            _phrasesData.Clear();
            
            LoadAllWords();
            LoadUserInterfaces();
            LoadDictionaryItems();
            LoadCategories();
            LoadWordCategories();
            LoadFilters();
            LoadStories();
            LoadPhrases();
            // If any step above threw, execution jumps to the catch. The flag then stays false and
            // no event fires, although caches filled before the failure keep their contents.
            _isDatabaseLoaded = true;
            OnDatabaseReady?.Invoke();
        }
        catch (Exception e)
        {
            Debug.LogError($"Error loading database: {e.Message}");
            _isDatabaseLoaded = false;
        }
    }
    
    /// <summary>
    /// Rows with an empty name are skipped. An exception is logged and rethrown so the whole load
    /// stops.
    /// </summary>
    private void LoadDictionaryItems()
    {
        try
        {
            string query = "SELECT * FROM Dictionaries WHERE is_delete = 0 ORDER BY name";
            var results = _sqlManager.Query<DictionaryItem>(query);
            foreach (var dictionary in results)
            {
                if (!string.IsNullOrEmpty(dictionary.name))
                {
                    _dictionaryItems[dictionary.name] = dictionary;
                    Debug.Log($"Loaded dictionary item: {dictionary.name}");
                }
            }
            print("Amount of entries in Dictionary Items: " + _dictionaryItems.Count);
        }
        catch (Exception e)
        {
            Debug.LogError($"Error loading dictionary items: {e.Message}");
            throw;
        }
    }
    
    /// <summary>
    /// The list object is replaced with the query result. On failure the previous list is emptied
    /// instead, so later code sees zero categories rather than stale ones.
    /// </summary>
    private void LoadCategories()
    {
        try
        {
            string query = "SELECT * FROM Categories WHERE is_delete = 0 ORDER BY name";
            _categories = _sqlManager.Query<CategoryItem>(query);
        }
        catch (Exception e)
        {
            Debug.LogError($"Error loading categories: {e.Message}");
            _categories.Clear();
        }
    }
    
    
    /// <summary>
    /// A query failure leaves an empty link list, so with category filtering on no word can pass.
    /// </summary>
    private void LoadWordCategories()
    {
        try
        {
            string query = "SELECT * FROM WordCategories WHERE is_delete = 0";
            _wordCategoryLinks = _sqlManager.Query<WordCategory>(query);
        }
        catch (Exception e)
        {
            Debug.LogError($"Error loading WordCategories: {e.Message}");
            _wordCategoryLinks.Clear();
        }

        // Builds a word-to-categories index from the links that are not deleted.
        foreach (var link in _wordCategoryLinks)
        {
            if (!_wordToCategoryIds.ContainsKey(link.word_id))
            {
                _wordToCategoryIds[link.word_id] = new List<int>();
            }
            _wordToCategoryIds[link.word_id].Add(link.category_id);
        }
    }
    
    /// <summary>
    /// Public so callers can reset every letter and category filter to enabled; it leaves the two
    /// master switches as they are. Dictionary names "a" and "A" both map to the single key "A".
    /// </summary>
    public void LoadFilters()
    {
        _activeLetterFilters.Clear();
        _activeCategoryFilters.Clear();

        foreach (var dict in _dictionaryItems.Values)
        {
            if (!string.IsNullOrEmpty(dict.name))
            {
                // Upper-casing with the invariant culture matches the key form SearchFilteredWords
                // and SetLetterFilter compute.
                string key = dict.name.ToUpperInvariant();
                if (!_activeLetterFilters.ContainsKey(key))
                {
                    _activeLetterFilters[key] = true;
                }
            }
        }

        // Only categories present in the cache get an entry; ids seen solely in links stay absent
        // and therefore count as enabled.
        foreach (var category in _categories)
        {
            if (!_activeCategoryFilters.ContainsKey(category.id))
            {
                _activeCategoryFilters[category.id] = true;
            }
        }

    }
    
    /// <summary>
    /// Runs one chapter query per story, each bound to that story's id through the storie_id
    /// column. Dictionary.Add throws if two stories compare equal, and that exception is rethrown
    /// and aborts the load.
    /// </summary>
    private void LoadStories()
    {
        try
        {
            string storyQuery = "SELECT * FROM stories WHERE is_delete = 0 ORDER BY id";
            var storyResults = _sqlManager.Query<StoryData>(storyQuery);
            
            foreach (var story in storyResults)
            {
                
                Debug.Log($"Processing story: ID={story.id}, Name={story.name}");
                string chapterQuery = "SELECT * FROM chapters WHERE storie_id = ? ORDER BY number";
                var chapters = _sqlManager.Query<ChapterData>(chapterQuery, story.id);
                
                _storiesData.Add(story, chapters);
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Error loading Stories: {e.Message}");
            throw;
        }
    }
    
     // Method to get a dictionary item by name
    public DictionaryItem GetDictionaryItem(string name)
    {
        if (!_isDatabaseLoaded)
        {
            Debug.LogWarning("Attempting to get dictionary item before database is loaded");
            return null;
        }
        
        // The lookup is an exact, case-sensitive match on the stored name; a null name makes
        // TryGetValue throw.
        return _dictionaryItems.TryGetValue(name, out var item) ? item : null;
    }

    // Method to get multiple dictionary items by their names
    public Dictionary<string, DictionaryItem> GetDictionaryItems(IEnumerable<string> names)
    {
        if (!_isDatabaseLoaded)
        {
            Debug.LogWarning("Attempting to get dictionary items before database is loaded");
            return new Dictionary<string, DictionaryItem>();
        }

        Dictionary<string, DictionaryItem> result = new Dictionary<string, DictionaryItem>();
        
        foreach (string name in names)
        {
            // Names that are unknown are skipped, and a name listed twice appears once in the
            // result.
            if (_dictionaryItems.TryGetValue(name, out var item) && !result.ContainsKey(name))
            {
                result[name] = item;
            }
        }
        
        return result;
    }
    
    // Method to get all dictionary items (useful for debugging or listing all available dictionaries)
    public Dictionary<string, DictionaryItem> GetAllDictionaryItems()
    {
        // Unlike GetAllCategoryItems, this returns an empty dictionary rather than null before
        // loading.
        if (!_isDatabaseLoaded)
        {
            Debug.LogWarning("Attempting to get dictionary items before database is loaded");
            return new Dictionary<string, DictionaryItem>();
        }
        
        // Return a copy of the dictionary to prevent external modification
        return new Dictionary<string, DictionaryItem>(_dictionaryItems);
    }
    
    /// <summary>
    /// Returns the live cached list, not a copy, and null before loading.
    /// </summary>
    public List<CategoryItem> GetAllCategoryItems()
    {
        if (!_isDatabaseLoaded)
        {
            Debug.LogWarning("Attempting to get filters before database is loaded");
            return null;
        }
        
        return _categories;
    }
    
    /// <summary>
    /// Each word gets a normalized_name of its lower-cased name passed through NormalizeText, then
    /// lands in the main list and in a bucket keyed by its upper-cased first character. For
    /// example, if the map holds 'é'→'e', "école" is stored with normalized_name "ecole" in bucket
    /// 'É'.
    /// </summary>
    private void LoadAllWords()
    {
        try
        {
            // Get all words without filtering
            string query = "SELECT * FROM words WHERE is_delete = 0 ORDER BY name";
            // Rows arrive sorted by name, so the main list starts in that order; later additions
            // are appended at the end.
            var results = _sqlManager.Query<WordData>(query);
            
            foreach (var word in results)
            {
                if (word.additional_information != null)
                {
                    print(word.name + " has additional info: " + word.additional_information);
                }
                
                // Pre-normalize the name for faster searching
                word.normalized_name = NormalizeText(word.name.ToLowerInvariant());
                
                // Add to the main list
                _wordItems.Add(word);
                
                // Add to the dictionary by first letter for quick filtering
                if (!string.IsNullOrEmpty(word.name))
                {
                    // char.ToUpper uses the current culture, and GetRandomWordByLetter upper-cases
                    // its argument the same way, so both sides agree.
                    char firstLetter = char.ToUpper(word.name[0]);
                    if (!_wordsByFirstLetter.ContainsKey(firstLetter))
                    {
                        _wordsByFirstLetter[firstLetter] = new List<WordData>();
                    }
                    
                    _wordsByFirstLetter[firstLetter].Add(word);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Error loading words: {e.Message}");
            throw;
        }
    }
    
    /// <summary>
    /// Replaces the phrase list with the query result; on error it logs and rethrows so the whole
    /// load stops.
    /// </summary>
    private void LoadPhrases()
    {
        try
        {
            string query = "SELECT * FROM Phrases WHERE is_delete = 0 ORDER BY name";
            _phrasesData = _sqlManager.Query<PhraseData>(query);
        }
        catch (Exception e)
        {
            Debug.LogError($"Error loading phrases: {e.Message}");
            throw;
        }
    }
    
    // This builds a dictionary that maps each dictionary letter to the letter given in its additional_information
    private void BuildNormalizationMap()
    {
        // A new map is assigned before querying, so even if the query fails it is no longer null
        // afterwards.
        _normalizationMap = new Dictionary<char, char>();
        
        // Query the database for all entries with a value in additional_information
        var dictionaryItems = _sqlManager.Query<DictionaryItem>(
            "SELECT name, additional_information FROM Dictionaries WHERE additional_information IS NOT NULL"
        );
        
        foreach (var dictItem in dictionaryItems)
        {
            // Only the first character of each side is used. For a row with name "Ñ" and
            // additional_information "N", the map gets 'ñ'→'n'.
            if (!string.IsNullOrEmpty(dictItem.name) && !string.IsNullOrEmpty(dictItem.additional_information))
            {
                // Get the first character of the name (lowercase)
                char nameChar = dictItem.name.ToLower()[0];
                // Get the character it is normalized to (lowercase)
                char normalizedChar = dictItem.additional_information.ToLower()[0];
                
                // Add to the map if not already there
                if (!_normalizationMap.ContainsKey(nameChar))
                {
                    _normalizationMap.Add(nameChar, normalizedChar);
                }
            }
        }
    }
    
    /// <summary>
    /// Replaces the UI text cache. Rows with an empty name or value are skipped, and later rows
    /// with the same name overwrite earlier ones.
    /// </summary>
    private void LoadUserInterfaces()
    {
        try
        {
            _localizationTexts.Clear();
            
            string query = "SELECT * FROM UserInterfaces WHERE is_delete = 0";
            var results = _sqlManager.Query<UserInterfaceData>(query);

            foreach (var ui in results)
            {
                if (!string.IsNullOrEmpty(ui.name) && !string.IsNullOrEmpty(ui.value))
                {
                    _localizationTexts[ui.name] = ui.value;
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Error loading user interfaces: {e.Message}");
            throw;
        }
    }
    
    // Get all words without any filtering
    public List<WordData> GetAllWords()
    {
        // The returned list is a new list, but its WordData objects are the cached instances, so
        // edits to them change the cache.
        if (!_isDatabaseLoaded)
        {
            Debug.LogWarning("Attempting to get words before database is loaded");
            return new List<WordData>();
        }
        
        return new List<WordData>(_wordItems);
    }
    
    // Search words without filter restrictions
    public List<WordData> SearchUnfilteredWords(string searchText)
    {
        // Prefix match on normalized, lower-cased text. Searching "Ec" becomes "ec" and matches a
        // word stored as "ecole". An empty search matches every word, and a null search throws.
        if (!_isDatabaseLoaded)
        {
            Debug.LogWarning("Attempting to search words before database is loaded");
            return new List<WordData>();
        }
        
        // The list is never null here; this branch only catches a load that found no words.
        if (_wordItems == null || _wordItems.Count == 0)
        {
            Debug.LogWarning("Word list is empty. Did you forget to call LoadAllWords()?");
            return new List<WordData>();
        }

        // The search text goes through the same lower-casing and map as each word's stored
        // normalized_name, so the two forms are comparable.
        string normalizedSearch = NormalizeText(searchText.ToLowerInvariant());

        return _wordItems
            .Where(word => word.normalized_name.StartsWith(normalizedSearch))
            .OrderBy(word => word.name)
            .ToList();
    }

    
    // Search words with filter restrictions
    public List<WordData> SearchFilteredWords(string searchText)
    {
        // Unlike the unfiltered search, an empty or null search text returns an empty list here.
        if (!_isDatabaseLoaded || string.IsNullOrEmpty(searchText))
            return new List<WordData>();

        string normalizedSearch = NormalizeText(searchText.ToLowerInvariant());
        List<WordData> results = new List<WordData>();

        foreach (var word in _wordItems)
        {
            // Check if the word name starts with the search text (after normalization)
            if (string.IsNullOrEmpty(word.name) || 
                string.IsNullOrEmpty(word.normalized_name) ||
                !word.normalized_name.StartsWith(normalizedSearch))
                continue;

            // Apply first letter filter
            if (_isFilterByLettersEnabled)
            {
                // The key is a single upper-cased character, so a word passes only if a dictionary
                // whose whole name equals that letter exists and is enabled. Multi-character
                // dictionary names never match.
                string firstLetter = word.name.Substring(0, 1).ToUpperInvariant();
                if (!_activeLetterFilters.TryGetValue(firstLetter, out bool firstLetterEnabled) || !firstLetterEnabled)
                    continue;
            }

            // Apply category filter
            if (_isFilterByCategoriesEnabled)
            {
                // The word passes if any of its links points to an enabled or unknown category, so
                // a word with no links is always rejected while this filter is on.
                bool matchesCategory = _wordCategoryLinks
                    .Where(link => link.word_id == word.id)
                    .Select(link => link.category_id)
                    .Any(catId => !_activeCategoryFilters.ContainsKey(catId) || _activeCategoryFilters[catId]);

                if (!matchesCategory)
                    continue;
            }

            results.Add(word);
        }
        
        // The result is re-sorted by name, so ordering does not depend on the main list, which may
        // have words appended out of order.
        return results.OrderBy(word => word.name).ToList();
    }
    
    // Main search method that decides which filtering to use
    public List<WordData> SearchWords(string searchText)
    {
        // If any filters are enabled, use filtered search
        if (_isFilterByLettersEnabled || _isFilterByCategoriesEnabled)
        {
            // Filtered search returns an empty list for empty text, while the unfiltered branch
            // returns every word.
            return SearchFilteredWords(searchText);
        }
        else
        {
            return SearchUnfilteredWords(searchText);
        }
    }
    
    /// <summary>
    /// Returns null before loading, when there are no words, or when no word passes the active
    /// filters.
    /// </summary>
    public WordData GetRandomWord()
    {
        if (!_isDatabaseLoaded)
        {
            Debug.LogWarning("Attempting to get random word before database is loaded");
            return null;
        }

        if (_wordItems.Count > 0)
        {
            // The fast path picks from all words, including any with an empty name that the
            // filtered path skips.
            if (!_isFilterByCategoriesEnabled && !_isFilterByLettersEnabled)
            {
                // Random.Range with ints excludes the upper bound, so the index runs from 0 to
                // Count-1.
                int rnd = UnityEngine.Random.Range(0, _wordItems.Count);
                return _wordItems[rnd];
            }

            List<WordData> filteredWords = new List<WordData>();

            foreach (var word in _wordItems)
            {
                if (string.IsNullOrEmpty(word.name)) continue;
                
                // Apply first letter filter
                if (_isFilterByLettersEnabled)
                {
                    string firstLetter = word.name.Substring(0, 1).ToUpperInvariant();
                    if (!_activeLetterFilters.TryGetValue(firstLetter, out bool letterEnabled) || !letterEnabled)
                        continue;
                }
                
                // Apply category filter
                if (_isFilterByCategoriesEnabled)
                {
                    // The same category rule as filtered search: at least one link must point to
                    // an enabled or unknown category.
                    bool matchesCategory = _wordCategoryLinks
                        .Where(link => link.word_id == word.id)
                        .Select(link => link.category_id)
                        .Any(catId => !_activeCategoryFilters.ContainsKey(catId) || _activeCategoryFilters[catId]);
                    
                    if (!matchesCategory)
                        continue;
                }
                
                filteredWords.Add(word);
            }

            // If we have filtered words, return a random one from that list
            if (filteredWords.Count > 0)
            {
                int rnd = UnityEngine.Random.Range(0, filteredWords.Count);
                return filteredWords[rnd];
            }
        }
        
        // If we couldn't find a word, return null
        return null;
    }
    
    /// <summary>
    /// Reads the first-letter buckets, so it ignores both filter switches.
    /// </summary>
    public WordData GetRandomWordByLetter(char letter)
    {
        if (!_isDatabaseLoaded)
        {
            Debug.LogWarning("Attempting to get random word before database is loaded");
            return null;
        }
        // Without this, a lower-case argument would never find a bucket, since buckets are keyed
        // by upper-cased characters.
        letter = char.ToUpper(letter); // Ensure case-insensitive match
        if (_wordsByFirstLetter.ContainsKey(letter) && _wordsByFirstLetter[letter].Count > 0)
        {
            int rnd = UnityEngine.Random.Range(0, _wordsByFirstLetter[letter].Count);
            return _wordsByFirstLetter[letter][rnd];
        }
        
        // No words found for this letter
        return null;
    }
    
    
    // Helper method to normalize text for comparison
    private string NormalizeText(string input)
    {
        // Build the map if it doesn't exist yet
        if (_normalizationMap == null)
        {
            // The first call after a load triggers the map build, which queries the database, so
            // this needs an initialized SQL manager.
            BuildNormalizationMap();
        }
        
        // If we have no special characters to normalize, return the original
        if (_normalizationMap.Count == 0)
        {
            // With an empty map, the input comes back unchanged.
            return input;
        }
        
        // Normalize each character using our dynamic map
        char[] chars = new char[input.Length];
        // The mapping is one character to one character, so the output length equals the input
        // length and a prefix of the normalized text lines up with a prefix of the original.
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            // If this character is in our map, use the normalized version
            chars[i] = _normalizationMap.TryGetValue(c, out char normalizedChar) ? normalizedChar : c;
        }
        
        return new string(chars);
    }
    
    /// <summary>
    /// No loaded check: before loading, every key comes back as itself. A null key throws.
    /// </summary>
    public string GetLocalizedText(string key)
    {
        return _localizationTexts.TryGetValue(key, out var value) ? value : key;
    }

    // Set the filter state for a specific letter
    public void SetLetterFilter(string letter, bool isEnabled)
    {
        // An empty or null letter leaves all filters as they were.
        if (string.IsNullOrEmpty(letter))
            return;
            
        // Setting the key directly creates an entry even for a letter LoadFilters never saw.
        string upperLetter = letter.ToUpperInvariant();
    
        // Set state for the letter itself
        _activeLetterFilters[upperLetter] = isEnabled;

        // Find related dictionary entries where additional_information is the target letter
        foreach (var entry in _dictionaryItems)
        {
            // additional_information is compared with the letter as passed, case included, and
            // only entries that already have a filter key change. SetLetterFilter("N", false)
            // turns off "N" and any existing entry such as "Ñ" whose additional_information is
            // "N".
            if (entry.Value.additional_information == letter && 
                !string.IsNullOrEmpty(entry.Key) &&
                _activeLetterFilters.Keys.Contains(entry.Key.ToUpperInvariant()))
            {
                _activeLetterFilters[entry.Key.ToUpperInvariant()] = isEnabled;
            }
        }
    }

    // Check if a letter is enabled
    public bool IsLetterEnabled(string letter)
    {
        // A missing key counts as enabled; a null letter throws.
        return !_activeLetterFilters.TryGetValue(letter.ToUpperInvariant(), out bool isEnabled) || isEnabled;
    }

    // Set the filter state for a specific category
    public void SetCategoryFilter(int categoryId, bool isEnabled)
    {
        // Any id can be added, including one that is not in the category cache.
        _activeCategoryFilters[categoryId] = isEnabled;
    }

    // Check if a category is enabled
    public bool IsCategoryEnabled(int categoryId)
    {
        // Ids with no entry report enabled, matching the filter checks in search.
        return !_activeCategoryFilters.ContainsKey(categoryId) || _activeCategoryFilters[categoryId];
    }
    
    /// <summary>
    /// Takes effect on the next SearchWords or GetRandomWord call; the filter maps themselves are
    /// untouched.
    /// </summary>
    public void SetFilterByLettersEnabled(bool isEnabled)
    {
        _isFilterByLettersEnabled = isEnabled;
    }
    
    public void SetFilterByCategoryEnable(bool isEnabled)
    {
        _isFilterByCategoriesEnabled = isEnabled;
    }

    /// <summary>
    /// Inserts the row, reads back its generated id, then appends the word to the main list and its
    /// letter bucket without re-sorting. The timestamps, flags and asset names are taken from the
    /// caller's object as given.
    /// </summary>
    public void AddNewWord(WordData newWord)
    {
        if (newWord == null)
        {
            Debug.LogError("New word is null");
            return;
        }

        // Prepare the query
        string insertWordQuery = @"INSERT INTO Words (name, image, video_hands, video_mouth, is_delete, createdAt, updatedAt, is_local) VALUES (?, ?, ?, ?, ?, ?, ?, ?)";

        // Execute returns the affected row count; anything but 1 counts as failure and the caches
        // stay unchanged.
        int queryResult = _sqlManager.Execute(insertWordQuery, newWord.name, newWord.image, newWord.video_hands, newWord.video_mouth, newWord.is_delete, newWord.createdAt, newWord.updatedAt, newWord.is_local);

        
        if (queryResult != 1)
        {
            Debug.LogError($"Failed to add new word: {newWord.name}. Query result: {queryResult}");
            return;
        }
        
        string lastInsertIdQuery = "SELECT last_insert_rowid() AS id";
        bool isQuerySuccessful;
        // last_insert_rowid belongs to the connection, so it must run right after the insert on
        // the same manager.
        WordData lastWord = _sqlManager.QueryFirstRecord<WordData>(out isQuerySuccessful, lastInsertIdQuery);

        if (isQuerySuccessful)
        {
            print($"Word {newWord.name} added with an id of {lastWord.id}");
            newWord.id = lastWord.id;
            // Normalizing here lets the new word match prefix searches at once.
            newWord.normalized_name = NormalizeText(newWord.name.ToLowerInvariant());

            _wordItems.Add(newWord);

            if (!string.IsNullOrEmpty(newWord.name))
            {
                char firstLetter = char.ToUpper(newWord.name[0]);
                if (!_wordsByFirstLetter.ContainsKey(firstLetter))
                {
                    _wordsByFirstLetter[firstLetter] = new List<WordData>();
                }

                _wordsByFirstLetter[firstLetter].Add(newWord);
            }

        }
        else
        {
            Debug.LogError("Failed to retrieve the ID of the newly inserted word.");
            return;
        }
    }

    /// <summary>
    /// This is a soft delete. The row is kept with is_delete = 1, and is_local marks it as changed
    /// on this device. The main list and the letter bucket remove the entries whose id matches,
    /// whichever instance was passed. A null word, or one with an empty name, throws.
    /// </summary>
    public void RemoveWord(WordData word)
    {
        string query = "UPDATE Words SET is_delete = 1, is_local = 1 WHERE id = ?";
        // The row count is not checked, so the caches are updated even if no row matched.
        _sqlManager.Execute(query, word.id);

        // Remove from the main list
        _wordItems.Remove(_wordItems.Find(x => x.id == word.id));

        // Remove from the dictionary by first letter
        char firstLetter = char.ToUpper(word.name[0]);
        // The bucket is found from the name on the passed object, so it must hold the name the
        // word was cached under.
        if (_wordsByFirstLetter.ContainsKey(firstLetter))
        {
            _wordsByFirstLetter[firstLetter].RemoveAll(x => x.id == word.id);
        }
    }

    /// <summary>
    /// Reads the current row from the database to compare asset names. Unchanged assets of a
    /// non-local row are copied into the local asset folders, and changed assets of a local row
    /// have their old local file deleted. File.Copy without overwrite throws if the destination
    /// exists, which stops the method before the database write.
    /// </summary>
    public void UpdateWord(WordData updatedWord)
    {
        // Query the database to get the current record for the word
        string queryToGetCurrentWord = @"SELECT * FROM Words WHERE id = ? AND is_delete = 0";

        bool isQuerySuccessful;
        WordData currentWord =  _sqlManager.QueryFirstRecord<WordData>(out isQuerySuccessful, queryToGetCurrentWord, updatedWord.id);

        // A deleted word or an unknown id stops the method before any file or row changes.
        if (currentWord == null || isQuerySuccessful == false)
        {
            Debug.LogError($"Word with ID {updatedWord.id} not found in the database.");
            return;
        }

        // is_local 0: the word still uses packaged assets, so each unchanged asset is copied into
        // the local folders.
        if (currentWord.is_local == 0)
        {
            if (currentWord.image == updatedWord.image)
            {
                // If the image is unchanged, it is copied to local
                string imageSourcePath = PackageManager.Instance.GetWordAssetsPath(currentWord.image);
                if (File.Exists(imageSourcePath))
                {
                    File.Copy(imageSourcePath, PackageManager.Instance.GetLocalWordAssetsPath(currentWord.image));
                }
            }

            if (currentWord.video_hands == updatedWord.video_hands)
            {
                // If the video is unchanged, it is copied to local
                string videoSourcePath = PackageManager.Instance.GetWordAssetsPath(currentWord.video_hands);
                if (File.Exists(videoSourcePath))
                {
                    File.Copy(videoSourcePath, PackageManager.Instance.GetLocalWordAssetsPath(currentWord.video_hands));
                }
            }

            if (currentWord.video_mouth == updatedWord.video_mouth)
            {
                // If the video is unchanged, it is copied to local
                string videoSourcePath = PackageManager.Instance.GetWordAssetsPath(currentWord.video_mouth);
                if (File.Exists(videoSourcePath))
                {
                    File.Copy(videoSourcePath, PackageManager.Instance.GetLocalWordAssetsPath(currentWord.video_mouth));
                }
            }
        }
        else
        {
            // Already local: an asset name that changed has its old local file removed.
            if (currentWord.image != updatedWord.image)
            {
                string imageSourcePath =
                    PackageManager.Instance.GetLocalWordAssetsPath(currentWord.image);
                if (File.Exists(imageSourcePath))
                {
                    File.Delete(imageSourcePath);
                }
            }

            if (currentWord.video_hands != updatedWord.video_hands)
            {
                string videoSourcePath =
                    PackageManager.Instance.GetLocalWordAssetsPath(currentWord.video_hands);
                if (File.Exists(videoSourcePath))
                {
                    File.Delete(videoSourcePath);
                }
            }

            if (currentWord.video_mouth != updatedWord.video_mouth)
            {
                string videoSourcePath =
                    PackageManager.Instance.GetLocalWordAssetsPath(currentWord.video_mouth);
                if (File.Exists(videoSourcePath))
                {
                    File.Delete(videoSourcePath);
                }
            }
        }

        // Prepare the query to update the word in the database
        string updateQuery = @"UPDATE Words SET name = ?, image = ?, video_hands = ?, video_mouth = ?, is_local = ?, updatedAt = ? WHERE id = ?";

        // The row is always flagged local after an edit, and the in-memory object is updated to
        // match. The caches then hold this object in place of the one with the same id, under the
        // first letter of its new name; the main list is not re-sorted.
        _sqlManager.Execute(updateQuery, updatedWord.name, updatedWord.image, updatedWord.video_hands, updatedWord.video_mouth, 1, DateTime.Now, updatedWord.id);
        
        updatedWord.normalized_name = NormalizeText(updatedWord.name.ToLowerInvariant());
        updatedWord.is_local = 1;

        // If no cached word has this id, neither the main list nor any bucket changes.
        int cachedIndex = _wordItems.FindIndex(x => x.id == updatedWord.id);
        if (cachedIndex >= 0)
        {
            _wordItems[cachedIndex] = updatedWord;

            // Every bucket is purged because a rename can move the word to a different first
            // letter.
            foreach (var bucket in _wordsByFirstLetter.Values)
            {
                bucket.RemoveAll(x => x.id == updatedWord.id);
            }

            char firstLetter = char.ToUpper(updatedWord.name[0]);
            if (!_wordsByFirstLetter.ContainsKey(firstLetter))
            {
                _wordsByFirstLetter[firstLetter] = new List<WordData>();
            }

            _wordsByFirstLetter[firstLetter].Add(updatedWord);
        }
    }
    
    // Get all phrases
    public List<PhraseData> GetAllPhrases()
    {
        // Queries the table on each call, so the result never depends on the phrase cache.
        if (!_isDatabaseLoaded)
        {
            Debug.LogWarning("Attempting to get phrases before database is loaded");
            return new List<PhraseData>();
        }

        string query = "SELECT * FROM Phrases WHERE is_delete = 0 ORDER BY name";
        return _sqlManager.Query<PhraseData>(query);
    }

    // Add a phrase
    public PhraseData AddNewPhrase(PhraseData newPhrase)
    {
        // Returns null for null input or a failed insert, an empty PhraseData if the id read-back
        // fails, and otherwise the same object with its id set.
        if (newPhrase == null)
        {
            Debug.LogError("New phrase is null");
            return null;
        }

        string insertPhraseQuery = @"INSERT INTO Phrases (name, video, is_delete, additional_information, createdAt, updatedAt, is_local) VALUES (?, ?, ?, ?, ?, ?, ?)";

        // Execute the query to insert the new phrase
        int queryResult = _sqlManager.Execute(insertPhraseQuery, 
            newPhrase.name, 
            newPhrase.video, 
            newPhrase.is_delete, 
            newPhrase.additional_information, 
            newPhrase.createdAt, 
            newPhrase.updatedAt, 
            newPhrase.is_local
        );

        if (queryResult != 1)  // Check if the insert was successful
        {
            Debug.LogError($"Failed to add new phrase: {newPhrase.name}. Query result: {queryResult}");
            return null;
        }
        
        // Fetch the last inserted row (primary key)
        string lastInsertIdQuery = "SELECT last_insert_rowid() AS id";
        bool isQuerySuccessful;
        // Must follow the insert directly, since last_insert_rowid reports the connection's latest
        // insert.
        PhraseData lastPhrase = _sqlManager.QueryFirstRecord<PhraseData>(out isQuerySuccessful, lastInsertIdQuery);

        if (isQuerySuccessful)
        {
            print($"Phrase {newPhrase.name} added with an id of {lastPhrase.id}");
            newPhrase.id = lastPhrase.id;  // Set the generated ID
    
            // Add the new phrase to the list of phrases
            _phrasesData.Add(newPhrase);
            return newPhrase;
        }
        else
        {
            Debug.LogError("Failed to retrieve the ID of the newly inserted phrase.");
        }

        // This fallback object is not added to the cache.
        return new PhraseData();  // Return a new phrase data if there was an error
    }
    
    /// <summary>
    /// Same insert, read-back and return pattern as AddNewPhrase, but the category cache is
    /// re-sorted by name afterwards. The filter map gets no entry for it, so the new category
    /// counts as enabled.
    /// </summary>
    public CategoryItem AddNewCategory(CategoryItem newCategory)
    {
        if (newCategory == null)
        {
            Debug.LogError("New category is null");
            return null;
        }

        string insertCategoryQuery = @"INSERT INTO Categories 
                              (name, image, is_delete, createdAt, updatedAt, additional_information, is_local) 
                              VALUES (?, ?, ?, ?, ?, ?, ?)";

        int queryResult = _sqlManager.Execute(
            insertCategoryQuery,
            newCategory.name,
            newCategory.image,
            newCategory.is_delete,
            newCategory.createdAt,
            newCategory.updatedAt,
            newCategory.additional_information,
            newCategory.is_local
        );

        if (queryResult != 1)
        {
            Debug.LogError($"Failed to add new category: {newCategory.name}. Query result: {queryResult}");
            return null;
        }

        // Get last inserted ID
        string lastInsertIdQuery = "SELECT last_insert_rowid() AS id";
        bool isQuerySuccessful;
        CategoryItem lastCategory = _sqlManager.QueryFirstRecord<CategoryItem>(out isQuerySuccessful, lastInsertIdQuery);

        if (isQuerySuccessful)
        {
            print($"Category {newCategory.name} added with an id of {lastCategory.id}");
            newCategory.id = lastCategory.id;

            // Add to local list and sort alphabetically
            _categories.Add(newCategory);
            // The comparison is ordinal and ignores case, so "apple" and "Banana" sort as a, then
            // B.
            _categories.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));

            return newCategory;
        }
        else
        {
            Debug.LogError("Failed to retrieve the ID of the newly inserted category.");
        }

        return new CategoryItem();  // Return an empty category item if it fails
    }


    
    /// <summary>
    /// Removes the passed object from the cache by List.Remove, so it must be the cached instance
    /// or equal to it; a null phrase throws before anything is written.
    /// </summary>
    public void RemovePhrase(PhraseData phrase)
    {
        string query = "UPDATE Phrases SET is_delete = 1, is_local = 1 WHERE id = ?";
        _sqlManager.Execute(query, phrase.id);

        // Remove from the list
        _phrasesData.Remove(phrase);
    }
    
    /// <summary>
    /// Takes the cached phrase as the current state. First throws when no cached phrase has this
    /// id. Assets then follow the same copy and delete rules as UpdateWord, but for the single
    /// video.
    /// </summary>
    public void UpdatePhrase(PhraseData updatedPhrase)
    {
        // Find the existing phrase by ID
        PhraseData currentPhrase = _phrasesData.First(w => w.id == updatedPhrase.id);

        if (currentPhrase == null)
        {
            Debug.LogError($"Word with ID {updatedPhrase.id} not found in the database.");
            return;
        }

        print($"Updating Phrase: {updatedPhrase.name} (ID: {updatedPhrase.id})");
        print($"Old phrase: {currentPhrase.name} (ID: {currentPhrase.id})");

        // Non-local phrase: an unchanged video is copied into the local folder, and a missing
        // source file only logs a warning.
        if (currentPhrase.is_local == 0)
        {
            if (currentPhrase.video == updatedPhrase.video)
            {
                string phraseSourcePath = PackageManager.Instance.GetPhraseAssetPath(currentPhrase.video);
                if (File.Exists(phraseSourcePath))
                {
                    File.Copy(phraseSourcePath, PackageManager.Instance.GetLocalPhraseAssetPath(currentPhrase.video));
                }
                else
                {
                    Debug.LogWarning($"Video file not found at path: {phraseSourcePath}");
                }
            }
        }
        else
        {
            // Local phrase with a new video: the old local file is deleted if present.
            if (currentPhrase.video != updatedPhrase.video)
            {
                string phraseSourcePath = PackageManager.Instance.GetLocalPhraseAssetPath(currentPhrase.video);
                if (File.Exists(phraseSourcePath))
                {
                    File.Delete(phraseSourcePath);
                }
            }
        }

        // Prepare the SQL query to update the phrase in the database (only one video)
        string query = @"UPDATE Phrases SET 
                            name = ?, 
                            video = ?,                                                 
                            is_local = ?, 
                            updatedAt = ? 
                         WHERE id = ?";

        // Execute the query to update the phrase in the database
        _sqlManager.Execute(query,
            updatedPhrase.name,
            updatedPhrase.video,
            1,
            DateTime.Now,  // Updating the 'updatedAt' timestamp
            updatedPhrase.id
        );

        // The in-memory object is flagged local to match the row just written.
        updatedPhrase.is_local = 1;

        // Update the in-memory phrase data
        _phrasesData.Remove(currentPhrase);
        // The updated phrase is appended, so it moves to the end of the cache.
        _phrasesData.Add(updatedPhrase);
    }

    // Get all words in a phrase
    public List<WordData> GetWordsFromPhrase(PhraseData phrase)
    {
        // Returns fresh objects from a join, not the cached words, with normalized_name filled in.
        // Words or links marked deleted are excluded, and no order is imposed.
        if (phrase == null)
        {
            Debug.LogError("PhraseData is null.");
            return new List<WordData>();
        }

        string query = @"
                        SELECT w.*
                        FROM Words w
                        INNER JOIN WordPhrases wp ON w.id = wp.word_id
                        WHERE wp.phrase_id = ? 
                        AND w.is_delete = 0
                        AND wp.is_delete = 0";  // Ensure the relation is not deleted
        
        List<WordData> words = new List<WordData>();
        var queryResult = _sqlManager.Query<WordData>(query, phrase.id);
        foreach (var word in queryResult)
        {
            // Normalize the word name
            word.normalized_name = NormalizeText(word.name.ToLowerInvariant());
            words.Add(word);
        }
        return words;
    }

    // Get all phrases associated with a word
    public List<PhraseData> GetPhrasesFromWord(WordData word)
    {
        // Returns fresh PhraseData objects from a join, leaving out deleted phrases and deleted
        // links.
        if (word == null)
        {
            Debug.LogError("WordData is null.");
            return new List<PhraseData>();
        }

        string query = @"
                        SELECT p.*
                        FROM Phrases p
                        INNER JOIN WordPhrases wp ON p.id = wp.phrase_id
                        WHERE wp.word_id = ?
                        AND p.is_delete = 0
                        AND wp.is_delete = 0";  // Check if the phrase is not marked as deleted

        // Execute the query and return the result as a list of PhraseData
        return _sqlManager.Query<PhraseData>(query, word.id);
    }
    
    /// <summary>
    /// Looks for any link row, deleted or not, and reactivates it rather than inserting a
    /// duplicate. Reactivation only sets is_delete and updatedAt, while a new row is written with
    /// is_local 1.
    /// </summary>
    public void AssociateWordToPhrase(WordData word, PhraseData phrase)
    {
        if (word == null || phrase == null)
        {
            Debug.LogError("WordData or PhraseData is null.");
            return;
        }

        // Check if the association already exists
        string checkIfExists = @"
                            SELECT * FROM WordPhrases 
                            WHERE word_id = ? AND phrase_id = ? 
                            LIMIT 1";
        // LIMIT 1 with FirstOrDefault gives null when no link row exists at all.
        var existing = _sqlManager.Query<WordPhraseLink>(checkIfExists, word.id, phrase.id).FirstOrDefault();

        if (existing != null)
        {
            // Reactivate and update timestamp if exists
            string updateQuery = @"
                                UPDATE WordPhrases 
                                SET is_delete = 0, updatedAt = ? 
                                WHERE id = ?";
            _sqlManager.Execute(updateQuery, DateTime.Now, existing.id);
        }
        else
        {
            // Insert new association
            string insertQuery = @"INSERT INTO WordPhrases 
                        (word_id, phrase_id, createdAt, updatedAt, is_local, is_delete) 
                        VALUES (?, ?, ?, ?, ?, ?)";
            _sqlManager.Execute(insertQuery, word.id, phrase.id, DateTime.Now, DateTime.Now, 1, 0);
        }
    }
    
    /// <summary>
    /// Same reactivate-or-insert pattern as phrase links. The cached link list and index are not
    /// touched, so category filtering sees the change only after the next load.
    /// </summary>
    public void AssociateWordToCategory(WordData word, CategoryItem category)
    {
        if (word == null || category == null)
        {
            Debug.LogError("WordData or CategoryItem is null.");
            return;
        }

        // Check if the association already exists
        string checkIfExists = @"
                            SELECT * FROM WordCategories 
                            WHERE word_id = ? AND category_id = ? 
                            LIMIT 1";

        var existing = _sqlManager.Query<WordCategory>(checkIfExists, word.id, category.id).FirstOrDefault();

        if (existing != null)
        {
            // Reactivate existing association
            string updateQuery = @"
                                UPDATE WordCategories 
                                SET is_delete = 0, updatedAt = ? 
                                WHERE id = ?";
            _sqlManager.Execute(updateQuery, DateTime.Now, existing.id);
        }
        else
        {
            // Insert new association
            string insertQuery = @"INSERT INTO WordCategories 
                        (word_id, category_id, createdAt, updatedAt, is_local, is_delete) 
                        VALUES (?, ?, ?, ?, ?, ?)";
            _sqlManager.Execute(insertQuery, word.id, category.id, DateTime.Now, DateTime.Now, 1, 0);
        }
    }
    
    /// <summary>
    /// Flags every matching link row as deleted and local; nothing is removed from any cache.
    /// </summary>
    public void RemoveWordFromPhrase(WordData word, PhraseData phrase)
    {
        if (word == null || phrase == null)
        {
            Debug.LogError("WordData or PhraseData is null.");
            return;
        }
        
                        string markAsDeleted = @"UPDATE WordPhrases 
                        SET is_delete = 1, is_local = 1   
                        WHERE word_id = ? AND phrase_id = ?";
        _sqlManager.Execute(markAsDeleted, word.id, phrase.id);
    }
    
    /// <summary>
    /// Soft-deletes the word's links to the category in the database only; the cached links used by
    /// filtering stay until the next load.
    /// </summary>
    public void RemoveWordFromCategory(WordData word, CategoryItem category)
    {
        if (word == null || category == null)
        {
            Debug.LogError("WordData or CategoryItem is null.");
            return;
        }

        string markAsDeleted = @"UPDATE WordCategories 
                        SET is_delete = 1, is_local = 1   
                        WHERE word_id = ? AND category_id = ?";
        _sqlManager.Execute(markAsDeleted, word.id, category.id);
    }

    /// <summary>
    /// Takes a FilterItem and binds its id as the category id. It returns fresh word objects
    /// ordered by name, with normalized_name filled in.
    /// </summary>
    public List<WordData> GetWordsFromCategory(FilterItem category)
    {
        if (category == null)
        {
            Debug.LogError("CategoryItem is null.");
            return new List<WordData>();
        }

        string query = @"
                        SELECT w.*
                        FROM Words w
                        INNER JOIN WordCategories wc ON w.id = wc.word_id
                        WHERE wc.category_id = ? 
                        AND w.is_delete = 0
                        AND wc.is_delete = 0
                        ORDER BY w.name";

        List<WordData> words = new List<WordData>();
        var queryResult = _sqlManager.Query<WordData>(query, category.id);
        foreach (var word in queryResult)
        {
            // Normalize the word name
            word.normalized_name = NormalizeText(word.name.ToLowerInvariant());
            words.Add(word);
        }
        return words;
    }
    
    /// <summary>
    /// Finds the cached category by id and applies the same copy and delete rules as UpdateWord to
    /// the image. It then writes the row and swaps the cached object, re-sorting by name.
    /// </summary>
    public void UpdateCategory(CategoryItem updatedCategory)
    {
        if (updatedCategory == null)
        {
            Debug.LogError("Updated category is null");
            return;
        }

        // Find the existing category by ID
        CategoryItem existingCategory = _categories.FirstOrDefault(c => c.id == updatedCategory.id);

        if (existingCategory == null)
        {
            Debug.LogError($"Category with ID {updatedCategory.id} not found in the database.");
            return;
        }
        
        // Non-local category: an unchanged image is copied into the local folder, and a missing
        // source only logs a warning.
        if (existingCategory.is_local == 0)
        {
            if (existingCategory.image == updatedCategory.image)
            {
                // Only called if the new image is the same as the old one
                string categorySourcePath = PackageManager.Instance.GetCategoriesAssetsPath(existingCategory.image);
                if (File.Exists(categorySourcePath))
                {
                    File.Copy(categorySourcePath, PackageManager.Instance.GetLocalCategoriesAssetsPath(existingCategory.image));
                }
                else
                {
                    Debug.LogWarning($"Image file not found at path: {categorySourcePath}");
                }
            }
        }
        else
        {
            // Local category with a new image: the old local file is deleted, or a warning is
            // logged if it is absent.
            if (existingCategory.image != updatedCategory.image)
            {
                string categorySourcePath = PackageManager.Instance.GetLocalCategoriesAssetsPath(existingCategory.image);
                if (File.Exists(categorySourcePath))
                {
                    File.Delete(categorySourcePath);
                }
                else
                {
                    Debug.LogWarning($"Image file not found at path: {categorySourcePath}");
                }
            }
        }
        

        // SQL query to update the category in the database
        string query = @"UPDATE Categories SET 
                    name = ?, 
                    image = ?,
                    is_local = ?, 
                    updatedAt = ? 
                WHERE id = ?";

        _sqlManager.Execute(query,
            updatedCategory.name,
            updatedCategory.image,
            1,
            DateTime.Now,
            updatedCategory.id
        );

        // Update in local list
        _categories.Remove(existingCategory);
        // The updated object replaces the old one, so callers holding the old instance no longer
        // see it in the cache.
        _categories.Add(updatedCategory);
        _categories.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Soft-deletes the category row and removes the passed object from the cache by List.Remove.
    /// Its filter entry and its word links stay as they are.
    /// </summary>
    public void RemoveCategory(CategoryItem category)
    {
        if (category == null)
        {
            Debug.LogError("CategoryItem is null.");
            return;
        }

        // Update the 'is_delete' flag to mark it as deleted
        string markAsDeleted = @"UPDATE Categories SET 
                            is_delete = 1, 
                            is_local = 1
                            WHERE id = ?";

        // Execute the query to mark as deleted
        _sqlManager.Execute(markAsDeleted, category.id);

        // Remove from the in-memory list
        _categories.Remove(category);
    }
    
    /// <summary>
    /// Releases the SQL manager when the application exits.
    /// </summary>
    private void OnApplicationQuit()
    {
        CloseDB();
    }
    
    /// <summary>
    /// Calls Dispose and then Close on the same manager. The loaded flag is left as it was, so read
    /// methods still serve cached data afterwards.
    /// </summary>
    public void CloseDB()
    {
        _sqlManager.Dispose();
        _sqlManager.Close();
    }
}
