/*
 * Each test walks one job of the mod through the example game as a player would, using the shared
 * Play driver. Play.Fresh resets the game, Play.Page opens the mod's menu page, and Play.Run feeds
 * scripted input. The tests then read the drawn text through Play.Screen or read mod state
 * directly. Multiplayer tests start a peer with Play.Join, and Play.Until waits for a condition to
 * come true. One test instead starts the game as a separate process, so that saved preferences
 * survive a real restart.
 */
using System.Diagnostics;
using BrigadeModMenu;
using CustomTitles;
using HarmonyLib;
using MelonLoader;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// One test a job of shared/JOBS.md, through the example game as a player drives it.
public class JobTests
{
    [Fact]
    public void Load_CreatesPreferencesPatchesAndSaysReady()
    {
        Play.Fresh();
        var category = MelonPreferences.Categories.Single(c => c.Identifier == "CustomTitles");
        // Only ShowOthers is visible in the category; every other entry, such as the stored title
        // list, is hidden from menus.
        Assert.Equal(["ShowOthers"], category.Entries.Where(e => !e.IsHidden).Select(e => e.Identifier));
        // Exactly seven methods are patched once the mod has loaded.
        Assert.Equal(7, Harmony.GetAllPatchedMethods().Count());
        Assert.Contains("[CustomTitles] ready — 0 custom titles saved", Play.Log.ToString());
    }

    [Fact]
    public void MenuPage_ShowsItsRowsInOrder()
    {
        Play.Fresh();
        Play.Page();
        // With an empty list, a placeholder line comes before the ShowOthers toggle, and the
        // toggle defaults to On.
        Assert.Contains("No custom titles yet.\n  Show Others' Custom Titles | On\n  Players without", Play.Screen);
        CustomTitlesMod.Add("Alpha");
        Play.Wear("Beta");
        // A title that is worn is marked "wearing", and each row keeps its own Delete button.
        Assert.Matches(@"Add\n  Your titles\n  Alpha \| Delete\n  Beta \| wearing \| Delete\n  Show Others", Play.Screen);
    }

    [Fact]
    public void Add_CleansSavesListsAndEmptiesTheBox()
    {
        Play.Fresh();
        Play.Page();
        // The first entry, " <i>Hero</i>|", is cleaned to "iHero/i". The second entry is the same
        // title again, so it adds nothing; that is why the list holds a single item afterwards.
        Play.Run("tab", "focus", "type  <i>Hero</i>|", "enter", "focus", "type iHero/i", "click Add");
        Assert.Equal(["iHero/i"], CustomTitlesMod.Titles);
        // The box shows its placeholder again after a successful add.
        Assert.Contains("  Type a new title (up to 40 letters) | Add\n  Your titles\n  iHero/i | Delete", Play.Screen);
        // Custom titles appear in the titles tab after the game's own titles.
        Assert.EndsWith("| Archmage | iHero/i", Play.Screen.Split('\n').Single(l => l.StartsWith("tab:")));
        Assert.Contains("iHero/i", File.ReadAllText("UserData/MelonPreferences.cfg"));

        // Input that cleans down to nothing is not added and stays in the box.
        Play.Run("focus", "type  |<>", "click Add");
        Assert.Contains("  |<> | Add", Play.Screen);
        Assert.Single(CustomTitlesMod.Titles);
    }

    [Fact]
    public void Delete_RemovesTheTitleAndTakesItOff()
    {
        Play.Fresh();
        Play.Wear("Alpha");
        Play.Page();
        Play.Run("click Delete @ Alpha");
        Assert.Empty(CustomTitlesMod.Titles);
        // Deleting the worn title also clears the active title to "".
        Assert.Equal("", CustomTitlesMod.Active);
        Assert.Contains("No custom titles yet.", Play.Screen);
    }

    [Fact]
    public void TitlesTab_WearsCustomTitlesAndFollowsTheList()
    {
        Play.Fresh();
        CustomTitlesMod.Add("Alpha");
        Play.Run("tab", "click Alpha");
        Assert.Equal("Alpha", CustomTitlesMod.Active);
        Play.Run("tab");
        // Reopening the tab keeps the custom title marked with ">".
        Assert.Contains("tab: Rookie | Gladiator | Archmage | > Alpha", Play.Screen);
        Assert.Equal("Alpha", CustomTitlesMod.Active);

        CustomTitlesMod.Add("Beta");
        // Adding a title while the tab is open updates the tab at once.
        Assert.Contains("| Alpha | Beta", Play.Screen);
        Play.Run("click Rookie");
        // Picking a game title clears the custom one.
        Assert.Equal("", CustomTitlesMod.Active);
        Assert.Equal((PlayerTitleId)1, LocalPlayer.Instance.GetPlayerTitleId());
        Play.Run("click Gladiator");
        // Deleting a custom title that is not worn leaves the game title selected and drops only
        // that row.
        CustomTitlesMod.Delete("Alpha");
        Assert.Contains("tab: Rookie | > Gladiator | Archmage | Beta\n", Play.Screen);
    }

    [Fact]
    public void OwnPanel_ShowsTheWornTitleAndTheGameOne()
    {
        Play.Fresh();
        Play.Wear("Alpha");
        // While a custom title is worn, the player's own panel also shows the game title
        // underneath it.
        Assert.Contains("own title: Alpha | Without the mod: Gladiator\n", Play.Screen);
        CustomTitlesMod.SetActive("");
        Assert.Contains("own title: Gladiator\n", Play.Screen);
    }

    [Fact]
    public void SeatPanels_ShowEachPlayersTitleAndGiveTheGameOneBack()
    {
        Play.Fresh();
        var peer = Play.Join();
        Play.Wear("Alpha");
        Play.Send(peer, "CustomTitles.Set", Play.Frame("Beta"));
        // The host shows its own worn title on seat 0 and the title the peer sent on seat 1.
        Play.Until(() => Play.Screen.Contains("seat 0: Alpha\nseat 1: Beta"), peer);

        // Your seat had the game's title shown; the other's display was switched on by the mod.
        CustomTitlesMod.SetActive("");
        Play.Send(peer, "CustomTitles.Set", Play.Frame(""));
        // Clearing a title gives back what the game would show for that seat.
        Play.Until(() => Play.Screen.Contains("seat 0: Gladiator\nseat 1: (no title)"), peer);
    }

    [Fact]
    public void ShowOthers_HidesAndShowsOtherPlayersTitlesAtOnce()
    {
        Play.Fresh();
        var peer = Play.Join();
        Play.Send(peer, "CustomTitles.Set", Play.Frame("Beta"));
        Play.Until(() => Play.Screen.Contains("seat 1: Beta"), peer);
        Play.Page();
        // Toggling ShowOthers hides other players' titles straight away, and toggling it again
        // brings them back.
        Play.Run("click @ Show Others' Custom Titles");
        Assert.Contains("seat 1: (no title)", Play.Screen);
        Play.Run("click @ Show Others' Custom Titles");
        Assert.Contains("seat 1: Beta", Play.Screen);
    }

    [Fact]
    public void Session_HostRelaysEveryTitleToEveryone()
    {
        Play.Fresh();
        Play.Wear("Alpha");
        var heard = "";
        var peer = Play.Join(list => heard = list);
        // The list's order is not part of it.
        bool Heard(params string[] lines) => heard.Split('\n', StringSplitOptions.RemoveEmptyEntries).Order().SequenceEqual(lines);
        // The relayed list has one "seat<TAB>title" line per player who has a title.
        Play.Until(() => Heard("0\tAlpha"), peer);

        Play.Send(peer, "CustomTitles.Set", Play.Frame(" <Beta> "));
        // The host cleans " <Beta> " to "Beta" before relaying it.
        Play.Until(() => Heard("0\tAlpha", "1\tBeta"), peer);
        CustomTitlesMod.SetActive("");
        // A player whose title becomes empty is dropped from the list.
        Play.Until(() => Heard("1\tBeta"), peer);
    }

    [Fact]
    public void TitleBox_TakesTheKeysWhileFocused()
    {
        Play.Fresh();
        Play.Page();
        var ui = Resources.FindObjectsOfTypeAll<InputActionAsset>()[0].FindActionMap("UI");
        var box = Resources.FindObjectsOfTypeAll<TMP_InputField>().Single(f => f.gameObject.activeInHierarchy);
        var line = box.transform.Find("Line").GetComponent<Image>();
        Play.Run("focus", "key F10");
        // While the box has focus, the first three UI actions are disabled and the rest stay
        // enabled.
        Assert.Equal([false, false, false, true, true, true], Enumerable.Range(0, 6).Select(i => ui.actions[i].enabled));
        Assert.Equal(new Color(0.95f, 0.76f, 0.31f), line.color);
        Assert.Contains("menu:", Play.Screen); // the overlay stepped back from F10
        Assert.Equal(28f, box.textComponent.fontSize);

        // Clicking another row takes focus away, which re-enables the actions and dims the
        // underline to alpha 0.2.
        Play.Run("click @ Show Others' Custom Titles");
        Assert.True(ui.actions[0].enabled);
        Assert.Equal(0.2f, line.color.a);
        // Once the box has lost focus, F10 closes the overlay again.
        Play.Run("key F10");
        Assert.DoesNotContain("menu:", Play.Screen);
    }

    [Fact]
    public void Restart_BringsBackSavedAndWornTitles()
    {
        var folder = Directory.CreateTempSubdirectory("restart").FullName;
        // Runs the game assembly as a separate process in the shared temp folder and feeds it the
        // commands on stdin. Closing stdin ends the input, and the output is read to the end
        // before waiting for exit, so a full pipe cannot stall the child process.
        string Start(string input)
        {
            var host = Process.Start(new ProcessStartInfo("dotnet", [typeof(Game).Assembly.Location])
                { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true })!;
            host.StandardInput.Write(input);
            host.StandardInput.Close();
            var output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            return output;
        }
        // The first run adds "Keeper" and wears it; the second run, with no input, starts again
        // from the preferences saved in the same folder.
        Start("key F10\nfocus\ntype Keeper\nenter\ntab\nclick Keeper\n");
        var again = Start("");
        Assert.Contains("ready — wearing \"Keeper\" (1 saved)", again);
        Assert.Contains("own title: Keeper |", again);
    }

    [Fact]
    public void Overlay_SwitchesBetweenAddedAndCategoryPages()
    {
        Play.Fresh();
        // The hidden "Secret" entry must stay off the page, and the "Gone" category, hidden
        // through Menu.HideCategory, must get no heading.
        var other = MelonPreferences.CreateCategory("Other", "Other Mod");
        other.CreateEntry("Loud", false, "Loud");
        other.CreateEntry("Secret", 1, "Secret", is_hidden: true);
        MelonPreferences.CreateCategory("Gone").CreateEntry("Quiet", true, "Quiet");
        Menu.HideCategory("Gone");
        var headings = Play.Headings();
        Assert.Contains(headings, h => h.StartsWith("menu: Other Mod"));
        Assert.DoesNotContain(headings, h => h.Contains("Gone"));

        Play.Page("Other Mod");
        Assert.Contains("Loud | Off", Play.Screen);
        Assert.DoesNotContain("Secret", Play.Screen);
        Play.Run("click @ Loud");
        Assert.True(((MelonPreferences_Entry<bool>)other.Entries[0]).Value);
        // LeftArrow leaves the category page, and F10 then closes the overlay.
        Play.Run("key LeftArrow");
        Assert.DoesNotContain("menu: Other Mod", Play.Screen);
        Play.Run("key F10");
        Assert.DoesNotContain("menu:", Play.Screen);
    }

    [Fact]
    public void ModMenuCompat_AddsEntriesAndHidesTheCategory()
    {
        Play.Fresh();
        var category = MelonPreferences.CreateCategory("Compat");
        var shown = category.CreateEntry("Shown", true, "Shown Entry");
        category.CreateEntry("Kept", 2, "Kept Back", is_hidden: true);
        var page = Menu.AddPage("CompatPage", "Compat Page");
        // Passing a null entry returns the same page and adds no row.
        Assert.Same(page, page.Entry(null));
        Assert.Empty(page.Rows);
        // The entry is added once on its own and once again through its category, so it is drawn
        // twice. The hidden entry of the category is skipped.
        page.Entry(shown).Category(category);
        Play.Page("Compat Page");
        Assert.Contains("  Shown Entry | On\n  Shown Entry | On\n", Play.Screen);
        Assert.DoesNotContain("Kept Back", Play.Screen);
        // Once the category has been placed on a page, it no longer gets a heading of its own.
        Assert.DoesNotContain(Play.Headings(), h => h.StartsWith("menu: Compat  ("));
    }
}
