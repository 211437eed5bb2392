// Stands in for the game's global state: FlightGlobals, HighLogic, TimeWarp, Planetarium, cameras, map view, paths, space centre.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class FlightGlobals
{
    static Vessel active;
    /// <summary>Host-set; reads as null once the vessel is destroyed.</summary>
    public static Vessel ActiveVessel { get { return active != null ? active : null; } set { active = value; } }
    public static List<Vessel> Vessels = new List<Vessel>();
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static CelestialBody GetBodyByName(string name) => Bodies.Find(b => b != null && b.bodyName == name);
}

public enum GameScenes { LOADING, LOADINGBUFFER, MAINMENU, SETTINGS, CREDITS, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION, PSYSTEM, MISSIONBUILDER }

public class FlightState { public List<ProtoVessel> protoVessels = new List<ProtoVessel>(); }

public class Game
{
    public FlightState flightState = new FlightState();
    public uint launchID = 1;
}

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.FLIGHT;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static Game CurrentGame;
    /// <summary>Only records the request; the host performs the scene change.</summary>
    public static void LoadScene(GameScenes scene) { LoadedScene = scene; Engine.Log.Add("LoadScene: " + scene); }
}

public static class TimeWarp
{
    public static readonly float[] warpRates = { 1f, 5f, 10f, 50f, 100f, 1000f, 10000f, 100000f };
    public static int CurrentRateIndex { get; private set; }
    public static float CurrentRate => warpRates[CurrentRateIndex];
    public static float deltaTime => Time.deltaTime * CurrentRate;
    public static void SetRate(int rateIndex, bool instant, bool postScreenMessage = true)
    {
        Planetarium.Rebase();
        CurrentRateIndex = Mathf.Clamp(rateIndex, 0, warpRates.Length - 1);
    }
}

public class Planetarium
{
    public static Planetarium fetch;
    public CelestialBody Sun;
    static double baseUT, baseTime;
    /// <summary>Game time: Time.time scaled by the warp rate in force since each rate change.</summary>
    public static double GetUniversalTime()
    {
        if (Time.time < baseTime) baseUT = baseTime = 0; // the engine's clock was reset
        return baseUT + (Time.time - baseTime) * TimeWarp.CurrentRate;
    }
    internal static void Rebase() { baseUT = GetUniversalTime(); baseTime = Time.time; }
}

public static class PlanetariumCamera { public static Camera Camera; }

public static class ScaledSpace
{
    public static Vector3 LocalToScaledSpace(Vector3d localSpacePoint) => localSpacePoint / 6000.0;
}

public class FlightCamera
{
    public static FlightCamera fetch;
    public Camera mainCamera;
}

public static class MapView { public static bool MapIsEnabled; }

public static class KSPUtil
{
    /// <summary>Host-set game root, with a trailing separator.</summary>
    public static string ApplicationRootPath = "";
}

public class SpaceCenter
{
    public static SpaceCenter Instance;
    public CelestialBody cb;
    public double Latitude, Longitude;
}

public class GameDatabase
{
    public static GameDatabase Instance = new GameDatabase();
    /// <summary>A new model object when GameData/&lt;url&gt;.mu exists, else null.</summary>
    public GameObject GetModel(string url)
    {
        if (string.IsNullOrEmpty(url) || !File.Exists(Path.Combine(KSPUtil.ApplicationRootPath, "GameData", url + ".mu"))) return null;
        GameObject model = new GameObject(Path.GetFileName(url));
        GameObject mesh = new GameObject("mesh");
        mesh.transform.SetParent(model.transform, false);
        mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Cube" };
        mesh.AddComponent<MeshRenderer>();
        return model;
    }
}
