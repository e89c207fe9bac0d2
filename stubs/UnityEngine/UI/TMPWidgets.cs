// Stand-in for the Unity engine: TextMeshPro widgets (TMP_Dropdown, TMP_InputField), holding their values
// and raising their events. An open dropdown shows its list as the engine does: a "Dropdown List" child
// copied from its template, one item per option, each item a Toggle.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable, IPointerClickHandler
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
        }

        public RectTransform template;
        public TMP_Text captionText;
        public TMP_Text itemText;
        [SerializeField] int m_Value;
        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] UnityEvent<int> m_OnValueChanged = new UnityEvent<int>();

        [NonSerialized] GameObject _list;

        public List<OptionData> options { get => m_Options; set { m_Options = value ?? new List<OptionData>(); RefreshShownValue(); } }
        public UnityEvent<int> onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public int value { get => m_Value; set => Set(value, true); }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        /// <summary>With no options a new value is ignored; otherwise it is clamped to the options.</summary>
        void Set(int input, bool notify)
        {
            if (input == m_Value || m_Options.Count == 0) return;
            int v = Mathf.Clamp(input, 0, m_Options.Count - 1);
            // TMP_Dropdown has no such check and invokes onValueChanged even when the clamped
            // value equals the old one: with value 2 of 3 options, setting 5 clamps to 2, raising
            // nothing here but onValueChanged(2) there.
            if (v == m_Value) return;
            m_Value = v;
            RefreshShownValue();
            if (notify) m_OnValueChanged.Invoke(m_Value);
        }

        public void AddOptions(List<OptionData> options) { m_Options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { m_Options.AddRange(options.Select(s => new OptionData(s))); RefreshShownValue(); }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (captionText == null) return;
            captionText.text = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value].text ?? "" : "";
        }

        internal override void AwakeInternal()
        {
            base.AwakeInternal();
            if (template != null) template.gameObject.SetActive(false);
        }

        internal override void OnDisableInternal()
        {
            base.OnDisableInternal();
            if (_list != null) DestroyImmediate(_list);
            _list = null;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            // A click on an open dropdown closes it here; TMP_Dropdown's click only opens it, and
            // its list is closed through its blocker.
            if (_list != null) Hide(); else Show();
        }

        /// <summary>Opens the list: an active copy of the template named "Dropdown List" under the dropdown,
        /// with its own sorting canvas, holding under the template's item parent one "Item i: text" copy of
        /// the item (the template's Toggle) per option, one below the other; the item itself stays there, inactive.</summary>
        public void Show()
        {
            if (_list != null || !isActiveAndEnabled || !IsInteractable()) return;
            if (template == null) { Debug.LogError("The dropdown template is not assigned.", this); return; }
            var templateItem = template.GetComponentInChildren<Toggle>(true);
            if (templateItem == null || templateItem.transform == template.transform)
            {
                Debug.LogError("The dropdown template is not valid. The template must have a child GameObject with a Toggle component serving as the item.", this);
                return;
            }
            List<int> labelPath = itemText != null ? PathFrom(templateItem.transform, itemText.transform) : null;
            List<int> itemPath = PathFrom(template, templateItem.transform);

            // No full-screen blocker is made, so clicks outside the list leave it open, and the
            // list is neither faded in nor moved to stay on screen, as TMP_Dropdown does.
            var list = Instantiate(template.gameObject, transform, false);
            list.name = "Dropdown List";
            _list = list;
            var canvas = list.GetComponent<Canvas>() ?? list.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = 30000;
            list.SetActive(true);

            var item = Follow(list.transform, itemPath);
            Transform content = item.parent;
            item.gameObject.SetActive(true);
            Vector3 start = item.localPosition;
            float itemH = item is RectTransform hrt ? hrt.rect.height : 0f;
            for (int i = 0; i < m_Options.Count; i++)
            {
                var copy = Instantiate(item.gameObject, content, false);
                var data = m_Options[i];
                copy.name = "Item " + i + (data.text != null ? ": " + data.text : "");
                copy.transform.localPosition = start + new Vector3(0f, -itemH * i, 0f);
                if (labelPath != null && Follow(copy.transform, labelPath)?.GetComponent<TMP_Text>() is TMP_Text label) label.text = data.text ?? "";
                var toggle = copy.GetComponent<Toggle>();
                toggle.SetIsOnWithoutNotify(i == m_Value);
                int index = i;
                toggle.onValueChanged.AddListener(_ => OnSelectItem(index));
            }
            item.gameObject.SetActive(false);
            if (content is RectTransform crt && m_Options.Count > 1)
                crt.sizeDelta += new Vector2(0f, itemH * (m_Options.Count - 1));
        }

        /// <summary>Closes the list; it is destroyed at the end of the frame.</summary>
        public void Hide()
        {
            if (_list == null) return;
            Destroy(_list);
            _list = null;
            Select();
        }

        void OnSelectItem(int index)
        {
            value = index;
            Hide();
        }

        static List<int> PathFrom(Transform root, Transform t)
        {
            var path = new List<int>();
            for (; t != null && t != root; t = t.parent) path.Insert(0, t.GetSiblingIndex());
            return t == root ? path : null;
        }

        static Transform Follow(Transform root, List<int> path)
        {
            Transform t = root;
            foreach (int i in path)
            {
                if (i >= t.childCount) return null;
                t = t.GetChild(i);
            }
            return t;
        }

        internal override string DescribeInternal() =>
            "value=" + m_Value + " caption=\"" + (captionText != null ? captionText.text : "") + "\" options=[" +
            string.Join("|", m_Options.Select(o => o.text)) + "]" + (_list != null ? " open" : "") + (interactable ? "" : " interactable=false");
    }

    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        [SerializeField] string m_Text = "";
        public TMP_Text textComponent;
        public Graphic placeholder;
        public Scrollbar verticalScrollbar;
        [SerializeField] UnityEvent<string> m_OnValueChanged = new UnityEvent<string>();
        [SerializeField] UnityEvent<string> m_OnEndEdit = new UnityEvent<string>();

        [NonSerialized] bool _focused;
        [NonSerialized] int _caret, _anchor, _focus;

        public UnityEvent<string> onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public UnityEvent<string> onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public string text { get => m_Text; set => SetText(value, true); }
        public bool isFocused => _focused;

        public int caretPosition { get => _caret; set { _caret = ClampPos(value); _anchor = _focus = _caret; } }
        public int selectionAnchorPosition { get => _anchor; set => _anchor = ClampPos(value); }
        public int selectionFocusPosition { get => _focus; set => _focus = ClampPos(value); }

        int ClampPos(int p) => Mathf.Clamp(p, 0, m_Text.Length);

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string input, bool notify)
        {
            input = input ?? "";
            if (input == m_Text) return;
            m_Text = input;
            _caret = ClampPos(_caret); _anchor = ClampPos(_anchor); _focus = ClampPos(_focus);
            UpdateLabel();
            if (notify) m_OnValueChanged.Invoke(m_Text);
        }

        void UpdateLabel()
        {
            if (textComponent != null) textComponent.text = m_Text;
            if (placeholder != null) placeholder.enabled = m_Text.Length == 0;
        }

        internal override void AwakeInternal()
        {
            base.AwakeInternal();
            UpdateLabel();
        }

        /// <summary>Gives the field the keyboard focus (and the event system's selection).</summary>
        public void ActivateInputField()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            if (_focused) return;
            // Focus is taken at once here; TMP_InputField only flags activation and takes focus on
            // its next update, so isFocused stays false until then.
            _focused = true;
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
            // The caret goes to the end with nothing selected; TMP_InputField by default selects
            // all the text on focus.
            caretPosition = m_Text.Length;
        }

        /// <summary>Ends editing: onEndEdit with the text, and the focus is lost.</summary>
        public void DeactivateInputField()
        {
            if (!_focused) return;
            _focused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        internal override void OnSelectInternal() => ActivateInputField();
        internal override void OnDeselectInternal() => DeactivateInputField();

        internal override void OnDisableInternal()
        {
            DeactivateInputField();
            base.OnDisableInternal();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        internal override string DescribeInternal()
        {
            string t = m_Text.Replace("\r", "").Replace("\n", "\\n");
            if (t.Length > 200) t = t.Substring(0, 200) + "...";
            return "text=\"" + t + "\"" + (_focused ? " focused" : "") + (interactable ? "" : " interactable=false");
        }
    }
}
