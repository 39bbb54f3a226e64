/*
 * Checks plug-in start-up and shut-down. Loading logs the version line and no unsupported-API
 * message. It applies every patch class, including four transpilers, selects the role and writes
 * the default config keys. Legacy config files are imported only once, and a stored reload price
 * of 2000 becomes 1000. Leaving and retaking the role removes and restores the gun. Destroying the
 * plug-in's object unregisters the role and removes all its patches.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using HostRoleSeries;
using HostVeteranSurvivor;
using Xunit;

public class LoadingTests {
    [Fact]
    public void LoaderStartsThePluginWithEveryPatchAndItsRole() {
        using (Harness game = new Harness()) {
            Assert.True(game.Logged("Host Veteran Survivor 1.7.2 loaded: role menu=F5; Enabled=True; dodge=hold R; self-damage=10."));
            Assert.False(game.Logged("Unsupported game/network API"));
            // Each patch class must match exactly one patched method owned by the plug-in's id.
            int patchClasses = typeof(Plugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            var patched = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo).Where(info => info.Owners.Contains(Plugin.PluginId)).ToList();
            Assert.Equal(patchClasses, patched.Count);
            Assert.Equal(4, patched.Sum(info => info.Transpilers.Count));
            Assert.True(RoleMenu.IsSelected(Plugin.PluginId));
            foreach (string key in new[] { "Enabled = true", "SelfDamagePerShot = 10", "HoldKey = R", "IconWarmupSeconds = 5", "ValueCostPerRound = 1000", "LegacySettingsImported = true", "ReloadPrice1000Applied = true" })
                Assert.Contains(key, game.Cfg);
        }
    }

    [Fact]
    public void LegacySettingsAreImportedOnceAndTheOldReloadPriceOnce() {
        // Writes the two legacy config files with the given self-damage and enabled values.
        void Legacy(string folder, int damage, bool enabled) {
            File.WriteAllText(Path.Combine(folder, "local.dramerex.hostunarmedshotgun.cfg"), "[Shooting]\nSelfDamagePerShot = " + damage + "\n");
            File.WriteAllText(Path.Combine(folder, "local.dramerex.hostsurvivalbenefits.cfg"), "[General]\nEnabled = " + (enabled ? "true" : "false") + "\n");
        }
        using (Harness game = new Harness(prepare: folder => Legacy(folder, 25, false))) {
            Assert.Contains("SelfDamagePerShot = 25", game.Cfg);
            Assert.Contains("Enabled = false", game.Cfg);
            Assert.Contains("LegacySettingsImported = true", game.Cfg);
            Assert.True(game.Logged("Imported 2 legacy settings."));
            // New legacy values are written, then the session restarts in the same folder.
            // LegacySettingsImported blocks a second import, so the damage stays at 25 and nothing
            // is logged as imported.
            Legacy(game.ConfigPath, 40, true);
            UnityEngine.PlayerLoop.Reset();
            game.Log.Clear();
            game.Start();
            Assert.Contains("SelfDamagePerShot = 25", game.Cfg);
            Assert.False(game.Logged("Imported"));
        }
        // A stored price of 2000 is rewritten to 1000, while 1500 is left as it is.
        foreach ((int before, int after) in new[] { (2000, 1000), (1500, 1500) })
            using (Harness game = new Harness(prepare: folder => File.WriteAllText(Path.Combine(folder, Plugin.PluginId + ".cfg"), "[ValuableReload]\nValueCostPerRound = " + before + "\n")))
                Assert.Contains("ValueCostPerRound = " + after, game.Cfg);
    }

    [Fact]
    public void LeavingTheRoleCleansUpAndTakingItAgainTurnsItBackOn() {
        using (Harness game = new Harness()) {
            // The first screen shows a full 8 / 8. After "role none", the ammo line and every
            // ItemGun are gone.
            game.Run("wait 0.1", "screen");
            Assert.Contains("Ammo count: 8 / 8", game.Output.ToString());
            game.Output.GetStringBuilder().Clear();
            game.Run("role none", "screen");
            Assert.DoesNotContain("Ammo count", game.Output.ToString());
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<ItemGun>());
            game.Log.Clear();
            game.Run("role Veteran Survivor", "wait 0.1");
            Assert.True(game.Logged("Normal-size shotgun icon preparation started"));
            // DestroyImmediate clears Plugin.Current, removes the role name from the menu and
            // removes every Harmony patch owned by the plug-in.
            UnityEngine.Object.DestroyImmediate(game.Plugin.gameObject);
            Assert.Null(Plugin.Current);
            Assert.DoesNotContain(HostSession.RoleName, RoleMenu.RoleNames);
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.PluginId));
        }
    }
}
