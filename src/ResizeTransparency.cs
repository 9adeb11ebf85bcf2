/*
 * Keeps this RectTransform's sizeDelta equal to its parent canvas's sizeDelta. It sets the size
 * once on Awake and then checks every frame for a change.
 */
using UnityEngine;

public class ResizeTransparency : MonoBehaviour
{
    RectTransform _rectTransform;
    RectTransform _canvasRectTransform;

    void Awake() {
        _rectTransform = GetComponent<RectTransform>();
        _canvasRectTransform = GetComponentInParent<Canvas>().GetComponent<RectTransform>();

        if (_rectTransform == null || _canvasRectTransform == null) {
            Debug.LogError("RectTransform component not found!");
            // Destroys only this component, leaving the GameObject in place.
            Destroy(this);
            return;
        }

        Resize();
    }

    void Update() {
        // Skips the write when the sizes already match, so nothing is assigned on unchanged
        // frames.
        if(_canvasRectTransform.sizeDelta == _rectTransform.sizeDelta) {
            return;
        }

        Resize();
    }

    void Resize() {
        _rectTransform.sizeDelta = _canvasRectTransform.sizeDelta;
    }

}
