// Stands in for the game's add-on attribute (KSPAddon) and its plain Callback delegate.
using System;

public delegate void Callback();

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, EveryScene, Credits, MainMenu, Settings, SpaceCentre, EditorAny, EditorVAB, EditorSPH, Flight, TrackingStation, PSystemSpawn }
    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}
