// The host's part: what the game and the mod loader do around the plug-in, driven by one command a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HostRoleSelector;
using HostRoleSeries;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Start must run before any Run call, because the commands act on PlayerAvatar.instance and on the
/// run that Start creates. Every report, the canvas dump included, goes to the one writer the
/// constructor took.
/// </summary>
public sealed class HostSession {
    public const string RoleName = "Veteran Survivor";
    readonly TextWriter output;
    /// <summary>
    /// Start fills this in load order and never clears it, so a second Start keeps the first
    /// plug-ins in the list as well.
    /// </summary>
    public List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

    public HostSession(TextWriter output) { this.output = output; }

    /// <summary>Starts the game (solo, or as a room's host with the guests given), loads the plug-ins and takes the role.</summary>
    public void Start(string configPath, int roomGuests = -1) {
        // This is set before any plug-in loads. A relative folder resolves against the working
        // directory, so the default ./config becomes the config folder under wherever the program
        // was started.
        Paths.ConfigPath = Path.GetFullPath(configPath);
        RoleMenu.Reset();
        // A negative count, the default, makes a solo run. Zero or more makes a room that the
        // given number of guests join at once.
        Game.StartRun(roomGuests);
        // The role selector's assembly loads first and the veteran plug-in's second, and the role
        // is chosen only after both have loaded.
        Plugins.AddRange(Chainloader.LoadPlugins(typeof(RoleSelectorPlugin).Assembly));
        Plugins.AddRange(Chainloader.LoadPlugins(typeof(HostVeteranSurvivor.Plugin).Assembly));
        RoleMenu.Select(RoleName);
        // One frame lets the freshly loaded plug-ins run once with the role already chosen.
        PlayerLoop.RunFrame();
    }

    /// <summary>Runs one command; false for one it does not know.</summary>
    public bool Run(string line) {
        // The split gives at most two parts: the command word and everything after the first
        // space.
        string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        // A blank line counts as a known command that does nothing, so no frame runs for it.
        if (words.Length == 0) return true;
        // The remainder is trimmed because it may keep spaces that came after the first one.
        string rest = words.Length > 1 ? words[1].Trim() : "";
        // Only the command word is matched case-insensitively, and the arguments keep their case.
        // Most commands then run one frame so the plug-ins react to the change.
        switch (words[0].ToLowerInvariant()) {
            case "hold": Input.Hold(Key(rest)); PlayerLoop.RunFrame(); return true;
            case "release": Input.Release(Key(rest)); PlayerLoop.RunFrame(); return true;
            case "press": Input.Press(Key(rest)); PlayerLoop.RunFrame(); return true;
            // This runs no extra frame; the loop advances by the parsed seconds instead.
            case "wait": PlayerLoop.RunSeconds(Number(rest)); return true;
            case "screen": Screen(); return true;
            case "role":
                // "none", in any case, passes null to RoleMenu.Select. A rejected name prints a
                // message, yet a frame still runs and the command still counts as known.
                if (!RoleMenu.Select(rest.Equals("none", StringComparison.OrdinalIgnoreCase) ? null : rest)) output.WriteLine("No such role: " + rest);
                PlayerLoop.RunFrame();
                return true;
            case "enemy": Game.PlaceEnemy(Number(rest)); PlayerLoop.RunFrame(); return true;
            case "prompt": Game.ShowPrompt(rest); PlayerLoop.RunFrame(); return true;
            // "kill" must be lowercase to make a kill hit with damage 0. Anything else is parsed
            // as a number and cast to int, which truncates toward zero: "12.7" deals 12 and "-3.5"
            // gives -3.
            case "hit": Game.Hit(PlayerAvatar.instance, rest == "kill" ? 0 : (int)Number(rest), rest == "kill"); PlayerLoop.RunFrame(); return true;
            case "attack": Game.Attack(rest); PlayerLoop.RunFrame(); return true;
            // -1 is the same enemy index that HurtCollider passes when its hit has no enemy host.
            case "die": PlayerAvatar.instance.PlayerDeath(-1); PlayerLoop.RunFrame(); return true;
            case "stage": Game.NewStage(); PlayerLoop.RunFrame(); return true;
            case "ally": Game.PlaceAlly(Number(rest)); PlayerLoop.RunFrame(); return true;
            case "grab": Game.Grab(Number(rest)); PlayerLoop.RunFrame(); return true;
            case "drop": Game.Drop(); PlayerLoop.RunFrame(); return true;
            case "join": Game.Join(); PlayerLoop.RunFrame(); return true;
            case "leave": Game.Leave(); PlayerLoop.RunFrame(); return true;
            // Unknown words run no frame, and the caller reports them.
            default: return false;
        }
    }

    /// <summary>
    /// Invariant culture makes "2.5" mean 2.5 whatever the system locale. The comma is a group
    /// separator there, so "2,5" reads as 25, and text that is not a number throws FormatException.
    /// </summary>
    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    /// <summary>
    /// Key names match case-insensitively, so "hold space" gives KeyCode.Space. A name outside the
    /// enum throws, and a plain integer is taken as the enum's numeric value.
    /// </summary>
    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    /// <summary>What the UI canvases show: each active graphic's name and each active text.</summary>
    void Screen() {
        foreach (Canvas canvas in UnityEngine.Object.FindObjectsOfType<Canvas>()) {
            output.WriteLine("[" + canvas.name + "]");
            Graphic[] shown = canvas.GetComponentsInChildren<Graphic>();
            // Every graphic that is not a TextMeshPro text goes on one comma-separated line, which
            // is left out when there are none. The texts follow, one per line, in child order.
            string images = string.Join(", ", shown.Where(g => !(g is TextMeshProUGUI)).Select(g => g.name));
            if (images.Length > 0) output.WriteLine("  images: " + images);
            foreach (TextMeshProUGUI text in shown.OfType<TextMeshProUGUI>()) output.WriteLine("  text " + text.name + ": " + text.text);
        }
    }
}
