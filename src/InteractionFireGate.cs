namespace HostVeteranSurvivor {
using System;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

/// <summary>
/// Suppresses unarmed fire for 12 frames or 0.2 seconds after an interaction, whichever window is
/// still open, so the shared key press is not taken twice.
/// </summary>
public sealed class InteractionFireGate {
	/// <summary>
	/// Starting stamps sit far in the past so nothing is blocked before the first observation, and
	/// the frame difference cannot overflow.
	/// </summary>
	const int FrameWindow=12;const float TimeWindow=0.2f;int frame=int.MinValue/4;float time=float.MinValue/4;
	public void Observe(int frame,float time){this.frame=frame;this.time=time;}
	/// <summary>
	/// Negative ages, such as a reset frame counter, fall outside both windows and do not block.
	/// </summary>
	public bool IsBlocked(int frame,float time){long ageFrames=unchecked((long)frame-this.frame);double ageTime=time-this.time;return (ageFrames>=0&&ageFrames<FrameWindow)||(ageTime>=0&&ageTime<TimeWindow);}
	/// <summary>
	/// Matches either the literal prompt or a localized text equal to the raw text once tags and
	/// whitespace are removed; an empty localized text never matches on its own.
	/// </summary>
	public static bool IsInteractionPrompt(string rawText,string localizedText){string cleaned=CleanText(rawText);string local=CleanText(localizedText);return string.Equals(cleaned,"Interact",StringComparison.Ordinal)||cleaned=="Interact"||(!string.IsNullOrEmpty(local)&&string.Equals(local,cleaned,StringComparison.Ordinal));}
	/// <summary>
	/// Drops rich-text tags from '&lt;' through '&gt;' and all whitespace, so "&lt;b&gt;Inter
	/// act&lt;/b&gt;" becomes "Interact"; an unclosed '&lt;' drops the rest of the string.
	/// </summary>
	static string CleanText(string value){if(string.IsNullOrEmpty(value)){return "";}char[] buffer=new char[value.Length];int count=0;for(int index=0;index<value.Length;index++){char current=value[index];if(current=='<'){while(index<value.Length&&value[index]!='>'){index++;}continue;}if(current!='\r'&&current!='\n'&&!char.IsWhiteSpace(current)){buffer[count++]=current;}}return new string(buffer,0,count);}
}
}
