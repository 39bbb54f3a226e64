// Stand-in for the BepInEx mod loader: plug-in attributes and base class, paths, keyboard input and the loader.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute {
    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute {
    public string DependencyGUID { get; }
    /// <summary>
    /// The minimum version is dropped in this stub, while BepInEx keeps it and will not load the
    /// plug-in when the installed dependency is older.
    /// </summary>
    public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { this.DependencyGUID = DependencyGUID; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInIncompatibility : Attribute {
    public string IncompatibilityGUID { get; }
    public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
}

public static class Paths {
    public static string ConfigPath { get; set; } = "config";
}

public abstract class BaseUnityPlugin : MonoBehaviour {
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
    public BepInPlugin Info { get; }

    protected BaseUnityPlugin() {
        Info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute.");
        Logger = BepInEx.Logging.Logger.CreateLogSource(Info.Name);
        Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), false, Info);
    }
}

/// <summary>The keyboard as BepInEx reads it.</summary>
public sealed class UnityInput {
    public static UnityInput Current { get; } = new UnityInput();
    public bool GetKey(KeyCode key) => Input.GetKey(key);
    public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
}
}

namespace BepInEx.Bootstrap {
/// <summary>Starts every [BepInPlugin] class of an assembly on its own GameObject.</summary>
public static class Chainloader {
    /// <summary>
    /// Each plug-in gets its own GameObject here, with no dependency ordering or incompatibility
    /// checks; BepInEx instead sorts and checks the plug-ins, then adds them all as components of
    /// one manager object.
    /// </summary>
    public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly) {
        List<BaseUnityPlugin> started = new List<BaseUnityPlugin>();
        foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)) {
            BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
            Logger.CreateLogSource("BepInEx").LogInfo("Loading [" + info.Name + " " + info.Version + "]");
            GameObject holder = new GameObject(info.GUID);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            started.Add((BaseUnityPlugin)holder.AddComponent(type));
        }
        return started;
    }
}
}

namespace BepInEx.Logging {
public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

public static class Logger {
    /// <summary>Every line written by any log source, as printed.</summary>
    public static event Action<string> LineWritten;
    public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    internal static void Write(string line) { Console.WriteLine(line); LineWritten?.Invoke(line); }
}

public sealed class ManualLogSource {
    public string SourceName { get; }
    public ManualLogSource(string name) { SourceName = name; }
    public void Log(LogLevel level, object data) => Logger.Write("[" + level + ":" + SourceName + "] " + data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
}
}
