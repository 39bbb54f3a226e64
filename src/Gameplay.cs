/*
 * Holds the mod's gameplay rules and the Harmony patches that hook them into the game. The rule
 * classes are small state machines keyed by the reference identity of session, stage, room or
 * player objects, and they reset when that identity changes. The patches read engine state before
 * or after a game method runs and route control attacks, hurt colliders and deaths through
 * Plugin.Current; they can cancel a hit or redirect an enemy's next state. Each counter must see a
 * non-null session through Observe before TryConsume can succeed. The rest covers prompt
 * suppression, the import of legacy settings and a reflection wrapper over Photon RPC and destroy
 * calls.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace HostVeteranSurvivor {
    /// <summary>
    /// Counts shots left, up to 8. The count refills when the session object changes or a different
    /// non-null exploration stage is observed, and nothing can be consumed until Observe has seen a
    /// session.
    /// </summary>
    sealed class AmmoRules {
        internal const int Capacity = 8;
        object session;
        object stage;
        internal int Remaining { get; private set; } = Capacity;

        /// <summary>
        /// A null session leaves all state untouched. A null stage keeps both the current stage and
        /// the count, so charges carry across calls that pass no stage.
        /// </summary>
        internal void Observe(object currentSession, object explorationStage) {
            if (currentSession == null) return;
            if (!ReferenceEquals(session, currentSession)) {
                session = currentSession;
                stage = null;
                Remaining = Capacity;
            }
            // Example: Observe(S, A) gives 8; three shots leave 5; Observe(S, A) again keeps 5;
            // Observe(S, B) refills to 8.
            if (explorationStage != null && !ReferenceEquals(stage, explorationStage)) {
                stage = explorationStage;
                Remaining = Capacity;
            }
        }

        // A rejected shot was never visible to any peer, so return only its predicted charge.
        internal void RestoreOne() {
            // The cap stops a restore from ever pushing the count above Capacity, and nothing is
            // restored before a session is known.
            if (session != null && Remaining < Capacity) Remaining++;
        }

        internal bool TryConsume() {
            // Refusing at zero keeps Remaining from going negative, and callers treat false as "no
            // shot".
            if (session == null || Remaining <= 0) return false;
            Remaining--;
            return true;
        }

        /// <summary>
        /// After Reset, the next Observe with any non-null session counts as a new session.
        /// </summary>
        internal void Reset() { session = stage = null; Remaining = Capacity; }
    }

    // Control attacks may miss a true target, but a targeted defensive attempt is consumed atomically.
    static class AreaControlDodge {
        /// <summary>
        /// Replaces the bool the patched branch already tested. Because of the short-circuit, a
        /// dodge charge is only spent when the wall raycast did not already block the attack.
        /// </summary>
        internal static bool GasBlocked(bool wallBlocked, PlayerAvatar target) {
            return wallBlocked || (Plugin.Current && Plugin.Current.TryAvoidControlAttack(target));
        }

        internal static bool VacuumBlocked(bool wallBlocked, PlayerAvatar target, SlowWalkerAttack attack) {
            // Only attacks whose enemy carries EnemySlowWalker may be dodged; for any other attack
            // the wall flag passes through unchanged.
            bool isTrudge = attack && attack.enemy && attack.enemy.GetComponent<EnemySlowWalker>();
            return wallBlocked || (isTrudge && Plugin.Current && Plugin.Current.TryAvoidControlAttack(target));
        }

        /// <summary>
        /// Labels is read through reflection and handled as a non-generic IList, so its count can
        /// be checked and it can be cleared without naming its element type.
        /// </summary>
        static readonly System.Reflection.FieldInfo Labels =
            typeof(CodeInstruction).GetField("labels");

        /// <summary>
        /// Splices a helper call in front of the branch that tests visibility. The stack already
        /// holds that branch's bool. The inserted code pushes a copy of the local load that follows
        /// the branch (the player whose field is read next), adds `this` for the vacuum case, and
        /// calls the helper. The helper's combined bool then feeds the untouched brtrue. A match
        /// count that differs from the expected one throws, so patching fails instead of rewriting
        /// an unexpected method.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, bool gas) {
            List<CodeInstruction> code = instructions.ToList();
            int branch, visibility;
            if (gas) {
                // Gas pattern: a Physics.Raycast call, then brtrue, then a local load, then a read
                // of PlayerAvatar.tumble. Exactly one match is accepted, and visibility points at
                // the tumble read.
                List<int> found = Enumerable.Range(0, code.Count - 3).Where(i =>
                    code[i].operand is MethodInfo m && m.DeclaringType == typeof(Physics) && m.Name == "Raycast" &&
                    BranchTrue(code[i + 1]) && LoadLocal(code[i + 2]) && IsField(code[i + 3], "tumble")).ToList();
                if (found.Count != 1) throw new InvalidOperationException("Heart Hugger visibility/capture IL changed; refusing unsafe dodge patch.");
                visibility = found[0] + 3;
            } else {
                // The vacuum method must read PlayerAvatar.isTumbling exactly twice; the first
                // read marks the visibility test.
                List<int> found = Enumerable.Range(0, code.Count).Where(i => IsField(code[i], "isTumbling")).ToList();
                if (found.Count != 2) throw new InvalidOperationException("Trudge tumble admission IL changed; refusing unsafe dodge patch.");
                visibility = found[0];
            }
            // The branch must sit two instructions before the field read, with the player load
            // between them. A label or exception block on the branch would let other paths jump
            // past the inserted instructions, so either one aborts the patch.
            branch = visibility - 2;
            if (branch < 0 || !BranchTrue(code[branch]) || !LoadLocal(code[visibility - 1]) ||
                ((System.Collections.IList)Labels.GetValue(code[branch])).Count != 0 || code[branch].blocks.Count != 0)
                throw new InvalidOperationException("Control-attack visibility branch is not safe to extend.");
            // The copy keeps the load's opcode and operand, but its labels and blocks are cleared
            // so jumps still land on the original load.
            CodeInstruction loadWall = new CodeInstruction(code[visibility - 1]);
            ((System.Collections.IList)Labels.GetValue(loadWall)).Clear(); loadWall.blocks.Clear();
            List<CodeInstruction> replacement = new List<CodeInstruction> { loadWall };
            // Ldarg_0 pushes the SlowWalkerAttack instance, which matches VacuumBlocked's third
            // parameter.
            if (!gas) replacement.Add(new CodeInstruction(OpCodes.Ldarg_0));
            replacement.Add(new CodeInstruction(OpCodes.Call, typeof(AreaControlDodge).GetMethod(gas ? "GasBlocked" : "VacuumBlocked", BindingFlags.Static | BindingFlags.NonPublic)));
            code.InsertRange(branch, replacement);
            return code;
        }

        /// <summary>
        /// Both the long and the short form count, because the compiler may emit either.
        /// </summary>
        static bool BranchTrue(CodeInstruction c) { return c.opcode == OpCodes.Brtrue || c.opcode == OpCodes.Brtrue_S; }
        /// <summary>
        /// Accepts any local-load form and does not check which local index is read.
        /// </summary>
        static bool LoadLocal(CodeInstruction c) {
            return c.opcode == OpCodes.Ldloc || c.opcode == OpCodes.Ldloc_S || c.opcode == OpCodes.Ldloc_0 ||
                   c.opcode == OpCodes.Ldloc_1 || c.opcode == OpCodes.Ldloc_2 || c.opcode == OpCodes.Ldloc_3;
        }
        /// <summary>
        /// Matches only instance field reads declared on PlayerAvatar with the exact name.
        /// </summary>
        static bool IsField(CodeInstruction c, string name) {
            return c.opcode == OpCodes.Ldfld && c.operand is FieldInfo f && f.DeclaringType == typeof(PlayerAvatar) && f.Name == name;
        }
    }

    [HarmonyPatch(typeof(EnemyHeartHuggerGasChecker), "Update")]
    static class HeartHuggerControlDodgePatch {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            // true selects the gas pattern and GasBlocked.
            return AreaControlDodge.Rewrite(instructions, true);
        }
    }

    [HarmonyPatch(typeof(SlowWalkerAttack), "SuckInListPlayerUpdate")]
    static class TrudgeControlDodgePatch {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            // false selects the isTumbling pattern and VacuumBlocked.
            return AreaControlDodge.Rewrite(instructions, false);
        }
    }

    static class ArmPoseTiming {
        // Template.PlayerAvatarVisuals.CheckArmRaise advances every pose by this speed (originally 2).
        // A configured duration may extend the hold, but can never be shorter than the transition.
        internal static float RaiseDuration(float configured, float poseSpeed) {
            float transition = poseSpeed > 0f && !float.IsInfinity(poseSpeed) && !float.IsNaN(poseSpeed)
                ? 1f / poseSpeed : 0.5f;
            return Math.Max(configured, Math.Max(transition, 1f / 3f) + 0.15f);
        }
    }

    /// <summary>
    /// The prefixes below act only when the requested state differs from the current one, so a
    /// repeated request for a state already held spends no second dodge. On success each one swaps
    /// the requested state: here AttackReady becomes Attack.
    /// </summary>
    [HarmonyPatch(typeof(EnemyThinMan), "UpdateState")]
    static class ShadowChildControlDodgePatch {
        [HarmonyPrefix]
        static void Prefix(EnemyThinMan __instance, ref EnemyThinMan.State _nextState, PlayerAvatar ___playerTarget) {
            if (_nextState == EnemyThinMan.State.AttackReady && __instance.currentState != _nextState &&
                Plugin.Current && Plugin.Current.TryAvoidControlAttack(___playerTarget))
                _nextState = EnemyThinMan.State.Attack;
        }
    }

    [HarmonyPatch(typeof(EnemyOogly), "StateSet")]
    static class OoglyControlDodgePatch {
        [HarmonyPrefix]
        static void Prefix(EnemyOogly __instance, ref EnemyOogly.State newState, PlayerAvatar ___targetPlayer) {
            if (newState == EnemyOogly.State.Scream && __instance.currentState != newState &&
                Plugin.Current && Plugin.Current.TryAvoidControlAttack(___targetPlayer))
                newState = EnemyOogly.State.Minigame;
        }
    }

    [HarmonyPatch(typeof(EnemyHidden), "UpdateState")]
    static class HiddenControlDodgePatch {
        [HarmonyPrefix]
        static void Prefix(EnemyHidden __instance, ref EnemyHidden.State _state, PlayerAvatar ___playerTarget) {
            if (_state == EnemyHidden.State.Grab && __instance.currentState != _state &&
                Plugin.Current && Plugin.Current.TryAvoidControlAttack(___playerTarget))
                _state = EnemyHidden.State.ChaseLoseInteractionSetup;
        }
    }

    [HarmonyPatch(typeof(EnemyUpscream), "UpdateState")]
    static class UpscreamControlDodgePatch {
        [HarmonyPrefix]
        static void Prefix(EnemyUpscream __instance, ref EnemyUpscream.State _state, PlayerAvatar ___targetPlayer) {
            if (_state == EnemyUpscream.State.Mimic && __instance.currentState != _state &&
                Plugin.Current && Plugin.Current.TryAvoidControlAttack(___targetPlayer))
                _state = EnemyUpscream.State.MinigameSetup;
        }
    }

    [HarmonyPatch(typeof(EnemySpinny), "UpdateState")]
    static class GambitControlDodgePatch {
        [HarmonyPrefix]
        static void Prefix(EnemySpinny __instance, ref EnemySpinny.State _nextState, PlayerAvatar ___playerTarget) {
            if (_nextState == EnemySpinny.State.AttackReady && __instance.currentState != _nextState &&
                Plugin.Current && Plugin.Current.TryAvoidControlAttack(___playerTarget))
                _nextState = EnemySpinny.State.Attack;
        }
    }

    [HarmonyPatch(typeof(EnemySlowMouth), "UpdateState")]
    static class SpewerControlDodgePatch {
        [HarmonyPrefix]
        static void Prefix(EnemySlowMouth __instance, ref EnemySlowMouth.State newState, PlayerAvatar ___playerTarget) {
            if (newState == EnemySlowMouth.State.Discharge && __instance.currentState != newState &&
                Plugin.Current && Plugin.Current.TryAvoidControlAttack(___playerTarget))
                newState = EnemySlowMouth.State.Setup;
        }
    }

    // BeginDodge may start the visual slide before energy is known. The invincibility window is therefore
    // armed only after successful consumption, and every field fails closed on another level/session.
    sealed class ControlDodgeWindow {
        /// <summary>
        /// Owner and level are compared by reference, so the window belongs to one player on one
        /// level.
        /// </summary>
        object player, level;
        float startedAt, until;

        /// <summary>
        /// Clear runs first, so any failed check leaves no active window. The end time is now plus
        /// the larger of the slide and the invincible time clamped to 0–10. Example: now 100, slide
        /// 0.4, invincible 1.2 gives 101.2; invincible 30 gives 110; a NaN invincible time gives
        /// 100.4.
        /// </summary>
        internal void Begin(object owner, object stage, float now, float slideSeconds, float invincibleSeconds) {
            Clear();
            if (owner == null || stage == null || !Finite(now) || !Finite(slideSeconds) || slideSeconds <= 0f) return;
            player = owner; level = stage; startedAt = now;
            until = now + Math.Max(slideSeconds, Finite(invincibleSeconds) ? Math.Max(0f, Math.Min(10f, invincibleSeconds)) : 0f);
        }

        /// <summary>
        /// The window is half-open, from startedAt up to but not including until. A time earlier
        /// than the start, or a different player or level, reads as inactive.
        /// </summary>
        internal bool Active(object owner, object stage, float now) {
            return player != null && ReferenceEquals(player, owner) && ReferenceEquals(level, stage) && Finite(now) &&
                   now >= startedAt && now < until;
        }

        internal void Clear() { player = null; level = null; startedAt = until = 0f; }
        static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n); }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeathRPC")]
    static class VeteranDeathExplosionPatch {
        internal struct DeathSnapshot { internal bool WasDead; internal Vector3 Position; }
        [HarmonyPrefix]
        static void Prefix(PlayerAvatar __instance, bool ___deadSet, out DeathSnapshot __state) {
            __state = new DeathSnapshot { WasDead = ___deadSet, Position = __instance.transform.position };
        }

        [HarmonyPostfix]
        static void Postfix(PlayerAvatar __instance, bool ___deadSet, DeathSnapshot __state) {
            if (!__state.WasDead && ___deadSet && Plugin.Current) Plugin.Current.TriggerDeathExplosion(__instance, __state.Position);
        }
    }
    sealed class DeathExplosionRules {
        object usedStage, usedRoom;
        /// <summary>
        /// 9 is 3 squared; an ally at exactly 3 units still counts as nearby.
        /// </summary>
        internal static bool AllyWithinExclusionRadius(float squaredDistance) { return squaredDistance <= 9f; }
        /// <summary>
        /// Allows one explosion per (stage, room) pair. Only the last pair is stored, so going from
        /// A/r1 to A/r2 and back to A/r1 allows all three. A nearby ally or a missing stage or room
        /// refuses without recording anything.
        /// </summary>
        internal bool TryConsume(object stage, object room, bool allyNearby = false) {
            if (allyNearby || stage == null || room == null) return false;
            if (ReferenceEquals(stage, usedStage) && ReferenceEquals(room, usedRoom)) return false;
            usedStage = stage; usedRoom = room; return true;
        }
    }

    // A pause is only the absence of summed deltas.
    sealed class DodgeEnergyRules {
        /// <summary>
        /// Like the shot counter, the dodge count refills on a new session or stage, and it also
        /// regains one charge per 45 seconds of accumulated time.
        /// </summary>
        internal const int Capacity = 8;
        internal const double RechargeSeconds = 45;
        object session, stage;
        double rechargeElapsed;
        internal int Remaining { get; private set; } = Capacity;

        /// <summary>
        /// Each refill also zeroes the recharge progress, so partial time never carries into a new
        /// session or stage.
        /// </summary>
        internal void Observe(object currentSession, object explorationStage) {
            if (currentSession == null) return;
            if (!ReferenceEquals(session, currentSession)) {
                session = currentSession;
                stage = null;
                Remaining = Capacity;
                rechargeElapsed = 0;
            }
            if (explorationStage != null && !ReferenceEquals(stage, explorationStage)) {
                stage = explorationStage;
                Remaining = Capacity;
                rechargeElapsed = 0;
            }
        }

        /// <summary>
        /// While the count is full or no session is known, progress is zeroed, so time spent full
        /// is never banked. Non-finite or non-positive deltas are ignored. Example: 6 charges, 40 s
        /// banked, Advance(55) gives 95, then 50 with 7 charges, then 5 with 8 charges; full, so
        /// progress drops to 0.
        /// </summary>
        internal void Advance(double seconds) {
            if (session == null || Remaining >= Capacity) {
                rechargeElapsed = 0;
                return;
            }
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0) return;
            rechargeElapsed += seconds;
            // The loop lets a single large delta restore several charges.
            while (rechargeElapsed >= RechargeSeconds && Remaining < Capacity) {
                rechargeElapsed -= RechargeSeconds;
                Remaining++;
            }
            if (Remaining == Capacity) rechargeElapsed = 0;
        }

        internal bool TryConsume() {
            // Returns false at zero, so the count never goes negative.
            if (session == null || Remaining <= 0) return false;
            Remaining--;
            return true;
        }

        internal void Reset() { session = stage = null; Remaining = Capacity; rechargeElapsed = 0; }
    }

    static class DodgeMotion {
        // TumbleControl applies speed in a fixed-rate body pass and may run zero times in a frame. The
        // multiplier therefore augments that authoritative speed instead of stretching the visual timer; a
        // high DodgeButtonDistance cannot change when invincibility expires and the action is freed.
        internal static float ScaleSpeed(float speed, float multiplier) {
            if (float.IsNaN(multiplier) || float.IsInfinity(multiplier)) multiplier = 1.3f;
            return speed * Math.Max(.1f, Math.Min(3f, multiplier));
        }
    }

    // Both natural HurtCollider handlers funnel through CanHit. Exact Tricycle/Bowtie owners classify only
    // their collider substructures as control; all other hazards keep ordinary recoverable-HP basic-hit dodge.
    [HarmonyPatch(typeof(HurtCollider), "CanHit")]
    static class EmergencyDodgeColliderPatch {
        [HarmonyPostfix]
        static void Postfix(HurtCollider __instance, GameObject hitObject, HurtCollider.HitType hitType,
                            bool ___detectionOnly, ref bool __result) {
            Plugin plugin = Plugin.Current; PlayerAvatar local = PlayerAvatar.instance;
            if (!__result || !plugin || !local || hitObject != local.gameObject || hitType != HurtCollider.HitType.Basic ||
                ___detectionOnly || __instance.deathPit) return;
            // Bowtie is found only through the collider's enemy host, while tricycle also matches
            // any EnemyTricycle among the collider's parents.
            bool bowtie = __instance.enemyHost && __instance.enemyHost.GetComponent<EnemyBowtie>();
            bool tricycle = (__instance.enemyHost && __instance.enemyHost.GetComponent<EnemyTricycle>()) ||
                            __instance.GetComponentInParent<EnemyTricycle>();
            // A bowtie or tricycle collider with any nonzero force, tumble or damage uses the
            // control dodge. It returns even when that dodge fails, so the emergency dodge is
            // never tried as well.
            if ((bowtie || tricycle) && (__instance.playerHitForce > 0 || __instance.playerTumbleTime > 0 ||
                __instance.playerTumbleForce > 0 || __instance.playerTumbleTorque > 0 || __instance.playerDamage > 0)) {
                if (plugin.TryAvoidControlAttack(local)) __result = false;
                return;
            }
            // Every other collider needs positive damage before an emergency dodge is spent.
            if (__instance.playerDamage <= 0) return;
            if (plugin.TryEmergencyDodge(local.playerHealth)) __result = false;
        }
    }

    // Rupture/Drainer reaches PlayerKill without CanHit.
    [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
    static class EmergencyDodgeKillPatch {
        [HarmonyPrefix]
        static bool Prefix(HurtCollider __instance, PlayerAvatar _player, bool ___detectionOnly, bool ___ignoreLocalPlayer) {
            Plugin plugin = Plugin.Current;
            if (!plugin || !_player || _player != PlayerAvatar.instance || !__instance.playerKill || __instance.deathPit ||
                ___detectionOnly || ___ignoreLocalPlayer || __instance.ignorePlayers.Contains(_player)) return true;
            return !plugin.TryEmergencyDodge(_player.playerHealth);
        }
    }

    // New roster only arms a bounded session warm-up. The expensive loop still waits for every actor's
    // readiness flag, so a join/leave that repeats all flags does not consume the burst-sync allowance.
    sealed class IconWarmupGate {
        /// <summary>
        /// Map and room are compared by reference; the roster is compared by string value.
        /// </summary>
        object map, room;
        string roster;
        double readyAt;
        internal bool Started { get; private set; }

        /// <summary>
        /// Returns true and clears Started when the map, room or roster changes, or when players
        /// stop being ready after the warm-up started. Begin must then be called again to arm a new
        /// wait.
        /// </summary>
        internal bool Refresh(object newMap, object newRoom, string newRoster, bool playersReady) {
            bool restart = !ReferenceEquals(map, newMap) || !ReferenceEquals(room, newRoom) || roster != newRoster ||
                (!playersReady && Started);
            map = newMap; room = newRoom; roster = newRoster;
            if (restart) Started = false;
            return restart;
        }
        /// <summary>
        /// The wait is at least one second: Begin(10, 0.2) makes it ready at 11.
        /// </summary>
        internal void Begin(double now, double wait) { readyAt = now + Math.Max(1, wait); Started = true; }
        internal bool Ready(double now) { return Started && now >= readyAt; }
        internal void Reset() { map = room = null; roster = null; Started = false; }
    }

    // Vanilla reuses an InfoTextTrigger for local UI and machine cost, then broadcasts the same entity.
    // The postfix crosses the exact TTS/controller path. The local Gacha RPC is cost-gated, so its very
    // next prompt is ignored without suppressing the discrete broadcast RPC.
    sealed class InteractionFireGate {
        internal const float PromptGraceSeconds = .15f;

        /// <summary>
        /// A prompt counts if either the raw text or the localized text contains the tag.
        /// </summary>
        internal static bool IsInteractionPrompt(string rawText, string localizedText) {
            return HasInteractTag(rawText) || HasInteractTag(localizedText);
        }

        /// <summary>
        /// Uses an ordinal search that ignores case; null text never matches.
        /// </summary>
        static bool HasInteractTag(string text) { return text != null && text.IndexOf("[interact]", StringComparison.OrdinalIgnoreCase) >= 0; }

        /// <summary>
        /// The start values make IsBlocked false before any Observe. The long cast in IsBlocked
        /// keeps the subtraction from int.MinValue from overflowing.
        /// </summary>
        int lastObservedFrame = int.MinValue;
        float blockedUntil = float.NegativeInfinity;

        // Both Update passes of one visible tap reassert the same suppression intent. Treat consecutive
        // frames as one observation; a later repeated press both advances the title and resets grace time.
        internal void Observe(int frame, float scaledTime) {
            lastObservedFrame = frame;
            blockedUntil = scaledTime + PromptGraceSeconds;
        }

        /// <summary>
        /// Blocked within one frame of the last observation, or while scaled time has not passed
        /// the grace end. Example: observed at frame 100, time 5.0; frame 101 is blocked; frame 103
        /// at 5.1 is blocked by grace; at 5.2 it is not. An earlier frame number also reads as
        /// blocked.
        /// </summary>
        internal bool IsBlocked(int frame, float scaledTime) {
            return (long)frame - lastObservedFrame <= 1 || scaledTime <= blockedUntil;
        }
    }

    [HarmonyPatch(typeof(InfoTextTrigger), "Activate")]
    static class InteractionPromptActivatePatch {
        [HarmonyPostfix]
        static void Postfix(InfoTextTrigger __instance, bool ___active, string ___infoTextLocalized) {
            // Reports both texts only while the trigger is active after Activate.
            if (___active && Plugin.Current) Plugin.Current.ObserveInteractionPrompt(__instance.infoText, ___infoTextLocalized);
        }
    }

    [HarmonyPatch(typeof(InfoTextTrigger), "Update")]
    static class InteractionPromptUpdatePatch {
        [HarmonyPrefix]
        static void Prefix(InfoTextTrigger __instance, bool ___active, string ___infoTextLocalized) {
            if (___active && Plugin.Current) Plugin.Current.ObserveInteractionPrompt(__instance.infoText, ___infoTextLocalized);
        }
        [HarmonyPostfix]
        static void Postfix(InfoTextTrigger __instance, bool ___active, string ___infoTextLocalized) {
            if (___active && Plugin.Current) Plugin.Current.ObserveInteractionPrompt(__instance.infoText, ___infoTextLocalized);
        }
    }

    [HarmonyPatch(typeof(CosmeticShopMachine), "Interact")]
    static class LocalGachaInteractionPatch {
        [HarmonyPrefix]
        static void Prefix() { if (Plugin.Current) Plugin.Current.ObserveLocalInteraction(); }
    }

    // Legacy migration is a one-time, user-gated read from the non-granting build. SelectImports never
    // overwrites an already-current typed key and copies each .shotgunmod column independently.
    static class LegacySettings {
        /// <summary>
        /// A missing file parses as empty, with no error.
        /// </summary>
        internal static Dictionary<string,string> ReadFile(string path) {
            return Parse(File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>());
        }
        /// <summary>
        /// Keys take the form "section/key", matched case-sensitively. Comment lines, lines before
        /// any section and lines whose '=' is missing or first are skipped. A later duplicate
        /// overwrites an earlier one, and values may contain '='. Example: "[Shooting]" then
        /// "CooldownSeconds = 1.5" gives "Shooting/CooldownSeconds" = "1.5".
        /// </summary>
        internal static Dictionary<string,string> Parse(IEnumerable<string> lines) {
            Dictionary<string,string> result = new Dictionary<string,string>(StringComparer.Ordinal); string section = "";
            foreach (string raw in lines) { string line = raw.Trim();
                if (line.Length==0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1,line.Length-2).Trim();
                else { int eq = line.IndexOf('='); if (section.Length>0 && eq>0) result[section+"/"+line.Substring(0,eq).Trim()] = line.Substring(eq+1).Trim(); }
            }
            return result;
        }
        internal static readonly string[] ShotgunKeys = {"Shooting/SelfDamagePerShot","Shooting/CooldownSeconds","Shooting/ShotgunPrefabName","Shooting/MuzzleRightOffset","Shooting/HandForwardOffset","Network/SpawnWarmupSeconds","Network/IconWarmupSeconds","Visuals/ArmRaiseSeconds","Visuals/ArmHoldSeconds"};
        internal static readonly string[] BenefitKeys = {"Damage/NormalReductionPercent","Damage/FirstHitReductionPercent","Damage/FirstHitResetSeconds","Stamina/ConsumptionMultiplier"};
        /// <summary>
        /// Once completed, nothing is imported. Keys already present in current are never imported.
        /// Shooting-related keys come only from the shotgun source and damage or stamina keys only
        /// from the benefits source.
        /// </summary>
        internal static Dictionary<string,string> SelectImports(IReadOnlyDictionary<string,string> current,
            IReadOnlyDictionary<string,string> shotgun, IReadOnlyDictionary<string,string> benefits, bool completed) {
            Dictionary<string,string> imports = new Dictionary<string,string>(StringComparer.Ordinal);
            if (completed) return imports;
            foreach (string key in ShotgunKeys) { string value; if (!current.ContainsKey(key) && shotgun.TryGetValue(key,out value)) imports[key]=value; }
            foreach (string key in BenefitKeys) { string value; if (!current.ContainsKey(key) && benefits.TryGetValue(key,out value)) imports[key]=value; }
            // Enabled imports as false if either source holds a parseable false, and as true
            // otherwise, even when a value does not parse.
            if (!current.ContainsKey("General/Enabled") && (shotgun.ContainsKey("General/Enabled") || benefits.ContainsKey("General/Enabled"))) imports["General/Enabled"]=IsOff(shotgun)||IsOff(benefits)?"false":"true";
            // The shotgun source's toggle key takes precedence over the benefits source's.
            if (!current.ContainsKey("Controls/ToggleKey")) { string value; if (shotgun.TryGetValue("Controls/ToggleKey",out value) || benefits.TryGetValue("Controls/ToggleKey",out value)) imports["Controls/ToggleKey"]=value; }
            return imports;
        }
        /// <summary>
        /// Only a value that parses as the boolean false counts as off.
        /// </summary>
        static bool IsOff(IReadOnlyDictionary<string,string> source) { string value; bool enabled; return source.TryGetValue("General/Enabled",out value) && bool.TryParse(value,out enabled) && !enabled; }
    }

    // View identity remains 0 until Unity/Photon has assigned it.
    sealed class NativeNetwork {
        readonly Type viewType;
        readonly PropertyInfo viewId, inRoom, room, playerList;
        readonly PropertyInfo actorNumber;
        readonly MethodInfo rpc, destroy;
        readonly object all, others;

        /// <summary>
        /// Type lookups throw if the Photon assembly is missing. Single throws unless exactly one
        /// RPC(string, RpcTarget, object[]) overload exists. A missing player list leaves
        /// actorNumber null, which the final check also rejects.
        /// </summary>
        internal NativeNetwork() {
            viewType = Type.GetType("Photon.Pun.PhotonView, PhotonUnityNetworking", true);
            Type pn = Type.GetType("Photon.Pun.PhotonNetwork, PhotonUnityNetworking", true);
            viewId = viewType.GetProperty("ViewID");
            inRoom = pn.GetProperty("InRoom", BindingFlags.Public | BindingFlags.Static);
            room = pn.GetProperty("CurrentRoom", BindingFlags.Public | BindingFlags.Static);
            playerList = pn.GetProperty("PlayerList", BindingFlags.Public | BindingFlags.Static);
            actorNumber = playerList?.PropertyType.GetElementType()?.GetProperty("ActorNumber");
            rpc = viewType.GetMethods().Single(m => m.Name=="RPC" && m.GetParameters().Length==3 &&
                m.GetParameters()[0].ParameterType==typeof(string) && m.GetParameters()[1].ParameterType.FullName=="Photon.Pun.RpcTarget" &&
                m.GetParameters()[2].ParameterType==typeof(object[]));
            Type target = rpc.GetParameters()[1].ParameterType;
            // The target enum values are parsed by name because the enum type is only known at run
            // time.
            all = Enum.Parse(target, "All"); others = Enum.Parse(target, "Others");
            destroy = pn.GetMethod("Destroy", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(GameObject) }, null);
            if (viewId==null || inRoom==null || destroy==null || room==null || actorNumber==null) throw new MissingMemberException("Photon RPC/destroy/roster API is unavailable.");
        }

        internal bool InRoom { get { return (bool)inRoom.GetValue(null); } }
        internal object Room { get { return room.GetValue(null); } }
        /// <summary>
        /// Actor numbers are sorted before joining, so players 3, 1, 2 give "1,2,3" whatever the
        /// list order.
        /// </summary>
        internal string Roster(out int count) {
            Array arr = (Array)playerList.GetValue(null); count = arr.Length;
            return string.Join(",", arr.Cast<object>().Select(p=>(int)actorNumber.GetValue(p)).OrderBy(id=>id));
        }
        /// <summary>
        /// A GameObject with no view returns 0, the same as an unassigned id.
        /// </summary>
        internal int ViewId(GameObject target) {
            Component view = target.GetComponent(viewType); if (!view) return 0;
            return (int)viewId.GetValue(view);
        }

        /// <summary>
        /// In multiplayer the target needs a view, a positive id and an active room, or the call
        /// throws. In single player an others-only call does nothing. Otherwise the first component
        /// with exactly one method of that name, taking the arguments plus a trailing
        /// PhotonMessageInfo, is invoked with a default-constructed info.
        /// </summary>
        internal void Rpc(GameObject target, string methodName, bool othersOnly, params object[] arguments) {
            if (!target) throw new ArgumentNullException("target");
            if (SemiFunc.IsMultiplayer()) {
                Component view = target.GetComponent(viewType);
                if (!view || ViewId(target) <= 0 || !InRoom) throw new InvalidOperationException("RPC target is not network-ready: " + methodName);
                rpc.Invoke(view, new object[] { methodName, othersOnly ? others : all, arguments }); return;
            }
            if (othersOnly) return;
            foreach (MonoBehaviour component in target.GetComponents<MonoBehaviour>()) {
                if (!component) continue;
                MethodInfo method = component.GetType().GetMethods(BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)
                    .SingleOrDefault(m=>m.Name==methodName && m.GetParameters().Length==arguments.Length+1 && m.GetParameters().Last().ParameterType.FullName=="Photon.Pun.PhotonMessageInfo");
                if (method == null) continue;
                object[] local = new object[arguments.Length+1]; Array.Copy(arguments, local, arguments.Length); local[arguments.Length]=Activator.CreateInstance(method.GetParameters().Last().ParameterType);
                method.Invoke(component, local); return;
            }
            throw new MissingMethodException("Vanilla single-player RPC method not found: " + methodName);
        }

        /// <summary>
        /// The networked destroy is used only when in a room with an assigned view id; anything
        /// else is destroyed locally.
        /// </summary>
        internal void Destroy(GameObject target) {
            if (!target) return;
            if (InRoom && ViewId(target) > 0) destroy.Invoke(null, new object[] { target });
            else UnityEngine.Object.Destroy(target);
        }
    }
}
