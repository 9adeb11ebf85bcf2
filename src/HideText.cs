using UnityEngine;

public class HideText : MonoBehaviour
{
    [SerializeField]
    private GameObject _textToHide;

    /// <summary>
    /// True hides the target; a missing target is ignored.
    /// </summary>
    public void Hide(bool hide)
    {
        _textToHide?.SetActive(!hide);
    }
}
