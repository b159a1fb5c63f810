using System;
using System.Collections.Generic;
using MelonLoader;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrigadeModMenu;

/// One page of the overlay: rows in the order they were added, their text read at every draw.
public class Page(string id, string title)
{
    private const float RowHeight = 50f;
    internal string Id => id;
    internal string Title => title;
    internal readonly List<Action<RectTransform>> Rows = [];

    private Page Row(Action<RectTransform> draw)
    {
        Rows.Add(draw);
        return this;
    }

    public Page Note(Func<string> text) =>
        Row(rows => Menu.Label(Menu.NewRow(rows, RowHeight), text()).fontStyle = FontStyles.Italic);

    public Page Header(Func<string> text) =>
        Row(rows => Menu.Label(Menu.NewRow(rows, RowHeight), text()).color = Menu.Gold);

    /// an empty row of that height, filled by the caller
    public Page Custom(float height, Func<RectTransform, Selectable?> build) =>
        Row(rows => build(Menu.NewRow(rows, height)));

    /// a row per entry: its text, its detail, and a button per MenuButton
    public Page List(Func<IList<ListEntry>> entries, Func<string> emptyText) => Row(rows =>
    {
        var list = entries();
        if (list.Count == 0) Menu.Label(Menu.NewRow(rows, RowHeight), emptyText());
        foreach (var entry in list)
        {
            var row = Menu.NewRow(rows, RowHeight);
            Menu.Label(row, entry.Text);
            if (entry.Detail != null) Menu.Label(row, entry.Detail).color = Menu.Gold;
            foreach (var button in entry.Buttons)
                Menu.Label(row, button.Label).gameObject.AddComponent<Button>().onClick.AddListener((UnityAction)button.Action);
        }
    });

    /// the entry's label and a Selector that shows and changes its value
    public Page Entry(MelonPreferences_Entry entry, Func<string> label) => Row(rows =>
    {
        var row = Menu.NewRow(rows, RowHeight);
        Menu.Label(row, label());
        Selector.Create(row, entry);
    });
}

public class ListEntry(string text, string? detail = null, params MenuButton[] buttons)
{
    internal string Text => text;
    internal string? Detail => detail;
    internal MenuButton[] Buttons => buttons;
}

public class MenuButton(string label, Action action)
{
    internal string Label => label;
    internal Action Action => action;
}

/// Shows a preferences entry's value; a click changes it (a bool flips, through Value).
public class Selector : MonoBehaviour
{
    private MelonPreferences_Entry? _entry;
    private TMP_Text? _value;

    internal static void Create(Transform row, MelonPreferences_Entry entry)
    {
        var selector = Menu.NewRect("Selector", row).gameObject.AddComponent<Selector>();
        selector._entry = entry;
        selector._value = Menu.Label(selector.transform, "");
        selector._value.color = Menu.Gold;
        selector.Show();
        selector.gameObject.AddComponent<Button>().onClick.AddListener((UnityAction)(Action)selector.Change);
    }

    private void Change()
    {
        if (_entry!.BoxedValue is bool on) _entry.BoxedValue = !on;
        Show();
    }

    private void Show() => _value!.text = _entry!.BoxedValue is bool on ? (on ? "On" : "Off") : $"{_entry.BoxedValue}";
}
