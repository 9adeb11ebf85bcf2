/*
 * Hides the story tab when the database holds no stories. The check runs at once if the database
 * is already loaded; otherwise it waits for OnDatabaseReady.
 */
using UnityEngine;

public class PageTabsController : MonoBehaviour
{
    [SerializeField] private GameObject _storyTab;

    void Start() {
        if(DatabaseManager.Instance.IsDatabaseLoaded) {
            CheckTabs();
        } else {
            DatabaseManager.Instance.OnDatabaseReady += CheckTabs;
        }
    }

    void CheckTabs() {
        // Unsubscribing first makes the check run once. Removing a handler that was never added
        // does nothing.
        DatabaseManager.Instance.OnDatabaseReady -= CheckTabs;

        if(DatabaseManager.Instance.StoriesData == null || DatabaseManager.Instance.StoriesData.Count == 0) {
            _storyTab.SetActive(false);
        }
    }

    /// <summary>
    /// Removes the handler in case this object is destroyed before the database becomes ready.
    /// </summary>
    void OnDestroy() {
        if(DatabaseManager.Instance != null) {
            DatabaseManager.Instance.OnDatabaseReady -= CheckTabs;
        }
    }
}
