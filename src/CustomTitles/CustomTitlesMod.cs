using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HarmonyLib;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime;
using MelonLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

[assembly: MelonInfo(typeof(CustomTitles.CustomTitlesMod), "CustomTitles", "1.0.0", "CustomTitles")]

namespace CustomTitles;

/// Custom player titles: keep a list of your own titles and wear one of them; other players with the mod see it on your title banner.
public partial class CustomTitlesMod : MelonMod
{
    /// <summary>
    /// The longest title Clean keeps; longer input is cut to this many characters.
    /// </summary>
    internal const int MaxLength = 40;
    /// <summary>
    /// The list is stored as one string joined by this, so Clean strips it from every title.
    /// </summary>
    private const char Separator = '|';

    internal static MelonLogger.Instance Log;

    /// <summary>
    /// Keyed by the native object pointer, so showing the same display again replaces its record.
    /// The flag marks displays that always show the local player's own title.
    /// </summary>
    static readonly Dictionary<nint, (PlayerTitleDisplay disp, ulong clientId, bool own)> Shown = new();
    static readonly HashSet<nint> HookedCode = new();
    /// title objects this mod switched on for a game-driven (titleless) seat, so the game's next titleless update can switch them off again
    static readonly HashSet<nint> ForcedVisible = new();

    static MelonPreferences_Category _category;
    internal static MelonPreferences_Entry<bool> ShowOthers;
    static MelonPreferences_Entry<string> TitlesEntry, ActiveEntry;

    internal static event Action Changed;
    /// fired when the list itself changed (not just the wearer) — tabs and pages rebuild on this
    internal static event Action ListChanged;

    const string WithoutModName = "CustomTitles_WithoutMod";
    static TitlePanelPlayerInfoDisplay _ownPanel;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;

        _category = MelonPreferences.CreateCategory("CustomTitles", "Custom Titles");
        ShowOthers = _category.CreateEntry("ShowOthers", true, "Show Others' Custom Titles",
            "Show custom titles of other players who have this mod");
        // Stored hidden, so Category() in ModMenuCompat lists only ShowOthers from this category.
        TitlesEntry = _category.CreateEntry("Titles", "", "Titles", "Your custom titles, separated by |", true);
        ActiveEntry = _category.CreateEntry("Active", "", "Active Title",
            "The custom title you're wearing (empty = the game's title)", true);
        _category.SaveToFile(false);
        ShowOthers.OnEntryValueChanged.Subscribe((_, _) => RefreshShown());

        // The ready message is logged only when every patch below succeeded.
        bool ok = true;
        ok &= Patch(typeof(PlayerSeatPlayerDetailsPanel), "Show", nameof(SeatShowPostfix));
        ok &= Patch(typeof(TitlePanelPlayerInfoDisplay), "Refresh", nameof(OwnPanelPostfix));
        ok &= Patch(typeof(TitlePanelPlayerInfoDisplay), "OnPlayerTitleIdChanged", nameof(OwnPanelPostfix));
        ok &= Patch(typeof(TitleSelector), "UpdatePlayerTitle", nameof(GameTitlePickedPostfix));
        ok &= Patch(typeof(TitleSelector), nameof(TitleSelector.Configure), nameof(TitlesTab.ConfigurePostfix), typeof(TitlesTab));
        ok &= Patch(typeof(TitleSelector), nameof(TitleSelector.MakeInitialSelection),
            nameof(TitlesTab.MakeInitialSelectionPostfix), typeof(TitlesTab), nameof(TitlesTab.MakeInitialSelectionPrefix));
        // No postfix here, only a prefix.
        ok &= Patch(typeof(TitleSelector), nameof(TitleSelector.OnSelected), null, typeof(TitlesTab), nameof(TitlesTab.OnSelectedPrefix));
        ListChanged += TitlesTab.Refresh;
        TitleNet.Initialize();

        // the optional Mod menu page — only when BrigadeModMenu is installed;
        // isolated so a missing/changed API can never take the rest of the mod down
        if (Array.Exists(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "BrigadeModMenu"))
        {
            try { RegisterMenu(); }
            catch (Exception e) { Log.Warning($"Mod Menu page: {e.Message}"); }
        }

        if (ok)
            Log.Msg(Active.Length > 0 ? $"ready — wearing \"{Active}\" ({Titles.Count} saved)" : $"ready — {Titles.Count} custom titles saved");
    }

    /// <summary>
    /// Keeping this out of line keeps MenuPage out of OnInitializeMelon's JIT. A type that fails to
    /// load then throws at the call, inside the try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void RegisterMenu() => MenuPage.Register();

    /// hooks the target's method with the named prefix and postfix of the patch class; a method that
    /// isn't there, or a patch that fails, is a warning and false
    bool Patch(Type target, string method, string postfix, Type patches = null, string prefix = null)
    {
        patches ??= typeof(CustomTitlesMod);
        try
        {
            var original = AccessTools.Method(target, method);
            if (original == null)
            {
                Log.Warning($"{target.Name}.{method} not found");
                return false;
            }
            // Two methods can share one native body; hooking it twice would run the patches twice.
            var code = NativeCode(original);
            if (code != nint.Zero && !HookedCode.Add(code))
                return true;
            HarmonyInstance.Patch(original, Hook(patches, prefix), Hook(patches, postfix));
            return true;
        }
        catch (Exception e)
        {
            Log.Warning($"patching {target.Name}.{method}: {e.Message}");
            return false;
        }
    }

    static HarmonyMethod Hook(Type patches, string name) => name == null ? null : new HarmonyMethod(AccessTools.Method(patches, name));

    /// the jitted code address of an Il2CppInterop method (for per-instance native detours); zero when unavailable
    static nint NativeCode(MethodBase method)
    {
        try
        {
            // The generated field holds a pointer to the native method info. Its first
            // pointer-sized field is read as the code address.
            if (Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method)?.GetValue(null) is not nint ptr || ptr == nint.Zero)
                return nint.Zero;
            return Marshal.ReadIntPtr(ptr);
        }
        catch { return nint.Zero; }
    }

    public override void OnUpdate()
    {
        TitleNet.Tick();
        MenuPage.Tick();
    }

    /// every currently selectable title (distinct, trimmed)
    internal static List<string> Titles
    {
        get
        {
            // Keeps the first occurrence in stored order, e.g. " a | b|a||" gives [a, b]. A null
            // value gives an empty list.
            var list = new List<string>();
            foreach (var part in (TitlesEntry.Value ?? "").Split(Separator))
            {
                var t = part.Trim();
                if (t.Length > 0 && !list.Contains(t))
                    list.Add(t);
            }
            return list;
        }
    }

    internal static string Active => ActiveEntry.Value ?? "";

    internal static string Clean(string title)
    {
        // Example: "  A|B\n<b>C</b>  " becomes "AB bC/b". Trimming happens before the length cut.
        title = (title ?? "").Replace(Separator.ToString(), "").Replace("\n", " ")
            .Replace("\r", "").Replace("\t", " ").Trim();
        title = title.Replace("<", "").Replace(">", ""); // no rich text
        return title.Length <= MaxLength ? title : title.Substring(0, MaxLength);
    }

    internal static bool Add(string title)
    {
        title = Clean(title);
        if (title.Length == 0)
            return false;
        var list = Titles;
        if (!list.Contains(title))
            list.Add(title);
        // This also rewrites the stored value in its normalized form: trimmed and deduplicated.
        TitlesEntry.Value = string.Join(Separator, list);
        Save();
        ListChanged?.Invoke();
        Changed?.Invoke();
        return true;
    }

    /// removes a title from the list (wearing it deactivates)
    internal static void Delete(string title)
    {
        // The title is not cleaned here. A title not in the list removes nothing but is still
        // saved.
        var list = Titles;
        list.Remove(title);
        TitlesEntry.Value = string.Join(Separator, list);
        if (Active == title)
            SetActive("");
        else
        {
            Save();
            Changed?.Invoke();
        }
        ListChanged?.Invoke();
    }

    internal static void SetActive(string title)
    {
        // Order matters: the value is stored before the broadcast and refresh read it.
        ActiveEntry.Value = Clean(title);
        Save();
        TitleNet.SendOwnTitle();
        RefreshShown();
        Changed?.Invoke();
    }

    static void Save() => _category.SaveToFile(false);

    /// a seat's player-details panel: its title display shows the seated player's custom title
    static void SeatShowPostfix(PlayerSeatPlayerDetailsPanel __instance, PlayerSeatInfo info)
    {
        try
        {
            // The cast yields the concrete type, so its playerTitleDisplay field can be read.
            var panel = __instance?.TryCast<PlayerSeatPlayerDetailsPanel>();
            var disp = panel?.playerTitleDisplay;
            if (disp == null || info == null)
                return;
            ulong client = info.ClientId;
            bool own = IsLocalClient(client);
            Shown[disp.Pointer] = (disp, client, own);
            Apply(disp, TitleFor(client, own));
        }
        catch (Exception e) { Log.Warning($"seat title: {e.Message}"); }
    }

    /// the player's own title panel: its title display becomes a preview of their own choice
    /// (and refreshes as they switch titles)
    static void OwnPanelPostfix(TitlePanelPlayerInfoDisplay __instance)
    {
        try
        {
            var panel = __instance?.TryCast<TitlePanelPlayerInfoDisplay>();
            var disp = panel?.playerTitleDisplay;
            if (disp == null)
                return;
            // Client id 0 is a placeholder. With own set, TitleFor always returns Active, so the
            // id is never looked up.
            Shown[disp.Pointer] = (disp, 0, true);
            Apply(disp, Active);
            _ownPanel = panel;
            UpdateWithoutModLine();
        }
        catch (Exception e) { Log.Warning($"title panel: {e.Message}"); }
    }

    /// the player picked one of the GAME's titles in the pause menu: wearing a custom title, that pick switches the custom title off (so it's not two choices); otherwise it updates the line under your own title
    static void GameTitlePickedPostfix()
    {
        if (Active.Length > 0) SetActive("");
        else UpdateWithoutModLine();
    }

    /// the game's current title id (optional — null if unreadable)
    internal static PlayerTitleId? GameTitleId()
    {
        try
        {
            var lp = SingletonPersistent<LocalPlayer>.Instance;
            return lp != null ? lp.GetPlayerTitleId() : null;
        }
        catch { return null; }
    }

    /// the game's current title as displayed (its configured — possibly localized — text); empty when none is chosen or it can't be read
    static string GameTitleName()
    {
        if (GameTitleId() is not { } id)
            return "";
        var configs = PlayerTitleRepository.PlayerTitles;
        // A linear search by id. If translation throws, the config's object name is shown instead.
        for (int i = 0; configs != null && i < configs.Count; i++)
        {
            var cfg = configs[i];
            if (cfg != null && cfg.PlayerTitleId == id)
            {
                try { return TitleSelector.TranslateTitle(cfg) ?? ""; }
                catch { return cfg.name; }
            }
        }
        return "";
    }

    /// while a custom title is active: a small "Without the mod: <real title>" line under your own title in the title banner (the real title stays put — other mod clients keep showing your custom one); the line is hidden again when the custom title is taken off
    internal static void UpdateWithoutModLine()
    {
        try
        {
            // The panel's native object is gone, so the reference is dropped until the next
            // OwnPanelPostfix.
            if (_ownPanel == null || _ownPanel.WasCollected)
            {
                _ownPanel = null;
                return;
            }
            var title = _ownPanel.playerTitleDisplay?.playerTitle?.GetComponent<TMPro.TMP_Text>();
            if (title == null)
                return;
            // The line is found by name, so at most one is created per title object, and only
            // while a custom title is worn.
            var existing = title.transform.Find(WithoutModName);
            var line = existing != null ? existing.GetComponent<TMPro.TMP_Text>() : null;
            bool needed = Active.Length > 0;
            if (line == null)
            {
                if (!needed)
                    return;
                line = CreateWithoutModLine(title);
            }
            if (needed)
            {
                var real = GameTitleName();
                line.text = "Without the mod: " + (real.Length > 0 ? real : "no title");
            }
            if (line.gameObject.activeSelf != needed)
                line.gameObject.SetActive(needed);
        }
        catch (Exception e) { Log.Warning($"without-mod line: {e.Message}"); }
    }

    /// a small centered text clone of the banner title, slightly below it, dimmed (cloned with the game's own font settings)
    static TMPro.TMP_Text CreateWithoutModLine(TMPro.TMP_Text title)
    {
        var go = new GameObject(WithoutModName);
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(title.transform, false);
        // Stretched along the title's bottom edge with a top pivot, so the line hangs 2 units
        // below it. Example: a 30pt title gives a height of 24 and a font size of 18. A 15pt title
        // gives max(12, 9) = 12.
        rt.anchorMin = new Vector2(0f, 0f);
        rt.anchorMax = new Vector2(1f, 0f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, -2f);
        rt.sizeDelta = new Vector2(200f, title.fontSize * 0.8f);

        var tmp = go.AddComponent<TMPro.TextMeshProUGUI>();
        tmp.font = title.font;
        tmp.fontSharedMaterial = title.fontSharedMaterial;
        tmp.fontSize = Mathf.Max(12f, title.fontSize * 0.6f);
        tmp.fontStyle = title.fontStyle;
        var c = title.color;
        tmp.color = new Color(c.r, c.g, c.b, c.a * 0.7f);
        tmp.alignment = TMPro.TextAlignmentOptions.Top;
        tmp.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        tmp.overflowMode = TMPro.TextOverflowModes.Overflow;
        // The line is decoration only and takes no clicks.
        tmp.raycastTarget = false;
        return tmp;
    }

    /// whether the client id is the local player's (also true before a session starts)
    static bool IsLocalClient(ulong clientId)
    {
        var nm = NetworkManager.Singleton;
        // With no NetworkManager, or one not listening, every id counts as local. Before a session
        // every seat shows your title.
        return nm == null || !nm.IsListening || nm.LocalClientId == clientId;
    }

    /// what a panel should show; empty = the game's own title (others' titles when display is off)
    static string TitleFor(ulong clientId, bool local)
    {
        if (local)
            return Active;
        return ShowOthers.Value ? TitleNet.TitleOf(clientId) : "";
    }

    /// re-evaluates every visible seat title (after a toggle or a received custom title);
    /// dead displays are dropped
    internal static void RefreshShown()
    {
        // Iterates over a copy because entries are removed during the loop.
        foreach (var (ptr, (disp, client, own)) in new List<KeyValuePair<nint, (PlayerTitleDisplay, ulong, bool)>>(Shown))
        {
            // Destroyed Unity objects compare equal to null.
            if (disp == null)
            {
                Shown.Remove(ptr);
                continue;
            }
            // A seat recorded as own stays own. Others are checked again, since the local client
            // id can change once a session starts.
            try { Apply(disp, TitleFor(client, own || IsLocalClient(client))); }
            catch { Shown.Remove(ptr); }
        }
        UpdateWithoutModLine();
    }

    /// custom title while one is set; otherwise the game's own title is restored
    /// (and a display this mod switched on is switched off again)
    static void Apply(PlayerTitleDisplay display, string custom)
    {
        var title = display.playerTitle;
        if (title == null)
            return;
        var text = title.GetComponent<TMPro.TMP_Text>();
        if (!string.IsNullOrEmpty(custom))
        {
            title.enabled = false; // keeps the game's localized title from overwriting the text
            if (text != null)
                text.text = custom;
            // Recorded only when the mod itself switched the display on. Displays the game had
            // shown are never hidden later.
            if (!display.gameObject.activeSelf)
                ForcedVisible.Add(display.Pointer);
            display.gameObject.SetActive(true);
            title.gameObject.SetActive(true);
        }
        else if (!title.enabled)
        {
            title.enabled = true;
            // Makes the game's title text come back at once, replacing the custom text.
            title.RefreshString();
            if (ForcedVisible.Remove(display.Pointer))
                display.gameObject.SetActive(false);
        }
    }
}
