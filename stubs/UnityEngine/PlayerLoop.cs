// Stand-in for the Unity engine's player loop. PlayerLoop.RunFrame() runs one frame:
// Update (Start first for new behaviours), coroutines waiting on null, LateUpdate, end-of-frame coroutines, then destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
/// <summary>
/// RunFrame sends no FixedUpdate, unlike Unity, whose loop also runs FixedUpdate on fixed physics
/// steps.
/// </summary>
public static class PlayerLoop {
    static readonly List<GameObject> objects = new List<GameObject>();
    static readonly List<Coroutine> coroutines = new List<Coroutine>();
    static readonly List<KeyValuePair<Object, float>> pendingDestroys = new List<KeyValuePair<Object, float>>();
    static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
    internal static bool assetsPending;
    public static int FramesPerSecond = 60;

    internal static void Register(GameObject g) => objects.Add(g);
    internal static IEnumerable<GameObject> Live() => objects.Where(g => !g.destroyed && !g.Asleep).ToList();

    /// <summary>Destroys every object (as quitting does), forgets coroutines and keys, and restarts the clocks: a fresh engine.</summary>
    public static void Reset() {
        foreach (GameObject g in objects.Where(g => g.transform.parent == null).ToList()) DestroyNow(g);
        objects.Clear(); coroutines.Clear(); pendingDestroys.Clear();
        Time.Reset(); Input.Reset(); Resources.Clear();
    }

    /// <summary>Calls a message (Awake, Update, OnDisable...) of any visibility; an exception is logged, as the engine does.</summary>
    public static void Send(Component target, string message) {
        Type type = target.GetType();
        if (!messages.TryGetValue((type, message), out MethodInfo method)) {
            for (Type t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[(type, message)] = method;
        }
        if (method == null) return;
        try { method.Invoke(target, null); } catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
    }

    public static void RunFrame() {
        // Every frame advances the clock by exactly 1/FramesPerSecond, which is 1/60 s by default.
        // In Unity, deltaTime is the measured length of the previous frame.
        Time.Advance(1f / FramesPerSecond);
        Input.BeginFrame();
        foreach (MonoBehaviour b in Behaviours()) {
            if (!b.isActiveAndEnabled) continue;
            if (!b.started) { b.started = true; Send(b, "Start"); }
            if (b.isActiveAndEnabled) Send(b, "Update");
        }
        Resume(c => c.steppedFrame < Time.frameCount && (c.waitingFor == null || (c.waitingFor is WaitForSeconds s && Time.time >= s.seconds)));
        foreach (MonoBehaviour b in Behaviours()) if (b.isActiveAndEnabled && b.started) Send(b, "LateUpdate");
        Resume(c => c.waitingFor is WaitForEndOfFrame);
        Input.EndFrame();
        DestroyDue();
    }

    public static void RunSeconds(float seconds) {
        for (int frames = Math.Max(1, (int)Math.Round(seconds * FramesPerSecond)); frames > 0; frames--) RunFrame();
    }

    static List<MonoBehaviour> Behaviours() => Live().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
        Coroutine c = new Coroutine { owner = owner, routine = routine };
        coroutines.Add(c);
        Step(c);
        return c;
    }

    static void Step(Coroutine c) {
        bool more;
        try { more = c.routine.MoveNext(); } catch (Exception ex) { Debug.LogException(ex); more = false; }
        if (!more || c.stopped) { c.stopped = true; coroutines.Remove(c); return; }
        object current = c.routine.Current;
        c.steppedFrame = Time.frameCount;
        c.waitingFor = current is WaitForSeconds s ? new WaitForSeconds(Time.time + s.seconds) : current;
    }

    static void Resume(Func<Coroutine, bool> due) {
        foreach (Coroutine c in coroutines.ToList()) {
            if (c.stopped || !c.owner || !c.owner.gameObject.activeInHierarchy) { coroutines.Remove(c); continue; }
            if (due(c)) Step(c);
        }
    }

    internal static void StopCoroutines(MonoBehaviour owner) {
        foreach (Coroutine c in coroutines.Where(c => c.owner == (object)owner).ToList()) {
            c.stopped = true;
            coroutines.Remove(c);
            (c.routine as IDisposable)?.Dispose();
        }
    }

    internal static void ScheduleDestroy(Object obj, float delay) => pendingDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, delay)));

    static void DestroyDue() {
        foreach (KeyValuePair<Object, float> due in pendingDestroys.ToList()) {
            if (Time.time < due.Value) continue;
            pendingDestroys.Remove(due);
            DestroyNow(due.Key);
        }
    }

    internal static void DestroyNow(Object obj) {
        if (!obj) return;
        if (obj is GameObject g) {
            List<GameObject> tree = g.Tree(true).ToList();
            foreach (Behaviour b in tree.SelectMany(x => x.components.OfType<Behaviour>()).Where(b => b.isActiveAndEnabled).ToList()) Send(b, "OnDisable");
            foreach (Component c in tree.SelectMany(x => x.components).ToList()) { if (c is MonoBehaviour m) StopCoroutines(m); if (c.awoken) Send(c, "OnDestroy"); }
            foreach (GameObject x in tree) { foreach (Component c in x.components) c.destroyed = true; x.destroyed = true; objects.Remove(x); }
            g.transform.SetParent(null, true);
        } else if (obj is Component c && !(c is Transform)) {
            if (c is Behaviour b && b.isActiveAndEnabled) Send(b, "OnDisable");
            if (c is MonoBehaviour m) StopCoroutines(m);
            if (c.awoken) Send(c, "OnDestroy");
            c.destroyed = true;
            c.gameObject.components.Remove(c);
        } else obj.destroyed = true;
    }
}

public static class Time {
    public static float time { get; private set; }
    public static double timeAsDouble { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static int frameCount { get; private set; }
    public static float timeScale { get; set; } = 1f;
    internal static void Advance(float unscaled) {
        frameCount++;
        unscaledDeltaTime = unscaled; unscaledTime += unscaled;
        deltaTime = unscaled * timeScale; timeAsDouble += deltaTime; time = (float)timeAsDouble;
    }
    internal static void Reset() { time = unscaledTime = deltaTime = unscaledDeltaTime = 0; timeAsDouble = 0; frameCount = 0; timeScale = 1; }
}

public static class Screen {
    /// <summary>
    /// These are fixed, writable fields here. In Unity, Screen.width and Screen.height are
    /// read-only properties that report the actual screen size.
    /// </summary>
    public static int width = 1920, height = 1080;
}

public static class GUIUtility {
    public static int keyboardControl;
}

public static class Debug {
    /// <summary>
    /// These methods write prefixed lines to standard output. Unity sends them to its console and
    /// log file.
    /// </summary>
    public static void Log(object message) => Console.WriteLine("[Unity] " + message);
    public static void LogWarning(object message) => Console.WriteLine("[Unity Warning] " + message);
    public static void LogError(object message) => Console.WriteLine("[Unity Error] " + message);
    public static void LogException(Exception ex) => Console.WriteLine("[Unity Exception] " + ex);
}

/// <summary>Assets by path: the host registers them, Resources.Load serves them.</summary>
public static class Resources {
    static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
    public static void Register(string path, Object asset) => assets[path] = asset;
    internal static void Clear() => assets.Clear();
    /// <summary>
    /// Only paths passed to Register load here. Unity's Resources.Load reads assets placed in
    /// Resources folders.
    /// </summary>
    public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out Object found) ? found as T : null;
}
}

namespace UnityEngine.SceneManagement {
public static class SceneManager {
    /// <summary>A single-mode load: at the end of the frame every root object that DontDestroyOnLoad did not keep is destroyed.</summary>
    public static void LoadScene(string sceneName) {
        // The scene name is ignored and nothing new is loaded. Unity loads the named scene after
        // the current one is unloaded.
        foreach (GameObject g in PlayerLoop.Live().Where(g => g.transform.parent == null && !g.keptOnLoad)) Object.Destroy(g);
    }
}
}
