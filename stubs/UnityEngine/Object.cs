// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour and MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
public class Object {
    internal bool destroyed;
    string objectName;
    public virtual string name { get => objectName; set => objectName = value; }

    static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
    public static implicit operator bool(Object o) => !Dead(o);
    public static bool operator ==(Object a, Object b) { bool da = Dead(a), db = Dead(b); return da || db ? da && db : ReferenceEquals(a, b); }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other == null && Dead(this);
    public override int GetHashCode() => base.GetHashCode();
    /// <summary>
    /// Only the name is returned here, whereas Unity's ToString adds the object's type in
    /// parentheses after the name.
    /// </summary>
    public override string ToString() => name;

    /// <summary>Takes effect at the end of the frame, or after the given seconds.</summary>
    public static void Destroy(Object obj, float t = 0f) { if (obj) PlayerLoop.ScheduleDestroy(obj, t); }
    public static void DestroyImmediate(Object obj) { if (obj) PlayerLoop.DestroyNow(obj); }
    public static void DontDestroyOnLoad(Object obj) { ((obj as Component)?.gameObject ?? (GameObject)obj).keptOnLoad = true; }

    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, position, rotation, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, null, null, parent);

    static Object Clone(Object original, Vector3? position, Quaternion? rotation, Transform parent) {
        GameObject source = original as GameObject ?? (original as Component)?.gameObject;
        if (source == null) { Object copy = (Object)original.MemberwiseClone(); copy.destroyed = false; return copy; }
        GameObject made = GameObject.CloneTree(source, parent);
        made.name = source.name + "(Clone)";
        if (position.HasValue) made.transform.position = position.Value;
        if (rotation.HasValue) made.transform.rotation = rotation.Value;
        made.Wake();
        return original is Component c ? made.GetComponent(c.GetType()) : (Object)made;
    }

    internal Object ShallowCopy() { Object copy = (Object)MemberwiseClone(); copy.destroyed = false; return copy; }

    public static Object[] FindObjectsOfType(Type type) => PlayerLoop.Live().Where(g => g.activeInHierarchy)
        .SelectMany(g => type == typeof(GameObject) ? new Object[] { g } : g.components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray()).ToArray();
    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
}

public class ScriptableObject : Object {
    /// <summary>
    /// The instance is built with new T() alone, so no Awake or OnEnable message is sent, whereas
    /// Unity's CreateInstance sends both to the new ScriptableObject.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
}

public class MissingComponentException : Exception { public MissingComponentException(string message) : base(message) { } }
public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }

public sealed class GameObject : Object {
    internal readonly List<Component> components = new List<Component>();
    bool activeSelfFlag = true;
    /// <summary>Prefabs and other assets: they never wake, update or show in searches; Instantiate makes live copies.</summary>
    public bool isAsset;
    internal bool keptOnLoad;
    public int layer;
    public Transform transform { get; private set; }

    public GameObject() : this("New Game Object") { }
    public GameObject(string name, params Type[] types) {
        this.name = name;
        transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        Attach(transform);
        PlayerLoop.Register(this);
        foreach (Type type in types.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
    }

    /// <summary>Makes an asset (a prefab): the same object, but outside the player loop.</summary>
    public static GameObject Asset(string name, params Type[] types) {
        PlayerLoop.assetsPending = true;
        try { GameObject made = new GameObject(name, types) { isAsset = true }; return made; } finally { PlayerLoop.assetsPending = false; }
    }

    public bool activeSelf => activeSelfFlag;
    public bool activeInHierarchy => !destroyed && activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    internal bool Asleep => isAsset || (transform.root.gameObject.isAsset);

    public void SetActive(bool value) {
        if (destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
        if (activeSelfFlag == value) return;
        List<Behaviour> wasOn = value ? null : AllBehaviours().Where(b => b.isActiveAndEnabled).ToList();
        activeSelfFlag = value;
        if (value) Wake();
        else foreach (Behaviour b in wasOn) { PlayerLoop.StopCoroutines(b as MonoBehaviour); PlayerLoop.Send(b, "OnDisable"); }
    }

    IEnumerable<Behaviour> AllBehaviours() => GetComponentsInChildren<Behaviour>(true);

    /// <summary>Runs Awake and OnEnable on each component that has not woken, as activation does.</summary>
    internal void Wake() {
        if (Asleep || !activeInHierarchy) return;
        foreach (Component c in components.ToArray()) c.WakeUp();
        foreach (Transform child in transform.children.ToArray()) child.gameObject.Wake();
    }

    void Attach(Component c) { c.gameObject = this; c.name = name; components.Add(c); }

    public Component AddComponent(Type type) {
        if (type == typeof(Transform) || type == typeof(RectTransform)) return transform;
        Component c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        if (!PlayerLoop.assetsPending && !Asleep && activeInHierarchy) c.WakeUp();
        return c;
    }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
    public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();

    internal IEnumerable<GameObject> Tree(bool includeInactive) {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (Transform child in transform.children.ToArray()) foreach (GameObject g in child.gameObject.Tree(includeInactive)) yield return g;
    }
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T GetComponentInParent<T>() {
        for (Transform t = transform; t != null; t = t.parent) { T found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
        return default(T);
    }

    internal static GameObject CloneTree(GameObject source, Transform parent) {
        Dictionary<Object, Object> map = new Dictionary<Object, Object>();
        GameObject copy = CopyNode(source, parent, map);
        foreach (Object made in map.Values.ToList()) if (made is Component c && !(c is Transform)) Remap(c, map);
        return copy;
    }

    static GameObject CopyNode(GameObject source, Transform parent, Dictionary<Object, Object> map) {
        GameObject copy = (GameObject)source.ShallowCopy();
        copy.isAsset = false;
        typeof(GameObject).GetField("components", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, new List<Component>());
        map[source] = copy;
        Transform t = (Transform)source.transform.ShallowCopy();
        t.children = new List<Transform>();
        t.parentTransform = null;
        copy.transform = t;
        copy.Attach(t);
        map[source.transform] = t;
        if (parent != null) t.SetParent(parent, false);
        PlayerLoop.Register(copy);
        foreach (Component c in source.components.Where(c => !(c is Transform) && !c.destroyed)) {
            // MemberwiseClone copies every field of the component, private and non-serialized ones
            // included, whereas Unity's Instantiate copies only serialized fields and leaves the
            // others at the values a new instance gets.
            Component made = (Component)c.ShallowCopy();
            made.awoken = made.started = false;
            copy.Attach(made);
            map[c] = made;
        }
        foreach (Transform child in source.transform.children) CopyNode(child.gameObject, t, map);
        return copy;
    }

    /// <summary>References to objects inside the copied tree point at their copies; lists get their own storage.</summary>
    static void Remap(Component c, Dictionary<Object, Object> map) {
        for (Type type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType) {
            foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                object value = f.GetValue(c);
                if (value is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                else if (value is IList list && f.FieldType.IsGenericType && !f.IsInitOnly) {
                    IList fresh = (IList)Activator.CreateInstance(f.FieldType);
                    foreach (object item in list) fresh.Add(item is Object io && map.TryGetValue(io, out Object m) ? m : item);
                    f.SetValue(c, fresh);
                }
            }
        }
    }
}

public class Component : Object {
    internal bool awoken, started;
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
    public Component GetComponent(Type type) => gameObject.GetComponent(type);
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

    internal virtual void WakeUp() {
        if (awoken) return;
        awoken = true;
    }
}

public class Behaviour : Component {
    bool enabledFlag = true;
    public bool enabled {
        get => enabledFlag;
        set {
            if (enabledFlag == value) return;
            bool wasOn = isActiveAndEnabled;
            enabledFlag = value;
            if (!awoken) return;
            if (wasOn && !isActiveAndEnabled) PlayerLoop.Send(this, "OnDisable");
            else if (!wasOn && isActiveAndEnabled) PlayerLoop.Send(this, "OnEnable");
        }
    }
    public bool isActiveAndEnabled => !destroyed && enabledFlag && gameObject != null && !gameObject.Asleep && gameObject.activeInHierarchy;

    internal override void WakeUp() {
        if (awoken) return;
        awoken = true;
        PlayerLoop.Send(this, "Awake");
        if (isActiveAndEnabled) PlayerLoop.Send(this, "OnEnable");
    }
}

public class MonoBehaviour : Behaviour {
    public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);
    public void StopCoroutine(Coroutine routine) { if (routine != null) routine.stopped = true; }
    public void StopAllCoroutines() => PlayerLoop.StopCoroutines(this);
}

public sealed class Coroutine {
    internal MonoBehaviour owner;
    internal IEnumerator routine;
    internal bool stopped;
    internal object waitingFor;
    internal int steppedFrame;
}

public class YieldInstruction { }
public sealed class WaitForEndOfFrame : YieldInstruction { }
public sealed class WaitForSeconds : YieldInstruction {
    internal readonly float seconds;
    public WaitForSeconds(float seconds) { this.seconds = seconds; }
}
}
