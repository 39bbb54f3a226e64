/*
 * Exercises the unarmed shotgun end to end and its separate rule classes one by one. The scenario
 * tests drive a Harness with scripted input commands ("hold R", "press E", "wait n"), then inspect
 * the scene, the log, the screen output and sent RPCs. The remaining tests call AmmoRules,
 * IconWarmupGate, InteractionFireGate, ShotGeometry and ArmPoseTiming directly with hand-picked
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HostVeteranSurvivor;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class ShotgunTests {
    /// <summary>
    /// Finds the shot's emitter as the one gun shrunk below 0.01 on x; SingleOrDefault returns null
    /// when none exists and throws if two do.
    /// </summary>
    static ItemGun Emitter() => UnityEngine.Object.FindObjectsOfType<ItemGun>().SingleOrDefault(gun => gun.transform.localScale.x < 0.01f);

    [Fact]
    public void HoldAndInteractFiresFromTheHandAtTheEnemyUntilTheMagazineIsEmpty() {
        using (Harness game = new Harness()) {
            EnemyHealth enemy = Game.PlaceEnemy(5f);
            // The first press comes before the icon wait has ended, so it is only logged as
            // skipped.
            game.Run("hold R", "press E");
            Assert.True(game.Logged("Shot skipped: preparing normal shotgun icons."));
            game.Run("wait 6", "press E", "wait 0.95");
            ItemGun emitter = Emitter();
            PlayerAvatarRightArm arm = PlayerAvatar.instance.GetComponentInChildren<PlayerAvatarRightArm>();
            Assert.Equal(1, emitter.shots);
            // The muzzle must sit 0.08 forward of the hand grabber, and its forward must point at
            // a spot 1.6 above the enemy's origin.
            Assert.True((emitter.gunMuzzle.position - (arm.grabberTransform.position + Vector3.forward * 0.08f)).magnitude < 0.01f);
            Assert.True(Vector3.Dot(emitter.gunMuzzle.forward, (enemy.transform.position + Vector3.up * 1.6f - emitter.gunMuzzle.position).normalized) > 0.999f);
            Assert.Equal(40, enemy.health);
            // One shot costs the player 10 health, so the eight shots a full magazine allows take
            // it from 100 to 20; later presses then fire nothing.
            Assert.Equal(90, PlayerAvatar.instance.playerHealth.Health);
            game.Run("press E", "wait 2.5");
            Assert.Equal(1, emitter.shots);
            // The emitter is removed after the shot, and this press did not add to its count.
            Assert.Null(Emitter());
            for (int shot = 2; shot <= 9; shot++) game.Run("press E", "wait 2");
            Assert.Equal(20, PlayerAvatar.instance.playerHealth.Health);
        }
    }

    [Fact]
    public void HudCountsRoundsAndHidesWhileTheMenuIsOpen() {
        using (Harness game = new Harness()) {
            game.Run("hold R", "wait 6", "press E", "wait 1", "screen");
            Assert.Contains("Round 7, Dodge background", game.Output.ToString());
            Assert.Contains("Ammo count: 7 / 8", game.Output.ToString());
            // Clearing the buffer leaves only the output of the next commands for the checks
            // below.
            game.Output.GetStringBuilder().Clear();
            // The first Escape opens the menu, so the HUD must be absent from that screen; the
            // second closes it again.
            game.Run("press Escape", "screen", "press Escape");
            Assert.DoesNotContain("Ammo count", game.Output.ToString());
            game.Run("screen");
            Assert.Contains("Ammo count: 7 / 8", game.Output.ToString());
        }
    }

    [Fact]
    public void InARoomTheShotIsShownToGuestsAndItsEmitterCannotBeTakenAndAJoinRestartsTheIconWait() {
        using (Harness game = new Harness(1)) {
            List<string> rpcs = game.Sent;
            game.Run("hold R", "wait 6", "press E", "wait 0.5");
            PhysGrabber grabber = PhysGrabber.instance;
            Vector3 puller = grabber.physGrabPointPullerPosition;
            PlayerAvatarRightArm arm = PlayerAvatar.instance.GetComponentInChildren<PlayerAvatarRightArm>();
            // Index 1 of the grabber's last stream write is the puller point 0.35 forward of the
            // hand, while the local puller position stays as it was.
            Assert.Equal(arm.grabberTransform.position + Vector3.forward * 0.35f, (Vector3)grabber.GetComponent<PhotonView>().LastWritten[1]);
            Assert.Equal(puller, grabber.physGrabPointPullerPosition);
            game.Run("wait 0.5");
            Assert.Contains(rpcs, line => line.StartsWith("RPC GrabLinkRPC -> Others"));
            Assert.Contains(rpcs, line => line.StartsWith("RPC PhysGrabBeamActivateRPC -> Others"));
            Assert.Contains(rpcs, line => line.StartsWith("RPC ShootRPC -> All"));
            ItemGun emitter = Emitter();
            // Neither an equip request nor a grab start may take the emitter over: equip is
            // refused, and a grab removes it within 0.1 s.
            emitter.GetComponent<ItemEquippable>().RequestEquip(2);
            Assert.False(emitter.GetComponent<ItemEquippable>().equipped);
            emitter.GetComponent<PhotonView>().RPC("GrabStartedRPC", RpcTarget.All, PlayerAvatar.instance.photonView.ViewID);
            game.Run("wait 0.1");
            Assert.Null(Emitter());
            game.Log.Clear();
            // A player joining changes the peer list, so the icon wait restarts and the next press
            // is skipped again.
            game.Run("join", "press E");
            Assert.True(game.Logged("icon preparation started; wait=5s; peers=1,2,3"));
            Assert.True(game.Logged("Shot skipped: preparing normal shotgun icons."));
        }
    }

    [Fact]
    public void AnInteractPromptInTheSameFrameTakesPriority() {
        using (Harness game = new Harness()) {
            // A prompt tagged [INTERACT] in the same frame as the press wins, so no emitter is
            // made.
            game.Run("hold R", "wait 6", "prompt Read the [INTERACT] sign", "press E", "wait 1");
            Assert.True(game.Logged("Unarmed fire skipped: interaction prompt/action has priority."));
            Assert.Null(Emitter());
            game.Run("prompt", "wait 0.2", "press E", "wait 1");
            Assert.Equal(1, Emitter().shots);
        }
    }

    [Fact]
    public void AmmoIsPerSessionAndStageAndNeverAboveCapacity() {
        AmmoRules ammo = new AmmoRules();
        // Refilling follows the identity of the session and stage objects, not their contents.
        object session = new object(), stage = new object();
        Assert.False(ammo.TryConsume());
        ammo.Observe(null, stage);
        Assert.False(ammo.TryConsume());
        ammo.Observe(session, stage);
        for (int shot = 0; shot < 8; shot++) Assert.True(ammo.TryConsume());
        Assert.False(ammo.TryConsume());
        ammo.RestoreOne();
        // A null stage in between is not a new stage, so returning to the same stage keeps the
        // single restored round.
        ammo.Observe(session, null);
        ammo.Observe(session, stage);
        Assert.Equal(1, ammo.Remaining);
        ammo.Observe(session, new object());
        Assert.Equal(8, ammo.Remaining);
        ammo.RestoreOne();
        // Restoring never goes above the capacity of 8.
        Assert.Equal(8, ammo.Remaining);
        ammo.TryConsume();
        // A new session refills the magazine even while the stage is still null.
        ammo.Observe(new object(), null);
        Assert.Equal(8, ammo.Remaining);
    }

    [Fact]
    public void IconWaitRestartsOnAnyChangeAndLastsAtLeastASecond() {
        IconWarmupGate gate = new IconWarmupGate();
        object map = new object(), room = new object();
        Assert.True(gate.Refresh(map, room, "1", true));
        // Begin(10, 0.2) is only ready at 11, not 10.9, so the 0.2 s wait is raised to a
        // one-second minimum.
        gate.Begin(10, 0.2);
        Assert.False(gate.Ready(10.9));
        Assert.True(gate.Ready(11));
        Assert.False(gate.Refresh(map, room, "1", true));
        Assert.True(gate.Ready(11));
        // The same keys with the last flag false still count as a change, and the gate then stays
        // unready even at 100 s.
        Assert.True(gate.Refresh(map, room, "1", false));
        Assert.False(gate.Ready(100));
        foreach (Action<IconWarmupGate> change in new Action<IconWarmupGate>[] { g => g.Refresh(new object(), room, "1", true), g => g.Refresh(map, new object(), "1", true), g => g.Refresh(map, room, "1,2", true) }) {
            gate.Refresh(map, room, "1", true);
            gate.Begin(0, 5);
            change(gate);
            // A new map, room or peer string each clears the started wait.
            Assert.False(gate.Started);
        }
    }

    [Fact]
    public void InteractionPromptsAreTaggedAndBlockTwoFramesOrAShortGrace() {
        Assert.True(InteractionFireGate.IsInteractionPrompt(null, "Press [Interact] to open"));
        // The [interact] tag matches in either string and ignores case; an untagged word or a half
        // bracket does not.
        Assert.True(InteractionFireGate.IsInteractionPrompt("[interact]", null));
        Assert.False(InteractionFireGate.IsInteractionPrompt("Interact", "interact]"));
        InteractionFireGate gate = new InteractionFireGate();
        Assert.False(gate.IsBlocked(int.MinValue + 5, float.MinValue));
        Assert.False(gate.IsBlocked(0, 0f));
        gate.Observe(100, 10f);
        // After Observe(100, 10) frame 101 is blocked at any time and 10.15 s at any frame; only
        // when both frame 102 and 10.16 s are past does firing open again.
        Assert.True(gate.IsBlocked(101, 99f));
        Assert.True(gate.IsBlocked(500, 10.15f));
        Assert.False(gate.IsBlocked(102, 10.16f));
    }

    [Fact]
    public void FiringFallsBackToTheViewForTargetsBehindOrUnknown() {
        Vector3 muzzle = new Vector3(1, 1, 1);
        Assert.Equal(muzzle + new Vector3(0, 0, 0.5f), ShotGeometry.MuzzlePosition(muzzle, new Vector3(0, 0, 4), 0.5f));
        // Target offset (0,3,4) has length 5, so the direction is (0,0.6,0.8).
        Assert.Equal(new Vector3(0, 0.6f, 0.8f), ShotGeometry.FiringDirection(muzzle, Vector3.forward, muzzle + new Vector3(0, 3, 4)));
        // A target behind, a nearly vertical one, or a non-finite one falls back to the normalized
        // view (0,0,2), which is forward.
        foreach (Vector3 target in new[] { muzzle + Vector3.back, muzzle + new Vector3(0, 5, 0.04f), new Vector3(float.NaN, 0, 0), new Vector3(0, float.PositiveInfinity, 0) })
            Assert.Equal(Vector3.forward, ShotGeometry.FiringDirection(muzzle, new Vector3(0, 0, 2), target));
        Assert.False(ShotGeometry.Finite(new Vector3(0, 0, float.NegativeInfinity)));
    }

    [Fact]
    public void ArmRaiseNeverEndsBeforeThePoseTransition() {
        Assert.Equal(0.65f, ArmPoseTiming.RaiseDuration(0.3f, 2f), 4);
        Assert.Equal(1f, ArmPoseTiming.RaiseDuration(1f, 2f), 4);
        Assert.Equal(1.15f, ArmPoseTiming.RaiseDuration(0.1f, 1f), 4);
        Assert.Equal(0.4833f, ArmPoseTiming.RaiseDuration(0.1f, 10f), 4);
        // Zero, negative, NaN or infinite speeds all give the same 0.65 s that a 0.3 s transition
        // at speed 2 gives.
        foreach (float speed in new[] { 0f, -1f, float.NaN, float.PositiveInfinity }) Assert.Equal(0.65f, ArmPoseTiming.RaiseDuration(0.1f, speed), 4);
    }
}
