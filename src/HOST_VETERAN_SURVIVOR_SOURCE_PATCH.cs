/*
 * Shooting geometry, reload pacing, proxy interaction guards and an aim override for network
 * serialization. `ShotGeometry` and `ReloadRules` are pure helpers with no Unity object state. Two
 * prefixes resolve their targets by name at patch time and block grab and equip RPCs on objects
 * `OwnsProxy` claims. A prefix and finalizer pair swaps a grabber's puller position while the
 * stream is writing, then restores it afterwards.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
namespace HostVeteranSurvivor
{
internal static class ShotGeometry
{
    internal static Vector3 MuzzlePosition(Vector3 hand,Vector3 viewForward,float tipOffset)
    {
        return hand+viewForward.normalized*tipOffset;
    }

    /// <summary>
    /// Example: with the muzzle at the origin and forward (0,0,1), a target at (0,0,-5) has a dot
    /// product of -5 and yields forward. A target at (1,0,4) yields (1,0,4) normalized. The negated
    /// comparison also falls back to forward on NaN.
    /// </summary>
    internal static Vector3 FiringDirection(Vector3 muzzle,Vector3 viewForward,Vector3 target)
    {
        var forward=viewForward.normalized;
        var toward=target-muzzle;
        return !Finite(toward)||!(Vector3.Dot(toward,forward)>0.05f)?forward:toward.normalized;
    }

    internal static bool Finite(Vector3 v){return!float.IsNaN(v.x)&&!float.IsNaN(v.y)&&!float.IsNaN(v.z)&&!float.IsInfinity(v.x)&&!float.IsInfinity(v.y)&&!float.IsInfinity(v.z);}
}
internal sealed class ReloadRules
{
    internal const double IntervalSeconds=4.0;
    bool fired;
    double due;

    /// <summary>
    /// Returns 0 for off, 1 for on and 2 for undecided. In toggle mode, a single pending reload
    /// expression while inactive counts as on; any other pending mix gives 2. `ObserveExpression`
    /// resets the timer only on 0, so a 2 keeps it running.
    /// </summary>
    internal static int ExpressionState(bool toggleMode,bool held,bool active,int pendingCount,bool pendingIsReloadExpression)
    {
        if(!toggleMode)return held?1:0;
        if(pendingCount==0)return active?1:0;
        return pendingCount==1&&pendingIsReloadExpression&&!active?1:2;
    }

    internal bool ObserveExpression(int state)
    {
        if(state==0)Reset();
        return state==1;
    }

    internal void Reset(){fired=false;due=0;}
    /// <summary>
    /// The first accepted call fires at once, then at most once per `IntervalSeconds` until
    /// `Reset`. Example: firing at 10 sets due to 14, so 13 returns false and 14 fires.
    /// </summary>
    internal bool Tick(object current,float value,int ammo,double now,int cost=1000)
    {
        if(current==null||float.IsNaN(value)||float.IsInfinity(value)||cost<1||value<cost||ammo>=AmmoRules.Capacity||
            double.IsNaN(now)||double.IsInfinity(now))return false;
        if(fired&&now<due)return false;
        fired=true;
        due=now+IntervalSeconds;
        return true;
    }
}

[HarmonyPatch]
static class ProxyGrabPatch
{
    static MethodBase TargetMethod(){return ProxyInteractionGuard.Target("PhysGrabObject","GrabStartedRPC");}
    [HarmonyPrefix]
    static bool Prefix(Component __instance){return ProxyInteractionGuard.AllowOriginal(__instance,true);}
}
[HarmonyPatch]
static class ProxyEquipPatch
{
    static MethodBase TargetMethod(){return ProxyInteractionGuard.Target("ItemEquippable","RPC_RequestEquip");}
    [HarmonyPrefix]
    static bool Prefix(Component __instance){return ProxyInteractionGuard.AllowOriginal(__instance,false);}
}
static class ProxyInteractionGuard
{
    internal static MethodBase Target(string typeName,string methodName)
    {
        // Passing true makes `GetType` throw when the type is absent, and a missing method throws,
        // so patching fails rather than binding to nothing.
        var type=typeof(ItemGun).Assembly.GetType(typeName,true);
        return AccessTools.DeclaredMethod(type,methodName)??throw new MissingMethodException(typeName,methodName);
    }

    /// <summary>
    /// Returns true to run the original. Owned objects are blocked, and grabs are also cancelled.
    /// </summary>
    internal static bool AllowOriginal(Component instance,bool cancelGrab)
    {
        var owned=false;
        try
        {
            var plugin=Plugin.Current;
            if(!plugin||!instance)return true;
            var target=instance.gameObject;
            owned=plugin.OwnsProxy(target);
            if(!owned)return true;

            if(cancelGrab)plugin.CancelProxyGrab(target);
            return false;
        }
        catch(Exception e)
        {
            // A guard fault must not let an owned proxy through.
            // Leave only truly unrelated objects vanilla.
            Debug.LogWarning("[HostVeteranSurvivor] Temporary proxy interaction guard failed: "+e.Message);
            // `owned` is still false if `OwnsProxy` itself threw, so the original runs. A fault
            // after ownership was confirmed, such as in `CancelProxyGrab`, still blocks.
            return !owned;
        }
    }
}
[HarmonyPatch(typeof(PhysGrabber),nameof(PhysGrabber.OnPhotonSerializeView))]
static class ObserverArmAimPatch
{
    internal struct SavedAim
    {
        internal bool Changed;
        internal Vector3 Position;
    }

    /// <summary>
    /// The stream parameter's type is read from the patched method's signature, so the prefix can
    /// take it as `object` and query `IsWriting` by reflection.
    /// </summary>
    static readonly PropertyInfo IsWriting=AccessTools
        .DeclaredMethod(typeof(PhysGrabber),nameof(PhysGrabber.OnPhotonSerializeView))
        .GetParameters()[0].ParameterType.GetProperty(nameof(PhotonStream.IsWriting));

    [HarmonyPrefix]
    static void Prefix(PhysGrabber __instance,object __0,out SavedAim __state)
    {
        __state=default(SavedAim);
        var plugin=Plugin.Current;
        // Reading streams are left alone. The aim override applies only while writing, and only
        // when `TryObserverAim` supplies a position.
        if(!plugin||!(bool)IsWriting.GetValue(__0)||!plugin.TryObserverAim(__instance,out var aim))return;
        __state.Position=__instance.physGrabPointPullerPosition;
        __state.Changed=true;
        __instance.physGrabPointPullerPosition=aim;
    }

    [HarmonyFinalizer]
    static void Finalizer(PhysGrabber __instance,SavedAim __state)
    {
        // The finalizer restores the saved position even if serialization threw, so the override
        // reaches only the written data. The Unity null check skips destroyed grabbers.
        if(__state.Changed&&__instance)__instance.physGrabPointPullerPosition=__state.Position;
    }
}
}
