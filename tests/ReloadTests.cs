/*
 * Checks reloading the shotgun by spending the value of a held valuable. With expression 3 held,
 * or toggled on, each round costs 1000 and the next round follows 4 s later. Guests receive
 * HealRPC and BreakRPC for each debit. Value reads the private dollarValueCurrent field. Rounds
 * prints the screen and returns its "n / 8" text. ShootThree leaves the gun at 5 / 8. The last
 * test calls ReloadRules directly, including invalid inputs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HostVeteranSurvivor;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class ReloadTests {
    static float Value(ValuableObject valuable) => (float)typeof(ValuableObject).GetField("dollarValueCurrent", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(valuable);
    static string Rounds(Harness game) { game.Output.GetStringBuilder().Clear(); game.Run("wait 0.02", "screen"); return Regex.Match(game.Output.ToString(), @"\d / 8").Value; }
    /// <summary>
    /// Holds R, waits 5.5 s, then presses E three times 2 s apart before releasing R.
    /// </summary>
    static void ShootThree(Harness game) { game.Run("hold R", "wait 5.5"); for (int shot = 0; shot < 3; shot++) game.Run("press E", "wait 2"); game.Run("release R"); }

    [Fact]
    public void HoldingExpressionThreeTurnsAHeldValuableIntoRounds() {
        using (Harness game = new Harness()) {
            ShootThree(game);
            Assert.Equal("5 / 8", Rounds(game));
            // A valuable worth 900 is below the 1000 cost, so it is never debited.
            ValuableObject poor = Game.Grab(900);
            game.Run("hold Alpha3", "wait 0.1");
            Assert.Equal(900f, Value(poor));
            // 3500 is debited at once to 2500 and gives round 6. The next debit, to 1500 with
            // round 7, comes exactly 4 s later: it has not happened at 3.9 s and has at 4.0 s.
            ValuableObject valuable = Game.Grab(3500);
            game.Run("wait 0.02");
            Assert.Equal(2500f, Value(valuable));
            Assert.Equal("6 / 8", Rounds(game));
            game.Run("wait 3.9");
            Assert.Equal("6 / 8", Rounds(game));
            game.Run("wait 0.1");
            Assert.Equal("7 / 8", Rounds(game));
            // Releasing gives no refund. Holding again takes 1000 more, leaving 500, and fills the
            // gun to 8 / 8.
            game.Run("release Alpha3", "wait 5");
            Assert.Equal(1500f, Value(valuable));
            game.Run("hold Alpha3", "wait 0.1", "wait 5");
            Assert.Equal(500f, Value(valuable));
            Assert.Equal("8 / 8", Rounds(game));
            // With the gun full, a new valuable is never debited.
            ValuableObject spare = Game.Grab(5000);
            game.Run("wait 5");
            Assert.Equal(5000f, Value(spare));
        }
    }

    [Fact]
    public void InToggleModeAPressKeepsReloadingAndGuestsSeeTheDebit() {
        using (Harness game = new Harness(1)) {
            List<string> sent = game.Sent;
            ShootThree(game);
            InputManager.instance.expressionToggle = true;
            ValuableObject valuable = Game.Grab(3500);
            // In toggle mode, one press debits twice within 4.1 s (3500 to 1500) and gives 7 / 8.
            // A second press stops the reload, so the value stays at 1500.
            game.Run("press Alpha3", "wait 4.1");
            Assert.Equal(1500f, Value(valuable));
            Assert.Equal("7 / 8", Rounds(game));
            Assert.Contains(sent, line => line.StartsWith("RPC HealRPC -> Others") && line.Contains("(-1000,"));
            Assert.Contains(sent, line => line.StartsWith("RPC BreakRPC -> Others view " + valuable.GetComponent<PhotonView>().ViewID));
            game.Run("press Alpha3", "wait 5");
            Assert.Equal(1500f, Value(valuable));
        }
    }

    [Fact]
    public void ReloadExpressionStatesAndTheirTiming() {
        // Pins ExpressionState's result (0, 1 or 2) for these combinations of its three flags,
        // count and last flag.
        Assert.Equal(1, ReloadRules.ExpressionState(false, true, false, 3, false));
        Assert.Equal(0, ReloadRules.ExpressionState(false, false, true, 0, false));
        Assert.Equal(1, ReloadRules.ExpressionState(true, false, true, 0, false));
        Assert.Equal(0, ReloadRules.ExpressionState(true, true, false, 0, false));
        Assert.Equal(1, ReloadRules.ExpressionState(true, false, false, 1, true));
        Assert.Equal(2, ReloadRules.ExpressionState(true, false, true, 1, true));
        Assert.Equal(2, ReloadRules.ExpressionState(true, false, false, 1, false));
        Assert.Equal(2, ReloadRules.ExpressionState(true, false, false, 2, true));
        ReloadRules reload = new ReloadRules();
        object held = new object();
        // The first Tick at time 10 succeeds, and at 13.99 it does not. Observing state 2 returns
        // false and leaves the timing alone, so a Tick succeeds again at 14, 4 s after 10. After
        // ObserveExpression(0), the Tick at 14.5 succeeds although only 0.5 s has passed.
        Assert.True(reload.ObserveExpression(1));
        Assert.True(reload.Tick(held, 1000f, 7, 10));
        Assert.False(reload.Tick(held, 5000f, 5, 13.99));
        Assert.False(reload.ObserveExpression(2));
        Assert.False(reload.Tick(held, 5000f, 5, 13.99));
        Assert.True(reload.Tick(held, 5000f, 5, 14));
        reload.ObserveExpression(0);
        Assert.True(reload.Tick(held, 5000f, 5, 14.5));
        reload.Reset();
        // After Reset, each of these fails: no held object, a value below the cost (999 < 1000), a
        // NaN or infinite value, full ammo of 8, a NaN time, or a zero cost.
        foreach ((object current, float value, int ammo, double now, int cost) in new[] { (null, 5000f, 0, 1.0, 1000), (held, 999f, 0, 1.0, 1000), (held, float.NaN, 0, 1.0, 1000), (held, float.PositiveInfinity, 0, 1.0, 1000), (held, 5000f, 8, 1.0, 1000), (held, 5000f, 0, double.NaN, 1000), (held, 5000f, 0, 1.0, 0) })
            Assert.False(reload.Tick(current, value, ammo, now, cost));
        // A value of 1 against a cost of 1 succeeds, so a value equal to the cost is enough.
        Assert.True(reload.Tick(held, 1f, 0, 1.0, 1));
    }
}
