/*
 * Runs the stories page once the database is ready. LoadStories makes one button per story that
 * has chapters. SetStory rebuilds one toggle per chapter and shows chapter 0. LoadChapter then
 * passes that chapter's image, video and text to ChapterController and marks the matching toggle.
 * Toggles, the previous and next buttons, and CloseStory all move through _currentChapterIndex.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StoriesPageManager : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI _titleText;

    [Space]
    [SerializeField] private Transform _scrollViewContent;
    [SerializeField] private Button _storyButtonPrefab;

    [Space]
    [SerializeField] private ChapterController _chapterController;
    [SerializeField] private Transform _chapterSelectionContainer;
    [SerializeField] private ToggleGroup _chapterToggleGroup;
    [SerializeField] private Toggle _chapterTogglePrefab;

    private StoryData _currentStory;
    /// <summary>
    /// Holds the same list object the database stores for the chosen story.
    /// </summary>
    private List<ChapterData> _currentStoryChapters = new List<ChapterData>();
    /// <summary>
    /// Stays within 0 to Count - 1 once a story is set. NextChapter closes the story at the last
    /// index rather than moving past it.
    /// </summary>
    private int _currentChapterIndex;

    private List<Toggle> _chapterToggles = new List<Toggle>();
    private List<Button> _storyButtons = new List<Button>();
    /// <summary>
    /// True only while LoadChapter sets a toggle itself, so the toggle's change event does not
    /// start a second load.
    /// </summary>
    private bool _suppressToggleCallback;

    void Start() {
        if(DatabaseManager.Instance.IsDatabaseLoaded) {
            LoadStories();
        } else {
            DatabaseManager.Instance.OnDatabaseReady += LoadStories;
        }   
    }

    void LoadStories() {
        DatabaseManager.Instance.OnDatabaseReady -= LoadStories;

        if (DatabaseManager.Instance.StoriesData == null || DatabaseManager.Instance.StoriesData.Count == 0) {
            Debug.LogError("No stories found in the database.");
            return;
        }

        // StoriesData maps each StoryData to its chapter list. A story with no chapters gets no
        // button.
        foreach (var story in DatabaseManager.Instance.StoriesData) {
            if (story.Value.Count == 0) {
                Debug.LogWarning($"No chapters found for story: {story.Key.name}");
                continue;
            }

            var storyButton = Instantiate(_storyButtonPrefab, _scrollViewContent);
            storyButton.GetComponentInChildren<TextMeshProUGUI>().text = story.Key.name;
            
            // A foreach variable is new on each pass, so each button's lambda keeps its own story.
            storyButton.onClick.AddListener(() => SetStory(story.Key));
            _storyButtons.Add(storyButton);
        }

        _titleText.text = string.Empty;
    }

    void SetStory(StoryData story) {
        _currentStory = story;
        _currentStoryChapters = DatabaseManager.Instance.StoriesData[story];
        _currentChapterIndex = 0;

        _titleText.text = story.name;

        // Destroy takes effect at the end of the frame, so the old toggles disappear after the new
        // ones have been added.
        foreach (var toggle in _chapterToggles) {
            if (toggle != null) {
                Destroy(toggle.gameObject);
            }
        }
        _chapterToggles.Clear();

        for (int i = 0; i < _currentStoryChapters.Count; i++) {
            var toggle = Instantiate(_chapterTogglePrefab, _chapterSelectionContainer);
            toggle.group = _chapterToggleGroup;
            // The for loop shares one i across passes, so the copy is needed. Without it, every
            // toggle would call JumpToChapter(Count) and hit the invalid-index branch.
            int index = i;
            toggle.onValueChanged.AddListener((bool isOn) => {
                if (isOn) JumpToChapter(index);
            });
            _chapterToggles.Add(toggle);
        }

        LoadChapter();
    }

    void LoadChapter() {
        // Also catches a story set with an empty chapter list, which would otherwise fail when
        // indexing.
        if (_currentChapterIndex >= _currentStoryChapters.Count) {
            Debug.LogError("No more chapters to load.");
            return;
        }

        var currentSpriteUrl = _currentStoryChapters[_currentChapterIndex].image;
        var currentVideoUrl = _currentStoryChapters[_currentChapterIndex].video;
        var currentChapterText = _currentStoryChapters[_currentChapterIndex].text;

        _chapterController.SetChapter(currentSpriteUrl, currentVideoUrl, currentChapterText);
        _suppressToggleCallback = true;  // Prevent toggle change event from triggering LoadChapter
        // Setting isOn fires onValueChanged at once, and the ToggleGroup turns off the previously
        // selected toggle.
        _chapterToggles[_currentChapterIndex].isOn = true;
        _suppressToggleCallback = false;
    }

    void JumpToChapter(int chapterIndex) {
        if(_suppressToggleCallback) {
            return;
        }

        // Rejects indexes outside the current story, for example 3 when the story has 3 chapters
        // (0 to 2).
        if (chapterIndex < 0 || chapterIndex >= _currentStoryChapters.Count) {
            Debug.LogError("Invalid chapter index.");
            return;
        }

        _currentChapterIndex = chapterIndex;
        LoadChapter();
    }

    public void PreviousChapter() {
        if(_currentChapterIndex <= 0) {
            return;
        }
        _currentChapterIndex--;
        LoadChapter();
    }

    public void NextChapter() {
        if(_currentChapterIndex >= _currentStoryChapters.Count) {
            return;
        }

        // With 3 chapters, calling this at index 2 closes the story. The index stays at 2 and is
        // not advanced.
        if (_currentChapterIndex == _currentStoryChapters.Count - 1) { 
            CloseStory();
            return;
        }
        _currentChapterIndex++;
        LoadChapter();
    }

    /// <summary>
    /// Hides the chapter view and clears the title, but keeps the chapter toggles and the current
    /// index.
    /// </summary>
    public void CloseStory() {
        _chapterController.CloseStory();
        _titleText.text = string.Empty;
    }

    /// <summary>
    /// Removes the listeners that call SetStory on this component, and its database handler.
    /// </summary>
    void OnDestroy() {
        foreach (var button in _storyButtons) {
            button.onClick.RemoveAllListeners();
        }
        // Instance may already be gone when objects are destroyed together, so it is checked
        // first.
        if (DatabaseManager.Instance != null) {
            DatabaseManager.Instance.OnDatabaseReady -= LoadStories;
        }
    }

}
