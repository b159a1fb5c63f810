using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CustomTitles;

// The custom titles in the game's Titles tab: they stand after the game's own entries, look like
// them, and picking one wears it.
internal static class TitlesTab
{
    private const string EntryName = "CustomTitle";

    // Every tab configured so far; a destroyed one is forgotten on the next refresh.
    private static readonly List<TitleSelector> Tabs = [];

    internal static void ConfigurePostfix(TitleSelector __instance)
    {
        if (!Tabs.Contains(__instance)) Tabs.Add(__instance);
        Build(__instance);
    }

    // The game's initial selection picks the game title, which would take a worn custom title off,
    // so it is skipped while one is worn.
    internal static bool MakeInitialSelectionPrefix() => CustomTitlesMod.Active.Length == 0;

    // Selecting the worn custom entry only marks it; it is not a pick.
    internal static void MakeInitialSelectionPostfix(TitleSelector __instance)
    {
        var worn = CustomTitlesMod.Titles.IndexOf(CustomTitlesMod.Active);
        var entries = Entries(__instance);
        if (worn >= 0 && worn < entries.Count)
            EventSystem.current?.SetSelectedGameObject(entries[worn]);
    }

    // A custom entry's index follows the game's titles; it wears its title and the game's own pick
    // handling is skipped for it.
    internal static bool OnSelectedPrefix(int index)
    {
        var custom = index - PlayerTitleRepository.PlayerTitles.Count;
        if (custom < 0) return true;
        var titles = CustomTitlesMod.Titles;
        if (custom < titles.Count) CustomTitlesMod.SetActive(titles[custom]);
        return false;
    }

    // Every open tab's custom entries are built again after an Add or a Delete.
    internal static void Refresh()
    {
        Tabs.RemoveAll(tab => tab == null);
        foreach (var tab in Tabs) Build(tab);
    }

    private static void Build(TitleSelector tab)
    {
        foreach (var old in Entries(tab)) UnityEngine.Object.DestroyImmediate(old);
        // A game entry's text is the template, so the custom ones look like the game's own.
        var template = tab.GetComponentInChildren<TMP_Text>(true);
        if (template == null) return;
        var titles = CustomTitlesMod.Titles;
        for (var i = 0; i < titles.Count; i++)
        {
            var index = PlayerTitleRepository.PlayerTitles.Count + i;
            var entry = UnityEngine.Object.Instantiate(template.gameObject, tab.transform);
            entry.name = EntryName;
            // The template's own button picks the game title it stands for.
            foreach (var button in entry.GetComponents<Button>()) UnityEngine.Object.DestroyImmediate(button);
            var text = entry.GetComponent<TMP_Text>();
            text.text = titles[i];
            MenuPage.TextButton(text, () => tab.OnSelected(index));
        }
    }

    private static List<GameObject> Entries(TitleSelector tab)
    {
        var entries = new List<GameObject>();
        for (var i = 0; i < tab.transform.childCount; i++)
        {
            var child = tab.transform.GetChild(i).gameObject;
            if (child.name == EntryName) entries.Add(child);
        }
        return entries;
    }
}
