using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;

public class LocaleDropdown : MonoBehaviour
{
    [SerializeField] private TMP_Dropdown dropdown;

    [Space]
    [SerializeField] private Sprite _englishFlag;
    [SerializeField] private Sprite _spanishFlag;
    [SerializeField] private Sprite _emptySprite;

    /// <summary>
    /// Runs as a coroutine so the options are built only after localization finishes initializing.
    /// </summary>
    IEnumerator Start()
    {
        // Necesitamos esperar a que LocalizationSettings se haya inicializado completamente.
        yield return LocalizationSettings.InitializationOperation;

        // Crear las opciones del dropdown a partir de las localizaciones disponibles
        var options = new List<TMP_Dropdown.OptionData>();
        // Stays 0, the first locale, if the selected locale is not in the available list.
        int selectedIndex = 0;

        for (int i = 0; i < LocalizationSettings.AvailableLocales.Locales.Count; i++)
        {
            // Por cada lenguaje localizado, crear su opción en el dropdown. El texto será el nombre nativo del idioma.
            var locale = LocalizationSettings.AvailableLocales.Locales[i];
            if (LocalizationSettings.SelectedLocale == locale)
                selectedIndex = i;

            // Only English and Spanish codes have flags; any other locale code shows the empty
            // sprite.
            Sprite flagSprite = locale.Identifier.Code switch
            {
                "en" => _englishFlag,
                "es" => _spanishFlag,
                _ => _emptySprite
            };
            // Capitalizes the native name, e.g. "español" becomes "Español"; an empty native name
            // would throw here.
            string niceName = char.ToUpper(locale.Identifier.CultureInfo.NativeName[0]) + locale.Identifier.CultureInfo.NativeName.Substring(1);
            options.Add(new TMP_Dropdown.OptionData(
                text: niceName,
                                    flagSprite, Color.white
                                ));
        }

        // Aplicar las opciones y seleccionar el lenguaje actual
        dropdown.options = options;
        // Set before the listener is added, so the initial selection does not change the locale.
        dropdown.value = selectedIndex;

        // Agregar un listener para cambiar el lenguaje cuando el dropdown cambie
        dropdown.onValueChanged.AddListener(LocaleSelected);
    }

    /// <summary>
    /// Dropdown index maps straight to the locale index because options were added in the same
    /// order.
    /// </summary>
    static void LocaleSelected(int index)
    {
        // Cambiar el lenguaje seleccionado a la localización correspondiente del dropdown
        LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[index];
    }
}
