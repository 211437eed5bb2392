// The host program: plays the game's part for the add-on, as the game would, and no more. It sets up
// the planets, the space centre, the cameras and the loaded parts, places vessels, enters flight (creating
// each [KSPAddon] class of the loaded add-ons), runs frames and reads typed commands (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BDArmory.Radar;
using BDArmory.Targeting;
using BDArmory.UI;
using BDArmory.Weapons;
using BDArmory.Weapons.Missiles;
using KSP.UI.Screens;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class Host
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>The add-on assemblies the host loads, as the game loads what is installed in GameData.</summary>
    static readonly string[] AddonAssemblies = { "EntityTracker", "BDArmory", "TUFX" };

    readonly TextWriter output;
    readonly Dictionary<string, Vector3d> absolutePositions = new Dictionary<string, Vector3d>();
    readonly List<Assembly> addons = new List<Assembly>();
    int logShown, messagesShown;
    string cameraMode = "vessel", cameraTarget;
    float thrustKilonewtons;
    readonly List<(ModuleWeapon weapon, string target, float until)> guns = new List<(ModuleWeapon, string, float)>();
    readonly List<(MissileBase missile, string target)> missiles = new List<(MissileBase, string)>();

    public float FrameSeconds = 0.1f;
    public bool Quit;
    public readonly string Root;

    public Host(string root, TextWriter output = null)
    {
        this.output = output ?? TextWriter.Null;
        Root = Path.GetFullPath(root);
        Engine.Reset();
        GameEvents.Reset();
        ScreenMessages.Messages.Clear();
        FlightGlobals.Vessels.Clear();
        FlightGlobals.Bodies.Clear();
        FlightGlobals.ActiveVessel = null;
        PartLoader.LoadedPartsList.Clear();
        BDATargetManager.GPSTargets.Clear();
        BDATargetManager.GPSTargets["Player"] = new List<GPSTargetInfo>();
        MapView.MapIsEnabled = false;
        TimeWarp.SetRate(0, true, false);
        KSPUtil.ApplicationRootPath = Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        HighLogic.LoadedScene = GameScenes.SPACECENTER;
        HighLogic.CurrentGame = new Game();
        ResearchAndDevelopment.Instance = new ResearchAndDevelopment();
        CreateBodies();
        CreateCameras();
        CreateLoadedParts();
        // The game loads every add-on assembly it finds under GameData; this host loads only these
        // three by name and looks for KSPAddon classes in them alone.
        foreach (string name in AddonAssemblies) addons.Add(Assembly.Load(name));
        CreateAddons(KSPAddon.Startup.Instantly);
    }

    /// <summary>The repository root: the first folder up from the program that holds GameData.</summary>
    public static string FindRepositoryRoot()
    {
        for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "GameData"))) return dir.FullName;
        return Directory.GetCurrentDirectory();
    }

    public Vessel Vessel => FlightGlobals.ActiveVessel;
    public List<string> Screen => Engine.GuiRecords;
    public IEnumerable<string> Messages => ScreenMessages.Messages.Select(m => m.message);

    void Say(string text) { output.WriteLine(text); }

    /// <summary>Runs every command of a script (one a line).</summary>
    public void Run(params string[] lines) { foreach (string line in lines) Execute(line); }

    public void Execute(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Substring(words[0].Length).Trim();
        output.WriteLine("> " + line);
        try { Command(words[0].ToLowerInvariant(), words.Skip(1).ToArray(), rest); }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is InvalidOperationException)
        {
            Say("error: " + e.Message);
        }
    }

    void Command(string verb, string[] args, string rest)
    {
        switch (verb)
        {
            case "vessel": PlaceVessel(args); break;
            case "other": AddOtherVessel(args); break;
            case "move": MoveVessel(Num(args, 0), Num(args, 1), Num(args, 2)); break;
            case "turn": Turn(Num(args, 0)); break;
            case "goto": GoTo(Body(args[0]), Num(args, 1)); break;
            case "situation": Vessel.situation = Situation(args[0]); break;
            case "throttle": Vessel.ctrlState.mainThrottle = (float)Num(args, 0); break;
            case "engine": AddEngine((float)Num(args, 0)); break;
            case "body": SetBody(Body(args[0]), args[1], args.Length > 2 ? args[2] : ""); break;
            case "flight": EnterFlight(); break;
            case "leave": LeaveFlight(GameScenes.SPACECENTER); break;
            case "destroy": DestroyAddon(); break;
            // The game passes the loaded save's GAME node with all its contents; here the handlers
            // get an empty node of that name.
            case "load": GameEvents.onGameStateLoad.Fire(new ConfigNode("GAME")); Say("game state loaded"); break;
            case "frames": Frames((int)Num(args, 0, 1)); break;
            case "seconds": Frames(Mathf.CeilToInt((float)Num(args, 0) / FrameSeconds)); break;
            case "dt": FrameSeconds = (float)Num(args, 0); break;
            case "pause": Time.timeScale = 0f; break;
            case "resume": Time.timeScale = 1f; break;
            case "warp": TimeWarp.SetRate((int)Num(args, 0), true, false); break;
            case "seed": UnityEngine.Random.InitState((int)Num(args, 0)); break;
            case "click": if (rest == "launcher") ClickLauncher(); else Engine.Click(rest); break;
            case "key": Engine.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), args[0], true)); break;
            case "typing": GUIUtility.keyboardControl = args[0] == "on" ? 1 : 0; break;
            case "map": MapView.MapIsEnabled = args[0] == "on"; break;
            case "camera": cameraMode = args[0]; cameraTarget = args.Length > 1 ? args[1] : null; break;
            case "science": Science(args[0], args[1]); break;
            case "radar": AddRadar(args.Length > 0 ? (float)Num(args, 0) : 1f); break;
            case "gun": FireGun((float)Num(args, 0), args[1], args.Length > 2 ? (float)Num(args, 2) : 1f); break;
            case "missile": FireMissile(args[0]); break;
            case "print": Print(args.Length > 0 ? args[0] : "screen"); break;
            case "quit": Quit = true; break;
            default: Say("unknown command: " + verb); break;
        }
    }

    static double Num(string[] args, int index, double fallback = 0)
    {
        return index < args.Length ? double.Parse(args[index], Inv) : fallback;
    }

    static string Option(string[] args, string key)
    {
        string found = args.FirstOrDefault(a => a.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
        return found?.Substring(key.Length + 1);
    }

    static double Option(string[] args, string key, double fallback)
    {
        string value = Option(args, key);
        return value != null ? double.Parse(value, Inv) : fallback;
    }

    public static CelestialBody Body(string name)
    {
        return FlightGlobals.Bodies.FirstOrDefault(b => string.Equals(b.bodyName, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("no body named " + name);
    }

    static Vessel.Situations Situation(string word)
    {
        switch (word.ToLowerInvariant())
        {
            case "landed": return Vessel.Situations.LANDED;
            case "splashed": return Vessel.Situations.SPLASHED;
            case "flying": return Vessel.Situations.FLYING;
            case "suborbital": return Vessel.Situations.SUB_ORBITAL;
            case "orbit": return Vessel.Situations.ORBITING;
            case "escaping": return Vessel.Situations.ESCAPING;
            default: throw new ArgumentException("unknown situation " + word);
        }
    }

    // ---- the solar system -------------------------------------------------------------------

    /// <summary>
    /// Each body: name, parent, radius (m), gravitational parameter (m³/s²), distance from its parent (m),
    /// ocean, solid surface, terrain altitude (m), biome.
    /// </summary>
    static readonly (string name, string parent, double radius, double mu, double distance, bool ocean, bool solid, double terrain, string biome)[] SolarSystem =
    {
        ("Sun", null, 261600000, 1.1723328e18, 0, false, false, 0, "Sun"),
        ("Moho", "Sun", 250000, 1.6860938e11, 5263138304, false, true, 200, "Highlands"),
        ("Eve", "Sun", 700000, 8.1717302e12, 9832684544, true, true, 150, "Lowlands"),
        ("Gilly", "Eve", 13000, 8289449.8, 31500000, false, true, 500, "Lowlands"),
        ("Kerbin", "Sun", 600000, 3.5316e12, 13599840256, true, true, 70, "Grasslands"),
        ("Mun", "Kerbin", 200000, 6.5138398e10, 12000000, false, true, 300, "Midlands"),
        ("Minmus", "Kerbin", 60000, 1.7658e9, 47000000, false, true, 100, "Flats"),
        ("Duna", "Sun", 320000, 3.0136321e11, 20726155264, false, true, 400, "Lowlands"),
        ("Ike", "Duna", 130000, 1.8568369e10, 3200000, false, true, 300, "Lowlands"),
        ("Dres", "Sun", 138000, 2.1484489e10, 40839348203, false, true, 200, "Midlands"),
        ("Jool", "Sun", 6000000, 2.82528e14, 68773560320, false, false, 0, "Atmosphere"),
        ("Laythe", "Jool", 500000, 1.962e12, 27184000, true, true, 50, "Shores"),
        ("Vall", "Jool", 300000, 2.074815e11, 43152000, false, true, 400, "Midlands"),
        ("Tylo", "Jool", 600000, 2.82528e12, 68500000, false, true, 500, "Midlands"),
        ("Bop", "Jool", 65000, 2.4868349e9, 128500000, false, true, 300, "Slopes"),
        ("Pol", "Jool", 44000, 7.2170208e8, 179890000, false, true, 300, "Lowlands"),
        ("Eeloo", "Sun", 210000, 7.4410815e10, 90118820000, false, true, 200, "Midlands"),
    };

    void CreateBodies()
    {
        foreach (var spec in SolarSystem)
        {
            GameObject go = new GameObject(spec.name);
            Object.DontDestroyOnLoad(go);
            CelestialBody body = go.AddComponent<CelestialBody>();
            body.bodyName = spec.name;
            body.Radius = spec.radius;
            body.gravParameter = spec.mu;
            body.ocean = spec.ocean;
            body.pqsController = spec.solid ? new PQS() : null;
            body.terrainAltitude = spec.terrain;
            body.BiomeMap = new CBAttributeMapSO { biomeName = spec.biome };
            CelestialBody parent = spec.parent != null ? Body(spec.parent) : null;
            if (parent != null)
            {
                // The orbit holds only the parent and the distance. Bodies stay at their fixed
                // offsets from absolutePositions and never travel along their orbits as the game's
                // bodies do.
                body.orbit = new Orbit { referenceBody = parent, semiMajorAxis = spec.distance };
                // Every body lies on the +X side of its parent, so the sun is towards -X from everywhere.
                absolutePositions[spec.name] = absolutePositions[spec.parent] + new Vector3d(spec.distance, 0, 0);
                body.sphereOfInfluence = spec.distance * Math.Pow(spec.mu / parent.gravParameter, 0.4);
            }
            else absolutePositions[spec.name] = Vector3d.zero;
            FlightGlobals.Bodies.Add(body);
        }
        Planetarium.fetch = new Planetarium { Sun = Body("Sun") };
        CelestialBody kerbin = Body("Kerbin");
        SpaceCenter.Instance = new SpaceCenter { cb = kerbin, Latitude = -0.0972, Longitude = -74.5577 };
        SetOrigin(kerbin);
    }

    /// <summary>Puts the given body at the world origin (the game keeps the world centred near the player).</summary>
    void SetOrigin(CelestialBody centre)
    {
        // The origin moves only when the bodies are made and when a vessel is placed. It does not
        // follow the vessel as it travels, as the game's floating origin does.
        Vector3d origin = absolutePositions[centre.bodyName];
        foreach (CelestialBody body in FlightGlobals.Bodies) body.position = absolutePositions[body.bodyName] - origin;
        foreach (Vessel vessel in FlightGlobals.Vessels.ToList()) if (vessel != null) vessel.relativePosition = vessel.relativePosition;
    }

    void SetBody(CelestialBody body, string what, string value)
    {
        switch (what)
        {
            case "terrain": body.terrainAltitude = double.Parse(value, Inv); break;
            case "biome": body.BiomeMap.biomeName = value; break;
            case "ocean": body.ocean = value == "on"; break;
            default: throw new ArgumentException("body setting is terrain, biome or ocean");
        }
    }

    void CreateCameras()
    {
        GameObject flight = new GameObject("FlightCamera");
        flight.tag = "MainCamera";
        Object.DontDestroyOnLoad(flight);
        FlightCamera.fetch = new FlightCamera { mainCamera = flight.AddComponent<Camera>() };
        // The map camera looks down on the solar system from far above the sun, in scaled space.
        GameObject map = new GameObject("PlanetariumCamera");
        Object.DontDestroyOnLoad(map);
        PlanetariumCamera.Camera = map.AddComponent<Camera>();
        Vector3 sun = ScaledSpace.LocalToScaledSpace(Body("Sun").position);
        map.transform.position = sun + new Vector3(0f, 5e7f, 0f);
        map.transform.LookAt(sun, Vector3.forward);
    }

    /// <summary>The parts the game has loaded that the add-on looks up: the EVA kerbal and a few stock parts.</summary>
    void CreateLoadedParts()
    {
        AvailablePart eva = LoadedPart("kerbalEVA", "Kerbal", 0.09f);
        // The kerbal's body is skinned over four bones, as the glitch rig expects.
        Transform[] bones = new[] { "spine", "head", "upperarm_l", "thigh_r" }.Select(n =>
        {
            GameObject bone = new GameObject(n);
            bone.transform.SetParent(eva.partPrefab.transform, false);
            bone.transform.localPosition = new Vector3(0f, 0.3f, 0f);
            return bone.transform;
        }).ToArray();
        eva.partPrefab.GetComponentInChildren<MeshFilter>(true).gameObject.AddComponent<SkinnedMeshRenderer>().bones = bones;
        eva.partPrefab.gameObject.AddComponent<KerbalEVA>();
        LoadedPart("mk1pod", "Mk1 Command Pod", 0.8f);
        LoadedPart("fuelTankSmall", "FL-T400 Fuel Tank", 2.25f);
        LoadedPart("ScienceBox", "Experiment Storage Unit", 0.2f);
        LoadedPart("nacelleBody", "Engine Nacelle", 0.15f);
        LoadedPart("structuralIBeam3", "Modular Girder Segment XL", 0.75f);
        LoadedPart("liquidEngine2", "LV-T45 Swivel Liquid Fuel Engine", 1.5f);
    }

    static AvailablePart LoadedPart(string name, string title, float mass)
    {
        GameObject prefab = new GameObject(name);
        Object.DontDestroyOnLoad(prefab);
        Part part = prefab.AddComponent<Part>();
        part.partName = name;
        part.mass = mass;
        GameObject mesh = new GameObject("model");
        mesh.transform.SetParent(prefab.transform, false);
        mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        mesh.AddComponent<MeshRenderer>();
        prefab.SetActive(false);
        AvailablePart available = new AvailablePart { name = name, title = title, partPrefab = part };
        part.partInfo = available;
        PartLoader.LoadedPartsList.Add(available);
        return available;
    }

    // ---- vessels ---------------------------------------------------------------------------

    /// <summary>vessel BODY SITUATION [alt=M] [lat=D] [lon=D] [night|day] [parts=N] [crew=N] [eva] [name=TEXT]</summary>
    void PlaceVessel(string[] args)
    {
        CelestialBody body = Body(args[0]);
        Vessel.Situations situation = Situation(args[1]);
        Vessel old = FlightGlobals.ActiveVessel;
        if (old != null) { FlightGlobals.Vessels.Remove(old); Object.Destroy(old.gameObject); Engine.FlushDestroyed(); }
        SetOrigin(body);
        bool eva = args.Contains("eva");
        Vessel vessel = NewVessel(Option(args, "name") ?? (eva ? "Jebediah Kerman" : "Test Craft"), body, eva ? 1 : (int)Option(args, "parts", 3), (int)Option(args, "crew", eva ? 1 : 1), eva);
        // Night puts the vessel on the side of its body turned away from the sun, day on the side facing it.
        Vector3d toSun = (Body("Sun").position - body.position).normalized;
        if (body.bodyName == "Sun") toSun = Vector3d.right;
        Vector3d facing = args.Contains("night") ? -toSun : toSun;
        double lat = Option(args, "lat", 0), lon = Option(args, "lon", Math.Atan2(facing.z, facing.x) * Mathf.Rad2Deg);
        double defaultAltitude = situation == Vessel.Situations.LANDED || situation == Vessel.Situations.PRELAUNCH ? body.terrainAltitude
            : situation == Vessel.Situations.SPLASHED ? -1 : situation == Vessel.Situations.FLYING ? 1000 : 100000;
        double altitude = Option(args, "alt", defaultAltitude);
        vessel.situation = situation;
        vessel.relativePosition = body.GetSurfaceNVector(lat, lon) * (body.Radius + altitude);
        Orient(vessel, 0);
        if (situation == Vessel.Situations.ORBITING || situation == Vessel.Situations.ESCAPING || situation == Vessel.Situations.SUB_ORBITAL)
            vessel.velocity = (Vector3d)vessel.transform.forward * Math.Sqrt(body.gravParameter / vessel.relativePosition.magnitude);
        FlightGlobals.ActiveVessel = vessel;
        Say($"vessel {vessel.vesselName} {situation} at {body.bodyName}, altitude {vessel.altitude:F0} m, {(IsNight(vessel) ? "night" : "day")}");
    }

    static bool IsNight(Vessel vessel)
    {
        Vector3d up = (vessel.GetWorldPos3D() - vessel.mainBody.position).normalized;
        return Vector3d.Dot(up, Planetarium.fetch.Sun.position - vessel.GetWorldPos3D()) < 0;
    }

    Vessel NewVessel(string name, CelestialBody body, int partCount, int crew, bool eva)
    {
        GameObject go = new GameObject(name);
        Vessel vessel = go.AddComponent<Vessel>();
        vessel.vesselName = name;
        vessel.mainBody = body;
        vessel.vesselType = eva ? VesselType.EVA : VesselType.Ship;
        for (int i = 0; i < Math.Max(1, partCount); i++)
        {
            Part part = AddPart(vessel, eva ? "kerbalEVA" : "part " + (i + 1), eva ? 0.09f : 1f);
            if (eva) part.Modules.Add(part.gameObject.AddComponent<KerbalEVA>());
        }
        for (int i = 0; i < crew; i++)
        {
            vessel.parts[0].protoModuleCrew.Add(new ProtoCrewMember(eva ? name : "Kerman " + (i + 1)));
            vessel.parts[0].gameObject.AddComponent<kerbalExpressionSystem>();
        }
        FlightGlobals.Vessels.Add(vessel);
        return vessel;
    }

    /// <summary>Turns the vessel upright on its body's surface: up away from the centre, forward at the heading (0 = north).</summary>
    static void Orient(Vessel vessel, double headingDegrees)
    {
        Vector3 up = (Vector3)vessel.relativePosition.normalized;
        Vector3 north = Flatten(Vector3.up, up);
        if (north.sqrMagnitude < 1e-6f) north = Flatten(Vector3.forward, up);
        Vector3 forward = Quaternion.AngleAxis((float)headingDegrees, up) * north.normalized;
        vessel.transform.rotation = Quaternion.LookRotation(forward, up);
    }

    /// <summary>other NAME AHEAD [RIGHT] [parts=N]: another landed vessel beside the active one.</summary>
    void AddOtherVessel(string[] args)
    {
        Vessel active = Vessel;
        // The arguments are read before the vessel is made; an argument with "=" is no RIGHT.
        int parts = (int)Option(args, "parts", 3);
        double ahead = Num(args, 1), right = args.Length > 2 && !args[2].Contains("=") ? Num(args, 2) : 0;
        Vessel vessel = NewVessel(args[0], active.mainBody, parts, 0, false);
        vessel.situation = Vessel.Situations.LANDED;
        Vector3d world = active.GetWorldPos3D() + (Vector3d)active.transform.forward * ahead + (Vector3d)active.transform.right * right;
        vessel.relativePosition = Surface(active.mainBody, world, active.altitude - active.mainBody.terrainAltitude) - active.mainBody.position;
        Orient(vessel, 0);
        Say($"vessel {vessel.vesselName} landed {(vessel.GetWorldPos3D() - active.GetWorldPos3D()).magnitude:F0} m away");
    }

    static Vector3d Surface(CelestialBody body, Vector3d world, double height)
    {
        double lat = body.GetLatitude(world), lon = body.GetLongitude(world);
        return body.GetWorldSurfacePosition(lat, lon, body.terrainAltitude + height);
    }

    /// <summary>Moves the active vessel by metres ahead, right and up; on the ground it stays on the ground.</summary>
    void MoveVessel(double ahead, double right, double up)
    {
        Vessel vessel = Vessel;
        Vector3d world = vessel.GetWorldPos3D() + (Vector3d)vessel.transform.forward * ahead + (Vector3d)vessel.transform.right * right;
        double height = vessel.altitude - (vessel.Splashed ? 0 : vessel.mainBody.terrainAltitude) + up;
        if (vessel.Splashed) world = vessel.mainBody.GetWorldSurfacePosition(vessel.mainBody.GetLatitude(world), vessel.mainBody.GetLongitude(world), vessel.altitude + up);
        else world = Surface(vessel.mainBody, world, height);
        vessel.SetPosition(world);
        Orient(vessel, Heading(vessel));
    }

    static double Heading(Vessel vessel)
    {
        Vector3 up = vessel.transform.up;
        Vector3 north = Flatten(Vector3.up, up);
        if (north.sqrMagnitude < 1e-6f) north = Flatten(Vector3.forward, up);
        return Vector3.SignedAngle(north, vessel.transform.forward, up);
    }

    static Vector3 Flatten(Vector3 vector, Vector3 normal) { return vector - normal * Vector3.Dot(vector, normal); }

    void Turn(double degrees) { Orient(Vessel, Heading(Vessel) + degrees); }

    /// <summary>Moves the active vessel to ALT above the named body, keeping its main body: the vessel changes sphere of influence by itself.</summary>
    void GoTo(CelestialBody body, double altitude)
    {
        Vessel vessel = Vessel;
        Vector3d direction = (vessel.GetWorldPos3D() - body.position).normalized;
        if (direction.sqrMagnitude < 0.5) direction = Vector3d.right;
        vessel.SetPosition(body.position + direction * (body.Radius + altitude));
        // It arrives on a circular orbit around that body, as a craft that entered its sphere would.
        Vector3d along = Vector3d.Cross(direction, Vector3d.up);
        if (along.sqrMagnitude < 0.01) along = Vector3d.Cross(direction, Vector3d.forward);
        vessel.velocity = along.normalized * Math.Sqrt(body.gravParameter / (body.Radius + altitude));
        vessel.situation = Vessel.Situations.ORBITING;
        Say($"vessel moved to {altitude:F0} m above {body.bodyName}");
    }

    void AddEngine(float kilonewtons)
    {
        thrustKilonewtons = kilonewtons;
        Part part = Vessel.parts[0];
        ModuleEngines engine = part.FindModuleImplementing<ModuleEngines>();
        if (engine == null) part.Modules.Add(engine = part.gameObject.AddComponent<ModuleEngines>());
        engine.EngineIgnited = true;
        engine.isOperational = true;
    }

    // ---- the flight scene ------------------------------------------------------------------

    void EnterFlight()
    {
        // Flight from flight reloads the scene: the old scene goes as on leaving, but the vessels are loaded again.
        if (HighLogic.LoadedSceneIsFlight) CloseScene(true);
        HighLogic.LoadedScene = GameScenes.FLIGHT;
        ApplicationLauncher.Instance = new ApplicationLauncher();
        ApplicationLauncher.Ready = true;
        GameEvents.onGUIApplicationLauncherReady.Fire();
        // The game's own music player, which the add-on's horror music mutes while it plays.
        AudioSource music = new GameObject("MusicLogic").AddComponent<AudioSource>();
        music.clip = AudioClip.Create("music", 44100 * 60, 1, 44100, false);
        music.loop = true;
        music.volume = 0.5f;
        music.Play();
        CreateAddons(KSPAddon.Startup.Flight);
        Say("entered flight");
    }

    /// <summary>Creates each add-on class marked for this startup on its own GameObject, as the game does.</summary>
    void CreateAddons(KSPAddon.Startup startup)
    {
        foreach (Assembly assembly in addons)
            foreach (Type type in assembly.GetTypes())
            {
                KSPAddon attribute = type.GetCustomAttribute<KSPAddon>();
                if (attribute == null || attribute.startup != startup) continue;
                GameObject go = new GameObject(type.Name);
                // The game creates an add-on marked once only the first time its startup comes
                // round. Here it is created again on every matching startup and is only kept
                // across scene changes.
                if (attribute.once) Object.DontDestroyOnLoad(go);
                go.AddComponent(type);
            }
    }

    /// <summary>A scene change away from flight: the launcher goes, and every object of the flight scene with it.</summary>
    void LeaveFlight(GameScenes scene)
    {
        HighLogic.LoadedScene = scene;
        CloseScene(false);
        FlightGlobals.Vessels.Clear();
        FlightGlobals.ActiveVessel = null;
        MapView.MapIsEnabled = false;
        Say("scene: " + scene);
    }

    void CloseScene(bool keepVessels)
    {
        if (ApplicationLauncher.Instance != null)
        {
            GameEvents.onGUIApplicationLauncherDestroyed.Fire();
            ApplicationLauncher.Ready = false;
            ApplicationLauncher.Instance = null;
        }
        Engine.DestroySceneObjects(g => keepVessels && g.GetComponent<Vessel>() != null);
        Engine.FlushDestroyed();
    }

    void DestroyAddon()
    {
        foreach (Component addon in Addons().ToList()) Object.Destroy(addon.gameObject);
        Engine.FlushDestroyed();
        Say("add-on destroyed");
    }

    IEnumerable<Component> Addons()
    {
        Type tracker = addons[0].GetType("EntityTracker");
        return Object.FindObjectsOfType(tracker).OfType<Component>();
    }

    void ClickLauncher()
    {
        // Only the first launcher button can be clicked here, while the game lets the player click
        // any of them.
        ApplicationLauncherButton button = ApplicationLauncher.Instance?.Buttons.FirstOrDefault();
        if (button == null) { Say("no launcher button"); return; }
        button.Click();
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count && !Quit; i++)
        {
            BeforeFrame();
            // Every frame lasts exactly FrameSeconds, whereas the game's frames take whatever time
            // rendering needs.
            Engine.RunFrame(FrameSeconds);
            if (Engine.UnusedClicks.Count > 0) Say("no control took the click: " + string.Join(", ", Engine.UnusedClicks));
            if (Engine.QuitRequested) { Quit = true; Say("application quit"); }
            if (HighLogic.LoadedScene != GameScenes.FLIGHT && ApplicationLauncher.Instance != null) LeaveFlight(HighLogic.LoadedScene);
        }
        ShowNew();
    }

    /// <summary>What the game does each frame before the scripts run: cameras, engines, weapons and missiles.</summary>
    void BeforeFrame()
    {
        Vessel vessel = Vessel;
        if (vessel != null)
        {
            ModuleEngines engine = vessel.parts.Count > 0 ? vessel.parts[0].FindModuleImplementing<ModuleEngines>() : null;
            // Thrust follows kilonewtons times throttle at once, with none of the fuel, spool-up
            // or atmosphere effects that the game's engine module applies. For example, engine 200
            // at throttle 0.5 gives 100.
            if (engine != null) engine.finalThrust = thrustKilonewtons * vessel.ctrlState.mainThrottle;
            PointCamera(vessel);
        }
        foreach (var gun in guns.ToList())
        {
            GameObject target = Entity(gun.target);
            bool firing = gun.weapon != null && target != null && Time.realtimeSinceStartup < gun.until;
            // The gun only reports that it is firing and where it aims. Unlike in BDArmory, no
            // bullets are made, so only scripts that watch recentlyFiring and finalAimTarget see
            // the shot.
            if (gun.weapon != null) { gun.weapon.recentlyFiring = firing; if (firing) gun.weapon.finalAimTarget = target.transform.position; }
            if (!firing) guns.Remove(gun);
        }
        foreach (var shot in missiles.ToList())
        {
            GameObject target = Entity(shot.target);
            if (shot.missile == null || target == null) { missiles.Remove(shot); continue; }
            Transform missile = shot.missile.transform;
            Vector3 toTarget = target.transform.position - missile.position;
            // The missile flies straight at 600 m/s with no guidance, fuel or warhead, unlike a
            // BDArmory missile. With 0.1 s frames it closes 60 m a frame and snaps onto the target
            // once it is within that distance.
            float step = 600f * FrameSeconds;
            missile.position = toTarget.magnitude <= step ? target.transform.position : missile.position + toTarget.normalized * step;
        }
    }

    /// <summary>camera vessel (default: behind and above the vessel), camera look NAME, camera away NAME.</summary>
    void PointCamera(Vessel vessel)
    {
        Transform camera = FlightCamera.fetch.mainCamera.transform;
        Vector3 position = vessel.transform.position, up = vessel.transform.up;
        GameObject target = cameraTarget != null ? Entity(cameraTarget) : null;
        if (cameraMode == "vessel" || target == null)
        {
            camera.position = position - vessel.transform.forward * 20f + up * 8f;
            camera.LookAt(position, up);
            return;
        }
        camera.position = position + up * 2f;
        Vector3 toTarget = target.transform.position - camera.position;
        camera.LookAt(cameraMode == "away" ? camera.position - toTarget : target.transform.position, up);
    }

    /// <summary>A live add-on object by a fragment of its name (e.g. "Rake", "Mimic", "Bloop").</summary>
    public static GameObject Entity(string fragment)
    {
        return Object.FindObjectsOfType<Transform>().Select(t => t.gameObject)
            .FirstOrDefault(g => g.name.StartsWith("EntityTracker_") && g.name.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    // ---- science and BDArmory ----------------------------------------------------------------

    void Science(string how, string subject)
    {
        // The game passes the earned amount and the sending vessel; here the amount is always 5
        // and the ProtoVessel is null. The deployed-experiment branch sends data with only a
        // subject, the title Report and amount 0, and R&D science changes only if a handler adds
        // it.
        if (how == "received") GameEvents.OnScienceRecieved.Fire(5f, new ScienceSubject { id = subject }, null, true);
        else GameEvents.OnExperimentDeployed.Fire(new ScienceData { subjectID = subject, title = "Report" });
        Say($"science {how}: {subject}; R&D science {ResearchAndDevelopment.Instance.Science:F0}");
        ShowNew();
    }

    /// <summary>Gives the active vessel a radar part with this ground clutter factor and its radar data.</summary>
    void AddRadar(float clutterFactor)
    {
        Vessel vessel = Vessel;
        Part part = AddPart(vessel, "radar", 0.1f);
        ModuleRadar radar = part.gameObject.AddComponent<ModuleRadar>();
        radar.radarGroundClutterFactor = clutterFactor;
        part.Modules.Add(radar);
        VesselRadarData data = vessel.gameObject.GetComponent<VesselRadarData>() ?? vessel.gameObject.AddComponent<VesselRadarData>();
        data.myVessel = vessel;
        data.availableRadars.Add(radar);
    }

    /// <summary>A new part on its own GameObject under the vessel, in the vessel's part list.</summary>
    static Part AddPart(Vessel vessel, string name, float mass)
    {
        GameObject partObject = new GameObject(name);
        partObject.transform.SetParent(vessel.transform, false);
        Part part = partObject.AddComponent<Part>();
        part.partName = name;
        part.vessel = vessel;
        part.mass = mass;
        vessel.parts.Add(part);
        return part;
    }

    /// <summary>gun CALIBER NAME [SECONDS]: a gun on the vessel fires at the named creature.</summary>
    void FireGun(float caliber, string target, float seconds)
    {
        ModuleWeapon weapon = Vessel.parts.Select(p => p.FindModuleImplementing<ModuleWeapon>()).FirstOrDefault(w => w != null && w.caliber == caliber);
        if (weapon == null)
        {
            Part part = AddPart(Vessel, "gun " + caliber.ToString(Inv), 0.1f);
            part.Modules.Add(weapon = part.gameObject.AddComponent<ModuleWeapon>());
            weapon.caliber = caliber;
            weapon.fireTransforms = new[] { part.transform };
        }
        guns.Add((weapon, target, Time.realtimeSinceStartup + seconds));
    }

    /// <summary>missile NAME: a missile leaves the vessel and flies to the named creature at 600 m/s.</summary>
    void FireMissile(string target)
    {
        Part part = AddPart(Vessel, "missile", 0.1f);
        MissileBase missile = part.gameObject.AddComponent<MissileBase>();
        part.Modules.Add(missile);
        part.transform.SetParent(null, true);
        // A fired part here just leaves the parts list and hangs free in the scene, whereas the
        // game would make it a vessel of its own.
        Vessel.parts.Remove(part);
        missile.HasFired = true;
        missiles.Add((missile, target));
    }

    // ---- printing ----------------------------------------------------------------------------

    void ShowNew()
    {
        for (; logShown < Engine.Log.Count; logShown++) Say("log: " + Engine.Log[logShown]);
        for (; messagesShown < ScreenMessages.Messages.Count; messagesShown++) Say("message: " + ScreenMessages.Messages[messagesShown].message);
    }

    void Print(string what)
    {
        switch (what)
        {
            case "screen": foreach (string record in Engine.GuiRecords) Say(record); break;
            case "messages": foreach (string message in Messages) Say(message); break;
            case "science": Say($"R&D science {ResearchAndDevelopment.Instance.Science:F0}"); break;
            case "vessels":
                foreach (Vessel v in FlightGlobals.Vessels.Where(v => v != null))
                    Say($"{v.vesselName}{(v == Vessel ? " (active)" : "")}: {v.situation} at {v.mainBody.bodyName}, altitude {v.altitude:F0} m, {v.parts.Count} parts");
                if (Vessel == null) Say("no active vessel");
                break;
            case "entities":
                foreach (GameObject g in Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => (g.name.StartsWith("EntityTracker_") || g.name.EndsWith("DebugGroundBeacon")) && g.transform.parent == null))
                    Say($"{g.name}: {(Vessel != null ? (g.transform.position - Vessel.transform.position).magnitude.ToString("F0", Inv) + " m away" : "")}{(g.GetComponent<Renderer>() is Renderer r && !r.enabled ? " (hidden)" : "")}");
                break;
            case "crew":
                foreach (Vessel v in FlightGlobals.Vessels.Where(v => v != null && (v == Vessel || v.isEVA)))
                    foreach (Part part in v.parts)
                    {
                        kerbalExpressionSystem[] faces = part.GetComponentsInChildren<kerbalExpressionSystem>(true);
                        KerbalEVA eva = part.FindModuleImplementing<KerbalEVA>();
                        for (int i = 0; i < part.protoModuleCrew.Count; i++)
                            Say($"{part.protoModuleCrew[i].name}: courage {part.protoModuleCrew[i].courage:F2}"
                                + (i < faces.Length ? $", panic {faces[i].panicLevel:F2}, fear {faces[i].fearFactor:F2}" : "")
                                + (eva != null ? $", run {eva.runSpeed:F2}, bound {eva.boundSpeed:F2}" : ""));
                    }
                break;
            case "fog": Say("fog " + (RenderSettings.fog ? "on" : "off")); break;
            case "gps":
                foreach (var team in BDATargetManager.GPSTargets)
                    foreach (GPSTargetInfo target in team.Value) Say($"{team.Key}: {target.name} at {target.gpsCoordinates}");
                break;
            case "radar":
                foreach (VesselRadarData data in Object.FindObjectsOfType<VesselRadarData>())
                    foreach (TargetSignatureData contact in data.contacts) Say($"contact at {contact.position}, signature {contact.signalStrength:F0}");
                break;
            case "tufx": Say("TUFX profile: " + (TUFX.TexturesUnlimitedFXLoader.CurrentProfile ?? "none")); break;
            case "sounds":
                foreach (AudioSource source in Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying))
                    Say($"{source.gameObject.name}: {(source.clip != null ? source.clip.name : "no clip")} volume {source.volume:F2}");
                break;
            case "log": foreach (string line in Engine.Log) Say(line); break;
            default: Say("print screen|messages|science|vessels|entities|crew|fog|gps|radar|tufx|sounds|log"); break;
        }
    }
}
