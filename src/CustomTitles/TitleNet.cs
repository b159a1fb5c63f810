using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Unity.Collections;
using Unity.Netcode;

namespace CustomTitles;

// Ships custom titles between mod-using players over Unity's own message layer, so
// this needs nothing from the host's other mods — the host is just the one who relays.
internal static class TitleNet
{
    private const string SetMessage = "CustomTitles.Set";
    private const string AllMessage = "CustomTitles.All";

    // Blank is not a title: it is how a player steps down.
    private static readonly Dictionary<ulong, string> Titles = [];
    /// <summary>
    /// SendOwnTitle does nothing while this is null, so no title goes out before it is set.
    /// </summary>
    private static NetworkManager? _registeredOn;
    private static nint _messagingPtr;
    private static bool _sentThisConnection;
    private static int _lastClientCount = -1;
    private static float _nextFailRetry;

    /// <summary>
    /// Kept in static fields so the converted handlers stay referenced for as long as messages can
    /// arrive.
    /// </summary>
    private static CustomMessagingManager.HandleNamedMessageDelegate? _onSet, _onAll;

    internal static void Initialize()
    {
        _onSet = DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
            new Action<ulong, FastBufferReader>(OnSet));
        _onAll = DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
            new Action<ulong, FastBufferReader>(OnAll));
    }

    // Each frame: follows the session, sends our title once per connection, and on the host sends
    // the whole list again whenever a player joins or leaves.
    internal static void Tick()
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsListening)
        {
            _registeredOn = null;
            return;
        }
        if (UnityEngine.Time.time < _nextFailRetry) return;
        try
        {
            var cmm = nm.CustomMessagingManager;
            if (_registeredOn != nm || _messagingPtr != cmm.Pointer)
            {
                cmm.RegisterNamedMessageHandler(SetMessage, _onSet);
                cmm.RegisterNamedMessageHandler(AllMessage, _onAll);
                _registeredOn = nm;
                _messagingPtr = cmm.Pointer;
                _sentThisConnection = false;
                _lastClientCount = -1;
            }
            if (!_sentThisConnection)
            {
                _sentThisConnection = true;
                SendOwnTitle();
            }
            if (nm.IsServer && ConnectedCount(nm) is var count && count != _lastClientCount)
            {
                _lastClientCount = count;
                Broadcast();
            }
        }
        catch (Exception e)
        {
            // Tried again a little later, not every frame.
            _nextFailRetry = UnityEngine.Time.time + 5f;
            CustomTitlesMod.Log.Warning($"title sync: {e.Message}");
        }
    }

    // Titles are display-only, so an unknown player simply has none.
    internal static string TitleOf(ulong clientId) =>
        Titles.TryGetValue(clientId, out var t) ? t : "";

    private static int ConnectedCount(NetworkManager nm) =>
        nm.ConnectedClientsIds?.Cast<Il2CppSystem.Collections.Generic.IReadOnlyCollection<ulong>>().Count ?? 0;

    // Tell the host our title (or that we have none).
    internal static void SendOwnTitle()
    {
        try
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || _registeredOn == null) return;

            // The host does not message itself: it files its own title directly and sends the full
            // list to everyone.
            if (nm.IsServer)
            {
                Store(nm.LocalClientId, CustomTitlesMod.Active);
                Broadcast();
            }
            else
            {
                Send(SetMessage, NetworkManager.ServerClientId, CustomTitlesMod.Active, toAll: false);
            }
        }
        catch (Exception e) { CustomTitlesMod.Log.Warning($"send title: {e.Message}"); }
    }

    // --- Host side --------------------------------------------------------------

    // A player telling the host their title. Kept to the sender's slot, so nobody can
    // retitle anyone else, and passed on to everyone.
    private static void OnSet(ulong sender, FastBufferReader reader)
    {
        try
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            Store(sender, CustomTitlesMod.Clean(ReadString(reader)));
            Broadcast();
        }
        catch (Exception e) { CustomTitlesMod.Log.Warning($"receive title: {e.Message}"); }
    }

    // --- Client side ------------------------------------------------------------

    private static void OnAll(ulong sender, FastBufferReader reader)
    {
        try
        {
            var nm = NetworkManager.Singleton;
            // The list is the host's whole state, so clearing first drops every title that is no
            // longer in it.
            if (nm == null || nm.IsServer) return; // the host keeps what the players told it

            Titles.Clear();
            foreach (var line in ReadString(reader).Split('\n'))
            {
                var tab = line.IndexOf('\t');
                // This skips lines with no tab or an empty id, including the empty piece after the
                // final newline ("7\tMage\n" splits into "7\tMage" and "").
                if (tab <= 0 || !ulong.TryParse(line.Substring(0, tab), out var id)) continue;
                var title = CustomTitlesMod.Clean(line.Substring(tab + 1));
                // A blank title is left out, the same as Store removing it.
                if (title.Length > 0) Titles[id] = title;
            }

            CustomTitlesMod.RefreshShown();
        }
        catch (Exception e) { CustomTitlesMod.Log.Warning($"receive titles: {e.Message}"); }
    }

    // --- Shared -----------------------------------------------------------------

    private static void Store(ulong clientId, string title)
    {
        if (string.IsNullOrEmpty(title)) Titles.Remove(clientId);
        else Titles[clientId] = title;

        CustomTitlesMod.RefreshShown();
    }

    // Every title in one message, so a mod-using player who just joined a full lobby hears
    // about all the titles on its first try instead of one-by-one across several.
    private static void Broadcast()
    {
        var nm = NetworkManager.Singleton;

        // Snapshot of who is connected right now, used to prune titles of players who left.
        var connected = new HashSet<ulong>();
        var ids = nm.ConnectedClientsIds;
        var count = ids.Cast<Il2CppSystem.Collections.Generic.IReadOnlyCollection<ulong>>().Count;
        for (var i = 0; i < count; i++) connected.Add(ids[i]);

        var sb = new System.Text.StringBuilder();
        // A copy is walked, because removing from Titles while enumerating it would throw.
        foreach (var (id, title) in new List<KeyValuePair<ulong, string>>(Titles))
        {
            // Someone who already left is dropped here, so a reused client id
            // does not inherit their title.
            if (!connected.Contains(id))
            {
                Titles.Remove(id);
                continue;
            }
            sb.Append(id).Append('\t').Append(title).Append('\n');
        }

        // The client id is ignored when sending to all.
        Send(AllMessage, 0, sb.ToString(), toAll: true);
    }

    // Length-prefixed UTF-8, so the reader knows exactly where the text ends.
    private static void Send(string name, ulong clientId, string text, bool toAll)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text ?? "");
        var payload = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(bytes.Length + 4);
        // The length goes first as 4 little-endian bytes; 300 bytes of text gives 2C 01 00 00.
        payload[0] = (byte)bytes.Length;
        payload[1] = (byte)(bytes.Length >> 8);
        payload[2] = (byte)(bytes.Length >> 16);
        payload[3] = (byte)(bytes.Length >> 24);
        for (var i = 0; i < bytes.Length; i++) payload[i + 4] = bytes[i];

        using var writer = new FastBufferWriter(payload.Length, Allocator.Temp, payload.Length);
        writer.WriteBytesSafe(payload, payload.Length);

        var cmm = NetworkManager.Singleton.CustomMessagingManager;
        // Sequenced, so an older full list can never land after a newer one.
        if (toAll) cmm.SendNamedMessageToAll(name, writer, NetworkDelivery.ReliableSequenced);
        else cmm.SendNamedMessage(name, clientId, writer, NetworkDelivery.ReliableSequenced);
    }

    private static string ReadString(FastBufferReader reader)
    {
        var remaining = reader.Length - reader.Position;
        // Fewer than 4 bytes left means there is no header, so this reads as empty.
        if (remaining < 4) return "";

        var header = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(4);
        reader.ReadBytesSafe(ref header, 4);
        var length = header[0] | header[1] << 8 | header[2] << 16 | header[3] << 24;
        // A zero length, a negative one (top byte 0x80 or above), one longer than what arrived, or
        // one over 64 KiB all read as empty.
        if (length <= 0 || length > remaining - 4 || length > 65536) return "";

        var body = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(length);
        reader.ReadBytesSafe(ref body, length);

        // Copied into a managed array for UTF-8 decoding.
        var bytes = new byte[length];
        for (var i = 0; i < length; i++) bytes[i] = body[i];
        return System.Text.Encoding.UTF8.GetString(bytes);
    }
}
