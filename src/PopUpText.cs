/*
 * Shows a localized text pop-up above this UI element while the pointer is over it, and hides it
 * when the pointer leaves.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class PopUpText : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] private string _textKey;
    [SerializeField] GameObject _popUpTextPrefab;

    private GameObject _popUpReference;

    public void OnPointerEnter(PointerEventData eventData) {
        // The text comes from the database, so hovering does nothing until the database has
        // loaded.
        if (DatabaseManager.Instance == null || !DatabaseManager.Instance.IsDatabaseLoaded) {
            return;
        }

        if (_popUpReference == null) {
            // The pop-up is created once, as a child placed 0.7 units above this element. Later
            // hovers only reactivate it, so the localized text is fetched only on the first hover.
            _popUpReference = Instantiate(_popUpTextPrefab, transform.position + Vector3.up * 0.7f, Quaternion.identity, transform);
            var textComponent = _popUpReference.GetComponentInChildren<TextMeshProUGUI>();
            if (textComponent != null) {
                textComponent.text = DatabaseManager.Instance.GetLocalizedText(_textKey);
            }
            
        } else {
            _popUpReference.SetActive(true);
        }
    }

    public void OnPointerExit(PointerEventData eventData) {
        if (_popUpReference != null) {
            _popUpReference.SetActive(false);
        }
    }

}
