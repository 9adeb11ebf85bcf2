/*
 * Drives the dictionary page: it fills a horizontal strip of filter toggles (letters or
 * categories) from DatabaseManager, fills a word list when a filter is chosen, and plays the
 * chosen word's hand video. The flow runs from LoadFilters to a toggle callback, then
 * OnFilterSelected, then UpdateWordList, then each WordItemUI's onWordSelected, and finally
 * LoadVideo and DynamicVideoDisplay. Loading waits for the database: Start either loads at once or
 * subscribes to OnDatabaseReady, and later re-enables reload one frame after enabling.
 * _currentMode decides both which rows become filters and how each toggle is set up.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Collections;

/// <summary>
/// Alphabet builds the strip from dictionary items shown as text toggles; Category builds it from
/// category items shown as icon toggles with a hover pop-up.
/// </summary>
public enum FilterMode
{
    Alphabet,
    Category
}

public class DictionaryPageManager : MonoBehaviour
{
    [Header("Filter Zone UI References")]
    [SerializeField] private ScrollRect _fileterZoneScrollView;
    [SerializeField] private Transform _fileterZoneContentParent;
    [SerializeField] private ToggleGroup _filterZoneToggleGroup;
    [SerializeField] private FilterToggle _togglePrefab;

    [Space]
    [Header("Word List UI References")]
    [SerializeField] private ScrollRect _wordScrollView;
    [SerializeField] private Transform _wordScrollViewContent;
    [SerializeField] private ToggleGroup _wordToggleGroup;
    [SerializeField] private WordItemUI _wordPrefab;

    [Space]
    [Header("Video Player")]
    [SerializeField] private DynamicVideoDisplay _dynamicVideoDisplay;

    [Space]
    [Header("Settings")]
    [SerializeField] private FilterMode _currentMode = FilterMode.Alphabet;

    /// <summary>
    /// Holds the filters shown now, in toggle order; each toggle callback reads from it by index,
    /// so it is cleared and refilled together with the toggles in LoadFilters.
    /// </summary>
    private List<FilterItem> _currentFilters = new List<FilterItem>();
    private List<FilterToggle> _togglePool = new List<FilterToggle>();

    /// <summary>
    /// Lets the first OnEnable pass without loading, because Start performs the first load after
    /// it; only later re-enables reload.
    /// </summary>
    private bool _firstEnable = true;

    private void Start()
    {
        // A missing DatabaseManager logs an error and leaves the strip empty; a ready database
        // loads at once, otherwise loading waits for OnDatabaseReady.
        if (DatabaseManager.Instance == null)
        {
            Debug.LogError("DatabaseManager reference not set in FilterZone");
            return;
        }

        if (DatabaseManager.Instance.IsDatabaseLoaded)
        {
            LoadFilters();
        }
        else
        {
            DatabaseManager.Instance.OnDatabaseReady += LoadFilters;
        }
    }

    private void OnEnable()
    {
        if (_firstEnable)
        {
            _firstEnable = false;
            return;
        }

        if (DatabaseManager.Instance.IsDatabaseLoaded)
        {
            // The coroutine's yield null resumes on the next frame, so the filters reload one
            // frame after the page is re-enabled.
            StartCoroutine(LoadFilterWaitRoutine());
        }
    }

    private void OnDestroy()
    {
        // A page destroyed before the database is ready must not be called when it gets ready.
        if (DatabaseManager.Instance != null)
        {
            DatabaseManager.Instance.OnDatabaseReady -= LoadFilters;
        }
    }

    private IEnumerator LoadFilterWaitRoutine()
    {
        yield return null;
        LoadFilters();
    }

    private void LoadFilters()
    {
        // Unsubscribes first so a load triggered by OnDatabaseReady runs only once; removing a
        // handler that was never added does nothing.
        DatabaseManager.Instance.OnDatabaseReady -= LoadFilters;

        _currentFilters.Clear();

        foreach (Transform child in _fileterZoneContentParent)
        {
            // Destroy takes effect at the end of the frame, so the old toggles still exist while
            // the new ones are added.
            Destroy(child.gameObject);
        }

        if (_currentMode == FilterMode.Alphabet)
        {
            Dictionary<string, DictionaryItem> dictionaryData = DatabaseManager.Instance.GetAllDictionaryItems();

            if (dictionaryData != null)
            {
                // Alphabet filters are dictionary items with no additional_information that also
                // have at least one word from SearchUnfilteredWords; a null list counts as none,
                // since null > 0 is false. Both Where chains are lazy and run once, inside
                // AddRange.
                IEnumerable<DictionaryItem> itemsWithEmptyInfo = dictionaryData.Values
                    .Where(v => string.IsNullOrEmpty(v.additional_information));

                IEnumerable<DictionaryItem> itemsWithWords = itemsWithEmptyInfo
                    .Where(v =>
                    {
                        List<WordData> wordsForLetter = DatabaseManager.Instance?.SearchUnfilteredWords(v.name);
                        return wordsForLetter?.Count > 0;
                    });

                _currentFilters.AddRange(itemsWithWords);
            }
        }
        else
        {
            List<CategoryItem> categories = DatabaseManager.Instance.GetAllCategoryItems();

            if (categories != null)
            {
                IEnumerable<CategoryItem> categoriesWithWords = categories
                    .Where(c =>
                    {
                        List<WordData> wordsInCategory = DatabaseManager.Instance.GetWordsFromCategory(c);
                        return wordsInCategory?.Count > 0;
                    });

                _currentFilters.AddRange(categoriesWithWords);
            }
        }

        foreach (FilterItem filterItem in _currentFilters)
        {
            FilterToggle newToggle = Instantiate(_togglePrefab, _fileterZoneContentParent);

            if (newToggle != null)
            {
                newToggle.SetupToggleGroup(_filterZoneToggleGroup, false);

                if (_currentMode == FilterMode.Alphabet)
                {
                    newToggle.SetupAlphabet(filterItem.name);
                }
                else
                {
                    // is_local 0 takes the image path from GetCategoriesAssetsPath, and any other
                    // value takes it from GetLocalCategoriesAssetsPath.
                    string categoryImagePath = filterItem.is_local == 0 ? PackageManager.Instance.GetCategoriesAssetsPath(filterItem.image)
                            :PackageManager.Instance.GetLocalCategoriesAssetsPath(filterItem.image);

                    Sprite categoryImage = Helper.LoadSprite(categoryImagePath);

                    if (categoryImage != null)
                    {
                        newToggle.SetupCategory(categoryImage, filterItem.name);
                    }
                    else
                    {
                        Debug.LogWarning($"Category image not found: {categoryImagePath}");
                        // A missing image still produces a toggle with a null sprite, so the
                        // category stays selectable.
                        newToggle.SetupCategory(null, filterItem.name);
                    }
                }

                // The callback captures a position, not the loop variable: with filters A, B, C,
                // the toggle for B calls OnFilterSelected(_currentFilters[1]). Only turning a
                // toggle on reacts; the toggle the group turns off is ignored.
                int index = _currentFilters.IndexOf(filterItem);
                newToggle.SetOnValueChanged((isOn) =>
                {
                    if (isOn)
                    {
                        OnFilterSelected(_currentFilters[index]);
                    }
                });

                _togglePool.Add(newToggle);
            }
        }

        // Value 0 puts the horizontal filter strip at its left end.
        _fileterZoneScrollView.horizontalScrollbar.value = 0f;
    }

    /// <summary>
    /// Stops the current video, then refills the word list; UpdateWordList turns the first word on,
    /// which plays that word's video.
    /// </summary>
    private void OnFilterSelected(FilterItem selectedFilter)
    {
        _dynamicVideoDisplay.StopVideo();

        if (_currentMode == FilterMode.Alphabet)
        {
            List<WordData> wordsForLetter = DatabaseManager.Instance?.SearchUnfilteredWords(selectedFilter.name);
            UpdateWordList(wordsForLetter);
        }
        else
        {
            List<WordData> words = DatabaseManager.Instance.GetWordsFromCategory(selectedFilter);

            UpdateWordList(words);
        }
    }

    public void SetFilterMode(FilterMode mode)
    {
        if (_currentMode != mode)
        {
            _currentMode = mode;
            LoadFilters();
        }
    }

    /// <summary>
    /// Int overload for UI events: 0 is Alphabet and 1 is Category. Any other value is cast as is
    /// and, not being Alphabet, loads categories.
    /// </summary>
    public void SetFilterMode(int mode)
    {
        SetFilterMode((FilterMode)mode);
    }

    public void UpdateWordList(List<WordData> words)
    {
        // Unhooks LoadVideo from each old item before destroying it, since Destroy only acts at
        // the end of the frame.
        foreach (Transform child in _wordScrollViewContent)
        {
            WordItemUI wordItem = child.GetComponent<WordItemUI>();
            if (wordItem != null)
            {
                wordItem.onWordSelected -= LoadVideo;
            }
            Destroy(child.gameObject);
        }

        foreach (WordData word in words)
        {
            WordItemUI newWordUI = Instantiate(_wordPrefab, _wordScrollViewContent);
            newWordUI.Setup(word, _wordToggleGroup);
            newWordUI.onWordSelected += LoadVideo;

            // Only the first word is turned on. If its toggle was off, this fires onValueChanged,
            // WordItemUI raises onWordSelected, and LoadVideo plays that word. An empty list
            // creates nothing and reads no element.
            if (word == words[0])
            {
                newWordUI.GetComponent<Toggle>().isOn = true;
            }
        }

        // Value 1 scrolls the word list to its top.
        _wordScrollView.verticalScrollbar.value = 1f;
    }

    private void LoadVideo(WordData word)
    {
        // Stops playback first, so a word without a video leaves the player stopped and hidden
        // instead of showing the previous word.
        _dynamicVideoDisplay.StopVideo();

        if (string.IsNullOrEmpty(word.video_hands))
        {
            Debug.LogWarning("Video path is empty.");
            return;
        }

        // is_local 0 resolves the file through GetWordAssetsPath, and other values resolve it
        // through GetLocalWordAssetsPath.
        string videoAsset = word.is_local == 0 ? PackageManager.Instance.GetWordAssetsPath(word.video_hands)
                            : PackageManager.Instance.GetLocalWordAssetsPath(word.video_hands);

        _dynamicVideoDisplay.SetVideoByUrl(videoAsset);
    }
}
