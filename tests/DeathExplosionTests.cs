/*
 * Checks the death explosion. A host death kills an enemy placed with Game.PlaceEnemy(1.5f), but
 * only once per stage. In a room, guests receive the blast through RPCs sent on a carrier object.
 * An ally who is alive blocks the blast without using it up. The game tests drive a fresh Harness
 * with commands such as "die", "stage" and "wait", then read enemy health, the plug-in log or the
 * recorded RPC lines. The last test calls DeathExplosionRules directly.
 */
using System.Collections.Generic;
using System.Linq;
using HostVeteranSurvivor;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class DeathExplosionTests {
    [Fact]
    public void DyingExplodesOncePerStageAndHurtsAnEnemyBeside() {
        using (Harness game = new Harness()) {
            EnemyHealth enemy = Game.PlaceEnemy(1.5f);
            game.Run("die");
            Assert.Equal(0, enemy.health);
            // The kill must succeed without any log line tagged [DeathExplosion].
            Assert.False(game.Logged("[DeathExplosion]"));
            // The avatar respawns at the origin and dies again in the same stage. The stage's one
            // use is spent, so the new enemy keeps its full 100 health.
            PlayerAvatar.instance.Spawn(Vector3.zero);
            enemy = Game.PlaceEnemy(1.5f);
            game.Run("die");
            Assert.Equal(100, enemy.health);
            // A new stage brings a fresh use, so the third death kills again.
            game.Run("stage");
            enemy = Game.PlaceEnemy(1.5f);
            game.Run("die");
            Assert.Equal(0, enemy.health);
        }
    }

    [Fact]
    public void InARoomGuestsGetTheBlastThroughTheParkedCarrier() {
        // With one room guest, the host kills locally at once. TickEndRPC only goes out after 0.75
        // s of waiting.
        using (Harness game = new Harness(1)) {
            List<string> sent = game.Sent;
            EnemyHealth enemy = Game.PlaceEnemy(1.5f);
            PlayerAvatar.instance.transform.position = new Vector3(0, 0, 0.5f);
            game.Run("die");
            Assert.Equal(0, enemy.health);
            Assert.DoesNotContain(sent, line => line.StartsWith("RPC TickEndRPC"));
            game.Run("wait 0.75");
            int view = PlayerAvatar.instance.photonView.ViewID;
            // The RPCs must come in this order: the activator is set to the host avatar's view ID,
            // then the position (0, 0, 0.5) is sent to two decimals, then the tick ends, then the
            // explosive grenade clone is destroyed.
            int at = sent.FindIndex(line => line.StartsWith("RPC SetActivatorRPC -> Others"));
            Assert.EndsWith("(" + view + ")", sent[at]);
            Assert.StartsWith("RPC SetPositionRPC -> Others", sent[at + 1]);
            Assert.Contains("((0.00, 0.00, 0.50),", sent[at + 1]);
            Assert.StartsWith("RPC TickEndRPC -> Others", sent[at + 2]);
            Assert.StartsWith("Destroy Item Grenade Explosive(Clone)", sent[at + 3]);
        }
    }

    [Fact]
    public void OnlyALivingAllyNearbyPreventsTheBlastWithoutSpendingIt() {
        using (Harness game = new Harness(1)) {
            EnemyHealth enemy = Game.PlaceEnemy(1.5f);
            // An ally placed by "ally 3", and later one placed with a NaN argument, both block the
            // blast. An ally at 1 who has died does not block it. The final kill shows that
            // blocked deaths spent no use.
            game.Run("ally 3", "die");
            Assert.Equal(100, enemy.health);
            PlayerAvatar.instance.Spawn(Vector3.zero);
            PlayerAvatar ally = Game.PlaceAlly(float.NaN);
            game.Run("die");
            Assert.Equal(100, enemy.health);
            PlayerAvatar.instance.Spawn(Vector3.zero);
            Game.PlaceAlly(1f).PlayerDeath(-1);
            game.Run("wait 0.1", "die");
            Assert.Equal(0, enemy.health);
        }
    }

    [Fact]
    public void ExplosionUseIsSpentOnlyOncePerStageAndRoomAndNeverWhenBlocked() {
        // A null stage, a null room or a blocked attempt never consumes. A stage and room pair is
        // consumed once, and a new room or a new stage gives another use. The radius check is
        // inclusive at 9: 9 is within and 9.01 is not.
        DeathExplosionRules uses = new DeathExplosionRules();
        object stage = new object(), room = new object();
        Assert.False(uses.TryConsume(null, room));
        Assert.False(uses.TryConsume(stage, null));
        Assert.False(uses.TryConsume(stage, room, true));
        Assert.True(uses.TryConsume(stage, room));
        Assert.False(uses.TryConsume(stage, room));
        Assert.True(uses.TryConsume(stage, new object()));
        Assert.True(uses.TryConsume(new object(), room));
        Assert.True(DeathExplosionRules.AllyWithinExclusionRadius(9f));
        Assert.False(DeathExplosionRules.AllyWithinExclusionRadius(9.01f));
    }
}
