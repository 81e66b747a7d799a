// Stand-in for the engine's UI and TextMesh Pro members that the menus, settings page, chapter
// select, pop-ups, save/load slots, staff roll and control hints read (UnityEngine.UI,
// UnityEngine.EventSystems, UnityEngine.Events, TMPro): selection with its event data,
// interactability under canvas groups, button clicks, slider, toggle and drop-down values (their
// hooked setters run wherever the value changes), scroll views, images and the text layout that
// TextMesh Pro reports. Nothing is drawn or laid out: the text layout is what a run or a test
// puts in textInfo.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public partial class BaseEventData : Il2CppSystem.Object
    {
        public BaseEventData(EventSystem? eventSystem) { }
    }

    public partial class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem? eventSystem) : base(eventSystem) { }
    }

    public partial class EventSystem
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSelectedGameObject(GameObject? selected, BaseEventData? pointer) => _selected = selected;
    }
}

namespace UnityEngine.UI
{
    public partial class Image
    {
        /// <summary>The sprite drawn: the override when one is set, else the sprite.</summary>
        public Sprite? overrideSprite { get => _override ?? _sprite; set => _override = value; }
        private Sprite? _override;
    }

    public partial class Slider
    {
        private float _value;
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public float value { get => _value; set => Set(value, true); }
        public float normalizedValue => maxValue == minValue ? 0f : (_value - minValue) / (maxValue - minValue);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(float input, bool sendCallback) => _value = Math.Clamp(input, Math.Min(minValue, maxValue), Math.Max(minValue, maxValue));
    }

    public partial class Toggle
    {
        private bool _isOn;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(bool value, bool sendCallback) => _isOn = value;
    }

    public partial class InputField : Selectable
    {
        /// <summary>True while the field takes typed text.</summary>
        public bool isFocused { get; set; }
    }
}

namespace TMPro
{
    public enum TMP_TextElementType { Character = 0, Sprite = 1 }

    public partial struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public TMP_TextElementType elementType;
        public bool isVisible;
        public Vector3 bottomLeft, topRight;
        public TMP_SpriteAsset? spriteAsset;
        public int spriteIndex;
    }

    public partial struct TMP_LineInfo
    {
        public int firstCharacterIndex, lastCharacterIndex;
    }

    /// <summary>The layout TextMesh Pro made of a text: its characters and lines.</summary>
    public partial class TMP_TextInfo : Il2CppSystem.Object
    {
        public TMP_CharacterInfo[]? characterInfo;
        public TMP_LineInfo[]? lineInfo;
    }

    public partial class TMP_SpriteCharacter : Il2CppSystem.Object
    {
        public string name = string.Empty;
        public uint glyphIndex;
    }

    public partial class TMP_SpriteAsset : ScriptableObject
    {
        public TMP_SpriteAsset() { }
        public TMP_SpriteAsset(nint pointer) : base(pointer) { }
        public Texture? spriteSheet;
        public Il2CppSystem.Collections.Generic.List<TMP_SpriteCharacter>? spriteCharacterTable;
    }

    public partial class TMP_Dropdown
    {
        public partial class OptionData : Il2CppSystem.Object
        {
            public OptionData() { }
            public OptionData(string text) => this.text = text;
            public string text { get; set; } = string.Empty;
        }

        private int _value;
        private GameObject? _list;
        public Il2CppSystem.Collections.Generic.List<OptionData> options { get; set; } = new();
        public int value { get => _value; set => SetValue(value, true); }
        public bool IsExpanded => _list is not null && _list;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetValue(int input, bool sendCallback) => _value = options.Count == 0 ? 0 : Math.Clamp(input, 0, options.Count - 1);

        /// <summary>Opens the list under the drop-down: one toggle per option, the current one on and selected.</summary>
        public void Show()
        {
            if (IsExpanded) return;
            _list = new GameObject("Dropdown List");
            _list.transform.SetParent(transform);
            for (var index = 0; index < options.Count; index++)
            {
                var item = new GameObject("Item " + index);
                item.transform.SetParent(_list.transform);
                var toggle = item.AddComponent<Toggle>();
                toggle.Set(index == _value, false);
                var label = new GameObject("Item Label");
                label.transform.SetParent(item.transform);
                label.AddComponent<TextMeshProUGUI>().text = options[index].text;
                if (index == _value) toggle.Select();
            }
        }

        public void Hide()
        {
            if (_list is not null) UnityEngine.Object.Destroy(_list);
            _list = null;
        }
    }

    public partial class TMP_InputField : Selectable
    {
        /// <summary>True while the field takes typed text.</summary>
        public bool isFocused { get; set; }
    }
}
