// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject, Transform and Resources, with a plain MonoBehaviour lifecycle. Not Unity.
using System.Collections;
using System.Reflection;
namespace UnityEngine;

public class Object {
    static int lastId;
    internal static readonly List<Object> Live = new();
    int id = ++lastId; bool destroyed;
    string objectName = "";
    public Object() => Live.Add(this);
    public virtual string name { get => objectName; set => objectName = value; }
    public int GetInstanceID() => id;
    /// <summary>False for null and for a destroyed object, the fake null of the engine.</summary>
    public static implicit operator bool(Object? value) => value is not null && !value.destroyed;
    /// <summary>
    /// Destruction happens at once here, children and components first, with OnDisable and
    /// OnDestroy called inside this call. Unity instead defers Destroy to the end of the frame, so
    /// DestroyImmediate here is simply the same call.
    /// </summary>
    public static void Destroy(Object? value) { if (value) value!.Teardown(); }
    public static void DestroyImmediate(Object? value) => Destroy(value);
    /// <summary>
    /// Does nothing here, since there are no scenes to unload; Unity marks the object to survive a
    /// scene load.
    /// </summary>
    public static void DontDestroyOnLoad(Object value) { }
    public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
    /// <summary>
    /// A GameObject is copied with its hierarchy and components; references inside the copy are
    /// pointed at the copies. Any other object is copied field by field.
    /// </summary>
    public static T Instantiate<T>(T original, Transform? parent) where T : Object {
        // A Component passed here is copied alone, and its copy still belongs to the original
        // GameObject. Unity instead clones the component's whole GameObject and returns the
        // matching component.
        if (original is not GameObject source) { var copy = original.Copy(); copy.name = original.name + "(Clone)"; return (T)copy; }
        var map = new Dictionary<Object, Object>();
        var root = source.CopyTree(map, parent);
        foreach (var copy in map.Values) if (copy is Component component && copy is not Transform) Remap(component, map);
        root.name = source.name + "(Clone)";
        root.Activated(null);
        return (T)(Object)root;
    }
    /// <summary>
    /// The memberwise copy carries every field, private and unserialized ones included. Unity's
    /// Instantiate copies only serialized fields and leaves the rest at their initial values.
    /// </summary>
    internal Object Copy() { var copy = (Object)MemberwiseClone(); copy.id = ++lastId; Live.Add(copy); return copy; }
    static void Remap(Component component, Dictionary<Object, Object> map) {
        for (var type = component.GetType(); type != typeof(Component); type = type.BaseType!)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                var value = field.GetValue(component);
                if (value is Object reference && map.TryGetValue(reference, out var copy)) field.SetValue(component, copy);
                else if (value is IList list && value is not Array) {
                    var fresh = (IList)Activator.CreateInstance(value.GetType())!;
                    foreach (var entry in list) fresh.Add(entry is Object item && map.TryGetValue(item, out var mapped) ? mapped : entry);
                    field.SetValue(component, fresh);
                }
            }
    }
    internal virtual void Teardown() { destroyed = true; Live.Remove(this); }
}

public sealed class GameObject : Object {
    internal readonly List<Component> components = new();
    public Transform transform { get; private set; } = null!;
    public int layer { get; set; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
    public GameObject(string name = "New Game Object", params Type[] types) {
        this.name = name;
        transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        transform.gameObject = this; components.Add(transform);
        foreach (var type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
    }
    GameObject(GameObject source) { name = source.name; layer = source.layer; activeSelf = source.activeSelf; }
    public static GameObject CreatePrimitive(PrimitiveType type) {
        var primitive = new GameObject(type.ToString());
        primitive.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        primitive.AddComponent<MeshRenderer>(); primitive.AddComponent<BoxCollider>();
        return primitive;
    }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type) {
        var component = (Component)Activator.CreateInstance(type, true)!;
        component.gameObject = this; components.Add(component);
        if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Wake();
        return component;
    }
    public T? GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T? GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree().Where(item => includeInactive || item.activeInHierarchy).SelectMany(item => item.components.OfType<T>()).ToArray();
    public T? GetComponentInParent<T>() { for (var node = transform; node; node = node.parent!) if (node.gameObject.GetComponent<T>() is { } found) return found; return default; }
    internal IEnumerable<GameObject> Tree() { yield return this; foreach (var child in transform.children.ToArray()) foreach (var item in child.gameObject.Tree()) yield return item; }
    public void SetActive(bool value) {
        if (activeSelf == value) return;
        var was = activeInHierarchy; activeSelf = value;
        if (was != activeInHierarchy) Activated(was);
    }
    /// <summary>Awake and OnEnable run once an object becomes active in the hierarchy; OnDisable when it stops.</summary>
    internal void Activated(bool? was) {
        var now = activeInHierarchy; if (was == now || was is null && !now) return;
        foreach (var item in Tree()) {
            if (!ChainActive(item)) continue;
            foreach (var behaviour in item.components.OfType<MonoBehaviour>().ToArray()) if (now) behaviour.Wake(); else if (behaviour.enabled) behaviour.Call("OnDisable");
        }
    }
    bool ChainActive(GameObject item) { for (var node = item; node != this; node = node.transform.parent!.gameObject) if (!node.activeSelf) return false; return true; }
    internal GameObject CopyTree(Dictionary<Object, Object> map, Transform? parent) {
        var copy = new GameObject(this); map[this] = copy;
        foreach (var component in components) {
            var clone = (Component)component.Copy(); clone.gameObject = copy; clone.Reset(); copy.components.Add(clone); map[component] = clone;
            if (clone is Transform transformCopy) { copy.transform = transformCopy; transformCopy.Parent = parent; parent?.children.Add(transformCopy); }
        }
        foreach (var child in transform.children) child.gameObject.CopyTree(map, copy.transform);
        return copy;
    }
    internal override void Teardown() {
        foreach (var child in transform.children.ToArray()) child.gameObject.Teardown();
        foreach (var component in components.ToArray()) component.Teardown();
        transform.parent?.children.Remove(transform);
        base.Teardown();
    }
}

public class Component : Object {
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T? GetComponent<T>() => gameObject.GetComponent<T>();
    public T? GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T? GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    internal virtual void Reset() { }
    internal override void Teardown() {
        if (this is MonoBehaviour behaviour && behaviour.awake) { if (behaviour.isActiveAndEnabled) behaviour.Call("OnDisable"); behaviour.Call("OnDestroy"); }
        gameObject.components.Remove(this); base.Teardown();
    }
}

public class Behaviour : Component {
    bool on = true;
    public bool enabled {
        get => on;
        set { if (on == value) return; on = value; if (this is MonoBehaviour behaviour && behaviour.awake && gameObject.activeInHierarchy) behaviour.Call(value ? "OnEnable" : "OnDisable"); }
    }
    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour {
    static readonly Dictionary<(Type, string), MethodInfo?> methods = new();
    internal bool awake, started; internal IEnumerator? routine; internal int routineFrame;
    internal override void Reset() { awake = started = false; routine = null; }
    internal void Wake() { if (!awake) { awake = true; Call("Awake"); } if (enabled && gameObject.activeInHierarchy) Call("OnEnable"); }
    /// <summary>Lifecycle messages are found by name on the class or its bases, as the engine does.</summary>
    internal object? Call(string message) {
        var key = (GetType(), message);
        if (!methods.TryGetValue(key, out var method)) {
            for (var type = GetType(); method is null && type != typeof(MonoBehaviour); type = type.BaseType!)
                method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            methods[key] = method;
        }
        try { return method?.Invoke(this, null); } catch (TargetInvocationException error) { EngineLoop.Print("exception in " + GetType().Name + "." + message + ": " + error.InnerException); return null; }
    }
}

public class ScriptableObject : Object {
    /// <summary>
    /// The instance is built with new and gets no Awake or OnEnable, unlike Unity's CreateInstance,
    /// which sends both.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
}

/// <summary>
/// The frame loop of one peer: Start, Update, coroutines that yielded null, LateUpdate, then OnGUI.
/// The engine leaves the order between objects open; here the newest object goes first.
/// </summary>
public static class EngineLoop {
    static int frame;
    public static string Peer = "";
    public static TextWriter Output = Console.Out;
    public static void Print(string line) { lock (Output) Output.WriteLine("[" + Peer + "] " + line); }
    public static void Frame(float seconds) {
        Time.Advance(seconds); frame++;
        var behaviours = Object.Live.OfType<MonoBehaviour>().Reverse().ToArray();
        foreach (var behaviour in behaviours)
            if (behaviour && behaviour.isActiveAndEnabled && !behaviour.started) {
                behaviour.started = true;
                if (behaviour.Call("Start") is IEnumerator routine && routine.MoveNext()) { behaviour.routine = routine; behaviour.routineFrame = frame; }
            }
        void Each(string message) { foreach (var behaviour in behaviours) if (behaviour && behaviour.isActiveAndEnabled) behaviour.Call(message); }
        Each("Update");
        foreach (var behaviour in behaviours)
            if (behaviour && behaviour.isActiveAndEnabled && behaviour.routine is { } routine && behaviour.routineFrame < frame && !routine.MoveNext()) behaviour.routine = null;
        Each("LateUpdate"); Each("OnGUI");
    }
}

public static class Resources {
    /// <summary>There are no asset folders here, so nothing loads from a path.</summary>
    public static T[] LoadAll<T>(string path) => Array.Empty<T>();
    public static T[] FindObjectsOfTypeAll<T>() => Object.Live.OfType<T>().ToArray();
}
