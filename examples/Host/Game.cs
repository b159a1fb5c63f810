// The example host: plays the game's part with the stand-ins in stubs/ and runs both mods. A player's
// keys and clicks come as typed lines; after each line it prints what the screen shows.
using System.Text;
using MelonLoader;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

public class Game
{
    /// <summary>
    /// Your own title panel, built once in the constructor and kept outside _seats, so Seat never
    /// rebuilds it.
    /// </summary>
    readonly TitlePanelPlayerInfoDisplay _ownPanel;
    readonly Transform _seats = new GameObject("Seats").transform;
    /// <summary>
    /// Roster key from the last Seat, as ids then your title; starting empty, it matches no key
    /// Seat can build, so the first Seat always fills the seats.
    /// </summary>
    string _seated = "";
    TitleSelector? _tab;

    public Game()
    {
        // The event system, UI action map, titles, local player and network manager all exist
        // before either mod loads; the own panel is made only after both are loaded.
        new GameObject("EventSystem").AddComponent<EventSystem>();
        new InputActionAsset(new InputActionMap("UI", "Navigate", "Submit", "Cancel", "Point", "Click", "ScrollWheel"))
            .FindActionMap("UI").Enable();
        string[] titles = ["Rookie", "Gladiator", "Archmage"];
        for (var i = 0; i < titles.Length; i++)
            PlayerTitleRepository.PlayerTitles.Add(new PlayerTitleConfig { name = titles[i], PlayerTitleId = (PlayerTitleId)(i + 1) });
        new GameObject("LocalPlayer").AddComponent<LocalPlayer>().SetPlayerTitleId((PlayerTitleId)2);
        // Built only so that the first NetworkManager becomes Singleton, which Frame, Seat and
        // Session use.
        _ = new NetworkManager();

        MelonMod.Load(typeof(BrigadeModMenu.Menu).Assembly);
        MelonMod.Load(typeof(CustomTitles.CustomTitlesMod).Assembly);

        _ownPanel = new GameObject("TitlePanel").AddComponent<TitlePanelPlayerInfoDisplay>();
        _ownPanel.playerTitleDisplay = Display(_ownPanel.transform);
        _ownPanel.Refresh();
        Frame();
    }

    static void Main()
    {
        var game = new Game();
        Console.Write(game.Screen());
        // Frames go on while the player thinks, so the session keeps moving.
        for (var line = Task.Run(Console.ReadLine); ; line = Task.Run(Console.ReadLine))
        {
            while (!line.Wait(30)) game.Frame();
            // ReadLine gives null at the end of input, which ends the loop like quit; a command
            // that throws is printed and the loop goes on.
            if (line.Result is null or "quit") break;
            try { game.Run(line.Result); }
            catch (Exception e) { Console.WriteLine($"error: {e.Message}"); }
            Console.Write(game.Screen());
        }
        NetworkManager.Singleton.Shutdown();
    }

    public void Run(string line)
    {
        // Splits at the first space: "click Delete @ Foo" gives click and "Delete @ Foo"; a line
        // without a space, or one starting with a space, is all verb.
        var (verb, rest) = line.IndexOf(' ') is var space and > 0 ? (line[..space], line[(space + 1)..]) : (line, "");
        var box = Resources.FindObjectsOfTypeAll<TMP_InputField>().FirstOrDefault(f => f.gameObject.activeInHierarchy);
        switch (verb)
        {
            case "key": Keyboard.current.Press(Enum.Parse<Key>(rest, true)); break;
            case "click": Click(rest); break;
            case "focus": EventSystem.current.SetSelectedGameObject(box?.gameObject); break;
            // Without a focused field the guard fails and the line falls to default, printing
            // can't do.
            case "type" when box is { isFocused: true }: box.text += rest; break;
            case "enter" when box is { isFocused: true }: box.onSubmit.Invoke(box.text); break;
            case "tab": OpenTab(); break;
            // Session ends any earlier session first; an empty port means 7777.
            case "host": Session().StartHost(Port(rest)); break;
            case "join": Session().StartClient(Port(rest)); break;
            case "wait":
                for (var end = Time.time + float.Parse(rest); Time.time < end; Thread.Sleep(20)) Frame();
                break;
            case "": break;
            default: Console.WriteLine($"can't do: {line}"); break;
        }
        // The first frame hands key presses and arrived messages to the mods, clearing presses at
        // its end; the second lets what that frame changed be handled before the screen prints.
        Frame();
        Frame();
    }

    public void Frame()
    {
        MelonMod.Frame();
        Seat();
    }

    /// "click Add", or "click Delete @ Foo" for the button in the row that reads Foo
    void Click(string what)
    {
        var at = what.IndexOf('@');
        var (label, row) = at < 0 ? (what, null) : (what[..at].Trim(), what[(at + 1)..].Trim());
        // Texts must match whole; the row test reads all texts under the button's parent, and the
        // first match in creation order is the one clicked.
        var button = Resources.FindObjectsOfTypeAll<Button>().FirstOrDefault(b => b.gameObject.activeInHierarchy
            && (label.Length == 0 || Texts(b.transform).Contains(label))
            && (row == null || Texts(b.transform.parent).Contains(row)));
        if (button == null)
        {
            Console.WriteLine($"nothing reads {what}");
            return;
        }
        // Selected before the click runs, so the > mark on the screen follows the clicked button.
        EventSystem.current.SetSelectedGameObject(button.gameObject);
        button.onClick.Invoke();
    }

    static IEnumerable<string> Texts(Transform t) => t.GetComponentsInChildren<TMP_Text>().Select(x => x.text);

    void OpenTab()
    {
        // Only one tab exists at a time; the old one is destroyed before the new one is made.
        if (_tab != null) UnityEngine.Object.DestroyImmediate(_tab.gameObject);
        _tab = new GameObject("Titles").AddComponent<TitleSelector>();
        _tab.Configure();
        _tab.MakeInitialSelection();
    }

    static NetworkManager Session()
    {
        // One singleton serves every session; shutting it down drops the old links and listener
        // before the next start.
        NetworkManager.Singleton.Shutdown();
        return NetworkManager.Singleton;
    }

    static int Port(string text) => text.Length > 0 ? int.Parse(text) : 7777;

    /// a seat panel per player in the session, shown again when the players or your game title change
    void Seat()
    {
        var nm = NetworkManager.Singleton;
        // Outside a session the roster is just your own id.
        var ids = nm.IsListening ? Enumerable.Range(0, nm.ConnectedClientsIds.Count).Select(i => nm.ConnectedClientsIds[i]).ToList() : [nm.LocalClientId];
        var own = LocalPlayer.Instance.GetPlayerTitleId();
        // Rebuilds only when the ids or your title change; with players 0 and 1 the key starts
        // "0,1/".
        if ($"{string.Join(",", ids)}/{own}" is var seated && seated == _seated) return;
        _seated = seated;
        // Walks backwards because each destruction removes a child from the list being walked.
        for (var i = _seats.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(_seats.GetChild(i).gameObject);
        foreach (var id in ids)
        {
            var seat = new GameObject($"seat {id}").AddComponent<PlayerSeatPlayerDetailsPanel>();
            seat.transform.SetParent(_seats, false);
            seat.playerTitleDisplay = Display(seat.transform);
            // The game knows only your own title; another player's built-in title is not modelled.
            seat.Show(new PlayerSeatInfo { ClientId = id, PlayerTitleId = id == nm.LocalClientId ? own : PlayerTitleId.None });
        }
    }

    /// <summary>
    /// The text and the LocalizeStringEvent share the Title object, which is where RefreshString
    /// looks for the text.
    /// </summary>
    static PlayerTitleDisplay Display(Transform parent)
    {
        var display = new GameObject("PlayerTitle").AddComponent<PlayerTitleDisplay>();
        display.transform.SetParent(parent, false);
        var title = new GameObject("Title");
        title.transform.SetParent(display.transform, false);
        title.AddComponent<TextMeshProUGUI>();
        display.playerTitle = title.AddComponent<LocalizeStringEvent>();
        return display;
    }

    public string Screen()
    {
        var screen = new StringBuilder();
        // Each active canvas gives its first text as a heading, then one line per child of its
        // Rows object.
        foreach (var canvas in Resources.FindObjectsOfTypeAll<Canvas>().Where(c => c.gameObject.activeInHierarchy))
        {
            screen.AppendLine($"menu: {canvas.GetComponentInChildren<TMP_Text>().text}");
            var rows = canvas.transform.Find("Rows");
            for (var i = 0; i < rows.childCount; i++) screen.AppendLine("  " + Line(rows.GetChild(i)));
        }
        if (_tab != null)
            screen.AppendLine("tab: " + string.Join(" | ", Enumerable.Range(0, _tab.transform.childCount).Select(i => Line(_tab.transform.GetChild(i)))));
        screen.AppendLine($"own title: {Title(_ownPanel.playerTitleDisplay)}");
        for (var i = 0; i < _seats.childCount; i++)
        {
            var seat = _seats.GetChild(i).GetComponent<PlayerSeatPlayerDetailsPanel>();
            screen.AppendLine($"{seat.gameObject.name}: {Title(seat.playerTitleDisplay)}");
        }
        return screen.ToString();
    }

    /// the visible texts; "> " marks what holds the selected control
    static string Line(Transform part)
    {
        var selected = EventSystem.current.currentSelectedGameObject;
        var texts = part.GetComponentsInChildren<TMP_Text>().Where(t => t.enabled && t.text.Length > 0).Select(t => t.text);
        // A part holding the selection is marked: a row reading Foo and Delete with its button
        // selected gives "> Foo | Delete".
        return (selected != null && selected.transform.IsChildOf(part) ? "> " : "") + string.Join(" | ", texts);
    }

    /// <summary>
    /// Reads (no title) when the display's own object is hidden.
    /// </summary>
    static string Title(PlayerTitleDisplay display) => display.gameObject.activeSelf ? Line(display.transform) : "(no title)";
}
