// Stand-in for the game's own classes that the mods patch or read, with plain game behaviour: the
// local player's title, the title displays, the seat and title panels, and the Titles tab.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

public enum PlayerTitleId { None }

public class PlayerTitleConfig : ScriptableObject
{
    public PlayerTitleId PlayerTitleId;
}

public static class PlayerTitleRepository
{
    public static readonly List<PlayerTitleConfig> PlayerTitles = [];
}

public class SingletonPersistent<T> : MonoBehaviour where T : SingletonPersistent<T>
{
    public static T Instance { get; private set; }
    public SingletonPersistent() => Instance = (T)this;
}

public class LocalPlayer : SingletonPersistent<LocalPlayer>
{
    PlayerTitleId _title;
    public PlayerTitleId GetPlayerTitleId() => _title;

    public void SetPlayerTitleId(PlayerTitleId id)
    {
        _title = id;
        foreach (var panel in Resources.FindObjectsOfTypeAll<TitlePanelPlayerInfoDisplay>())
            panel.OnPlayerTitleIdChanged();
    }
}

public class PlayerTitleDisplay : MonoBehaviour
{
    public LocalizeStringEvent playerTitle;

    /// shows the title's localized name, or hides the display when the player has none
    internal void Set(PlayerTitleId id)
    {
        var config = PlayerTitleRepository.PlayerTitles.Find(c => c.PlayerTitleId == id);
        playerTitle.Value = config != null ? TitleSelector.TranslateTitle(config) : "";
        playerTitle.RefreshString();
        gameObject.SetActive(config != null);
    }
}

public class PlayerSeatInfo
{
    public ulong ClientId;
    public PlayerTitleId PlayerTitleId;
}

public class PlayerSeatPlayerDetailsPanel : MonoBehaviour
{
    public PlayerTitleDisplay playerTitleDisplay;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(PlayerSeatInfo info) => playerTitleDisplay.Set(info.PlayerTitleId);
}

public class TitlePanelPlayerInfoDisplay : MonoBehaviour
{
    public PlayerTitleDisplay playerTitleDisplay;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh() => playerTitleDisplay.Set(LocalPlayer.Instance.GetPlayerTitleId());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerTitleIdChanged() => playerTitleDisplay.Set(LocalPlayer.Instance.GetPlayerTitleId());
}

/// the Titles tab: one entry per title config under its own transform; picking one sets the local player's title
public class TitleSelector : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Configure()
    {
        for (var i = 0; i < PlayerTitleRepository.PlayerTitles.Count; i++)
        {
            var index = i;
            var entry = new GameObject("Title");
            entry.transform.SetParent(transform, false);
            entry.AddComponent<TextMeshProUGUI>().text = TranslateTitle(PlayerTitleRepository.PlayerTitles[i]);
            entry.AddComponent<Button>().onClick.AddListener((UnityAction)(Action)(() => OnSelected(index)));
        }
    }

    /// opening the tab selects the entry of the title worn now
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MakeInitialSelection()
    {
        var index = PlayerTitleRepository.PlayerTitles.FindIndex(c => c.PlayerTitleId == LocalPlayer.Instance.GetPlayerTitleId());
        if (index < 0)
            return;
        EventSystem.current.SetSelectedGameObject(transform.GetChild(index).gameObject);
        OnSelected(index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelected(int index) => UpdatePlayerTitle(PlayerTitleRepository.PlayerTitles[index]);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerTitle(PlayerTitleConfig config) => LocalPlayer.Instance.SetPlayerTitleId(config.PlayerTitleId);

    public static string TranslateTitle(PlayerTitleConfig config) => config.name;
}
