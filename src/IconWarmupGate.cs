namespace HostVeteranSurvivor {
using Photon.Pun;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
/// <summary>
/// Gate that delays unarmed fire until a full-size shotgun has been parked long enough; Ready is
/// false until Begin has run and its wait has passed.
/// </summary>
public sealed class IconWarmupGate {
 float readyAt;
 public bool Started { get; private set; }
 public void Reset() { Started = false; }
 /// <summary>
 /// Only clears the gate when peers are not ready; it never reports a change, so callers' cleanup
 /// on a true result does not run from here.
 /// </summary>
 public bool Refresh(object stage,object room,string roster,bool peersReady){ if(!peersReady){ Reset(); } return false; }
 public void Begin(float now,float seconds){ Started = true; readyAt = now + seconds; }
 public bool Ready(float now){ return Started && now >= readyAt; }
}
}
