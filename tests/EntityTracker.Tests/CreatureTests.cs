/*
 * Checks each creature's spawn distance, state labels, sounds and catch outcome by driving a
 * scripted flight host with text commands and reading its on-screen rows. Every test first builds
 * a host with `TestHost.Start` and settings overrides, then puts it in flight with `Fly`. It adds
 * creatures with `Spawn` and steps time with `seconds`, `frames` or the `RunUntil` helpers,
 * asserting on `host.Screen` rows and on objects found with `Host.Entity`. `Range` reads the debug
 * radar's distance. `Approach` moves the vessel to a chosen distance from a creature, which lets
 * tests cross a wake-up threshold in a single step.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

public class CreatureTests
{
    // Seeds for PickGroundVariant when given right before the spawn click's frame.
    const int PilotSeed = 1, EngineerSeed = 0, ScientistSeed = 8, TouristSeed = 12;

    /// <summary>
    /// Setup commands run before `flight`, so the vessel, body and time of day are in place when
    /// flight starts; the launcher click and the frame after it open the panel whose buttons and
    /// labels the tests read.
    /// </summary>
    static Host Fly(Host host, params string[] setup)
    {
        host.Run(setup);
        host.Run("flight", "frames 2", "click launcher", "frames 1");
        return host;
    }

    static void Spawn(Host host, string button, int? seed = null)
    {
        host.Run("click " + button);
        // The seed goes in after the click is queued but before the frame that handles it, which
        // is the point the seed constants above are chosen for; without one the variant comes from
        // whatever random state the host has.
        if (seed != null) host.Run("seed " + seed);
        host.Frames(1);
    }

    /// <summary>The debug radar's RANGE readout, in metres.</summary>
    static double Range(Host host)
    {
        // Takes the last matching row, so when more than one radar shows, the last one drawn wins;
        // `Last` throws if no radar is on screen.
        string text = host.Screen.Last(r => r.StartsWith("Label: RANGE ")).Substring("Label: RANGE ".Length);
        // Only the first space-separated token is the number, parsed with the invariant culture so
        // "6.5" reads as six and a half under any locale.
        double value = double.Parse(text.Split(' ')[0], CultureInfo.InvariantCulture);
        // A " km" suffix scales to metres, e.g. "RANGE 6.5 km" gives 6500; any other suffix is
        // taken as metres already.
        return text.EndsWith(" km") ? value * 1000 : value;
    }

    /// <summary>Moves the active vessel along the ground towards the named creature until it is this far off.</summary>
    static void Approach(Host host, string entity, double metresLeft)
    {
        // The world-space gap from vessel to creature is turned into the vessel's local axes, so
        // the `move` command below gets components in the vessel's own frame.
        Vector3 offset = host.Vessel.transform.InverseTransformDirection(Host.Entity(entity).transform.position - (Vector3)host.Vessel.GetWorldPos3D());
        // `flat` drops the local y component; `k` is the share of that gap to cover so
        // `metresLeft` remain, e.g. flat 8000 and metresLeft 6500 give k = 0.1875, a 1500 m move.
        // A `metresLeft` larger than `flat` makes k negative and moves the vessel away.
        double flat = Math.Sqrt(offset.x * offset.x + offset.z * offset.z), k = 1 - metresLeft / flat;
        // The z component goes first and x second, both scaled by `k`; invariant formatting keeps
        // a decimal point that the host's parser can read.
        host.Run(FormattableString.Invariant($"move {offset.z * k} {offset.x * k}"));
    }

    static bool RunUntil(Host host, string record, double maxSeconds)
    {
        // The time limit becomes a frame count; with 0.02 s frames, 20 s is 1000 frames.
        for (int i = 0; i < maxSeconds / host.FrameSeconds; i++)
        {
            host.Frames(1);
            // Matches a whole row exactly and stops at its first appearance; running out of time
            // returns false instead of failing, so callers wrap it in `Assert.True`.
            if (host.Screen.Contains(record)) return true;
        }
        return false;
    }

    /// <summary>Runs until the active vessel is destroyed; returns the last radar range seen while it lived.</summary>
    static double RunUntilCaught(Host host, double maxSeconds)
    {
        // Stays NaN if the vessel is already gone before the first frame.
        double last = double.NaN;
        for (int i = 0; i < maxSeconds / host.FrameSeconds && host.Vessel != null; i++)
        {
            // The range is read before each step, so after the loop `last` holds the distance from
            // the final frame the vessel survived.
            last = Range(host);
            host.Frames(1);
        }
        // Fails the test if time ran out with the vessel still present.
        Assert.True(host.Vessel == null, "the vessel was not caught");
        return last;
    }

    /// <summary>
    /// Counts every playing source with a clip on the creature, one-shots included.
    /// </summary>
    static int Playing(string entity) => Host.Entity(entity).GetComponents<AudioSource>().Count(s => s.isPlaying && s.clip != null);

    /// <summary>
    /// Counts only looping playing sources; tests use this to tell chase or growl loops apart from
    /// one-shot cues.
    /// </summary>
    static int LoopsPlaying(string entity) => Host.Entity(entity).GetComponents<AudioSource>().Count(s => s.isPlaying && s.loop && s.clip != null);

    // A mimic chase survived for survivalEscapeSeconds ends in standing still, a retreat and a despawn.
    [Fact]
    public void SurvivedMimicStandsStillRetreatsAndDespawns()
    {
        // A 2 s survival limit lets an uncaught chase count as escaped quickly.
        Host host = Fly(TestHost.Start("survivalEscapeSeconds = 2"), "vessel Kerbin landed night");
        Spawn(host, "Spawn ground entity 200 m ahead", PilotSeed);
        Assert.True(RunUntil(host, "Label: GROUND: CHASING", 20));
        Assert.True(RunUntil(host, "Label: GROUND: Pilot: STANDING STILL", 3));
        // Range at the moment it stands still is the baseline for the retreat check.
        double stood = Range(host);
        Assert.True(RunUntil(host, "Label: GROUND: Pilot: RETREATING", 4));
        host.Run("seconds 10");
        // After 10 s of retreat the creature must be more than 200 m further off than where it
        // stood.
        Assert.True(Range(host) > stood + 200);
        Assert.True(RunUntil(host, "Label: GROUND: NONE", 25));
        // The escape path never destroys the vessel.
        Assert.NotNull(host.Vessel);
    }

    // A Pilot mimic stalks, aggroes inside 150 m, chases with its sounds and destroys a small vessel.
    [Fact]
    public void GroundMimicStalksAggroesChasesAndDestroysTheVessel()
    {
        Host host = Fly(TestHost.Start(), "vessel Kerbin landed night");
        Spawn(host, "Spawn ground entity 200 m ahead", PilotSeed);
        Assert.Contains("Label: GROUND: Pilot: ROAMING", host.Screen);
        Assert.NotNull(Host.Entity("AnimatedMimic"));
        host.Run("seconds 2");
        Assert.Contains("Label: GROUND: STALKING (WALK)", host.Screen);
        // Two seconds of stalking from 200 m close the gap to 186–190 m.
        Assert.InRange(Range(host), 186, 190);
        // No loops play while stalking; the chase below brings two.
        Assert.Equal(0, LoopsPlaying("AnimatedMimic"));
        Assert.True(RunUntil(host, "Label: GROUND: AGGRO", 10));
        // Aggro fires as the gap crosses about 150 m.
        Assert.InRange(Range(host), 148, 151);
        Assert.True(RunUntil(host, "Label: GROUND: CHASING", 10));
        Assert.Contains("Label: STATE: CHASING", host.Screen);
        Assert.Equal(2, LoopsPlaying("AnimatedMimic"));
        // The catch happens within 2 m of the vessel.
        Assert.InRange(RunUntilCaught(host, 10), 0, 2);
        Assert.Contains("Label: GROUND: SEEKING NEXT TARGET", host.Screen);
    }

    // The other variants: the Engineer is a mimic too, the Scientist follows then flees and despawns, the Tourist wanders.
    [Fact]
    public void GroundVariantsEngineerScientistAndTourist()
    {
        Host host = Fly(TestHost.Start(), "vessel Kerbin landed night");
        Spawn(host, "Spawn ground entity 200 m ahead", EngineerSeed);
        Assert.Contains("Label: GROUND: Engineer: ROAMING", host.Screen);
        Assert.NotNull(Host.Entity("AnimatedMimic"));

        // A second spawn in the same flight, now seeded for the Scientist.
        Spawn(host, "Spawn ground entity 200 m ahead", ScientistSeed);
        Assert.Contains("Label: GROUND: SCIENTIST: WATCHING", host.Screen);
        Assert.NotNull(Host.Entity("StretchedKerbal"));
        host.Run("seconds 5");
        Assert.Contains("Label: GROUND: SCIENTIST: FOLLOWING", host.Screen);
        // After 5 s of watching and following, the Scientist sits about 155 m off.
        Assert.InRange(Range(host), 153, 157);
        Assert.True(RunUntil(host, "Label: GROUND: SCIENTIST: FLEEING", 10));
        host.Run("seconds 2");
        // While fleeing for 2 s it stays within 150–160 m of the vessel before it despawns.
        Assert.InRange(Range(host), 150, 160);
        Assert.True(RunUntil(host, "Label: GROUND: NONE", 3.5));
        Assert.Null(Host.Entity("StretchedKerbal"));

        Spawn(host, "Spawn ground entity 200 m ahead", TouristSeed);
        Assert.Contains("Label: GROUND: TOURIST: WANDERING", host.Screen);
        Vector3 start = Host.Entity("StretchedKerbal").transform.position;
        host.Run("seconds 4");
        Assert.Contains("Label: GROUND: TOURIST: IGNORING YOU", host.Screen);
        // The Tourist moves 9–10.5 m in 4 s, wandering regardless of the vessel.
        Assert.InRange((Host.Entity("StretchedKerbal").transform.position - start).magnitude, 9, 10.5);
        // A further 60 s shows it never catches the vessel.
        host.Run("seconds 60");
        Assert.NotNull(host.Vessel);
        Assert.Contains("Label: GROUND: TOURIST: IGNORING YOU", host.Screen);
    }

    // A natural mimic roll needs night and a biome that is not blocked, then spawns 6-18 km out.
    [Fact]
    public void GroundRollNeedsNightAndAnAllowedBiome()
    {
        // The ground chance is certain and the base chance is off, so each 1 s check tests only
        // the ground roll; the vessel starts in daylight.
        Host host = Fly(TestHost.Start("randomCheckSeconds = 1", "groundEncounterChance = 1", "baseEncounterChance = 0"), "vessel Kerbin landed");
        // One and a half seconds give one check, which fails for lack of night.
        host.Run("seconds 1.5");
        Assert.Contains("Label: GROUND: NIGHT REQUIRED", host.Screen);
        // The seed is set before the check on the blocked Mountains biome.
        host.Run("vessel Kerbin landed night", "body Kerbin biome Mountains", "seed 2", "seconds 1.5");
        Assert.Contains("Label: BIOME (Mountains): BLOCKED", host.Screen);
        Assert.Contains("Label: GROUND: CONDITIONS BLOCKED", host.Screen);
        // Moving to Grasslands lets the next check spawn a mimic, shown by its radar.
        host.Run("body Kerbin biome Grasslands", "seconds 1");
        Assert.Contains("Box: GROUND ENTITY DEBUG RADAR", host.Screen);
        Assert.InRange(Range(host), 6000, 18000);
        // A successful roll starts a 600 s ground cooldown.
        Assert.Contains("Label: GROUND COOLDOWN: 600 s", host.Screen);
    }

    // Classic mode: spotting needs unbroken sight, never beyond the horizon, 3 s at 450 m, immediate inside 100 m.
    [Fact]
    public void ClassicMimicSpottingTimeGrowsWithDistance()
    {
        Host host = Fly(TestHost.Start("classicMimicBehavior = True"), "vessel Kerbin landed night");
        Spawn(host, "Spawn ground entity 200 m ahead", PilotSeed);
        // Moving 10 km away keeps the mimic out of sight, so 30 s pass with it still roaming and
        // dormant.
        host.Run("move -10000 0", "seconds 30");
        Assert.Contains("Label: GROUND: CLASSIC: ROAMING", host.Screen);
        Assert.Contains("Label: STATE: DORMANT", host.Screen);

        // Respawned 200 m ahead, then moved 250 m away, gives a 450 m gap.
        Spawn(host, "Spawn ground entity 200 m ahead", PilotSeed);
        host.Run("move -250 0", "seconds 2.7");
        // At 2.7 s of sight it has not yet spotted the vessel; the next 0.6 s must bring aggro, so
        // spotting at 450 m takes about 3 s.
        Assert.Contains("Label: GROUND: CLASSIC: ROAMING", host.Screen);
        Assert.True(RunUntil(host, "Label: GROUND: AGGRO", 0.6));

        // A fresh host is needed because the mimic above is already aggroed.
        host = Fly(TestHost.Start("classicMimicBehavior = True"), "vessel Kerbin landed night");
        Spawn(host, "Spawn ground entity 200 m ahead", PilotSeed);
        // Moving 120 m toward a mimic 200 m ahead leaves 80 m, inside 100 m, so aggro comes on the
        // next frame.
        host.Run("move 120 0", "frames 1");
        Assert.Contains("Label: GROUND: AGGRO", host.Screen);
    }

    // The Moho/Eve creature lands 6-18 km out, wakes only in line of sight, chases with footsteps and catches within 8 m.
    [Fact]
    public void MohoEveCreatureChasesOnSightAndCatches()
    {
        Host host = Fly(TestHost.Start(), "vessel Moho landed");
        Spawn(host, "Spawn Moho/Eve entity");
        Assert.InRange(Range(host), 6000, 18000);
        // At 6500 m the creature stays dormant with no loops.
        Approach(host, "MohoEve", 6500);
        host.Run("seconds 2");
        Assert.Contains("Label: MOHO/EVE: DORMANT", host.Screen);
        Assert.Equal(0, LoopsPlaying("MohoEve"));
        // At 5500 m it wakes within two frames, so the wake distance lies between these two steps.
        Approach(host, "MohoEve", 5500);
        host.Run("frames 2");
        Assert.Contains("Label: MOHO/EVE: CHASING", host.Screen);
        Assert.Equal(1, LoopsPlaying("MohoEve"));
        Approach(host, "MohoEve", 300);
        // The last range seen before the catch is 3.8–8 m.
        Assert.InRange(RunUntilCaught(host, 15), 3.8, 8);
        Assert.Contains("Label: MOHO/EVE: SEEKING NEXT TARGET", host.Screen);
    }

    // The Laythe land creature roams until the vessel is inside 2.5 km, then chases and catches within 3 m.
    [Fact]
    public void LaytheLandCreatureWakesAtTwoAndAHalfKilometres()
    {
        Host host = Fly(TestHost.Start(), "vessel Laythe landed");
        Spawn(host, "Spawn Laythe land creature");
        Assert.InRange(Range(host), 6000, 18000);
        // At 2600 m, just outside 2.5 km, the creature keeps roaming silently.
        Approach(host, "LaytheLand", 2600);
        host.Run("seconds 1");
        Assert.Contains("Label: LAYTHE LAND: ROAMING NEARBY", host.Screen);
        Assert.Equal(0, LoopsPlaying("LaytheLand"));
        // At 2400 m, just inside, it chases with two loops.
        Approach(host, "LaytheLand", 2400);
        host.Run("frames 2");
        Assert.Contains("Label: LAYTHE LAND: CHASING", host.Screen);
        Assert.Equal(2, LoopsPlaying("LaytheLand"));
        Approach(host, "LaytheLand", 200);
        Assert.InRange(RunUntilCaught(host, 10), 0, 3);
        Assert.Contains("Label: LAYTHE LAND: SEEKING NEXT TARGET", host.Screen);
    }

    // The Eve sea creature appears 0.9-2.2 km ahead on the sea, chases inside 1.5 km, growls louder as it nears, catches within 18 m.
    [Fact]
    public void EveSeaCreatureChasesSplashedVesselAndGrowls()
    {
        // Eve's terrain is set 500 m down so a splashed vessel has sea under it.
        Host host = Fly(TestHost.Start(), "body Eve terrain -500", "vessel Eve splashed");
        Spawn(host, "Spawn Eve sea entity");
        double spawned = Range(host);
        Assert.InRange(spawned, 900, 2200);
        // The move leaves the creature 1600 m off, just outside the 1.5 km chase range.
        host.Run(FormattableString.Invariant($"move {spawned - 1600} 0"), "seconds 2");
        Assert.Contains("Label: EVE OCEAN: DORMANT", host.Screen);
        // The growl loops even while dormant; its volume here is the baseline for the check below.
        Assert.Equal(1, LoopsPlaying("EveSea"));
        float far = Host.Entity("EveSea").GetComponent<AudioSource>().volume;
        // Another 200 m brings it to 1400 m, inside 1.5 km.
        host.Run("move 200 0", "frames 1");
        Assert.Contains("Label: EVE OCEAN: CHASING", host.Screen);
        host.Run("seconds 20");
        Assert.InRange(Range(host), 340, 380);
        // The growl is more than 0.4 louder at about 360 m than it was at 1600 m.
        Assert.True(Host.Entity("EveSea").GetComponent<AudioSource>().volume > far + 0.4f);
        // The catch happens 12.8–18 m from the vessel.
        Assert.InRange(RunUntilCaught(host, 10), 12.8, 18);
        Assert.Contains("Label: EVE OCEAN: NONE", host.Screen);
    }

    // The Bloop chases a deep vessel inside 8 km, plays its burrow cue inside 1 km and catches within 120 m.
    [Fact]
    public void LaytheBloopChasesDeepVesselAndBurrows()
    {
        // Laythe's sea floor is lowered and the vessel sits 150 m deep, past the Bloop's 100 m
        // requirement.
        Host host = Fly(TestHost.Start(), "body Laythe terrain -500", "vessel Laythe splashed alt=-150");
        Spawn(host, "Spawn Laythe Bloop");
        double spawned = Range(host);
        Assert.InRange(spawned, 3000, 10000);
        // The move leaves the Bloop 8100 m off, just outside 8 km, so it stays dormant.
        host.Run(FormattableString.Invariant($"move {spawned - 8100} 0"), "seconds 1");
        Assert.Contains("Label: LAYTHE BLOOP: DORMANT", host.Screen);
        // Another 200 m brings it to 7900 m and it chases.
        host.Run("move 200 0", "frames 1");
        Assert.Contains("Label: LAYTHE BLOOP: CHASING", host.Screen);
        // At 1100 m the burrow cue has not started.
        host.Run(FormattableString.Invariant($"move {Range(host) - 1100} 0"), "frames 2");
        Assert.Equal(0, Playing("Bloop"));
        // At 900 m, inside 1 km, exactly one source is playing.
        host.Run("move 200 0", "frames 1");
        Assert.Equal(1, Playing("Bloop"));
        // A 600 m move brings it to about 300 m before the run to the catch.
        host.Run("move 600 0");
        Assert.InRange(RunUntilCaught(host, 20), 110, 120);
        Assert.Contains("Label: LAYTHE BLOOP: NONE", host.Screen);
    }

    // The Rake rolls in off-sight, chases unseen with its sound, freezes while watched, and catches within 8 m only when unseen.
    [Fact]
    public void RakeChasesUnseenFreezesWhenWatchedAndCatches()
    {
        // Only the Rake can roll, every second, and the camera faces away from where it appears,
        // so it arrives off-sight.
        Host host = Fly(TestHost.Start("rakeEncounterChance = 1", "randomCheckSeconds = 1", "baseEncounterChance = 0"), "vessel Ike landed");
        host.Run("camera away Rake", "seconds 1.5");
        Assert.Contains("Label: RAKE: WATCHING", host.Screen);
        Assert.Contains("Box: RAKE DEBUG RADAR", host.Screen);
        Assert.InRange(Range(host), 6000, 18000);
        // Approaching to 1000 m while unseen starts the chase with one loop.
        Approach(host, "Rake", 1000);
        host.Run("frames 2");
        Assert.Contains("Label: RAKE: CHASING", host.Screen);
        Assert.Contains("Label: STATE: CHASING", host.Screen);
        Assert.Equal(1, LoopsPlaying("Rake"));
        host.Run("camera look Rake", "frames 1");
        // Once looked at, the range must not change at all, so exact equality is used.
        double frozenAt = Range(host);
        host.Run("seconds 3");
        Assert.Contains("Label: RAKE: FROZEN - WATCHING", host.Screen);
        Assert.Equal(frozenAt, Range(host));
        Assert.Equal(0, LoopsPlaying("Rake"));
        // Teleporting the vessel onto the Rake while it is watched does not kill it.
        host.Run("click Debug: teleport to active monster", "frames 2");
        Assert.NotNull(host.Vessel);
        // Looking away for one frame is enough for the catch.
        host.Run("camera away Rake", "frames 1");
        Assert.True(host.Vessel == null);
        Assert.Contains("Label: RAKE: NONE", host.Screen);
    }

    // Watched without a blocker for 20 s the Rake stands still 3 s, retreats 30 s and despawns; a blocked view does not count.
    [Fact]
    public void RakeWatchedTwentySecondsStandsStillRetreatsAndDespawns()
    {
        Host host = Fly(TestHost.Start("rakeEncounterChance = 1", "randomCheckSeconds = 1", "baseEncounterChance = 0"), "vessel Ike landed");
        host.Run("camera away Rake", "seconds 1.5");
        // Approaching to 3000 m starts a chase off-sight before the camera turns.
        Approach(host, "Rake", 3000);
        host.Run("camera look Rake", "frames 2");
        Transform camera = FlightCamera.fetch.mainCamera.transform;
        // A 200 m box collider placed halfway between camera and Rake blocks the view, so the Rake
        // keeps chasing though the camera faces it.
        GameObject rock = new GameObject("Rock");
        rock.AddComponent<BoxCollider>().size = Vector3.one * 200f;
        rock.transform.position = Vector3.Lerp(camera.position, Host.Entity("Rake").transform.position, 0.5f);
        host.Run("frames 2");
        Assert.Contains("Label: RAKE: CHASING", host.Screen);
        // Removing the box starts the unbroken watch that the 20 s count needs.
        UnityEngine.Object.Destroy(rock);
        host.Run("seconds 19.5");
        Assert.Contains("Label: RAKE: FROZEN - WATCHING", host.Screen);
        // Standing still begins within 1 s of the 19.5 s mark, so at about 20 s of watching.
        Assert.True(RunUntil(host, "Label: RAKE: STANDING STILL", 1));
        double stood = Range(host);
        // Retreat begins within 3.1 s, matching the 3 s stand.
        Assert.True(RunUntil(host, "Label: RAKE: RETREATING", 3.1));
        host.Run("seconds 10");
        // Ten seconds of retreat open the gap by 500–640 m.
        Assert.InRange(Range(host) - stood, 500, 640);
        // The remaining 20 s of the 30 s retreat, plus margin, end in a despawn.
        Assert.True(RunUntil(host, "Label: RAKE: NONE", 20.5));
        Assert.Null(Host.Entity("Rake"));
        Assert.NotNull(host.Vessel);
    }

    // A creature goes when the vessel leaves its body.
    [Theory]
    [InlineData("vessel Moho landed", "click Spawn Moho/Eve entity", "MOHO/EVE")]
    [InlineData("vessel Ike landed", "camera away Rake", "RAKE")]
    public void CreatureGoesWhenTheVesselLeavesItsBody(string vessel, string spawn, string creature)
    {
        Host host = Fly(TestHost.Start("rakeEncounterChance = 1", "randomCheckSeconds = 1", "baseEncounterChance = 0"), vessel);
        host.Run(spawn, "seconds 1.5");
        // The creature exists before the vessel moves.
        Assert.DoesNotContain($"Label: {creature}: NONE", host.Screen);
        // Sending the vessel to Kerbin at 100 km leaves the creature's body.
        host.Run("goto Kerbin 100000", "frames 3");
        Assert.Contains($"Label: {creature}: NONE", host.Screen);
    }

    // Land spawns need land: on a body with an ocean and terrain below sea level none is found; without an ocean anywhere is land.
    [Fact]
    public void LandSpawnsNeedTerrainAboveSeaLevel()
    {
        // Every named body has its terrain lowered below sea level; Moho has no ocean, so anywhere
        // there still counts as land.
        Host host = Fly(TestHost.Start(), "body Eve terrain -500", "body Laythe terrain -500", "body Kerbin terrain -500", "body Moho terrain -500", "vessel Eve landed");
        Spawn(host, "Spawn Moho/Eve entity");
        Assert.Contains("Label: MOHO/EVE: NO LAND SPAWN POSITION", host.Screen);
        host.Run("vessel Laythe landed");
        Spawn(host, "Spawn Laythe land creature");
        Assert.Contains("Label: LAYTHE LAND: NO LAND SPAWN POSITION", host.Screen);
        host.Run("vessel Kerbin landed night");
        Spawn(host, "Spawn ground entity");
        Assert.Contains("Label: GROUND: NO VALID SPAWN POSITION", host.Screen);
        host.Run("vessel Moho landed");
        Spawn(host, "Spawn Moho/Eve entity");
        // On Moho the spawn succeeds and the creature is dormant and silent.
        Assert.Contains("Label: MOHO/EVE: DORMANT", host.Screen);
        Assert.Equal(0, LoopsPlaying("MohoEve"));
    }

    // A ground spawn near the space centre is pushed out to 750 m from it.
    [Fact]
    public void GroundSpawnIsPushedOutOfTheSpaceCentre()
    {
        Host host = Fly(TestHost.Start(), "vessel Kerbin landed lat=-0.0972 lon=-74.5577 night");
        Spawn(host, "Spawn ground entity 200 m ahead", PilotSeed);
        // Spawned near the space centre, the mimic ends about 750 m away instead of the usual 200
        // m.
        Assert.InRange(Range(host), 749, 752);
    }

    // Catch limits: a creature kills vessels up to its part limit (mimic 10, Laythe 10, Moho/Eve 17) and vanishes at a larger one.
    [Theory]
    [InlineData("vessel Kerbin landed night", "Spawn ground entity 200 m ahead", 10, "GROUND", "The Mimic strikes a vessel too large to kill and vanishes.")]
    [InlineData("vessel Laythe landed", "Spawn Laythe land creature 200 m ahead", 10, "LAYTHE LAND", "The Laythe creature strikes a vessel too large to kill and vanishes.")]
    [InlineData("vessel Moho landed", "Spawn Moho/Eve entity 200 m ahead", 17, "MOHO/EVE", "The Moho/Eve creature strikes a vessel too large to kill and vanishes.")]
    public void CatchLimitsByPartCount(string vessel, string button, int limit, string status, string message)
    {
        // The active vessel has one part too many to be killed.
        Host host = Fly(TestHost.Start(), $"{vessel} parts={limit + 1}");
        // A second vessel named Small, 150 m off, sits exactly at the limit, so it is killed
        // first.
        host.Run($"other Small 150 0 parts={limit}");
        Spawn(host, button, PilotSeed);
        Assert.True(RunUntil(host, $"Label: {status}: NONE", 30));
        Assert.DoesNotContain(FlightGlobals.Vessels, v => v != null && v.vesselName == "Small");
        // The oversized active vessel keeps every part after the creature vanishes.
        Assert.Equal(limit + 1, host.Vessel.parts.Count);
        Assert.Contains(message, host.Messages);
    }

    // Creatures go when the vessel leaves their ground: Laythe land on splashing or another body, Eve sea above 30 m, Bloop and mimic on another body.
    [Fact]
    public void CreaturesDespawnWhenTheVesselLeaves()
    {
        // Eve's lowered terrain is needed for the Eve splashed step below.
        Host host = Fly(TestHost.Start(), "body Eve terrain -500", "vessel Laythe landed");
        Spawn(host, "Spawn Laythe land creature 200 m ahead");
        // Switching the situation to splashed removes the Laythe land creature.
        host.Run("frames 2", "situation splashed", "frames 1");
        Assert.Contains("Label: LAYTHE LAND: NONE", host.Screen);
        host.Run("situation landed");
        // Both Laythe creatures are spawned again so one move can check they both go.
        Spawn(host, "Spawn Laythe land creature 200 m ahead");
        Spawn(host, "Spawn Laythe Bloop");
        Assert.NotNull(Host.Entity("Bloop"));
        host.Run("vessel Eve splashed", "frames 1");
        Assert.Contains("Label: LAYTHE LAND: NONE", host.Screen);
        Assert.Contains("Label: LAYTHE BLOOP: NONE", host.Screen);
        Spawn(host, "Spawn Eve sea entity");
        // Going to flying 50 m up takes the vessel above the Eve sea creature's 30 m limit.
        host.Run("situation flying", "move 0 0 50", "frames 1");
        Assert.Contains("Label: EVE OCEAN: NONE", host.Screen);
        host.Run("vessel Kerbin landed night");
        Spawn(host, "Spawn ground entity 200 m ahead", PilotSeed);
        // Moving to the Mun removes the Kerbin mimic.
        host.Run("vessel Mun landed", "frames 1");
        Assert.Contains("Label: GROUND: NONE", host.Screen);
    }

    // The Bloop's roll needs 100 m of depth; the debug button skips it, and a shallow vessel is not chased.
    [Fact]
    public void BloopRollNeedsDepthButTheButtonDoesNot()
    {
        // Certain Bloop rolls every second, with the vessel only 50 m deep.
        Host host = Fly(TestHost.Start("randomCheckSeconds = 1", "bloopEncounterChance = 1"), "body Laythe terrain -500", "vessel Laythe splashed alt=-50");
        host.Run("seconds 3");
        // Three seconds of rolls at 50 m produce nothing.
        Assert.Contains("Label: LAYTHE BLOOP: NONE", host.Screen);
        // At 150 m deep the next roll spawns the Bloop 3–10 km away.
        host.Run("vessel Laythe splashed alt=-150", "seconds 1");
        Assert.Contains("Box: LAYTHE BLOOP RADAR", host.Screen);
        Assert.InRange(Range(host), 3000, 10000);
        host.Run("vessel Laythe splashed alt=-50");
        // The button spawns a Bloop even at 50 m, but it waits instead of chasing.
        Spawn(host, "Spawn Laythe Bloop");
        host.Run("frames 2");
        Assert.Contains("Label: LAYTHE BLOOP: WAITING BELOW -100 M", host.Screen);
    }
}
