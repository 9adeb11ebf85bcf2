/*
 * Shows text from DatabaseManager for a serialized key on the attached TextMeshProUGUI. It can
 * capitalize the first character and append a red asterisk for mandatory fields. Start renders at
 * once if the database is already loaded, and it subscribes to OnDatabaseReady either way.
 * OnDestroy removes that subscription.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

[RequireComponent(typeof(TextMeshProUGUI))]
public class LocalizeText : MonoBehaviour
{
    [SerializeField] private string _key;
    [SerializeField] private bool _mandatoryField;
    [SerializeField] private bool _capitalizeFirstLetter;
    private string _mandatoryAsterisk = " <color=#C50808>*</color>";
    private TextMeshProUGUI _textMeshPro;

    private void Awake()
    {
        // Cached in Awake so UpdateText can use it from Start or the ready event.
        _textMeshPro = GetComponent<TextMeshProUGUI>();
    }

    private void Start()
    {
        if (string.IsNullOrEmpty(_key))
        {
            Debug.LogWarning("Key is not set for LocalizeText component on " + gameObject.name);
            return;
        }

        if (DatabaseManager.Instance == null)
        {
            Debug.LogError(
                "DatabaseManager instance is null. Make sure it is initialized before LocalizeText.");
            return;
        }

        if (DatabaseManager.Instance.IsDatabaseLoaded)
        {
            UpdateText();
        }

        // Subscribed even after an immediate render, so a later ready event renders the text
        // again.
        DatabaseManager.Instance.OnDatabaseReady += UpdateText;
    }

    private void UpdateText()
    {
        string localizedText = DatabaseManager.Instance.GetLocalizedText(_key);

        if (_capitalizeFirstLetter && !string.IsNullOrEmpty(localizedText))
        {
            // For example "name" becomes "Name". The empty check keeps index 0 from failing.
            localizedText = char.ToUpper(localizedText[0]) + localizedText.Substring(1);
        }

        _textMeshPro.text = localizedText;

        if (_mandatoryField)
        {
            // Appended last, after any capitalization.
            _textMeshPro.text += _mandatoryAsterisk;
        }
    }

    private void OnDestroy()
    {
        // Skips unsubscribing when no DatabaseManager instance exists.
        if (DatabaseManager.Instance != null)
        {
            DatabaseManager.Instance.OnDatabaseReady -= UpdateText;
        }
    }
}
