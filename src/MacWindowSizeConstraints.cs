/*
 * Holds inspector settings for a minimum window size in logical pixels, an optional minimum
 * width-to-height ratio (4:3 by default) and a verbose logging switch; no code here reads them.
 */
using UnityEngine;

public class MacWindowSizeConstraints : MonoBehaviour
{
    [Header("Minimum window size (logical pixels)")]
    [SerializeField] private int _minWidth = 800;
    [SerializeField] private int _minHeight = 600;
    
    [Header("Minimum aspect ratio (width:height). Widen only.")]
    [SerializeField] private bool _enforceMinAspect = true;
    [SerializeField] private int _minAspectNumerator = 4;
    [SerializeField] private int _minAspectDenominator = 3;

    [Header("Logging")]
    [SerializeField] private bool _verboseLogs;

}
