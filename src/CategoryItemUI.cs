/*
 * Shows one CategoryItem's name and puts its toggle into the shared ToggleGroup, so that turning
 * the toggle on reports that category through onCategorySelected. The toggle's listeners are
 * removed when the object is destroyed.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One selectable category in the edit list; raises onCategorySelected when its toggle turns on.
/// </summary>
public class CategoryItemUI : MonoBehaviour
{
    [Header("UI Elements")]
    [SerializeField] private TextMeshProUGUI categoryText;
    [SerializeField] private Toggle _toggle;
    private CategoryItem currentCategory;

    public Action<CategoryItem> onCategorySelected;
    public CategoryItem CurrentCategory => currentCategory;

    public void Setup(CategoryItem category, ToggleGroup toggleGroup)
    {
        currentCategory = category;

        if (_toggle != null)
        {
            _toggle.group = toggleGroup;
            _toggle.onValueChanged.AddListener((isOn) =>
            {
                // Only turning on reports. A toggle turned off because the group turned another
                // one on stays silent.
                if (isOn)
                {
                    onCategorySelected?.Invoke(currentCategory);
                }
            });
        }

        if (categoryText != null)
        {
            categoryText.text = category.name;
        }
    }

    private void OnDestroy()
    {
        if (_toggle != null)
        {
            _toggle.onValueChanged.RemoveAllListeners();
        }
    }
}
