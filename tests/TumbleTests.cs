/*
 * Checks the tumble side of the role: launch and extra jump held at level 1, smoke puffs replacing
 * the powerup effect, and how the tumble and smoke reach other players in a room. Scenario tests
 * drive a Harness and read private level fields by reflection, and the rule tests call
 * SmokeTrailRules, SmokeProxyRules and TumbleEffectRules directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HostRoleSeries;
using HostVeteranSurvivor;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class TumbleTests {
    /// <summary>
    /// Reads a private instance int field by name, for levels that have no public getter.
    /// </summary>
    static int Level(object owner, string field) => (int)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    /// <summary>
    /// Sums the puffs counted on every particle component in the scene.
    /// </summary>
    static int Puffs() => Object.FindObjectsOfType<PhysObjectParticles>().Sum(p => p.puffs);

    [Fact]
    public void TheRoleHoldsLaunchAndExtraJumpAtOneAndGivesPurchasedLevelsBack() {
        using (Harness game = new Harness()) {
            PlayerAvatar player = PlayerAvatar.instance;
            game.Run("press Space", "wait 0.2", "press Space", "wait 0.1", "press Space");
            // Of three jump presses only one plays the extra jump, since the role holds the extra
            // jump level at 1.
            Assert.Equal(1, player.extraJumpSound.plays);
            Assert.Equal(0, player.playerAvatarVisuals.powerupEffects);
            Assert.Equal(3, Puffs());
            Assert.True(game.Logged("[TumbleSmoke] Dodge/launch/extra-jump smoke hook reached."));
            StatsManager.instance.playerUpgradeLaunch[player.steamID] = 3;
            StatsManager.instance.playerUpgradeExtraJump[player.steamID] = 3;
            // Leaving the role gives back the purchased level 3, and taking it again pins both
            // levels to 1.
            game.Run("role none");
            Assert.Equal(3, Level(player.tumble, "tumbleLaunch"));
            Assert.Equal(3, Level(PlayerController.instance, "JumpExtra"));
            game.Run("role " + HostSession.RoleName);
            Assert.Equal(1, Level(player.tumble, "tumbleLaunch"));
            Assert.Equal(1, Level(PlayerController.instance, "JumpExtra"));
        }
    }

    [Fact]
    public void ALaunchBurstsSmokeAndTrailsTwoClustersInsteadOfThePowerupEffect() {
        using (Harness game = new Harness()) {
            PlayerAvatar player = PlayerAvatar.instance;
            game.Run("press Q");
            Assert.True(player.isTumbling);
            Assert.Equal(0, player.playerAvatarVisuals.powerupEffects);
            // A launch bursts 3 puffs at once and the trail adds 3 more within 0.1 s, after which
            // nothing further is emitted.
            Assert.Equal(3, Puffs());
            game.Run("wait 0.1");
            Assert.Equal(6, Puffs());
            Assert.True(player.transform.position.z > 0.3f);
            game.Run("wait 0.5");
            Assert.Equal(6, Puffs());
        }
    }

    [Fact]
    public void InARoomObserversGetTheTumbleWithoutPlayerInputAndTheSmokeThroughTheVase() {
        using (Harness game = new Harness(1)) {
            List<string> sent = game.Sent;
            game.Run("wait 1");
            Assert.Contains(sent, line => line.StartsWith("RPC DollarValueSetRPC -> All"));
            sent.Clear();
            game.Run("press Q");
            // Tumble state must be the first message, and observers get its second flag as False.
            Assert.Equal("RPC TumbleSetRPC -> Others view " + PlayerAvatar.instance.photonView.ViewID + " (True, False)", sent[0]);
            Assert.True(PlayerAvatar.instance.isTumbling);
            Assert.Equal(0, PlayerAvatar.instance.playerAvatarVisuals.powerupEffects);
            Assert.Equal(3, sent.Count(line => line.StartsWith("RPC SetPositionRPC -> Others")));
            Assert.Equal(3, sent.Count(line => line.StartsWith("RPC BreakRPC -> Others")));
            // Three positions and three breaks carry the smoke; the third message sent is already
            // a break.
            Assert.StartsWith("RPC BreakRPC", sent[2]);
        }
    }

    [Fact]
    public void SmokeTrailEmitsTwoPhasesThenEndsAndStopsOnLongJumpsOrExpiry() {
        SmokeTrailRules trail = new SmokeTrailRules();
        // Tick returns -1 for no emission, including before Begin.
        Assert.Equal(-1, trail.Tick(1, 1f));
        trail.Begin(0);
        Assert.Equal(-1, trail.Tick(0.04, 1f));
        Assert.Equal(1, trail.Tick(0.05, 1f));
        // A tiny jump only skips this tick, and by 0.20 s the trail has ended.
        Assert.Equal(-1, trail.Tick(0.10, 0.01f));
        Assert.Equal(-1, trail.Tick(0.20, 1f));
        Assert.False(trail.Active);
        // A jump of 65 or NaN stops the trail at once.
        foreach (float jump in new[] { 65f, float.NaN }) {
            trail.Begin(0);
            Assert.Equal(-1, trail.Tick(0.05, jump));
            Assert.False(trail.Active);
        }
        trail.Begin(0);
        // A trail not ticked until 0.46 s has expired.
        Assert.Equal(-1, trail.Tick(0.46, 1f));
        Assert.False(trail.Active);
        Assert.Equal(new[] { 3, 2, 1 }, new[] { 0, 1, 2 }.Select(SmokeTrailRules.BurstCount));
        Assert.Equal(new[] { 0.10f, 0.035f, 0f }, new[] { 0, 1, 2 }.Select(SmokeTrailRules.Spread));
    }

    [Fact]
    public void OnlyNetworkAndValuableScriptsMayRideTheSmokeCarrierAndObserversNeverGetPlayerInput() {
        foreach (string allowed in new[] { "PhotonView", "ValuableObject", "PhysGrabObject", "PhysGrabObjectImpactDetector", "PhysGrabObjectSphereCollider", "RoomVolumeCheck", "PhotonTransformView", "PhysGrabObjectCollider", "PhysGrabObjectBoxCollider" })
            Assert.True(SmokeProxyRules.Allows(allowed));
        // Names must match exactly: a different case or an empty name is refused.
        foreach (string refused in new[] { "PhysObjectParticles", "ItemGun", "photonview", "<missing script>", "" }) Assert.False(SmokeProxyRules.Allows(refused));
        Assert.Equal(new object[] { true, false }, TumbleEffectRules.ForObservers(new object[] { true, true }));
        // The second flag is always false for observers, and a one-flag array is padded to two.
        Assert.Equal(new object[] { false, false }, TumbleEffectRules.ForObservers(new object[] { false }));
    }
}
