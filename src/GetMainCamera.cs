/*
 * Assigns the scene's main camera to this object's Canvas on Awake.
 */
using UnityEngine;

[RequireComponent(typeof(Canvas))]
public class GetMainCamera : MonoBehaviour
{
    private void Awake()
    {
        this.GetComponent<Canvas>().worldCamera = Camera.main;
    }
}
