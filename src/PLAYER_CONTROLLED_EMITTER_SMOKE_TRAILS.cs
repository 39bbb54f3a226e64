/*
 * Pacing for short smoke trails, plus the component names a smoke proxy may keep.
 */
namespace HostVeteranSurvivor
{
internal sealed class SmokeTrailRules
{
    int phase;
    double nextAt;
    double expiresAt;

    internal bool Active{get{return phase>0&&phase<3;}}
    internal void Begin(double now)
    {
        phase=1;
        nextAt=now+0.05;
        expiresAt=now+0.45;
    }

    internal void Reset(){phase=0;}
    /// <summary>
    /// After `Begin` at t, calls return 1 at t+0.05 and 2 at t+0.10, then the phase reaches 3 and
    /// the trail ends. It also ends after t+0.45 or beyond 8 units. Under 0.15 units of distance,
    /// the phase is used up but nothing is emitted.
    /// </summary>
    internal int Tick(double now,float distanceSquared)
    {
        if(!Active)return -1;

        // Fail closed: never keep a trail active indefinitely.
        if(now>expiresAt||float.IsNaN(distanceSquared)||float.IsInfinity(distanceSquared)||distanceSquared>64f)
        {
            Reset();
            return -1;
        }
        if(now<nextAt)return -1;

        var current=phase++;
        nextAt=now+0.05;
        return distanceSquared<0.0225f?-1:current;
    }

    /// <summary>
    /// Phase 0 bursts 3 puffs, phase 1 bursts 2, and later phases burst 1.
    /// </summary>
    internal static int BurstCount(int phase){return phase==1?2:(phase==0?3:1);} 
    internal static float Spread(int phase){return phase==1?0.035f:(phase==0?0.10f:0f);}
}
internal static class SmokeProxyRules
{
    internal const string ResourcePath="Valuables/03 Medium/Valuable Manor Vase";
    internal static bool Allows(string component)
    {
        switch(component)
        {
            case "PhotonView":
            case "ValuableObject":
            case "PhysGrabObject":
            case "PhysGrabObjectImpactDetector":
            case "PhysGrabObjectSphereCollider":
            case "RoomVolumeCheck":
            case "PhotonTransformView":
            case "PhysGrabObjectCollider":
            case "PhysGrabObjectBoxCollider":
                return true;
            default:return false;
        }
    }
}
}
