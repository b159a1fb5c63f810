// Stand-in for the Unity engine: a working object tree of GameObjects and components, with no
// renderer behind it, so the mods' UI is built and read exactly as they write it.
using System.Diagnostics;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    /// every live object, for Resources.FindObjectsOfTypeAll
    static readonly List<Object> All = [];
    bool _destroyed;

    public Object() => All.Add(this);
    public string name { get; set; } = "";
    public override bool WasCollected => _destroyed;

    // A destroyed object compares equal to null, as in Unity.
    public static bool operator ==(Object? a, Object? b) =>
        ReferenceEquals(a, b) || (a is null || a._destroyed) && (b is null || b._destroyed);
    public static bool operator !=(Object? a, Object? b) => !(a == b);
    public override bool Equals(object? o) => o is Object other && this == other;
    public override int GetHashCode() => base.GetHashCode();

    internal virtual void Destroy()
    {
        _destroyed = true;
        All.Remove(this);
    }

    /// a memberwise copy registered as an object of its own
    internal Object Copy()
    {
        var copy = (Object)MemberwiseClone();
        copy.NewPointer();
        All.Add(copy);
        return copy;
    }

    internal static T[] Find<T>() => All.OfType<T>().ToArray();

    public static void DestroyImmediate(Object obj) => obj.Destroy();

    /// a copy of the object with its components and children, under the given parent
    public static GameObject Instantiate(GameObject original, Transform parent)
    {
        var copy = new GameObject(original.name) { activeSelf = original.activeSelf };
        copy.transform.Destroy();
        foreach (var c in original.Components)
            copy.Components.Add(c.CopyTo(copy));
        copy.transform.SetParent(parent, false);
        foreach (var child in original.transform.Children)
            Instantiate(child.gameObject, copy.transform);
        return copy;
    }
}

public class Material : Object;
public class ScriptableObject : Object;

public class GameObject : Object
{
    internal readonly List<Component> Components = [];

    public GameObject(string name)
    {
        this.name = name;
        Components.Add(new Transform { gameObject = this });
    }

    public Transform transform => (Transform)Components[0];
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent?.gameObject.activeInHierarchy ?? true);
    /// <summary>
    /// Only the flag changes; Unity also runs OnEnable or OnDisable on the object's scripts.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component, new()
    {
        // UI parts live on a RectTransform, which takes the plain Transform's place.
        if ((typeof(T) == typeof(RectTransform) || typeof(T).IsSubclassOf(typeof(UI.Graphic))) && transform is not RectTransform)
            Components[0] = transform.MoveTo(new RectTransform { gameObject = this });
        if (transform is T rect)
            return rect;
        var c = new T { gameObject = this };
        Components.Add(c);
        return c;
    }

    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        if (!includeInactive && !activeSelf)
            return [];
        return [.. GetComponents<T>(), .. transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))];
    }

    internal override void Destroy()
    {
        transform.SetParent(null);
        foreach (var child in transform.Children.ToArray())
            child.gameObject.Destroy();
        foreach (var c in Components.ToArray())
            c.Destroy();
        base.Destroy();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>()
    {
        for (var t = transform; t != null; t = t.parent)
            if (t.GetComponent<T>() is { } found)
                return found;
        return default;
    }

    internal virtual Component CopyTo(GameObject owner)
    {
        var copy = (Component)Copy();
        copy.gameObject = owner;
        return copy;
    }

    internal override void Destroy()
    {
        gameObject.Components.Remove(this);
        base.Destroy();
    }
}

public class Transform : Component
{
    internal List<Transform> Children = [];
    public Transform parent { get; private set; }
    public Vector3 localScale = Vector3.one;
    public int childCount => Children.Count;
    public Transform GetChild(int index) => Children[index];
    /// <summary>
    /// Matches a direct child's name only; Unity's Find also takes paths such as a/b.
    /// </summary>
    public Transform Find(string n) => Children.Find(c => c.gameObject.name == n);
    public bool IsChildOf(Transform other) => this == other || parent != null && parent.IsChildOf(other);

    /// <summary>
    /// worldPositionStays is ignored, as there are no positions to keep.
    /// </summary>
    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        parent?.Children.Remove(this);
        parent = p;
        p?.Children.Add(this);
    }

    /// hands this transform's place in the tree to its replacement
    internal Transform MoveTo(Transform replacement)
    {
        replacement.SetParent(parent);
        SetParent(null);
        replacement.Children = Children;
        foreach (var child in Children)
            child.parent = replacement;
        return replacement;
    }

    internal override Component CopyTo(GameObject owner)
    {
        var copy = (Transform)base.CopyTo(owner);
        copy.Children = [];
        copy.parent = null;
        return copy;
    }
}

public class RectTransform : Transform
{
    public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour;
public class Canvas : Behaviour;

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find<T>();
}

public static class Time
{
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Read from a live clock, so it moves during a frame; Unity's Time.time stays the same through
    /// a frame.
    /// </summary>
    public static float time => (float)Clock.Elapsed.TotalSeconds;
}

public static class Mathf
{
    public static float Abs(float f) => Math.Abs(f);
    public static float Max(float a, float b) => Math.Max(a, b);
}

public record struct Vector2(float x, float y)
{
    public static Vector2 zero => new(0f, 0f);
    public static Vector2 one => new(1f, 1f);
}

public record struct Vector3(float x, float y, float z)
{
    public static Vector3 one => new(1f, 1f, 1f);
}

public record struct Color(float r, float g, float b, float a = 1f)
{
    public static Color white => new(1f, 1f, 1f);
}
