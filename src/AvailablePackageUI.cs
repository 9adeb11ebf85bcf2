/*
 * Shows one available package as a row with its name, its version and a download button whose
 * text, colors and clickability depend on the downloaded list. SetPackage stores the package and
 * callback, then finds a downloaded entry with the same identifier, and picks one of three states:
 * not downloaded, different version (update) or same version (disabled). Any listener added there
 * reads the stored fields at click time and passes the package to the callback.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

public class AvailablePackageUI : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI _countryText;
    [SerializeField] private TextMeshProUGUI _versionText;
    [Space]
    [SerializeField] private Button _downloadButton;
    [SerializeField] private Image _downloadButtonImage;
    [SerializeField] private LocalizeStringEvent _downloadButtonLocalizeStringEvent;
    [SerializeField] private TextMeshProUGUI _downloadButtonText;
    [Space]
    [SerializeField] private LocalizedString _downloadMsg;
    [SerializeField] private LocalizedString _updateMsg;
    [SerializeField] private LocalizedString _packageAlreadyDownloadedMsg;
    [Space]
    [SerializeField] private Color _downloadColor;
    [SerializeField] private Color _updateColor;

    /// <summary>
    /// Set by SetPackage and read by the button listener when it is clicked.
    /// </summary>
    private Package _availablePackage;
    private Action<Package> _downloadCallback; 

    public void SetPackage(Package availablePackage, PackagesList downloadedPackages, Action<Package> callback)
    {
        _availablePackage = availablePackage;
        _downloadCallback = callback;
        // A reused item drops the listener of its earlier state, so one click calls back once.
        _downloadButton.onClick.RemoveAllListeners();

        _countryText.text = availablePackage.name;
        _versionText.text = availablePackage.version;
        // Matches on identifier only. If the downloaded list is null, the ?? turns the result into
        // -1, so the package counts as not downloaded.
        int packageIndexInDownloaded = downloadedPackages.packages?.FindIndex(
            match: p => p.identifier == availablePackage.identifier
            ) ?? -1;

        if (packageIndexInDownloaded == -1)
        {
            _downloadButton.interactable = true;
            _downloadButtonLocalizeStringEvent.StringReference = _downloadMsg;
            _downloadButtonText.color = Color.white;
            _downloadButtonImage.color = _downloadColor;
            // A null callback makes the click do nothing.
            _downloadButton.onClick.AddListener(() => _downloadCallback?.Invoke(_availablePackage));
        }
        else if (downloadedPackages.packages[packageIndexInDownloaded].version != availablePackage.version)
        {
            // Versions are compared as exact strings, so "1.0" against "1.1" or any other
            // difference offers an update.
            _downloadButton.interactable = true;
            _downloadButtonLocalizeStringEvent.StringReference = _updateMsg;
            _downloadButtonText.color = Color.white;
            _downloadButtonImage.color = _updateColor;
            _downloadButton.onClick.AddListener(() => _downloadCallback?.Invoke(_availablePackage));
        }
        else
        {
            // No listener is added and the text and image colors are not set in this branch.
            _downloadButton.interactable = false;
            _downloadButtonLocalizeStringEvent.StringReference = _packageAlreadyDownloadedMsg;
        }
    }
}
