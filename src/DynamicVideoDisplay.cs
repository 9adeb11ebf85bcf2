/*
 * Plays a local video file into a RawImage through a RenderTexture sized to the video.
 * SetVideoByUrl checks that the file exists, sets the URL and calls Prepare. prepareCompleted then
 * builds the texture, sets the aspect ratio and plays. The image is visible only between the
 * started event and StopVideo or disable, which turn it transparent.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using System.IO;

public class DynamicVideoDisplay : MonoBehaviour
{
    [SerializeField] private RawImage _rawImage;
    [SerializeField] private VideoPlayer _videoPlayer;
    [SerializeField] private AspectRatioFitter _aspectRatioFitter;

    private RenderTexture _currentRenderTexture;

    private void Awake()
    {
        _videoPlayer.prepareCompleted += OnVideoPrepared;
        _videoPlayer.started += OnVideoStarted;

        _videoPlayer.loopPointReached += OnVideoEnded;
    }

    private void OnDestroy()
    {
        _videoPlayer.prepareCompleted -= OnVideoPrepared;
        _videoPlayer.loopPointReached -= OnVideoEnded;
        _videoPlayer.started -= OnVideoStarted;

        if (_currentRenderTexture != null)
        {
            _currentRenderTexture.Release();
            Destroy(_currentRenderTexture);
        }
    }

    private void OnDisable()
    {
        _rawImage.color = Color.clear;
    }

    private void OnEnable()
    {
        // Re-enabling with a URL already set prepares it again, and the prepared handler starts
        // playback.
        if (!string.IsNullOrEmpty(_videoPlayer.url))
        {
            _videoPlayer.Prepare();
        }
    }

    private void OnVideoPrepared(VideoPlayer vp)
    {
        int videoWidth = (int)_videoPlayer.width;
        int videoHeight = (int)_videoPlayer.height;

        // Zero width or height skips texture creation and playback entirely.
        if (videoWidth == 0 || videoHeight == 0)
        {
            Debug.LogWarning("Video dimensions are 0, cannot create RenderTexture properly.");
            return;
        }

        // Release frees the old texture's GPU memory and Destroy removes the object, so each
        // prepared video replaces the previous texture.
        if (_currentRenderTexture != null)
        {
            _currentRenderTexture.Release();
            Destroy(_currentRenderTexture);
        }

        // Depth 0 creates the texture without a depth buffer.
        _currentRenderTexture = new RenderTexture(videoWidth, videoHeight, 0);
        _currentRenderTexture.Create();

        _videoPlayer.targetTexture = _currentRenderTexture;
        _rawImage.texture = _currentRenderTexture;

        float aspectRatio = (float)videoWidth / videoHeight;
        _aspectRatioFitter.aspectRatio = aspectRatio;

        _videoPlayer.Play();
    }

    public void SetVideoByUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            Debug.LogWarning("URL is null or empty.");
            StopVideo();
            return;
        }

        // File.Exists limits the URL to files on the local file system; a missing path stops
        // playback and hides the image.
        if (!File.Exists(url))
        {
            Debug.LogWarning("Video file does not exist at path: " + url);
            StopVideo();
            return;
        }

        if (_videoPlayer.isPlaying)
        {
            _videoPlayer.Stop();
        }

        _videoPlayer.source = VideoSource.Url;
        _videoPlayer.url = url;
        _videoPlayer.Prepare();
    }

    public void StopVideo()
    {
        _videoPlayer.Stop();
        _rawImage.color = Color.clear;
    }

    private void OnVideoEnded(VideoPlayer source)
    {
    }

    private void OnVideoStarted(VideoPlayer source)
    {
        // Shows the image only once frames play, so the image stays transparent while the video
        // prepares.
        _rawImage.color = Color.white;
    }
}
