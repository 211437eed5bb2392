using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

public class EncounterTests
{
    static Host Flight(string vessel, int seed = 1, params string[] settings)
    {
        Host host = TestHost.Start(settings);
        host.Run("seed " + seed, vessel, "flight", "frames 2", "click launcher", "frames 1");
        return host;
    }

    /// <summary>The tracker window's DISTANCE line, in metres.</summary>
    static double Distance(Host host)
    {
        string text = host.Screen.Single(r => r.StartsWith("Label: DISTANCE: ")).Substring("Label: DISTANCE: ".Length);
        double value = double.Parse(text.Split(' ')[0], CultureInfo.CurrentCulture);
        return text.EndsWith(" km") ? value * 1000 : value;
    }

    static double EntityDistance(Host host, string name) => ((Vector3d)Host.Entity(name).transform.position - host.Vessel.GetWorldPos3D()).magnitude;

    /// <summary>The black box's distant and nearby sources.</summary>
    static AudioSource[] BoxSounds() => Host.Entity("SoundSource").GetComponents<AudioSource>().Take(2).ToArray();

    static void RunUntil(Host host, Func<bool> done, int maxFrames)
    {
        for (int i = 0; i < maxFrames && !done(); i++) host.Frames(1);
        Assert.True(done());
    }

    /// <summary>Moves the landed vessel under a point, with the host's move command (twice, to correct for the curvature).</summary>
    static void MoveUnder(Host host, Vector3d target)
    {
        for (int i = 0; i < 2; i++)
        {
            Vector3 local = host.Vessel.transform.InverseTransformDirection((Vector3)(target - host.Vessel.GetWorldPos3D()));
            host.Run(FormattableString.Invariant($"move {local.z} {local.x} 0"));
        }
    }

    // A forced black box closes in from 50 km on the tracker, its sounds grow, and arrival glitches TUFX and loads the main menu.
    [Fact]
    public void BlackBoxApproachesLouderAndArrivalGlitchesIntoMainMenu()
    {
        Host host = Flight("vessel Kerbin landed night");
        host.Run("click Force encounter", "frames 1");
        Assert.Contains("Label: STATUS: APPROACHING", host.Screen);
        Assert.Contains(host.Screen, r => r.StartsWith("Label: BEARING: ") && r.EndsWith("°"));
        double start = Distance(host);
        Assert.InRange(start, 49000, 50000);
        float[] far = BoxSounds().Select(s => s.volume).ToArray();
        host.Run("seconds 40");
        Assert.InRange(Distance(host), 10000, start - 20000);
        Assert.All(BoxSounds(), s => Assert.True(s.isPlaying));
        Assert.True(BoxSounds()[0].volume > far[0] && BoxSounds()[1].volume > far[1]);
        RunUntil(host, () => HighLogic.LoadedScene != GameScenes.FLIGHT, 1500);
        Assert.Equal("EntityTracker-Glitch", TUFX.TexturesUnlimitedFXLoader.CurrentProfile);
        Assert.Equal(GameScenes.MAINMENU, HighLogic.LoadedScene);
        Assert.False(host.Quit);
    }

    // The random roll: base chance x body multipliers, immune bodies never roll, and a cooldown follows an encounter.
    [Fact]
    public void BlackBoxRollFollowsMultipliersImmunityAndCooldown()
    {
        Host host = Flight("vessel Kerbin orbit", 1, "randomCheckSeconds = 1", "baseEncounterChance = 0.5", "highEncounterMultiplier = 2",
            "rareEncounterMultiplier = 0", "highEncounterBodies = Eeloo,Bop", "randomCooldownSeconds = 20");
        host.Run("seconds 5");
        Assert.DoesNotContain("Label: SIGNAL ACTIVE", host.Screen);
        host.Run("vessel Bop orbit", "seconds 5");
        Assert.DoesNotContain("Label: SIGNAL ACTIVE", host.Screen);
        host.Run("vessel Eeloo orbit", "seconds 1.5");
        Assert.Contains("Label: SIGNAL ACTIVE", host.Screen);
        host.Run("load", "frames 1");
        Assert.Contains("Label: BLACK BOX COOLDOWN: 20 s", host.Screen);
        host.Run("seconds 15");
        Assert.Contains("Label: NO ACTIVE SIGNAL", host.Screen);
        Assert.Contains("Label: BLACK BOX COOLDOWN: 5 s", host.Screen);
        host.Run("seconds 6");
        Assert.Contains("Label: SIGNAL ACTIVE", host.Screen);
    }

    // Inside 10 km the survival timer runs: its last ten seconds count down in a big number, then SAFE ends the encounter.
    [Fact]
    public void BlackBoxSurvivalCountdownEndsInSafe()
    {
        Host host = Flight("vessel Kerbin landed night", 1, "survivalEscapeSeconds = 12");
        host.Run("click Force encounter", "frames 1");
        var numbers = new List<string>();
        RunUntil(host, () =>
        {
            numbers.AddRange(host.Screen.Where(r => int.TryParse(r.Replace("Label: ", ""), out _)).Except(numbers));
            return host.Screen.Contains("Label: SAFE");
        }, 1500);
        Assert.Equal(Enumerable.Range(1, 10).Reverse().Select(n => "Label: " + n), numbers);
        Assert.DoesNotContain("Label: STATUS: APPROACHING", host.Screen);
        Assert.Contains("Label: NO ACTIVE SIGNAL", host.Screen);
        Assert.Equal(GameScenes.FLIGHT, HighLogic.LoadedScene);
    }

    // Escape: the encounter ends only once the distance grows by escapeDistanceGainMetres past the closest reached.
    [Fact]
    public void BlackBoxEscapeNeedsDistanceGainPastClosest()
    {
        Host host = Flight("vessel Kerbin landed night");
        host.Run("click Force encounter", "seconds 30");
        Assert.InRange(Distance(host), 15000, 30000);
        string bearing = host.Screen.Single(r => r.StartsWith("Label: BEARING: ")).Substring(16).TrimEnd('°');
        host.Run("turn " + bearing, "move -2000", "frames 1");
        Assert.Contains("Label: STATUS: APPROACHING", host.Screen);
        host.Run("move -2000", "frames 1");
        Assert.DoesNotContain("Label: STATUS: APPROACHING", host.Screen);
        Assert.Contains("Label: BLACK BOX COOLDOWN: 1800 s", host.Screen);
    }

    // Arrival with quitOnArrival quits the game; with the immortality toggle it only ends the encounter.
    [Fact]
    public void BlackBoxArrivalQuitsOnSettingAndEndsUnderImmortality()
    {
        Host quitting = Flight("vessel Kerbin landed night", 1, "quitOnArrival = True", "blackboxSpeedMultiplier = 20");
        quitting.Run("click Force encounter", "seconds 60");
        Assert.True(Engine.QuitRequested);
        Assert.True(quitting.Quit);
        Assert.Equal(GameScenes.FLIGHT, HighLogic.LoadedScene);

        Host immortal = Flight("vessel Kerbin landed night", 1, "blackboxSpeedMultiplier = 20");
        immortal.Run("click Debug: immortality", "frames 1", "click Force encounter", "seconds 60");
        Assert.Equal("EntityTracker-Glitch", TUFX.TexturesUnlimitedFXLoader.CurrentProfile);
        Assert.False(Engine.QuitRequested);
        Assert.Equal(GameScenes.FLIGHT, HighLogic.LoadedScene);
        Assert.NotNull(immortal.Vessel);
        Assert.Contains("Label: NO ACTIVE SIGNAL", immortal.Screen);
    }

    // In orbit the box rides a tether with the vessel; in solar orbit it starts 1000 km out and closes 40 times faster.
    [Fact]
    public void BlackBoxTethersInOrbitAndGoesInterplanetaryInSolarOrbit()
    {
        Host host = Flight("vessel Kerbin orbit");
        host.Run("click Force encounter", "frames 1");
        Vector3d offset = (Vector3d)Host.Entity("SoundSource").transform.position - host.Vessel.GetWorldPos3D();
        Vector3d from = host.Vessel.GetWorldPos3D();
        host.Run("seconds 5");
        Assert.True((host.Vessel.GetWorldPos3D() - from).magnitude > 10000);
        Vector3d now = (Vector3d)Host.Entity("SoundSource").transform.position - host.Vessel.GetWorldPos3D();
        Assert.InRange(Vector3.Angle(offset, now), 0f, 0.5f);
        Assert.InRange(offset.magnitude - now.magnitude, 5000, 8000);

        Host solar = Flight("vessel Sun orbit alt=3000000000");
        solar.Run("click Force encounter", "frames 1");
        double start = Distance(solar);
        Assert.InRange(start, 990000, 1000000);
        solar.Run("seconds 1");
        Assert.InRange(start - Distance(solar), 55000, 60000);
    }

    // The Jool Eye watches about 50 m off with its warning for 10 s, then chases around Bop and a catch destroys the vessel.
    [Fact]
    public void JoolEyeWatchesWarnsThenChasesAroundBopAndDestroysVessel()
    {
        Host host = Flight("vessel Jool orbit alt=500000");
        host.Run("click Spawn Jool Eye", "frames 2");
        Assert.Contains("Label: JOOL EYE: WATCHING", host.Screen);
        Assert.Contains("Texture: EntityTracker_GravityEyeWarning", host.Screen);
        Assert.Contains("Texture: ", host.Screen); // the eye overlay (its image has no name)
        Assert.InRange(EntityDistance(host, "JoolEye"), 38, 62);
        Assert.True(Host.Entity("JoolEye").GetComponent<Renderer>().enabled);
        host.Run("seconds 10");
        Assert.DoesNotContain("Texture: EntityTracker_GravityEyeWarning", host.Screen);
        Assert.Contains("Label: JOOL EYE: WATCHING", host.Screen);
        host.Run("goto Bop 20000", "frames 2");
        Assert.Contains("Label: JOOL EYE: CHASING", host.Screen);
        host.Run("seconds 15");
        Assert.Null(host.Vessel);
        Assert.Contains("Label: JOOL EYE: NONE", host.Screen);
    }

    // The eye spawns on entering Jool's sphere only when the one-in-four roll passes; without its texture the warning is text.
    [Fact]
    public void JoolEyeEntryRollAndTextWarning()
    {
        Host missed = Flight("vessel Laythe orbit", 1);
        missed.Run("goto Jool 500000", "frames 3");
        Assert.Contains("Label: JOOL EYE: NONE", missed.Screen);

        Host host = TestHost.Start("eyeSpeedMultiplier = 1"); // a copy of GameData, to remove the warning image from
        System.IO.File.Delete(System.IO.Path.Combine(host.Root, "GameData", "ZalrenexUnityAssets", "gravityEyeAppearanceWarning.png"));
        host.Run("seed 4", "vessel Laythe orbit", "flight", "frames 2", "click launcher", "frames 1", "goto Jool 500000", "frames 3");
        Assert.Contains("Label: JOOL EYE: WATCHING", host.Screen);
        Assert.Contains("Label: DON'T GO TO BOP", host.Screen);
    }

    // The chase speed grows with chase time; a kerbal on EVA that is caught goes to the main menu.
    [Fact]
    public void JoolEyeChaseSpeedGrowsAndCatchSendsEvaToMainMenu()
    {
        Host host = Flight("vessel Bop orbit alt=20000 eva");
        host.Run("dt 0.02", "click Spawn Jool Eye", "frames 2");
        Assert.Contains("Label: JOOL EYE: CHASING", host.Screen);
        double start = EntityDistance(host, "JoolEye");
        host.Run("seconds 2");
        double early = EntityDistance(host, "JoolEye");
        host.Run("seconds 2");
        double later = EntityDistance(host, "JoolEye");
        Assert.True(early - later > 3 * (start - early));
        host.Run("seconds 4");
        Assert.Equal(GameScenes.MAINMENU, HighLogic.LoadedScene);
    }

    // The Grabber comes from 50 km, grabs within 28 m, drains orbital speed, lets go after 300 m/s and flees for 7 s.
    [Fact]
    public void GrabberGrabsDrainsOrbitalSpeedLetsGoAndFlees()
    {
        Host host = Flight("vessel Jool orbit alt=500000 parts=1");
        host.Run("click Spawn Grabber", "dt 0.02", "frames 1");
        Assert.Contains("Something large is moving through low Jool orbit.", host.Messages);
        Assert.Contains("Label: GRABBER: APPROACHING", host.Screen);
        Assert.InRange(EntityDistance(host, "Grabber"), 49000, 50100);
        RunUntil(host, () => host.Screen.Contains("Label: GRABBER: GRABBING"), 6000);
        double speed = host.Vessel.GetObtVelocity().magnitude;
        host.Run("seconds 1");
        Assert.True(host.Vessel.GetObtVelocity().magnitude < speed - 30);
        RunUntil(host, () => host.Messages.Contains("The Grabber lets go."), 1000);
        Assert.InRange(speed - host.Vessel.GetObtVelocity().magnitude, 290, 320);
        host.Run("frames 1");
        Assert.Contains("Label: GRABBER: RETREATING", host.Screen);
        host.Run("seconds 7");
        Assert.Contains("Label: GRABBER: NONE", host.Screen);
    }

    // Breakout: only 95% throttle with enough thrust, held 0.75 s, makes the Grabber lose its grip.
    [Fact]
    public void GrabberBreakoutNeedsThrottleAndThrustHeld()
    {
        Host host = Flight("vessel Jool orbit alt=500000");
        host.Run("click Spawn Grabber", "dt 0.02", "frames 1");
        RunUntil(host, () => host.Screen.Contains("Label: GRABBER: GRABBING"), 6000);
        host.Run("dt 0.1", "engine 100", "throttle 0.94", "seconds 2");
        host.Run("engine 50", "throttle 1", "seconds 2");
        Assert.Contains("Label: GRABBER: GRABBING — BLEEDING ORBITAL SPEED", host.Screen);
        host.Run("engine 60", "frames 7");
        Assert.Contains("Label: GRABBER: GRABBING — BLEEDING ORBITAL SPEED", host.Screen);
        host.Run("frames 1");
        Assert.Contains("The Grabber loses its grip.", host.Messages);
        Assert.DoesNotContain("The Grabber lets go.", host.Messages);
        Assert.Contains("Label: GRABBER: RETREATING", host.Screen);
    }

    /// <summary>Spawns the Dres anomaly, moves the vessel under it and runs until it has dropped its part.</summary>
    static void OpenDresAnomaly(Host host)
    {
        host.Run("click Spawn Dres anomaly", "frames 2");
        MoveUnder(host, (Vector3d)Host.Entity("DresSomethingAudio").transform.position);
        host.Run("frames 1");
    }

    // The anomaly hovers 24 m up 3-10 km out; a vessel within 30 m opens it, a part drops as an "Unclaimed" vessel, and it fades in 7 s.
    [Fact]
    public void DresAnomalyOpensDropsPartAndFades()
    {
        Host host = Flight("vessel Dres landed");
        host.Run("click Spawn Dres anomaly", "frames 2");
        Assert.Contains("Label: DRES ANOMALY: WATCHING", host.Screen);
        Assert.Contains("Label: STATUS: ANOMALY DETECTED", host.Screen);
        Assert.InRange(Distance(host), 3000, 10000);
        Vector3d hover = (Vector3d)Host.Entity("DresSomethingAudio").transform.position;
        CelestialBody dres = Host.Body("Dres");
        Assert.InRange((hover - dres.position).magnitude - dres.Radius - dres.terrainAltitude, 24, 24.2);
        MoveUnder(host, hover);
        host.Run("frames 1");
        Assert.Contains("Label: DRES ANOMALY: OPENING", host.Screen);
        Assert.True(Host.Entity("DresSomethingAudio").GetComponents<AudioSource>()[0].isPlaying);
        host.Run("seconds 0.5");
        Assert.Contains("Something falls out of it.", host.Messages);
        Assert.Single(FlightGlobals.Vessels, v => v.vesselName.StartsWith("Unclaimed "));
        Assert.Contains("Label: DRES ANOMALY: LEAVING SOMETHING BEHIND", host.Screen);
        host.Run("seconds 7.1");
        Assert.Contains("Label: DRES ANOMALY: NONE", host.Screen);
    }

    // Only the allowed parts (by title or name) drop: never the engine or the kerbal, and each allowed one can.
    [Fact]
    public void DresAnomalyDropsOnlyAllowedParts()
    {
        Host host = Flight("vessel Dres landed");
        for (int i = 0; i < 15; i++) { OpenDresAnomaly(host); host.Run("seconds 8"); }
        var dropped = FlightGlobals.Vessels.Where(v => v != null && v.vesselName.StartsWith("Unclaimed ")).Select(v => v.vesselName).ToList();
        Assert.Equal(15, dropped.Count);
        string[] allowed = { "Mk1 Command Pod", "FL-T400 Fuel Tank", "Experiment Storage Unit", "Engine Nacelle", "Modular Girder Segment XL" };
        Assert.Equal(allowed.Select(t => "Unclaimed " + t).OrderBy(t => t), dropped.Distinct().OrderBy(t => t));
    }
}
