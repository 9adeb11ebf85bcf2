using TMPro;
using UnityEngine;

[RequireComponent(typeof(TextMeshProUGUI))]
public class VersionAnnouncer : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        // Shows Application.version, the version set in Unity's player settings.
        GetComponent<TextMeshProUGUI>().text = Application.version;
    }
}
