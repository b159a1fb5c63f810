using System;
using System.Collections.Generic;
using MelonLoader;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

[assembly: MelonInfo(typeof(BrigadeModMenu.ModMenuMod), "BrigadeModMenu", "1.0.0", "BrigadeModMenu")]

namespace BrigadeModMenu;

/// The overlay's start: a key opens and closes it, left and right switch pages, and neither while a
/// mod's text box is being typed into.
public class ModMenuMod : MelonMod
{
    // Set by a mod while its text box has the keys.
    private const string TypingFlag = "SpellBrigade.Typing";

    public override void OnUpdate()
    {
        if (AppDomain.CurrentDomain.GetData(TypingFlag) is true) return;
        var keys = Keyboard.current;
        if (keys[Key.F10].wasPressedThisFrame) Menu.Toggle();
        else if (keys[Key.LeftArrow].wasPressedThisFrame) Menu.Switch(-1);
        else if (keys[Key.RightArrow].wasPressedThisFrame) Menu.Switch(1);
    }
}

/// The overlay: one page at a time, its rows under one container on a canvas.
public static class Menu
{
    internal const float TextSize = 28f;
    internal static readonly Color Gold = new(0.95f, 0.76f, 0.31f);

    private static readonly List<Page> Added = [];
    private static readonly HashSet<string> Hidden = [];
    private static GameObject? _root;
    private static TMP_Text? _heading;
    private static RectTransform? _rows;
    private static int _page;

    public static Page AddPage(string id, string title)
    {
        var page = new Page(id, title);
        Added.Add(page);
        return page;
    }

    /// the category gets no page of its own
    public static void HideCategory(string identifier) => Hidden.Add(identifier);

    /// draws the open page again, so a change shows at once
    public static void Refresh()
    {
        if (IsOpen) Draw();
    }

    private static bool IsOpen => _root != null && _root.activeSelf;

    internal static void Toggle()
    {
        if (IsOpen) _root!.SetActive(false);
        else Draw();
    }

    internal static void Switch(int step)
    {
        if (!IsOpen) return;
        _page += step;
        Draw();
    }

    // The added pages, then one for each category that no added page replaces and none hid.
    private static List<Page> Pages()
    {
        var pages = new List<Page>(Added);
        foreach (var category in MelonPreferences.Categories)
        {
            if (Hidden.Contains(category.Identifier) || Added.Exists(p => p.Id == category.Identifier)) continue;
            var page = new Page(category.Identifier, category.DisplayName);
            foreach (var entry in category.Entries)
                if (!entry.IsHidden) page.Entry(entry, () => entry.DisplayName);
            pages.Add(page);
        }
        return pages;
    }

    private static void Draw()
    {
        if (_root == null)
        {
            _root = new GameObject("BrigadeModMenu");
            _root.AddComponent<RectTransform>();
            _root.AddComponent<Canvas>();
            _heading = Label(_root.transform, "", TextSize * 1.25f);
            _heading.color = Gold;
            _rows = NewRect("Rows", _root.transform);
        }
        _root.SetActive(true);
        for (var i = _rows!.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(_rows.GetChild(i).gameObject);
        var pages = Pages();
        if (pages.Count == 0)
        {
            _page = 0;
            _heading!.text = "No pages";
            return;
        }
        // Wraps a switch past either end, and a page number beyond pages that went away.
        _page = (_page % pages.Count + pages.Count) % pages.Count;
        _heading!.text = $"{pages[_page].Title}  ({_page + 1}/{pages.Count})";
        foreach (var draw in pages[_page].Rows) draw(_rows);
    }

    internal static RectTransform NewRect(string name, Transform parent)
    {
        var rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect;
    }

    internal static RectTransform NewRow(Transform rows, float height)
    {
        var row = NewRect("Row", rows);
        row.sizeDelta = new Vector2(0f, height);
        return row;
    }

    internal static TMP_Text Label(Transform parent, string text, float size = TextSize)
    {
        var label = NewRect("Label", parent).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = size;
        return label;
    }
}
