/*
 * Builds a filter panel of category and letter toggles from DatabaseManager data and writes each
 * toggle change back to DatabaseManager. On enable, it loads the filters at once if the database
 * is loaded; otherwise it waits for OnDatabaseReady. Category toggles are rebuilt only when their
 * id:name hash changes, and letter toggles are built once. Two switches, SetFilterByCategories and
 * SetFilterByLetters, lock or unlock a group's toggles and its check and uncheck buttons, and bulk
 * checking does nothing while that group is off. Closing is refused with a timed warning when an
 * enabled group has no toggle on; otherwise CloseFilterPanelEvent is raised.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FilterController : MonoBehaviour
{
    [SerializeField]
    private Toggle _categoryTogglePrefab;
    [SerializeField]
    private Toggle _letterTogglePrefab;
    [Space]
    [SerializeField]
    private Transform _categoryScrollViewContent;
    [SerializeField]
    private Transform _letterScrollViewContent;
    [Space]
    [SerializeField]
    private Button _checkAllCategoriesButton;
    [SerializeField]
    private Button _uncheckAllCategoriesButton;
    [SerializeField]
    private Button _checkAllLettersButton;
    [SerializeField]
    private Button _uncheckAllLettersButton;
    [Space]
    [SerializeField]
    private GameObject _warningMessageObject;
    [SerializeField]
    private TextMeshProUGUI _warningMessageText;

    /// <summary>
    /// Mirrors the last value given to SetFilterByCategories. It starts false, so category toggles
    /// built before that call are locked, and it gates both bulk checking and the close check.
    /// </summary>
    private bool _isCategoryFilterEnabled;
    private bool _isLetterFilterEnabled;

    private const string _atLeastOneCategoryKey = "at_least_one_category";
    private const string _atLeastOneLetterKey = "at_least_one_letter";
    private string _atLeastOneCategoryMsg;
    private string _atLeastOneLetterMsg;

    private List<Toggle> _categoryToggles = new List<Toggle>();
    private List<Toggle> _letterToggles = new List<Toggle>();
    /// <summary>
    /// Holds the last ComputeCategoryHash result; while the category list is unchanged, the
    /// existing toggles and their states are kept.
    /// </summary>
    private string _lastCategoryHash = string.Empty;
    private const float _warningMessageDuration = 2f;
    /// <summary>
    /// Kept so a repeated close attempt can stop the running warning before starting another;
    /// otherwise the earlier routine's hide could cut the new message short.
    /// </summary>
    private Coroutine _warningMessageCoroutine;

    public event Action CloseFilterPanelEvent;

    private void OnEnable()
    {
        if (DatabaseManager.Instance == null)
        {
            Debug.LogError("DatabaseManager instance is not set.");
            return;
        }

        if (DatabaseManager.Instance.IsDatabaseLoaded)
        {
            LoadFilters();
        }
        else
        {
            // LoadFilters removes itself from the event at its first line, so this subscription
            // fires it once.
            DatabaseManager.Instance.OnDatabaseReady += LoadFilters;
        }
    }

    private void OnDisable()
    {
        // A panel closed before the database is ready subscribes again on its next enable.
        if (DatabaseManager.Instance != null)
        {
            DatabaseManager.Instance.OnDatabaseReady -= LoadFilters;
        }
    }

    private void LoadFilters()
    {
        // Unsubscribing first makes a call raised by OnDatabaseReady run only once; the same line
        // also runs when OnEnable calls LoadFilters directly.
        DatabaseManager.Instance.OnDatabaseReady -= LoadFilters;

        var allCategories = DatabaseManager.Instance.GetAllCategoryItems();
        // Ordering by id makes the hash independent of list order: categories (2,"B") and (1,"A")
        // give "1:A|2:B" either way, so a reorder alone does not rebuild the toggles.
        var newCategoryHash = ComputeCategoryHash(allCategories);
        if (_lastCategoryHash != newCategoryHash)
        {
            _lastCategoryHash = newCategoryHash;
            LoadCategoriesFilters(allCategories);
        }

        // Letters are built only while the content has no children, so they are created once for
        // this object and later dictionary changes do not rebuild them.
        if (_letterScrollViewContent.childCount == 0)
        {
            LoadLettersFilters();
        }

        // The localized messages are fetched once and cached; a lookup that returned null or empty
        // is tried again on the next load.
        if (string.IsNullOrEmpty(_atLeastOneCategoryMsg))
        {
            _atLeastOneCategoryMsg = DatabaseManager.Instance.GetLocalizedText(_atLeastOneCategoryKey);
        }
        if (string.IsNullOrEmpty(_atLeastOneLetterMsg))
        {
            _atLeastOneLetterMsg = DatabaseManager.Instance.GetLocalizedText(_atLeastOneLetterKey);
        }
    }

    private void LoadCategoriesFilters(List<CategoryItem> categories)
    {
        // Remove old toggles
        foreach (Transform child in _categoryScrollViewContent)
        {
            // Unity defers Destroy to the end of the frame, so the children can be destroyed while
            // iterating them; the list is cleared so no stale toggles stay referenced.
            Destroy(child.gameObject);
        }
        _categoryToggles.Clear();

        // Add new toggles
        foreach (CategoryItem category in categories)
        {
            var toggle = Instantiate(_categoryTogglePrefab, _categoryScrollViewContent);
            toggle.GetComponentInChildren<TextMeshProUGUI>().text = category.name;
            // Setting isOn before the listener is attached keeps the initial state from being sent
            // back through SetCategoryFilter.
            toggle.isOn = DatabaseManager.Instance.IsCategoryEnabled(category.id);

            // The id is copied so each listener holds the value read when its toggle was built.
            var categoryId = category.id;
            toggle.onValueChanged.AddListener((isOn) =>
            {
                DatabaseManager.Instance.SetCategoryFilter(categoryId, isOn);
            });

            // Toggles are locked while the category filter is off; SetFilterByCategories unlocks
            // them.
            toggle.interactable = _isCategoryFilterEnabled;
            _categoryToggles.Add(toggle);
        }
    }

    private string ComputeCategoryHash(List<CategoryItem> categories)
    {
        return string.Join("|", categories
            .OrderBy(c => c.id)
            .Select(c => $"{c.id}:{c.name}"));
    }

    private void LoadLettersFilters()
    {
        var letters = DatabaseManager.Instance.GetAllDictionaryItems();

        // Add new toggles
        _letterToggles.Clear();
        foreach (var letter in letters)
        {
            // Only entries with no additional_information and a name of at most one character
            // become letter toggles: "a" qualifies, "ch" does not.
            if (string.IsNullOrEmpty(letter.Value.additional_information) && letter.Value.name.Count() <= 1)
            {
                var toggle = Instantiate(_letterTogglePrefab, _letterScrollViewContent);
                toggle.GetComponentInChildren<TextMeshProUGUI>().text = letter.Value.name.ToUpper();
                // As with categories, the saved state is set before the listener is attached.
                toggle.isOn = DatabaseManager.Instance.IsLetterEnabled(letter.Value.name);
                string letterName = letter.Value.name;
                toggle.onValueChanged.AddListener((isOn) =>
                {
                    DatabaseManager.Instance.SetLetterFilter(letterName, isOn);
                });

                // Letter toggles always start locked, whatever _isLetterFilterEnabled holds; only
                // SetFilterByLetters unlocks them.
                toggle.interactable = false;
                _letterToggles.Add(toggle);
            }
        }
    }

    public void SetFilterByCategories(bool isEnable)
    {
        // Without a DatabaseManager instance the stored setting is skipped, but the toggles,
        // buttons and flag still change.
        DatabaseManager.Instance?.SetFilterByCategoryEnable(isEnable);

        foreach (Toggle toggle in _categoryToggles)
        {
            toggle.interactable = isEnable;
        }

        _checkAllCategoriesButton.interactable = isEnable;
        _uncheckAllCategoriesButton.interactable = isEnable;

        // This flag also decides whether toggles later built by LoadCategoriesFilters start
        // unlocked.
        _isCategoryFilterEnabled = isEnable;
    }

    public void SetFilterByLetters(bool isEnable)
    {
        DatabaseManager.Instance?.SetFilterByLettersEnabled(isEnable);

        foreach (Toggle toggle in _letterToggles)
        {
            toggle.interactable = isEnable;
        }

        _checkAllLettersButton.interactable = isEnable;
        _uncheckAllLettersButton.interactable = isEnable;

        _isLetterFilterEnabled = isEnable;
    }

    public void CheckUncheckAllCategories(bool isEnable)
    {
        // While the group is off this returns at once. Otherwise each toggle whose value changes
        // fires its listener, so every change is saved one toggle at a time.
        if (!_isCategoryFilterEnabled)
        {
            return;
        }

        foreach (Toggle toggle in _categoryToggles)
        {
            toggle.isOn = isEnable;
        }
    }

    public void CheckUncheckAllLetters(bool isEnable)
    {
        if (!_isLetterFilterEnabled)
        {
            return;
        }

        foreach (Toggle toggle in _letterToggles)
        {
            toggle.isOn = isEnable;
        }
    }

    public void CloseFilterPanel()
    {
        // The category check comes first, so if both groups are empty only the category warning is
        // shown.
        if (_isCategoryFilterEnabled)
        {
            // Any is false on an empty list, so an enabled group with no toggles at all also
            // blocks closing.
            if (!_categoryToggles.Any(t => t.isOn))
            {
                if (_warningMessageCoroutine != null)
                {
                    StopCoroutine(_warningMessageCoroutine);
                }
                _warningMessageCoroutine = StartCoroutine(ShowWarningMessageRoutine(_atLeastOneCategoryMsg));
                return;
            }
        }

        if (_isLetterFilterEnabled)
        {
            if (!_letterToggles.Any(t => t.isOn))
            {
                if (_warningMessageCoroutine != null)
                {
                    StopCoroutine(_warningMessageCoroutine);
                }
                _warningMessageCoroutine = StartCoroutine(ShowWarningMessageRoutine(_atLeastOneLetterMsg));
                return;
            }
        }

        // StopAllCoroutines also ends a pending warning routine, which then never reaches its own
        // SetActive(false); the object is therefore hidden directly.
        StopAllCoroutines();
        _warningMessageObject.SetActive(false);
        CloseFilterPanelEvent?.Invoke();
    }

    /// <summary>
    /// Shows the message for _warningMessageDuration seconds (2), then hides it.
    /// </summary>
    private IEnumerator ShowWarningMessageRoutine(string message)
    {
        _warningMessageText.text = message;
        _warningMessageObject.SetActive(true);
        yield return new WaitForSeconds(_warningMessageDuration);
        _warningMessageObject.SetActive(false);
    }
}
