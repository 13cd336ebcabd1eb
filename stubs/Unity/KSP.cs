// Stand-in for the parts of KSP (Assembly-CSharp) that the mod calls, not the game; the host sets the active vessel.
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    /// <summary>
    /// This stub has only Flight; KSP's Startup names other scenes too.
    /// </summary>
    public enum Startup { Flight }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public class Vessel
{
    public string vesselName;
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
}

public static class HighLogic
{
    public static GUISkin Skin = new GUISkin();
}
