/*
 * Checks the dodge. While R is held, the host turns a hit into a backward slide that costs one of
 * 8 charges. Guests never dodge. Control attacks capture no one, except a SlowWalkerAttack pull.
 * The Harmony transpilers throw on IL of an unexpected shape. Field and LastCharge read private
 * fields and the printed charge count. The last three tests call DodgeEnergyRules,
 * ControlDodgeWindow and DodgeMotion directly, with no game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HostVeteranSurvivor;
using UnityEngine;
using Xunit;

public class DodgeTests {
    /// <summary>
    /// A name that matches no field makes GetField return null, and the following GetValue then
    /// throws NullReferenceException.
    /// </summary>
    static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
    /// <summary>
    /// Output is cleared first, so only this screen print is searched. Last() throws if no "Dodge
    /// charge" line appears.
    /// </summary>
    static string LastCharge(Harness game) { game.Output.GetStringBuilder().Clear(); game.Run("screen"); return System.Text.RegularExpressions.Regex.Matches(game.Output.ToString(), "Dodge charge \\d").Last().Value; }

    [Fact]
    public void HoldingTheKeyTurnsAHitIntoOneBackwardSlide() {
        using (Harness game = new Harness()) {
            PlayerHealth health = PlayerAvatar.instance.playerHealth;
            PlayerController controller = PlayerController.instance;
            game.Run("hit 30");
            Assert.Equal(70, health.Health);
            game.Run("hold R");
            // Two hits land in one frame with R held. The first starts the dodge and the second
            // falls inside its invincibility, so health stays at 70 and the charge count goes from
            // 8 to 7.
            Game.Hit(PlayerAvatar.instance, 30);
            Game.Hit(PlayerAvatar.instance, 30);
            game.Run("wait 0.05");
            Assert.Equal(70, health.Health);
            Assert.True(controller.Sliding);
            // The stored slide vector points straight back along -z with length 6.5.
            Assert.Equal(new Vector3(0, 0, -6.5f), Field<Vector3>(controller, "SlideDirection"));
            Assert.True(Field<float>(health, "invincibleTimer") > 0.4f);
            Assert.Equal(35f, controller.EnergyCurrent);
            Assert.Equal("Dodge charge 7", LastCharge(game));
            // A hit 0.2 s into the slide neither hurts nor spends a charge. By then the avatar has
            // moved past z = -0.5.
            game.Run("wait 0.2", "hit 30", "wait 0.1");
            Assert.True(PlayerAvatar.instance.transform.position.z < -0.5f);
            Assert.Equal(70, health.Health);
            Assert.Equal("Dodge charge 7", LastCharge(game));
            game.Run("wait 1");
            // This direct Hurt call is not dodged even with R held: health goes from 70 to 60.
            health.Hurt(10, false, -1, true);
            Assert.Equal(60, health.Health);
            // While R is held and charges remain, even a killing hit is dodged. After R is
            // released, the same hit kills.
            game.Run("hit kill");
            Assert.True(PlayerAvatar.instance.spawnedAndAlive);
            game.Run("release R", "wait 1", "hit kill");
            Assert.False(PlayerAvatar.instance.spawnedAndAlive);
        }
    }

    [Fact]
    public void GuestsNeverDodge() {
        using (Harness game = new Harness(1)) {
            // Single() throws unless there is exactly one other avatar, the room guest.
            PlayerAvatar guest = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>().Single(p => p != PlayerAvatar.instance);
            game.Run("hold R");
            Game.Hit(guest, 30);
            game.Run("wait 0.1");
            Assert.Equal(70, guest.playerHealth.Health);
            // The guest takes the full hit, and the host's count stays at 8.
            Assert.Equal("Dodge charge 8", LastCharge(game));
        }
    }

    [Fact]
    public void ControlAttacksAreAvoidedWhileTheKeyIsHeldThroughTranspilersAndPrefixes() {
        using (Harness game = new Harness()) {
            game.Run("hold R");
            foreach (string kind in new[] { "gas", "trudge", "shadowchild" }) {
                Enemy enemy = Game.Attack(kind);
                game.Run("wait 1");
                Assert.Null(enemy.captured);
            }
            Assert.Equal(EnemyThinMan.State.Attack, UnityEngine.Object.FindObjectOfType<EnemyThinMan>().currentState);
            // A SlowWalkerAttack pull still captures the avatar while R is held.
            GameObject other = new GameObject("Pull", typeof(Enemy));
            SlowWalkerAttack pull = other.AddComponent<SlowWalkerAttack>();
            pull.enemy = other.GetComponent<Enemy>();
            pull.suckInList.Add(PlayerAvatar.instance);
            game.Run("wait 0.1");
            Assert.Equal(PlayerAvatar.instance, pull.enemy.captured);
            // After R is released and 2.5 s pass, gas captures again.
            game.Run("release R", "wait 2.5");
            Enemy gas = Game.Attack("gas");
            game.Run("wait 0.05");
            Assert.Equal(PlayerAvatar.instance, gas.captured);
        }
    }

    [Fact]
    public void ControlAttackTranspilersRefuseAChangedShape() {
        MethodInfo raycast = typeof(Physics).GetMethod("Raycast", new[] { typeof(Vector3), typeof(Vector3), typeof(float), typeof(int) });
        FieldInfo tumble = typeof(PlayerAvatar).GetField("tumble"), tumbling = typeof(PlayerAvatar).GetField("isTumbling");
        CodeInstruction I(OpCode op, object operand = null) => new CodeInstruction(op, operand);
        // Gas is the smallest IL shape the gas rewrite accepts: a Raycast call, its branch, then a
        // load of tumble. Rewrite grows it from 5 to 7 instructions. A doubled shape, or a label
        // on the branch, throws InvalidOperationException. ToList is what forces the lazy Rewrite
        // to run.
        List<CodeInstruction> Gas() => new List<CodeInstruction> { I(OpCodes.Call, raycast), I(OpCodes.Brtrue_S, new Label()), I(OpCodes.Ldloc_1), I(OpCodes.Ldfld, tumble), I(OpCodes.Ret) };
        Assert.Equal(7, AreaControlDodge.Rewrite(Gas(), true).Count());
        Assert.Throws<InvalidOperationException>(() => AreaControlDodge.Rewrite(Gas().Concat(Gas()), true).ToList());
        List<CodeInstruction> labelled = Gas();
        labelled[1].labels.Add(new Label());
        Assert.Throws<InvalidOperationException>(() => AreaControlDodge.Rewrite(labelled, true).ToList());
        // Trudge(n) reads isTumbling n times. Only n = 2 (6 instructions) is accepted and grows to
        // 9; 1 or 3 reads throw.
        List<CodeInstruction> Trudge(int reads) => new List<CodeInstruction> { I(OpCodes.Ldloc_2), I(OpCodes.Brtrue_S, new Label()), I(OpCodes.Ldloc_1), I(OpCodes.Ldfld, tumbling) }
            .Concat(Enumerable.Range(1, reads - 1).SelectMany(_ => new[] { I(OpCodes.Ldloc_1), I(OpCodes.Ldfld, tumbling) })).ToList();
        Assert.Equal(9, AreaControlDodge.Rewrite(Trudge(2), false).Count());
        Assert.Throws<InvalidOperationException>(() => AreaControlDodge.Rewrite(Trudge(1), false).ToList());
        Assert.Throws<InvalidOperationException>(() => AreaControlDodge.Rewrite(Trudge(3), false).ToList());
        MethodInfo pellet = typeof(Physics).GetMethod("Raycast", new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) });
        // ShotRaycastPatch refuses two calls to the Raycast overload that takes an out RaycastHit.
        Assert.Throws<InvalidOperationException>(() => ShotRaycastPatch.Transpiler(new[] { I(OpCodes.Call, pellet), I(OpCodes.Call, pellet) }).ToList());
    }

    [Fact]
    public void DodgeChargesRefillOneEvery45SecondsOfPlayOnly() {
        DodgeEnergyRules energy = new DodgeEnergyRules();
        // There are no charges before Observe. Time that passes while all 8 charges are held does
        // not count: 8 charges spent after 100 s leave 0, and 44 s later there are still 0.
        Assert.False(energy.TryConsume());
        object session = new object(), stage = new object();
        energy.Observe(session, stage);
        energy.Advance(100);
        for (int i = 0; i < 8; i++) Assert.True(energy.TryConsume());
        Assert.False(energy.TryConsume());
        energy.Advance(44);
        Assert.Equal(0, energy.Remaining);
        // NaN, infinite and negative advances are ignored, so 1 s more completes 45 s and gives 1
        // charge.
        foreach (double bad in new[] { double.NaN, double.PositiveInfinity, -10 }) energy.Advance(bad);
        energy.Advance(1);
        Assert.Equal(1, energy.Remaining);
        // 100 s gives two more refills with 10 s carried, making 3. Another 35 s reaches 45 s,
        // making 4.
        energy.Advance(100);
        Assert.Equal(3, energy.Remaining);
        energy.Advance(35);
        Assert.Equal(4, energy.Remaining);
        // A new stage in the same session refills to 8.
        energy.Observe(session, new object());
        Assert.Equal(8, energy.Remaining);
        // 7 plus 50 s is full again at 8, and the 5 s past that refill are dropped. So after the
        // next spend, 44 s leaves 7.
        energy.TryConsume();
        energy.Advance(30);
        energy.Advance(20);
        energy.TryConsume();
        energy.Advance(44);
        Assert.Equal(7, energy.Remaining);
    }

    [Fact]
    public void ControlDodgeWindowCoversItsOwnPlayerAndStageUntilTheLongerOfSlideAndInvincibility() {
        ControlDodgeWindow window = new ControlDodgeWindow();
        object player = new object(), stage = new object();
        // The window opens at 10 and lasts until the later of 10 + 0.4 and 20, so 19.9 is active
        // and 20 is not. Other players and other stages are never covered.
        window.Begin(player, stage, 10f, 0.4f, 20f);
        Assert.True(window.Active(player, stage, 19.9f));
        Assert.False(window.Active(player, stage, 20f));
        Assert.False(window.Active(player, stage, 9.9f));
        Assert.False(window.Active(new object(), stage, 10.1f));
        Assert.False(window.Active(player, new object(), 10.1f));
        // A NaN end is ignored, leaving 10.4. An end of 5 falls before the 10 + 0 slide, so the
        // window is already closed at 10.1. A null player is never active.
        window.Begin(player, stage, 10f, 0.4f, float.NaN);
        Assert.True(window.Active(player, stage, 10.39f));
        Assert.False(window.Active(player, stage, 10.4f));
        window.Begin(player, stage, 10f, 0f, 5f);
        Assert.False(window.Active(player, stage, 10.1f));
        window.Begin(null, stage, 10f, 1f, 1f);
        Assert.False(window.Active(null, stage, 10.1f));
    }

    [Fact]
    public void DodgeSpeedScalesWithinItsBounds() {
        // 5 × 1.3 = 6.5. A factor of 0 gives 0.5 and a factor of 10 gives 15. NaN and negative
        // infinity both give 6.5, the same as a factor of 1.3.
        Assert.Equal(6.5f, DodgeMotion.ScaleSpeed(5f, 1.3f), 4);
        Assert.Equal(0.5f, DodgeMotion.ScaleSpeed(5f, 0f), 4);
        Assert.Equal(15f, DodgeMotion.ScaleSpeed(5f, 10f), 4);
        Assert.Equal(6.5f, DodgeMotion.ScaleSpeed(5f, float.NaN), 4);
        Assert.Equal(6.5f, DodgeMotion.ScaleSpeed(5f, float.NegativeInfinity), 4);
    }
}
