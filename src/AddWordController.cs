/*
 * Runs a panel for creating a word from a typed name, an image, a hands video and an optional
 * mouth video. Each picked file is stored by path and previewed. AddWord then checks that every
 * non-whitespace character of the lowercased, trimmed name has a dictionary item, and shows a
 * timed warning if one does not. Otherwise it copies the files into the local word assets folder
 * under timestamped names and stores a new WordData. CloseWindow raises
 * OnAddWordControllerClosing, stops the warning, deletes cached preview videos and destroys the
 * panel.
 */
using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

/// <summary>
/// Controls the AddWord UI and handles adding new words with associated media.
/// </summary>
public class AddWordController : MonoBehaviour
{
    [SerializeField] private TMP_InputField _nameInputField;
    
    [Space]
    [SerializeField] private Image _imagePreview;
    [SerializeField] private DynamicVideoDisplay _handsVideoDisplayPreview;
    [SerializeField] private DynamicVideoDisplay _mouthVideoDisplayPreview;
    
    [Space]
    [SerializeField] private GameObject _feedbackMessage;
    [SerializeField] private TextMeshProUGUI _feedbackText;
    
    [Space]
    
    [SerializeField] private Button _addWordButton;
    
    
    /// <summary>
    /// Name and source paths picked by the user; the name, image and hands video are required,
    /// while the mouth video may stay null.
    /// </summary>
    private string _wordName;
    private string _imagePath;
    private string _mouthVideoPath;
    private string _handsVideoPath;
    
    /// <summary>
    /// The running warning routine, kept so it can be stopped and restarted.
    /// </summary>
    private Coroutine _msgCoroutine;
    
    public event Action<bool, WordData> OnAddWordControllerClosing;
    
    private void Start()
    {
        _nameInputField.onValueChanged.AddListener(OnNameInputFieldChanged);
    }
    
    private void OnNameInputFieldChanged(string name)
    {
        _wordName = name;
    }
    
    
    /// <summary>
    /// Loads an image file using the file browser.
    /// </summary>
    public void LoadImage()
    {
        GameManager.Instance?.OpenFileBrowser(LoadImage_OnOpenFileSuccesful, FileToSearch.Image);
    }
    
    private void LoadImage_OnOpenFileSuccesful(string filePath)
    {
        _imagePath = filePath;
        
        Debug.Log("Selected image: " + _imagePath );
        // Decodes the file into a texture whose size LoadImage sets from the image, then shows it
        // as a sprite covering the full texture.
        var fileData = File.ReadAllBytes(_imagePath);
        
        var texture = new Texture2D(2, 2);


        texture.LoadImage(fileData);
        
        _imagePreview.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }
    
    /// <summary>
    /// Loads a mouth video file using the file browser.
    /// </summary>
    public void LoadMouthVideo()
    {
        GameManager.Instance?.OpenFileBrowser(LoadMouthVideo_OnOpenFileSuccessful, FileToSearch.MouthVideo);
    }
            
    private void LoadMouthVideo_OnOpenFileSuccessful(string filePath)
    {
        _mouthVideoPath = filePath;
        Debug.Log("Selected mouth video: " + _mouthVideoPath );
        
        // Previews the mouth video from its original path.
        _mouthVideoDisplayPreview.SetVideoByUrl(_mouthVideoPath);
    }
    
    
    /// <summary>
    /// Loads a hands video file using the file browser.
    /// </summary>
    public void LoadHandsVideo()
    {
        GameManager.Instance?.OpenFileBrowser(LoadHandsVideo_OnOpenFileSuccesful, FileToSearch.HandsVideo);
    }
    
    private void LoadHandsVideo_OnOpenFileSuccesful(string filePath)
    {             
        _handsVideoPath = filePath;
        Debug.Log("Selected hands video: " + _handsVideoPath );
        _handsVideoDisplayPreview.SetVideoByUrl(_handsVideoPath);
    }
    
    /// <summary>
    /// Adds a new word with the specified name, image, and videos.
    /// </summary>
    public void AddWord()
    {
        // The mouth video is not required here, matching the button condition in Update.
        if (string.IsNullOrEmpty(_wordName) || string.IsNullOrEmpty(_imagePath) || string.IsNullOrEmpty(_handsVideoPath))
        {
            Debug.LogWarning("Word name, image path, or hands video path is empty.");
            return;
        }
        
        // Leading and trailing spaces are trimmed and the text is lowered.
        var word = _wordName.Trim().ToLower();
        
        foreach (var wordChar in word)
        {
            // Whitespace characters are skipped, so in "ice cream" only the letters are looked up;
            // the first letter without a dictionary item aborts the add.
            if(!string.IsNullOrWhiteSpace(wordChar.ToString()) && DatabaseManager.Instance.GetDictionaryItem(wordChar.ToString()) == null)
            {
                // Stops any warning already running, so the new one gets its full 3 seconds and is
                // not hidden early by the older routine.
                if (_msgCoroutine != null)
                {
                    StopCoroutine(_msgCoroutine);
                }
                
                _msgCoroutine = StartCoroutine(WarningTextRoutine());
                
                return;
            }
        }
        
        // Timestamp down to milliseconds, shared by all files copied in this add.
        var id = DateTime.Now.ToString("yyyyMMddHHmmssfff");
        
        var extension = Path.GetExtension(_imagePath); // eg ".gif"
        
        // For "cat" and ".png" this gives "cat_<id>_image.png", with the extension's own dot.
        var imagePath = word + "_" + id + "_image" + extension;
        var newImagePath = PackageManager.Instance.GetLocalWordAssetsPath(imagePath);
        
        // File.Copy without overwrite throws if the target name already exists.
        File.Copy(_imagePath, newImagePath);
        
        extension = Path.GetExtension(_handsVideoPath); // eg ".mp4"
        
        var handsVideoPath = word + "_" + id + "_hands" + extension;
        var newHandsVideoPath = PackageManager.Instance.GetLocalWordAssetsPath(handsVideoPath);
        
        File.Copy(_handsVideoPath, newHandsVideoPath);
        
        
        var newWord = new WordData();
        
        newWord.name = word;
        newWord.createdAt = DateTime.Now;
        newWord.updatedAt = DateTime.Now;
        // The image field gets the full copied path, while the video fields get only the file
        // name.
        newWord.image = newImagePath;
        newWord.video_hands = handsVideoPath;
        newWord.is_delete = 0;
        newWord.is_local = 1; // all words that are added like this are always local


        if (!string.IsNullOrEmpty(_mouthVideoPath))
        {
            extension = Path.GetExtension(_mouthVideoPath); // eg ".mp4"
            
            // The extension already has its leading dot, e.g. "cat_<id>_mouth.mp4".
            var mouthVideoPath = word + "_" + id + "_mouth" + extension;
            
            var newMouthVideoPath = PackageManager.Instance.GetLocalWordAssetsPath(mouthVideoPath);
            
            File.Copy(_mouthVideoPath, newMouthVideoPath);

            newWord.video_mouth = mouthVideoPath;
        }
        
        // The return value is not read; the local newWord object is what listeners receive.
        DatabaseManager.Instance.AddNewWord(newWord);
        
        CloseWindow(true, newWord);
    }
    
    /// <summary>
    /// Key passed to GetLocalizedText for the warning text.
    /// </summary>
    private string _wordContainsInvalidCharactersKey = "word_contains_invalid_characters";
    
    private IEnumerator WarningTextRoutine()
    {
        _feedbackText.text = DatabaseManager.Instance.GetLocalizedText(_wordContainsInvalidCharactersKey);
        
        _feedbackMessage.SetActive(true);
        
        // The message stays visible for 3 seconds unless the routine is stopped first.
        yield return new WaitForSeconds(3f);
        
        _feedbackMessage.SetActive(false);
    }
    
    /// <summary>
    /// Closes the controller when the close button is pressed.
    /// </summary>
    public void CloseButtonPressed()
    {
        CloseWindow(false, null);
    }
    
    
    private void CloseWindow(bool wordWasAdded, WordData newWord)
    {
        // Listeners run before cleanup, and Destroy is deferred, so the panel still exists during
        // their callbacks.
        OnAddWordControllerClosing?.Invoke(wordWasAdded, newWord);
        
        if (_msgCoroutine != null)
        {
            StopCoroutine(_msgCoroutine);
        }
        
        // Preview copies in the temporary cache are deleted if present, whether or not a word was
        // added.
        string handsVidPath = Path.Combine(Application.temporaryCachePath, "preview_hands_video.mp4");
        
        if (File.Exists(handsVidPath))
        {
            File.Delete(handsVidPath);
        }
        
        string mouthVidPath = Path.Combine(Application.temporaryCachePath, "preview_mouth_video.mp4");
        
        if (File.Exists(mouthVidPath))
        {
            File.Delete(mouthVidPath);
        }
        
        Destroy(gameObject);
    }
    
    private void Update()
    {
        // Checked every frame; the mouth video plays no part in enabling the button.
        _addWordButton.interactable = !string.IsNullOrEmpty(_wordName) && !string.IsNullOrEmpty(_imagePath) && !string.IsNullOrEmpty(_handsVideoPath);
    }
}
