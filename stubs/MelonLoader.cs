// Stand-in for MelonLoader: the mod base class, its logger and preferences, and the loader's own
// part, which loads a mod from its assembly's MelonInfo and runs the game's frames.
using System.Reflection;
using Tomlet;
using Tomlet.Models;
using Unity.Netcode;
using UnityEngine.InputSystem;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public class MelonInfoAttribute(Type type, string name, string version, string author) : Attribute
{
    public Type SystemType => type;
    public string Name => name;
    public string Version => version;
    public string Author => author;
}

public abstract class MelonMod
{
    public MelonLogger.Instance LoggerInstance { get; private set; }
    public HarmonyLib.Harmony HarmonyInstance { get; private set; }
    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }

    static readonly List<MelonMod> Loaded = [];

    /// creates the mod named by the assembly's MelonInfo and initializes it
    public static void Load(Assembly assembly)
    {
        // MelonLoader has no public Load like this; here the mod is made by its parameterless
        // constructor and initialized at once, in the order the host loads them.
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>()!;
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
        mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        mod.HarmonyInstance = new HarmonyLib.Harmony(info.Name);
        Console.WriteLine($"Loading {info.Name} v{info.Version}");
        Loaded.Add(mod);
        mod.OnInitializeMelon();
    }

    /// one frame of the game: network hand-over, then every mod's OnUpdate
    public static void Frame()
    {
        // MelonLoader has no Frame either; there the game's loop calls each mod's OnUpdate, while
        // here the host calls Frame, which pumps the network first.
        NetworkManager.Singleton?.Pump();
        Loaded.ForEach(m => m.OnUpdate());
        Keyboard.current.EndFrame();
    }
}

public static class MelonLogger
{
    public class Instance(string name)
    {
        public void Msg(string txt) => Console.WriteLine($"[{name}] {txt}");
        public void Warning(string txt) => Console.WriteLine($"[{name}] Warning: {txt}");
    }
}

/// Categories of entries, kept in UserData/MelonPreferences.cfg under the working folder.
public static class MelonPreferences
{
    public static readonly List<MelonPreferences_Category> Categories = [];
    static TomlDocument _file;
    static string FilePath => Path.Combine(Environment.CurrentDirectory, "UserData", "MelonPreferences.cfg");

    internal static TomlDocument File =>
        _file ??= System.IO.File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();

    public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
    {
        var category = new MelonPreferences_Category(identifier, display_name ?? identifier);
        Categories.Add(category);
        return category;
    }

    internal static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        System.IO.File.WriteAllText(FilePath, File.SerializedValue);
    }
}

public class MelonPreferences_Category(string identifier, string displayName)
{
    public string Identifier => identifier;
    public string DisplayName => displayName;
    public readonly List<MelonPreferences_Entry> Entries = [];

    /// an entry that starts from its saved value, or the default when none is saved
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
        string description = null, bool is_hidden = false)
    {
        var file = MelonPreferences.File;
        var saved = file.ContainsKey(Identifier) && file.GetValue(Identifier) is TomlTable t && t.ContainsKey(identifier)
            ? TomletMain.To<T>(t.GetValue(identifier))
            : default_value;
        var entry = new MelonPreferences_Entry<T>(identifier, display_name ?? identifier, is_hidden, saved);
        Entries.Add(entry);
        return entry;
    }

    public void SaveToFile(bool printmsg = true)
    {
        var table = new TomlTable { ForceNoInline = true };
        foreach (var entry in Entries)
            table.PutValue(entry.Identifier, TomletMain.ValueFrom(entry.BoxedValue));
        MelonPreferences.File.PutValue(Identifier, table);
        MelonPreferences.Save();
    }
}

public abstract class MelonPreferences_Entry(string identifier, string displayName, bool isHidden)
{
    public string Identifier => identifier;
    public string DisplayName => displayName;
    public bool IsHidden => isHidden;
    public abstract object BoxedValue { get; set; }
}

public class MelonPreferences_Entry<T>(string identifier, string displayName, bool isHidden, T value)
    : MelonPreferences_Entry(identifier, displayName, isHidden)
{
    public readonly MelonEvent<T, T> OnEntryValueChanged = new();

    T _value = value;

    public T Value
    {
        get => _value;
        set
        {
            var old = _value;
            _value = value;
            if (!EqualityComparer<T>.Default.Equals(old, value))
                OnEntryValueChanged.Invoke(old, value);
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

public class MelonEvent<T1, T2>
{
    readonly List<Action<T1, T2>> _subscribers = [];
    public void Subscribe(Action<T1, T2> action) => _subscribers.Add(action);
    internal void Invoke(T1 a, T2 b) => _subscribers.ToList().ForEach(s => s(a, b));
}
