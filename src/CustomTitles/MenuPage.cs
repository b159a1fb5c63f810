using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BrigadeModMenu;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UI;

namespace CustomTitles;

// The mod menu page where players add and delete their custom titles.
internal static class MenuPage
{
    private static readonly Color Gold = new(0.95f, 0.76f, 0.31f);
    private static bool _registered;
    private static TMP_InputField? _input;

    /// <summary>
    /// Kept out of line so the menu library's types are only touched when this method actually
    /// runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        // Refresh calls into the menu only after this is set, so change events raised earlier are
        // ignored.
        _registered = true;
        ModMenuCompat.Entry(
            Menu.AddPage("CustomTitles", "Custom Titles")
                .Note(() => "Type a new title and press Add — it appears at the end of " +
                    "the Titles tab, where you pick it like any other title.")
                .Custom(110f, BuildInput)
                .Header(() => "Your titles")
                .List(TitleEntries, () => "No custom titles yet."),
            CustomTitlesMod.ShowOthers)
            .Note(() => "Players without this mod still see your normal game title — the " +
                "game only sends built-in titles. Players with the mod see your custom " +
                "title when the lobby's host has the mod too.");

        CustomTitlesMod.Changed += Refresh;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Refresh()
    {
        if (_registered) Menu.Refresh();
    }

    // Every saved title, the worn one marked, each carrying its delete button.
    private static IList<ListEntry> TitleEntries()
    {
        var entries = new List<ListEntry>();
        foreach (var title in CustomTitlesMod.Titles)
        {
            entries.Add(new ListEntry(title,
                detail: title == CustomTitlesMod.Active ? "wearing" : null,
                new MenuButton("Delete", () => CustomTitlesMod.Delete(title))));
        }
        return entries;
    }

    // ---- Title input row ------------------------------------------------------

    // Row: [ type a title ][ Add ]. Built on the game's own text so the font,
    // colour and shader match everything else in the overlay.
    private static Selectable? BuildInput(RectTransform row)
    {
        // The row borrows a game label for its look; if the canvas has none, the row stays empty.
        var label = row.GetComponentInParent<Canvas>()
            ?.GetComponentInChildren<TMP_Text>(true);
        if (label == null) return null;
        // Kept so LabelSize can read the menu's text size from this row's siblings.
        _container = row.parent;

        // The box takes the left part of the row, leaving a small gap before Add.
        var field = NewRect("NewTitle", row);
        field.anchorMin = new Vector2(0f, 0.1f);
        field.anchorMax = new Vector2(0.78f, 0.9f);
        // With zero offsets the anchors alone set the box: 78% of the width and 80% of the height.
        field.offsetMin = field.offsetMax = Vector2.zero;
        var box = field.gameObject.AddComponent<Image>();
        box.color = new Color(0f, 0f, 0f, 0.35f);

        // The gold line marks it as a live text box, the way focus does elsewhere.
        var underline = NewRect("Line", field).gameObject.AddComponent<Image>();
        underline.raycastTarget = false;
        underline.rectTransform.anchorMin = Vector2.zero;
        underline.rectTransform.anchorMax = new Vector2(1f, 0f);
        underline.rectTransform.pivot = new Vector2(0.5f, 0f);
        // Anchored to the bottom edge and pivoted there, this is a full-width strip 3 units tall.
        underline.rectTransform.sizeDelta = new Vector2(0f, 3f);

        // Full-size text inside a mask: the menu must never resize the type you see.
        var area = NewRect("Text Area", field);
        area.anchorMin = Vector2.zero;
        area.anchorMax = Vector2.one;
        // 24 units of padding at the sides and 6 at the top and bottom keep the text off the box
        // edges.
        area.offsetMin = new Vector2(24f, 6f);
        area.offsetMax = new Vector2(-24f, -6f);
        area.gameObject.AddComponent<RectMask2D>();

        var placeholder = Text(label, area, "Placeholder");
        placeholder.text = "Type a new title (up to 40 letters)";
        placeholder.color = new Color(1f, 1f, 1f, 0.35f);

        var typed = Text(label, area, "Text");
        typed.color = Color.white;

        var input = field.gameObject.AddComponent<TMP_InputField>();
        input.textViewport = area;
        input.textComponent = typed;
        input.placeholder = placeholder;
        input.fontAsset = typed.font;
        input.pointSize = typed.fontSize;
        input.lineType = TMP_InputField.LineType.SingleLine;
        // No navigation: left/right must stay the overlay's tab switch, and
        // automatic selection maps up/down onto the tabs and down to page settings.
        var nav = input.navigation;
        nav.mode = Navigation.Mode.None;
        input.navigation = nav;
        // The same limit that Clean keeps and the placeholder promises.
        input.characterLimit = CustomTitlesMod.MaxLength;
        // Typed tags show up as plain characters instead of styling the title.
        input.richText = false;
        // Escape keeps whatever was typed.
        input.restoreOriginalTextOnEscape = false;
        input.caretColor = Gold;
        input.customCaretColor = true;
        input.caretWidth = 3;
        input.selectionColor = new Color(Gold.r, Gold.g, Gold.b, 0.35f);
        input.targetGraphic = box;
        input.onSubmit.AddListener((UnityAction<string>)new Action<string>(_ => AddTyped()));
        input.caretBlinkRate = 0.85f;
        // Turning it off and on runs the field's enable step again, now that its viewport and text
        // parts are in place.
        input.enabled = false;
        input.enabled = true;
        _input = input;

        var add = Text(label, row, "Add");
        add.text = "Add";
        add.color = Gold;
        add.alignment = TextAlignmentOptions.Center;
        // Text() turns raycasts off, and this label needs them to take clicks.
        add.raycastTarget = true;
        // The whole right fifth is the button's hit area, with the label centred in it.
        add.rectTransform.anchorMin = new Vector2(0.8f, 0f);
        add.rectTransform.anchorMax = Vector2.one;
        add.rectTransform.offsetMin = add.rectTransform.offsetMax = Vector2.zero;

        var button = add.gameObject.AddComponent<Button>();
        // With no transition, the label stays gold.
        button.transition = Selectable.Transition.None;
        var nav2 = button.navigation;
        nav2.mode = Navigation.Mode.None;
        button.navigation = nav2;
        button.onClick.AddListener((UnityAction)(Action)AddTyped);

        // Starts dim, the same colour Tick uses while the box is not focused.
        underline.color = new Color(1f, 1f, 1f, 0.2f);
        return input;
    }

    private static void AddTyped()
    {
        if (_input == null) return;
        // The box is cleared only when the title was accepted; rejected text stays so it can be
        // edited.
        if (CustomTitlesMod.Add(_input.text))
        {
            _input.text = "";
            _input.DeactivateInputField();
            // Dropping the selection ends focus, so the next Tick ends the key capture.
            EventSystem.current?.SetSelectedGameObject(null);
            Refresh();
        }
    }

    // A clone of a game label stripped down to its bare text component, so it looks
    // like the game's own text without any of the label's behaviour.
    private static TMP_Text Text(TMP_Text template, Transform parent, string name)
    {
        var go = UnityEngine.Object.Instantiate(template.gameObject, parent);
        go.name = name;
        go.SetActive(true);
        foreach (var behaviour in go.GetComponents<MonoBehaviour>())
        {
            // Every behaviour except the text itself is removed, so the clone keeps none of the
            // label's logic.
            if (behaviour != null && behaviour.TryCast<TMP_Text>() == null)
                UnityEngine.Object.DestroyImmediate(behaviour);
        }
        // The clone carries the game's own label stack; the label itself is enough.
        for (var i = go.transform.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
        var text = go.GetComponent<TMP_Text>();
        text.text = "";
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.enableAutoSizing = false;
        // Case styles are cleared so a title shows exactly as it was typed.
        text.fontStyle &= ~(FontStyles.UpperCase | FontStyles.LowerCase | FontStyles.SmallCaps);
        text.raycastTarget = false;
        // Tracked so it follows the menu's text size.
        Ours.Add(text);
        var r = text.rectTransform;
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.pivot = new Vector2(0f, 0.5f);
        r.offsetMin = r.offsetMax = Vector2.zero;
        r.localScale = Vector3.one;
        return text;
    }

    // A text label turned into a gold button that lights up white under the pointer.
    internal static Button TextButton(TMP_Text text, Action onClick)
    {
        text.color = Color.white;
        text.raycastTarget = true;
        var button = text.gameObject.AddComponent<Button>();
        button.targetGraphic = text;
        button.transition = Selectable.Transition.ColorTint;
        var colors = button.colors;
        colors.normalColor = Gold;
        colors.highlightedColor = Color.white;
        colors.selectedColor = Color.white;
        colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.05f;
        button.colors = colors;
        button.onClick.AddListener((UnityAction)onClick);
        return button;
    }

    private static RectTransform NewRect(string name, Transform parent)
    {
        var rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect;
    }

    // Runs on the menu's own Tick, so it stays the size the player sets.
    private static readonly List<TMP_Text> Ours = [];

    private static void MatchMenuSize()
    {
        if (Ours.Count == 0) return;
        // Labels that were destroyed with the menu are dropped before they are touched.
        Ours.RemoveAll(t => t == null || t.WasCollected);
        var size = LabelSize();
        // Zero means no size was found, and the current sizes are left alone.
        if (size <= 0) return;
        foreach (var t in Ours)
        {
            // The small tolerance means a size is written only when it actually differs.
            if (Mathf.Abs(t.fontSize - size) > 0.01f) t.fontSize = size;
        }
        try
        {
            // The caret grows with the field's point size, so it follows the text.
            if (_input != null && Mathf.Abs(_input.pointSize - size) > 0.01f)
                _input.pointSize = size;
        }
        catch { _input = null; }
    }

    // The menu's own text size, read off its entries.
    private static Transform? _container;

    private static float LabelSize()
    {
        try
        {
            if (_container == null || _container.WasCollected) return 0f;
            for (var i = 0; i < _container.childCount; i++)
            {
                var row = _container.GetChild(i);
                var selector = row.GetComponentInChildren<Selector>(true);
                if (selector == null) continue;
                foreach (var t in row.GetComponentsInChildren<TMP_Text>(true))
                {
                    // Text inside the selector itself is not the row's label, so it is skipped.
                    if (t.transform.IsChildOf(selector.transform)) continue;
                    if (!t.gameObject.activeSelf) continue;
                    // Auto-sized rows hold the game's shrink clamps, not their size.
                    return t.enableAutoSizing ? t.fontSizeMax : t.fontSize;
                }
            }
        }
        catch { }
        // Zero tells the caller that no size was found.
        return 0f;
    }

    // ---- Typing into the box, and hotkeys -------------------------------------

    // While the box has focus the UI's own actions step back, so keys go into the title;
    // the underline turns gold to show it.
    internal static void Tick()
    {
        MatchMenuSize();
        var focused = false;
        try { focused = _input != null && _input.isFocused; }
        catch { _input = null; }

        // Capture is switched only when focus changes, not on every tick.
        if (focused && !_capturing) BeginCapture();
        else if (!focused && _capturing) EndCapture();

        if (focused)
        {
            // The underline is found by the name BuildInput gave it.
            var line = _input!.transform.Find("Line")?.GetComponent<Image>();
            if (line != null) line.color = Gold;
        }
        else if (_input != null)
        {
            var line = _input.transform.Find("Line")?.GetComponent<Image>();
            if (line != null) line.color = new Color(1f, 1f, 1f, 0.2f);
        }
    }

    private static bool _capturing;

    private static void BeginCapture()
    {
        _capturing = true;
        // So the overlay's own input handling steps back while a title is typed.
        AppDomain.CurrentDomain.SetData("SpellBrigade.Typing", true);

        foreach (var asset in Resources.FindObjectsOfTypeAll<InputActionAsset>())
        {
            var ui = asset?.FindActionMap("UI", false);
            if (ui == null || !ui.enabled) continue;

            var actions = ui.actions;
            for (var i = 0; i < actions.Count; i++)
            {
                var action = actions[i];
                // Only actions that are enabled now are recorded, so EndCapture turns back on just
                // the ones it turned off.
                if (action == null || !action.enabled) continue;
                if (Array.IndexOf(PointerActions, action.name) >= 0) continue;

                action.Disable();
                Disabled.Add(action);
            }
        }
    }

    private static readonly List<InputAction> Disabled = [];

    // Pointer moves and clicks stay with the UI, or the mouse goes dead once its box
    // has been focused — which is exactly when the player reaches for it.
    private static readonly string[] PointerActions =
    [
        "Point", "Click", "RightClick", "MiddleClick", "ScrollWheel",
        "TrackedDevicePosition", "TrackedDeviceOrientation",
    ];

    private static void EndCapture()
    {
        _capturing = false;
        AppDomain.CurrentDomain.SetData("SpellBrigade.Typing", false);
        foreach (var action in Disabled)
        {
            // Each action is restored on its own, so one failure does not leave the rest disabled.
            try { action?.Enable(); } catch { }
        }
        // Emptied so the next capture starts from a fresh list.
        Disabled.Clear();
    }
}
