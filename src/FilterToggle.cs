/*
 * One toggle in the filter strip, shown either as an uppercase letter or as a category icon.
 * SetOnValueChanged wires the selection callback and the text color, and SetupAlphabet or
 * SetupCategory sets _filterMode. In Category mode, pointer hover lifts a name pop-up out of the
 * toggle and shows it, and pointer exit puts it back.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;

public class FilterToggle : MonoBehaviour,
                            IPointerEnterHandler,
                            IPointerExitHandler
{
    [Header("UI References")]
    [SerializeField] private Toggle toggle;

    [SerializeField] private TextMeshProUGUI textLabel;

    [SerializeField] private Image iconImage;

    [SerializeField] private GameObject textContainer;
    [SerializeField] private GameObject iconContainer;

    [Space]
    [SerializeField] private Transform _categoryPopUp;
    [SerializeField] private TextMeshProUGUI _categoryPopUpText;

    [Space]
    [SerializeField] Color _unselectedTextColor;
    [SerializeField] Color _selectedTextColor;

    private FilterMode _filterMode;

    private void Awake()
    {
        if (toggle == null)
        {
            // Falls back to a Toggle on the same GameObject when none is assigned.
            toggle = GetComponent<Toggle>();
        }
    }

    public void SetupToggleGroup(ToggleGroup group, bool isOn)
    {
        toggle.group = group;
        toggle.isOn = isOn;
    }

    public void SetOnValueChanged(UnityEngine.Events.UnityAction<bool> callback)
    {
        // Clearing the listeners first means a second call replaces the first callback instead of
        // adding to it. The color listener is re-added each time, so the label follows the on
        // state.
        toggle.onValueChanged.RemoveAllListeners();
        toggle.onValueChanged.AddListener(callback);
        toggle.onValueChanged.AddListener((isOn) =>
        {
            if (textLabel != null)
            {
                textLabel.color = isOn ? _selectedTextColor : _unselectedTextColor;
            }
        });
    }

    public void SetupAlphabet(string letter)
    {
        if (textContainer != null)
        {
            textContainer.SetActive(true);
        }

        if (iconContainer != null)
        {
            iconContainer.SetActive(false);
        }

        if (textLabel != null)
        {
            // ToUpper uses the current culture's casing rules.
            textLabel.text = letter.ToUpper();
            textLabel.color = _unselectedTextColor;
        }

        _filterMode = FilterMode.Alphabet;
    }

    public void SetupCategory(Sprite icon, string categoryName)
    {
        if (iconContainer != null)
        {
            iconContainer.SetActive(true);
        }

        if (textContainer != null)
        {
            textContainer.SetActive(false);
        }

        if (iconImage != null)
        {
            iconImage.sprite = icon;
        }

        _categoryPopUpText.text = categoryName;

        _filterMode = FilterMode.Category;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (_filterMode != FilterMode.Category)
        {
            return;
        }

        // Moves the pop-up three levels up the hierarchy and makes it the last sibling, so UGUI
        // draws it after its new siblings.
        _categoryPopUp.SetParent(transform.parent.parent.parent);
        _categoryPopUp.SetAsLastSibling();
        _categoryPopUp.gameObject.SetActive(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (_filterMode != FilterMode.Category)
        {
            return;
        }

        // Returns the pop-up under this toggle and hides it, ready for the next hover.
        _categoryPopUp.SetParent(transform);
        _categoryPopUp.gameObject.SetActive(false);
    }
}
