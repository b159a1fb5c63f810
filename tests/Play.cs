using System.Net;
using System.Net.Sockets;
using CustomTitles;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine.EventSystems;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// The mods keep static state, so one example game runs every test, loaded once, with its preferences
/// in a folder of this run's own; each test starts with no titles, none worn and no session.
static class Play
{
    internal static readonly StringWriter Log = new();

    static readonly Lazy<Game> Instance = new(() =>
    {
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory("customtitles").FullName;
        Console.SetOut(Log);
        return new Game();
    });

    internal static Game Game => Instance.Value;
    internal static string Screen => Game.Screen();
    internal static void Run(params string[] lines) => Array.ForEach(lines, Game.Run);

    internal static void Fresh()
    {
        _ = Game;
        NetworkManager.Singleton.Shutdown();
        EventSystem.current.SetSelectedGameObject(null);
        CustomTitlesMod.Titles.ForEach(CustomTitlesMod.Delete);
        CustomTitlesMod.SetActive("");
        CustomTitlesMod.ShowOthers.Value = true;
        Game.Frame();
    }

    internal static void Wear(string title)
    {
        CustomTitlesMod.Add(title);
        CustomTitlesMod.SetActive(title);
    }

    /// the menu open on the page with that title
    internal static void Page(string title = "Custom Titles")
    {
        if (!Screen.Contains("menu:")) Run("key F10");
        for (var i = 0; i < 9 && !Screen.Contains($"menu: {title}  ("); i++) Run("key RightArrow");
    }

    /// every page's heading, by switching through them all
    internal static List<string> Headings()
    {
        Page();
        var count = int.Parse(System.Text.RegularExpressions.Regex.Match(Screen, @"/(\d+)\)").Groups[1].Value);
        return [.. Enumerable.Range(0, count).Select(_ => { Run("key RightArrow"); return Screen.Split('\n')[0]; })];
    }

    internal static void Until(Func<bool> done, NetworkManager? peer = null)
    {
        for (var i = 0; i < 500 && !done(); i++)
        {
            Thread.Sleep(10);
            peer?.Pump();
            Game.Frame();
        }
        Assert.True(done());
    }

    /// a second player in a session that this game hosts, hearing the title lists it is sent
    internal static NetworkManager Join(Action<string>? heard = null)
    {
        var port = FreePort();
        Run($"host {port}");
        var peer = new NetworkManager();
        peer.StartClient(port);
        peer.CustomMessagingManager.RegisterNamedMessageHandler("CustomTitles.All", (_, reader) => heard?.Invoke(Read(reader)));
        Until(() => Screen.Contains("seat 1"), peer);
        return peer;
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// TitleNet's framing: a 4-byte little-endian length, then UTF-8
    internal static byte[] Frame(string text) =>
        [.. BitConverter.GetBytes(System.Text.Encoding.UTF8.GetByteCount(text)), .. System.Text.Encoding.UTF8.GetBytes(text)];

    internal static void Send(NetworkManager from, string message, byte[] payload, ulong to = 0)
    {
        using var writer = new FastBufferWriter(payload.Length, Allocator.Temp);
        writer.WriteBytesSafe(payload);
        from.CustomMessagingManager.SendNamedMessage(message, to, writer);
    }

    internal static string Read(FastBufferReader reader)
    {
        var bytes = new Il2CppStructArray<byte>(reader.Length);
        reader.ReadBytesSafe(ref bytes, reader.Length);
        return System.Text.Encoding.UTF8.GetString([.. Enumerable.Range(4, reader.Length - 4).Select(i => bytes[i])]);
    }
}
