/*
 * Scrolls a dropdown's open list so the selected option sits near the middle of the viewport. It
 * reads the viewport and item heights one frame after enabling, then sets the scrollbar.
 */
using UnityEngine;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;

public class DropdownHandler : MonoBehaviour
{
    [SerializeField] private TMP_Dropdown _dropdown;
    [SerializeField] private RectTransform _viewport;
    [SerializeField] private Scrollbar _scrollbar;
    [SerializeField] private RectTransform _itemTemplate;

    private void OnEnable()
    {
        StartCoroutine(AdjustScrollNextFrame());
    }

    private IEnumerator AdjustScrollNextFrame()
    {
        yield return null;
        GoToSelected();
    }

    private void GoToSelected()
    {
        if (_dropdown == null || _viewport == null || _scrollbar == null || _itemTemplate == null)
        {
            return;
        }

        float viewportHeight = _viewport.rect.height;
        float itemHeight = _itemTemplate.rect.height;

        if (itemHeight <= 0) {
            return;
        }

        int visibleItems = Mathf.FloorToInt(viewportHeight / itemHeight);
        int totalItems = _dropdown.options.Count;
        int selectedIndex = _dropdown.value;

        int maxScrollableItems = Mathf.Max(0, totalItems - visibleItems);

        // If every option fits in the viewport, the list is pinned to the top (scrollbar value 1).
        if (maxScrollableItems == 0)
        {
            _scrollbar.value = 1f;
            return;
        }

        // Example: a 300-high viewport with 50-high items shows 6 items; with 20 options,
        // maxScrollableItems is 14. Selecting index 10 gives a top line of 10 - 2.5 = 7.5 and a
        // scrollbar value of 1 - 7.5/14 ≈ 0.46.
        float targetIndexLine = Mathf.Clamp(selectedIndex - (visibleItems - 1) / 2f, 0f, maxScrollableItems);
        float normalizedPosition = 1f - (targetIndexLine / maxScrollableItems);
        _scrollbar.value = normalizedPosition;
    }
}
