/*
 * Plays one kind of media for the word currently shown by WordsPageManager: a hands video, a mouth
 * video, a letter-by-letter spelling sequence, or the word's image. SetMediaType records the
 * chosen kind and replays only when it changes. PlayMedia first stops any running video, spelling
 * routine and picture, then resolves asset paths through PackageManager according to the word's
 * is_local flag. Mode changes from the words page show or hide the image toggle and switch the
 * hands toggle on.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class MultiMediaManager : MonoBehaviour
{
    [SerializeField]
    private WordsPageManager _wordsPage;
    [Space]
    [SerializeField]
    private DynamicVideoDisplay _videoDisplay;
    [SerializeField]
    private Image _imageDisplay;
    [Space]
    [SerializeField]
    private Sprite _emptySprite;
    [Space]
    [SerializeField]
    private Toggle _handsVideoToggle;
    [SerializeField]
    private GameObject _imageToggle;
    [SerializeField]
    private float _letterDisplayTime = 1f;

    /// <summary>
    /// Starts at the enum default, Video_hands, so a first SetMediaType(0) returns without playing
    /// anything.
    /// </summary>
    private MediaType _currentMediaType;
    private Coroutine _spellingCoroutine;

    void Start()
    {
        _wordsPage.ModeChange += OnModeChange;
    }

    private void OnModeChange(bool presentationModeOn)
    {
        _imageToggle.SetActive(!presentationModeOn);
        _handsVideoToggle.isOn = true;
    }

    public void SetMediaType(int mediaType)
    {
        // The int maps by declaration order: 0 hands, 1 mouth, 2 spelling, 3 image. Choosing the
        // current type again does nothing, so it does not restart playback.
        if (_currentMediaType == (MediaType)mediaType)
        {
            return;
        }

        _currentMediaType = (MediaType)mediaType;
        PlayMedia();
    }

    /// <summary>
    /// Called at the start of every PlayMedia, so switching types never leaves the previous video,
    /// spelling or picture running.
    /// </summary>
    private void StopOngoingMedia()
    {
        _videoDisplay.StopVideo();
        if (_spellingCoroutine != null)
        {
            StopCoroutine(_spellingCoroutine);
        }
        // The picture (a spelled letter or the word's image) is hidden whenever the media stop.
        _imageDisplay.gameObject.SetActive(false);
    }

    public void PlayMedia()
    {
        StopOngoingMedia();
        // This check comes after StopOngoingMedia, so without a current word the old media still
        // stop and nothing new plays.
        if (_wordsPage.CurrentWord == null)
        {
            Debug.LogWarning("Current word is not set.");
            return;
        }

        string path;
        switch (_currentMediaType)
        {
            case MediaType.Video_hands:
                if (string.IsNullOrEmpty(_wordsPage.CurrentWord.video_hands))
                {
                    Debug.LogWarning("Video hands path is empty");
                    path = string.Empty;
                }
                else
                {
                    // An is_local of 0 resolves through the package assets path; any other value
                    // resolves through the local assets path.
                    path = _wordsPage.CurrentWord.is_local == 0
                        ? PackageManager.Instance.GetWordAssetsPath(_wordsPage.CurrentWord.video_hands)
                        : PackageManager.Instance.GetLocalWordAssetsPath(_wordsPage.CurrentWord.video_hands);
                }
                _videoDisplay.SetVideoByUrl(path);
                break;
            case MediaType.Video_mouth:
                if (string.IsNullOrEmpty(_wordsPage.CurrentWord.video_mouth))
                {
                    Debug.LogWarning("Video mouth path is empty");
                    path = string.Empty;
                }
                else
                {
                    path = _wordsPage.CurrentWord.is_local == 0
                        ? PackageManager.Instance.GetWordAssetsPath(_wordsPage.CurrentWord.video_mouth)
                        : PackageManager.Instance.GetLocalWordAssetsPath(_wordsPage.CurrentWord.video_mouth);
                }
                _videoDisplay.SetVideoByUrl(path);
                break;
            case MediaType.Spelling:
                if (_spellingCoroutine != null)
                {
                    StopCoroutine(_spellingCoroutine);
                }
                _spellingCoroutine = StartCoroutine(SpellWordRoutine());
                break;
            case MediaType.Image:
                // The image path is built without an empty check; when Helper.LoadSprite returns
                // null, an error is logged and the picture stays hidden.
                var wordImagePath = _wordsPage.CurrentWord.is_local == 0
                    ? PackageManager.Instance.GetWordAssetsPath(_wordsPage.CurrentWord.image)
                    : PackageManager.Instance.GetLocalWordAssetsPath(_wordsPage.CurrentWord.image);

                var wordSprite = Helper.LoadSprite(wordImagePath);
                if (wordSprite != null)
                {
                    _imageDisplay.sprite = wordSprite;
                    _imageDisplay.gameObject.SetActive(true);
                }
                else
                {
                    Debug.LogError($"Could not load sprite for word {_wordsPage.CurrentWord.name} at path {wordImagePath}");
                }
                break;
            default:
                Debug.LogError("Unknown media type");
                break;
        }
    }

    private IEnumerator SpellWordRoutine()
    {
        if (string.IsNullOrEmpty(_wordsPage.CurrentWord.name))
        {
            Debug.LogError("Word name is empty");
            yield break;
        }

        // All lowercased characters of the word, spaces and repeats included, are looked up in one
        // call; the result is read as a map keyed by one-character strings.
        var letters = DatabaseManager.Instance.GetDictionaryItems(
            _wordsPage.CurrentWord.name.ToLowerInvariant().Select(c => c.ToString()));

        char currentLetter = '\0';
        string normalizedWord = _wordsPage.CurrentWord.name.ToLowerInvariant();
        for (int i = 0; i < normalizedWord.Length; i++)
        {
            char letter = normalizedWord[i];
            if (char.IsWhiteSpace(letter))
            {
                _imageDisplay.sprite = _emptySprite;
                _imageDisplay.gameObject.SetActive(true);
            }
            else if (letters.TryGetValue(letter.ToString(), out var dictionaryItem))
            {
                string letterImagePath = PackageManager.Instance.GetDictionariesPath(dictionaryItem.image);
                var letterSprite = Helper.LoadSprite(letterImagePath);
                if (letterSprite != null)
                {
                    // For a doubled letter, the picture blanks for 0.2 s before showing the letter
                    // again. In "book" the second "o" blinks, so the repeat is visible.
                    // currentLetter is set for spaces too, so "o o" does not blink.
                    if (currentLetter == letter)
                    {
                        _imageDisplay.sprite = _emptySprite;
                        yield return new WaitForSeconds(0.2f);
                    }
                    _imageDisplay.sprite = letterSprite;
                    _imageDisplay.gameObject.SetActive(true);
                }
                else
                {
                    Debug.LogError($"Could not load sprite for letter {letter} at path {letterImagePath}");
                }
            }
            else
            {
                Debug.LogWarning($"No dictionary entry found for letter {letter}");
                _imageDisplay.sprite = _emptySprite;
                _imageDisplay.gameObject.SetActive(true);
            }

            currentLetter = letter;
            // Every character waits _letterDisplayTime, spaces and unknown letters included; with
            // 1 s, "book" takes about 4.2 s.
            yield return new WaitForSeconds(_letterDisplayTime);
        }

        // Reached only when the whole word has been shown; a routine stopped early leaves the
        // hiding to StopOngoingMedia.
        _imageDisplay.gameObject.SetActive(false);
    }
}

/// <summary>
/// The int that the media toggles pass to SetMediaType.
/// </summary>
public enum MediaType
{
    Video_hands,
    Video_mouth,
    Spelling,
    Image
}
