/*
 * Runs one HostSession per test. The constructor creates a fresh temporary config folder and
 * subscribes the Log and Sent lists. It then lets prepare write files into the folder, and starts
 * the session unless start is false. Dispose unsubscribes and resets PlayerLoop, whose state is
 * static. For that reason the assembly disables parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HostVeteranSurvivor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A game started as the example starts it, in a fresh config folder, with the plug-in's log kept.</summary>
sealed class Harness : IDisposable {
    public readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "hvs-tests", Guid.NewGuid().ToString("N"));
    public readonly List<string> Log = new List<string>();
    /// <summary>Each RPC sent, as printed.</summary>
    public readonly List<string> Sent = new List<string>();
    public readonly StringWriter Output = new StringWriter();
    public HostSession Session;

    public Harness(int roomGuests = -1, bool start = true, Action<string> prepare = null) {
        Directory.CreateDirectory(ConfigPath);
        BepInEx.Logging.Logger.LineWritten += Log.Add;
        Photon.Pun.PhotonNetwork.RpcSent += Sent.Add;
        prepare?.Invoke(ConfigPath);
        if (start) Start(roomGuests);
    }

    public void Start(int roomGuests = -1) {
        Session = new HostSession(Output);
        Session.Start(ConfigPath, roomGuests);
    }

    /// <summary>
    /// Single() throws unless exactly one Plugin was loaded.
    /// </summary>
    public Plugin Plugin => Session.Plugins.OfType<Plugin>().Single();
    public string Cfg => File.ReadAllText(Path.Combine(ConfigPath, Plugin.PluginId + ".cfg"));
    /// <summary>
    /// Every command must be accepted by Session.Run. A refused command fails the test, with the
    /// command as the message.
    /// </summary>
    public void Run(params string[] commands) { foreach (string command in commands) Assert.True(Session.Run(command), command); }
    public bool Logged(string text) => Log.Any(line => line.Contains(text));

    public void Dispose() {
        BepInEx.Logging.Logger.LineWritten -= Log.Add;
        Photon.Pun.PhotonNetwork.RpcSent -= Sent.Add;
        UnityEngine.PlayerLoop.Reset();
    }
}
