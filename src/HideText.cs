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
        // Unity's own null check, which ?. skips, also catches a destroyed target.
        if (_textToHide != null)
        {
            _textToHide.SetActive(!hide);
        }
    }
}
