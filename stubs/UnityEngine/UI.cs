// Stand-in for Unity's uGUI, EventSystems and TextMeshPro (not the packages themselves): the UI
// state that the scripts set and read, and the presses the player makes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        [SerializeField] bool m_Interactable = true;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        /// <summary>A press, as the pointer makes it.</summary>
        public void Press()
        {
            if (isActiveAndEnabled && interactable) onClick.Invoke();
        }
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] bool m_IsOn;
        [SerializeField] ToggleGroup m_Group;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn { get => m_IsOn; set => Set(value); }

        public ToggleGroup group
        {
            get => m_Group;
            set
            {
                m_Group?.toggles.Remove(this);
                m_Group = value;
                if (value != null && !value.toggles.Contains(this)) value.toggles.Add(this);
                if (value != null && m_IsOn) value.TurnOthersOff(this);
            }
        }

        void Awake()
        {
            if (m_Group != null && !m_Group.toggles.Contains(this)) m_Group.toggles.Add(this);
        }

        void OnDestroy() => m_Group?.toggles.Remove(this);

        /// <summary>Raises onValueChanged only on a change; turning one on in a group turns the
        /// others off first.</summary>
        void Set(bool value)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (value && m_Group != null) m_Group.TurnOthersOff(this);
            onValueChanged.Invoke(m_IsOn);
        }

        /// <summary>A press: flips the toggle, but the one that is on in a group stays on.</summary>
        public void Press()
        {
            if (!isActiveAndEnabled || !interactable) return;
            if (m_IsOn && m_Group != null && !m_Group.allowSwitchOff) return;
            isOn = !m_IsOn;
        }
    }

    public class ToggleGroup : MonoBehaviour
    {
        internal readonly List<Toggle> toggles = new List<Toggle>();
        public bool allowSwitchOff;

        public bool AnyTogglesOn() => toggles.Any(t => t != null && t.isOn);

        internal void TurnOthersOff(Toggle on)
        {
            foreach (var t in toggles.ToList()) if (t != on && t != null) t.isOn = false;
        }
    }

    public class Graphic : MonoBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
    }

    public class Image : Graphic
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] float m_FillAmount = 1f;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp(value, 0f, 1f); }
    }

    public class RawImage : Graphic
    {
        [SerializeField] Texture m_Texture;
        public Texture texture { get => m_Texture; set => m_Texture = value; }
    }

    public class Scrollbar : Selectable
    {
        [SerializeField] float m_Value;
        /// <summary>
        /// Setting value raises no event, since this stub has no onValueChanged, unlike Unity's
        /// Scrollbar, which raises onValueChanged on a change.
        /// </summary>
        public float value { get => m_Value; set => m_Value = Mathf.Clamp(value, 0f, 1f); }
    }

    public class ScrollRect : MonoBehaviour
    {
        public Scrollbar horizontalScrollbar;
        public Scrollbar verticalScrollbar;
        public float scrollSensitivity = 1f;
    }

    public class AspectRatioFitter : MonoBehaviour
    {
        public float aspectRatio = 1f;
    }

    public class InputField : Selectable
    {
        /// <summary>
        /// A plain field with no change event, unlike Unity's InputField, whose text property
        /// raises onValueChanged.
        /// </summary>
        public string text = string.Empty;
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        GameObject _selected;
        public GameObject currentSelectedGameObject => _selected;

        /// <summary>Moving the selection off a TMP_InputField raises its onDeselect.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (_selected == selected) return;
            // Only a TMP_InputField on the previous object hears of the change, through
            // onDeselect, unlike Unity, which sends deselect events to every deselect handler on
            // the old object and select events to the new one.
            var previous = _selected;
            _selected = selected;
            if (previous != null) previous.GetComponent<TMPro.TMP_InputField>()?.onDeselect.Invoke(previous.GetComponent<TMPro.TMP_InputField>().text);
        }

        void OnEnable() => current = this;

        void OnDisable()
        {
            if (current == this) current = null;
        }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public class TMP_Text : Graphic
    {
        [SerializeField] string m_text = string.Empty;
        public virtual string text { get => m_text; set => m_text = value ?? string.Empty; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] string m_Text = string.Empty;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public SelectionEvent onDeselect = new SelectionEvent();

        /// <summary>Raises onValueChanged when the text changes.</summary>
        public string text
        {
            get => m_Text;
            set
            {
                value ??= string.Empty;
                if (m_Text == value) return;
                m_Text = value;
                onValueChanged.Invoke(m_Text);
            }
        }
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            [SerializeField] Sprite m_Image;
            [SerializeField] Color m_Color = Color.white;

            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public OptionData(string text, Sprite image, Color color) { m_Text = text; m_Image = image; m_Color = color; }

            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
            public Color color { get => m_Color; set => m_Color = value; }
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] int m_Value;
        [SerializeField] RectTransform m_Template;
        public DropdownEvent onValueChanged = new DropdownEvent();
        GameObject _list;

        public List<OptionData> options { get => m_Options; set => m_Options = value; }
        public RectTransform template { get => m_Template; set => m_Template = value; }

        /// <summary>Clamps to the options; raises onValueChanged only when the value changes.</summary>
        public int value
        {
            get => m_Value;
            set
            {
                if (m_Options.Count == 0) return;
                int clamped = Mathf.Clamp(value, 0, m_Options.Count - 1);
                if (clamped == m_Value) return;
                m_Value = clamped;
                onValueChanged.Invoke(m_Value);
            }
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
        }

        public void AddOptions(List<OptionData> options) => m_Options.AddRange(options);
        public void AddOptions(List<string> options) => m_Options.AddRange(options.Select(o => new OptionData(o)));

        /// <summary>Opens the list: a copy of the template, made active.</summary>
        public void Show()
        {
            if (_list != null || m_Template == null || !interactable) return;
            // Only copies the template, unlike TextMeshPro's TMP_Dropdown, which also fills the
            // list with one item per option and puts a blocker behind it.
            _list = Instantiate(m_Template.gameObject, transform);
            _list.name = "Dropdown List";
            _list.SetActive(true);
        }

        public void Hide()
        {
            if (_list != null) Destroy(_list);
            _list = null;
        }

        void OnDisable() => Hide();
    }
}
