/*
 * Each time it is enabled, sets the attached ScrollRect's scroll sensitivity to 5, the value held
 * in _windowsSensitivity.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(ScrollRect))]
public class ScrollRectSensitivity : MonoBehaviour
{
    ScrollRect _scrollRect;

    float _windowsSensitivity = 5f;
    float _macSensitivity = 0.7f;

    /// <summary>
    /// Awake runs before the first OnEnable, so _scrollRect is set before it is used.
    /// </summary>
    void Awake() {
        _scrollRect = GetComponent<ScrollRect>();  
    }

    void OnEnable() {
        CheckUserDevice();
    }

    void CheckUserDevice() 
    {
        _scrollRect.scrollSensitivity = _windowsSensitivity;
    }

}
