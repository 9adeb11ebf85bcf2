using UnityEngine;

/// <summary>
/// Starts the add-word panel, a prefab that destroys itself when it closes.
/// </summary>
public class EditWordPageManager : MonoBehaviour
{
    [SerializeField] private AddWordController _addWordControllerPrefab;

    private Transform _canvasTransform;

    void Awake()
    {
        // The panel is created under the parent canvas so it is laid out over the whole page.
        _canvasTransform = GetComponentInParent<Canvas>().GetComponent<Transform>();
    }

    public void OpenAddWordController()
    {
        Instantiate(_addWordControllerPrefab, _canvasTransform);
    }
}
