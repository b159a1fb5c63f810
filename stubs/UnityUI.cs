// Stand-in for Unity's UI, TextMeshPro, event system, input system and localized text: the parts
// the mods and the example host use, with plain behaviour and nothing drawn.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    /// Il2CppInterop's delegate types are classes that take a managed delegate by conversion.
    public class UnityAction(Action action)
    {
        public void Invoke() => action();
        public static implicit operator UnityAction(Action action) => new(action);
    }

    public class UnityAction<T>(Action<T> action)
    {
        public void Invoke(T arg) => action(arg);
        public static implicit operator UnityAction<T>(Action<T> action) => new(action);
    }

    public class UnityEvent
    {
        readonly List<UnityAction> _calls = [];
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() => _calls.ToList().ForEach(c => c.Invoke());
    }

    public class UnityEvent<T>
    {
        readonly List<UnityAction<T>> _calls = [];
        public void AddListener(UnityAction<T> call) => _calls.Add(call);
        public void Invoke(T arg) => _calls.ToList().ForEach(c => c.Invoke(arg));
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic;
    public class RectMask2D : MonoBehaviour;

    public struct Navigation
    {
        public enum Mode { None, Automatic }
        public Mode mode;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, selectedColor, pressedColor;
        public float colorMultiplier, fadeDuration;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }
        public Transition transition = Transition.ColorTint;
        public Navigation navigation = new() { mode = Navigation.Mode.Automatic };
        public ColorBlock colors;
        public Graphic targetGraphic;

        /// the event system selected or deselected this control
        internal virtual void OnSelect() { }
        internal virtual void OnDeselect() { }
    }

    public class Button : Selectable
    {
        public readonly UnityEvent onClick = new();
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public EventSystem() => current = this;
        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == currentSelectedGameObject)
                return;
            currentSelectedGameObject?.GetComponent<Selectable>()?.OnDeselect();
            currentSelectedGameObject = selected;
            selected?.GetComponent<Selectable>()?.OnSelect();
        }
    }
}

namespace UnityEngine.Localization.Components
{
    /// keeps a text component showing its localized string (one language here)
    public class LocalizeStringEvent : MonoBehaviour
    {
        internal string Value = "";

        public void RefreshString()
        {
            // Only the text component on this object is set, and only while enabled; the real
            // component raises its OnUpdateString event, which must be wired to a text.
            if (enabled && GetComponent<TMPro.TMP_Text>() is { } text)
                text.text = Value;
        }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object;
    public enum TextAlignmentOptions { Top, Center, MidlineLeft }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, LowerCase = 8, UpperCase = 16, SmallCaps = 32 }

    public abstract class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f, fontSizeMax = 72f;
        public bool enableAutoSizing;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
    }

    public class TextMeshProUGUI : TMP_Text;

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit }
        public RectTransform textViewport;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public TMP_FontAsset fontAsset;
        public float pointSize, caretBlinkRate;
        public LineType lineType;
        public int characterLimit, caretWidth;
        public bool richText, restoreOriginalTextOnEscape, customCaretColor;
        public Color caretColor, selectionColor;
        public readonly UnityEvent<string> onSubmit = new();
        public bool isFocused { get; private set; }
        string _text = "";

        /// what is typed: cut to the character limit, shown in the text component, the placeholder only while empty
        public string text
        {
            get => _text;
            set
            {
                _text = characterLimit > 0 && value.Length > characterLimit ? value[..characterLimit] : value;
                if (textComponent != null) textComponent.text = _text;
                if (placeholder != null) placeholder.enabled = _text.Length == 0;
            }
        }

        public void DeactivateInputField() => isFocused = false;
        /// <summary>
        /// Focus comes at once on selection; TextMeshPro's field activates in its next update.
        /// </summary>
        internal override void OnSelect() => isFocused = enabled;
        internal override void OnDeselect() => DeactivateInputField();
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<T>(T[] array)
    {
        public int Count => array.Length;
        public T this[int index] => array[index];
    }
}

namespace UnityEngine.InputSystem
{
    using Utilities;

    public class InputAction(string name)
    {
        public string name { get; } = name;
        public bool enabled { get; private set; }
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }

    public class InputActionMap(string name, params string[] actionNames)
    {
        public string name { get; } = name;
        public ReadOnlyArray<InputAction> actions { get; } = new([.. actionNames.Select(n => new InputAction(n))]);
        public bool enabled => Enumerable.Range(0, actions.Count).Any(i => actions[i].enabled);
        public void Enable() => Enumerable.Range(0, actions.Count).ToList().ForEach(i => actions[i].Enable());
    }

    public class InputActionAsset(params InputActionMap[] maps) : UnityEngine.Object
    {
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false) =>
            maps.FirstOrDefault(m => m.name == nameOrId) ?? (throwIfNotFound ? throw new ArgumentException(nameOrId) : null);
    }

    /// <summary>
    /// Only three keys exist here; the Input System's Key lists the whole keyboard.
    /// </summary>
    public enum Key { LeftArrow, RightArrow, F10 }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    /// the keyboard: a key the player presses counts as pressed during the next frame
    public class Keyboard
    {
        /// <summary>
        /// Always present here; in the Input System Keyboard.current is null when no keyboard is
        /// connected.
        /// </summary>
        public static Keyboard current { get; } = new();
        readonly Dictionary<Key, KeyControl> _keys = [];
        public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = new();
        public void Press(Key key) => this[key].wasPressedThisFrame = true;
        internal void EndFrame() => _keys.Values.ToList().ForEach(k => k.wasPressedThisFrame = false);
    }
}
