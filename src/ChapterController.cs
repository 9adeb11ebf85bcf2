/*
 * Shows one story chapter in one of two layouts: a lone full image when the chapter has only an
 * image, or a combined panel with optional video, optional image and text. SetChapter first hides
 * both layouts and then turns on only the one that applies. Image files are found through
 * PackageManager under the current package's stories folder. CloseStory stops the video, hides
 * everything and clears the text.
 */
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ChapterController : MonoBehaviour
{
    [SerializeField] private GameObject _storyContainer;

    [Space]
    [SerializeField] private Image _onlyImageChapter;

    [Space]
    [SerializeField] private GameObject _fullAssetsContainer;
    [SerializeField] private GameObject _chapterImageContainer;
    [SerializeField] private Image _chapterImage;
    [SerializeField] private DynamicVideoDisplay _chapterVideoDisplayer;
    [SerializeField] private TextMeshProUGUI _chapterText;

    /// <summary>
    /// Each call resets both layouts first, so a chapter never keeps the layout or video visibility
    /// left by the chapter before it.
    /// </summary>
    public void SetChapter(string spriteUrl, string videoUrl, string chapterText) {
        _storyContainer.SetActive(true);
        _onlyImageChapter.gameObject.SetActive(false);
        _fullAssetsContainer.SetActive(false);

        // The image-only layout is used only when the video and text are both empty and an image
        // is given. For example, ("a.png", "", "") takes this branch, but ("a.png", "", "Hi") uses
        // the full panel.
        if(string.IsNullOrEmpty(videoUrl) && string.IsNullOrEmpty(chapterText) && !string.IsNullOrEmpty(spriteUrl)) {
            _onlyImageChapter.gameObject.SetActive(true);
            var sprite = Helper.LoadSprite(PackageManager.Instance.GetStoriesPath(spriteUrl));

            if (sprite != null) {
                _onlyImageChapter.sprite = sprite;
            } else {
                Debug.LogError($"Failed to load sprite from URL: {spriteUrl}");
            }
            
            // Returning here leaves the full panel hidden and the text field unchanged.
            return;
        }

        _fullAssetsContainer.SetActive(true);

        if (string.IsNullOrEmpty(videoUrl)) {
            _chapterVideoDisplayer.gameObject.SetActive(false);
        } else {
            _chapterVideoDisplayer.gameObject.SetActive(true);
            // Builds the same persistentDataPath/package/assets/stories layout that GetStoriesPath
            // returns, but skips its checks for an unset package or an empty name.
            var localVideoUrl = Path.Combine(Application.persistentDataPath, PackageManager.Instance.CurrentPackage, "assets", "stories", videoUrl);
            _chapterVideoDisplayer.SetVideoByUrl(localVideoUrl);
        }

        if (string.IsNullOrEmpty(spriteUrl)) {
            _chapterImageContainer.SetActive(false);
        } else {
            _chapterImageContainer.SetActive(true);
            var sprite = Helper.LoadSprite(PackageManager.Instance.GetStoriesPath(spriteUrl));

            if (sprite != null) {
                _chapterImage.sprite = sprite;
            } else {
                Debug.LogError($"Failed to load sprite from URL: {spriteUrl}");
            }
        }

        _chapterText.text = chapterText;
    }

    /// <summary>
    /// Stops playback before hiding, so the video does not keep running on an inactive container.
    /// </summary>
    public void CloseStory() {
        _chapterVideoDisplayer.StopVideo();
        _storyContainer.SetActive(false);
        _onlyImageChapter.gameObject.SetActive(false);
        _fullAssetsContainer.SetActive(false);
        _chapterText.text = string.Empty;
    }
}
