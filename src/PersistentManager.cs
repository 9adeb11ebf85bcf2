/*
 * Keeps the first instance alive across scene loads, destroys any later copy, and loads the "Main
 * Menu" scene from Start.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class PersistentManager : MonoBehaviour
{
    private static PersistentManager instance;

    void Awake() {
        if (instance == null)
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
        } else {
            Destroy(gameObject);
        }
    }

    void Start() {
        SceneManager.LoadScene("Main Menu");
    }

}
