/*
 * Harmony patches that change how qualifying players tumble, jump, take damage and shoot, driven
 * by checks on the shared `Plugin.Current` instance. A player-started tumble is rerouted: the
 * `TumbleSet` transpiler swaps its one `PhotonView.RPC` call for `Send`. `Send` passes observers a
 * copy with the input flag cleared and runs `TumbleSetRPC` locally. Around that local call, a
 * prefix and finalizer open and close a launch visual scope, passing it through Harmony's
 * `__state`. Shots get the same treatment through a transpiler on `ShootRPC`, which reroutes the
 * pellet raycast through `Raycast` with the gun attached so the plugin can exclude the shooter.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
namespace HostVeteranSurvivor
{
[HarmonyPatch(typeof(PlayerTumble),nameof(PlayerTumble.TumbleSetRPC))]
static class VeteranTumbleLocalEffectPatch
{
    sealed class State
    {
        internal Plugin Owner;
        internal PlayerAvatarVisuals Previous;
    }
    /// <summary>
    /// `__state` stays null unless the tumble is starting, was player-driven, and
    /// `TumbleBenefitsFor` accepts the avatar, so the finalizer does nothing for every other call.
    /// </summary>
    static void Prefix(PlayerTumble __instance,bool _isTumbling,bool _playerInput,out State __state)
    {
        __state=null;
        var plugin=Plugin.Current;
        if(plugin&&_isTumbling&&_playerInput&&plugin.TumbleBenefitsFor(__instance.playerAvatar))
            __state=new State {Owner=plugin,Previous=plugin.BeginLaunchVisualScope(__instance.playerAvatar)};
    }
    /// <summary>
    /// The scope is closed even when `TumbleSetRPC` threw, restoring the value
    /// `BeginLaunchVisualScope` returned. Smoke is emitted only on success. Returning `__exception`
    /// rethrows it unchanged.
    /// </summary>
    static Exception Finalizer(PlayerTumble __instance,State __state,Exception __exception)
    {
        if(__state!=null)
        {
            __state.Owner.EndLaunchVisualScope(__state.Previous);
            if(__exception==null)__state.Owner.EmitTumbleBreakSmoke(__instance.playerAvatar,true);
        }
        return __exception;
    }
}
[HarmonyPatch(typeof(PlayerAvatar),nameof(PlayerAvatar.Jump))]
static class VeteranExtraJumpEffectPatch
{
    /// <summary>
    /// Clearing `_powerupEffect` stops the vanilla powerup jump effect for qualifying avatars.
    /// `__state` records that, so the postfix plays the replacement sound and smoke only for those
    /// jumps.
    /// </summary>
    static void Prefix(PlayerAvatar __instance,ref bool _powerupEffect,out bool __state)
    {
        var plugin=Plugin.Current;
        __state=_powerupEffect&&plugin&&plugin.TumbleBenefitsFor(__instance);
        if(__state)_powerupEffect=false;
    }
    static void Postfix(PlayerAvatar __instance,bool __state)
    {
        if(!__state||!Plugin.Current)return;
        Plugin.Current.PlayVeteranExtraJumpSound(__instance);
        Plugin.Current.EmitTumbleBreakSmoke(__instance,false);
    }
}
[HarmonyPatch(typeof(PlayerTumble),nameof(PlayerTumble.TumbleSet))]
static class VeteranTumbleSendPatch
{
    /// <summary>
    /// `Priority.Last` makes this run after other prefixes, so the cap is applied just before the
    /// original `TumbleSet` body.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    static void Prefix(PlayerTumble __instance)
    {
        if(Plugin.Current)Plugin.Current.EnforceVeteranUpgradeCap(__instance.playerAvatar);
    }
    /// <summary>
    /// The replacement is a static call with parameters matching `RPC(string, RpcTarget,
    /// object[])`, so the view already on the stack becomes `Send`'s first argument and the stack
    /// shape is unchanged.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction>instructions)
    {
        var changed=0;
        foreach(var instruction in instructions)
        {
            var method=instruction.operand as MethodInfo;
            if(method!=null&&method.DeclaringType==typeof(PhotonView)&&method.Name==nameof(PhotonView.RPC)&&
                method.GetParameters().Length==3&&method.GetParameters()[1].ParameterType==typeof(RpcTarget))
            {
                instruction.opcode=OpCodes.Call;
                instruction.operand=typeof(VeteranTumbleSendPatch).GetMethod(nameof(Send),BindingFlags.NonPublic|BindingFlags.Static);
                ++changed;
            }
            yield return instruction;
        }
        // This runs only once the whole sequence has been enumerated. Any match count other than
        // one aborts the patch instead of applying it partly.
        if(changed!=1)throw new InvalidOperationException("TumbleSet network call shape changed.");
    }
    /// <summary>
    /// Only a `TumbleSetRPC` sent to `All` with two arguments takes the custom path, and only when
    /// both arguments are true. Example: args {true, true} sends observers {true, false} and runs
    /// `TumbleSetRPC(true, true, info)` locally. Args {false, true} leave `isTumbling` false and
    /// fall through to the normal RPC.
    /// </summary>
    static void Send(PhotonView view,string method,RpcTarget target,object[]args)
    {
        var plugin=Plugin.Current;
        var tumble=view.GetComponent<PlayerTumble>();
        bool isTumbling=false;
        if(plugin&&tumble&&plugin.TumbleBenefitsFor(tumble.playerAvatar)&&method=="TumbleSetRPC"&&
            target==RpcTarget.All&&args.Length==2&&args[0] is bool isTumblingValue)
        {
            isTumbling=isTumblingValue;
        }
        bool playerInput=false;
        // Reading `args[1]` is reached only when `isTumbling` is true, which required `args.Length
        // == 2`.
        if(isTumbling&&args[1] is bool playerInputValue)
            playerInput=playerInputValue;
        if(isTumbling&&playerInput)
        {
            var info=plugin.LocalPhotonInfo(view);
            plugin.SendTumbleObservers(view.gameObject,method,TumbleEffectRules.ForObservers(args));
            tumble.TumbleSetRPC(isTumbling,playerInput,info);
            return;
        }
        // Falls back to the exact overload the transpiler replaced, with the original arguments.
        // Exceptions from it arrive wrapped by reflection's `Invoke`.
        typeof(PhotonView).GetMethod(nameof(PhotonView.RPC),new[]{typeof(string),typeof(RpcTarget),typeof(object[])})
            .Invoke(view,new object[]{method,target,args});
    }
}
[HarmonyPatch(typeof(PlayerAvatarVisuals),nameof(PlayerAvatarVisuals.PowerupJumpEffect))]
static class VeteranPowerupVisualPatch
{
    /// <summary>
    /// Returning false skips the vanilla effect, which happens only when a plugin exists and
    /// `SuppressPowerup` says so.
    /// </summary>
    static bool Prefix(PlayerAvatarVisuals __instance)
    {
        return !Plugin.Current||!Plugin.Current.SuppressPowerup(__instance);
    }
}
[HarmonyPatch(typeof(PlayerController),"Update")]
static class VeteranUpgradeCapPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    static void Prefix(PlayerController __instance)
    {
        // Runs every frame so the cap is enforced continuously, not only when tumbling.
        if(Plugin.Current)Plugin.Current.EnforceVeteranUpgradeCap(__instance.playerAvatarScript);
    }
}
[HarmonyPatch(typeof(PlayerHealth),nameof(PlayerHealth.Hurt),
    new Type[]{typeof(int),typeof(bool),typeof(int),typeof(bool)})]
static class DamagePatch
{
    // This prefix is ordered ahead of that Harmony ID's patches. `Hurt` is skipped only when a
    // plugin exists, the damage is not from healing, and `TryDirectEmergencyDodge` returns true;
    // heal-caused hurts always pass through.
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyBefore("local.dramerex.hostdamagereduction")]
    static bool Prefix(PlayerHealth __instance,int damage,bool hurtByHeal,int enemyIndex)
    {
        return !Plugin.Current||hurtByHeal||!Plugin.Current.TryDirectEmergencyDodge(__instance,damage,enemyIndex);
    }
}

static class TumbleEffectRules
{
    internal const int VeteranUpgradeLevel=1;
    /// <summary>
    /// Copies the tumbling flag and forces the input flag false for remote copies. It requires at
    /// least one element, and `Send` guarantees two.
    /// </summary>
    internal static object[]ForObservers(object[]original){return new object[]{original[0],false};}
}

[HarmonyPatch(typeof(ItemGun),nameof(ItemGun.ShootBulletRPC))]
static class ShotHurtPatch
{
    [HarmonyPostfix]
    static void Postfix(ItemGun __instance,HurtCollider ___hurtCollider)
    {
        if(Plugin.Current)Plugin.Current.ProtectShooter(__instance,___hurtCollider);
    }
}
[HarmonyPatch(typeof(ItemGun),nameof(ItemGun.ShootRPC))]
static class ShotRaycastPatch
{
    [HarmonyTranspiler]
    internal static IEnumerable<CodeInstruction>Transpiler(IEnumerable<CodeInstruction>instructions)
    {
        var original=typeof(Physics).GetMethod(nameof(Physics.Raycast),new[]{typeof(Vector3),
            typeof(Vector3),typeof(RaycastHit).MakeByRefType(),typeof(float),typeof(int)});
        var replacement=typeof(ShotRaycastPatch).GetMethod(nameof(Raycast),
            BindingFlags.NonPublic|BindingFlags.Static);
        if(original==null||replacement==null)throw new MissingMethodException("Pellet raycast API is unavailable.");
        var replacements=0;
        foreach(var instruction in instructions)
        {
            if(instruction.Calls(original))
            {
                // The call is copied, and `ldarg.0` (the `ItemGun` in `ShootRPC`) is pushed before
                // it so the gun becomes `Raycast`'s sixth argument.
                var call=new CodeInstruction(instruction);
                var gun=new CodeInstruction(OpCodes.Ldarg_0);
                // Moving the labels onto the inserted load makes jumps that targeted the call land
                // before the extra argument; otherwise the stack would be short one value.
                gun.MoveLabelsFrom(call);
                yield return gun;
                call.opcode=OpCodes.Call;
                call.operand=replacement;
                yield return call;
                ++replacements;
            }
            else yield return instruction;
        }
        if(replacements!=1)throw new InvalidOperationException("Expected exactly one vanilla pellet raycast; refusing an unverified firing patch.");
    }
    /// <summary>
    /// Owned guns use `RaycastWithoutShooter` with `UseGlobal`, the same trigger setting the
    /// replaced overload uses. Every other gun gets the unchanged vanilla raycast.
    /// </summary>
    internal static bool Raycast(Vector3 origin,Vector3 direction,out RaycastHit hit,float distance,int mask,ItemGun gun)
    {
        var plugin=Plugin.Current;
        return plugin&&plugin.OwnsEmitter(gun)?plugin.RaycastWithoutShooter(origin,direction,
            out hit,distance,mask,QueryTriggerInteraction.UseGlobal):Physics.Raycast(origin,direction,out hit,distance,mask);
    }
}
}
