/*
 * Checks the add-on's life in flight: loading assets and staying a single instance across
 * re-entry, offering the right panel buttons, showing map contacts, paying science bonuses,
 * scaring crew and speeding EVA, timing ambience and music rolls, and cleaning up on destroy, load
 * and leaving flight. It also covers the P key and the parsing of settings values. Each test
 * starts a fresh host, mostly with random encounters off so only the commands it runs change the
 * state it reads. State is checked through screen rows, the engine log, scene objects, game event
 * handler counts, crew and EVA fields and the GPS target lists. `HandlerCounts` supplies the five
 * event subscriber counts used to spot duplicate or leftover registrations.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class FlightTests
{
    /// <summary>
    /// Subscriber counts of the five game events the add-on hooks; they should be one each while it
    /// runs and zero after it is destroyed, so a repeated registration shows up as two.
    /// </summary>
    static IEnumerable<int> HandlerCounts() => new[]
    {
        GameEvents.onGUIApplicationLauncherReady.Count, GameEvents.onGUIApplicationLauncherDestroyed.Count,
        GameEvents.onGameStateLoad.Count, GameEvents.OnScienceRecieved.Count, GameEvents.OnExperimentDeployed.Count,
    };

    /// <summary>
    /// Searches the whole scene by object name, so sources on any object with that name count.
    /// </summary>
    static AudioSource[] Playing(string objectName) =>
        Object.FindObjectsOfType<AudioSource>().Where(s => s.gameObject.name == objectName && s.isPlaying).ToArray();

    /// <summary>
    /// Flattens every GPS target list and looks for names with the "KK " prefix that the creatures'
    /// targets carry.
    /// </summary>
    static bool HasKKTargets() => BDArmory.UI.BDATargetManager.GPSTargets.Values.SelectMany(t => t).Any(t => t.name.StartsWith("KK "));

    /// <summary>
    /// The EVA module of the vessel's first part, where the run and bound speeds live.
    /// </summary>
    static KerbalEVA Eva(Host host) => host.Vessel.parts[0].FindModuleImplementing<KerbalEVA>();

    // Entering flight loads every asset, adds one button and one set of handlers, and a re-entry keeps a single instance.
    [Fact]
    public void StartInFlightLoadsEveryAssetAndStaysSingleAcrossReentry()
    {
        Host host = TestHost.Start();
        host.Run("vessel Kerbin landed day", "flight", "frames 2");
        // Exactly 30 asset loads are logged and no missing file.
        Assert.Equal(30, Engine.Log.Count(l => l.StartsWith("Loaded file: ")));
        Assert.DoesNotContain(Engine.Log, l => l.StartsWith("Missing file: "));
        // Six shared sound sources exist after entering flight.
        Assert.Equal(6, Object.FindObjectsOfType<AudioSource>().Count(s => s.gameObject.name == "EntityTracker_SoundSource"));

        // Leaving and re-entering flight must not add a second add-on, button, handler set or
        // sound-source set.
        host.Run("leave", "vessel Kerbin landed day", "flight", "frames 2", "click launcher", "frames 1");
        Assert.Single(Object.FindObjectsOfType<EntityTracker>());
        Assert.Single(ApplicationLauncher.Instance.Buttons);
        Assert.All(HandlerCounts(), count => Assert.Equal(1, count));
        Assert.Equal(6, Object.FindObjectsOfType<AudioSource>().Count(s => s.gameObject.name == "EntityTracker_SoundSource"));
        // Exactly one "NO ACTIVE SIGNAL" row shows that only one panel is drawn.
        Assert.Single(host.Screen, "Label: NO ACTIVE SIGNAL");
    }

    // The panel offers each body's spawn buttons only where they fit, and the credit buttons open their addresses.
    [Fact]
    public void PanelOffersSpawnButtonsByBodyAndSituationAndCreditsOpenTheirPages()
    {
        // Random encounters are off so no roll changes the panel between cases.
        Host host = TestHost.Start("randomEncounters = False");
        host.Run("vessel Kerbin landed day", "flight", "frames 2", "click launcher", "frames 1");
        var cases = new (string vessel, string[] shown, string[] hidden)[]
        {
            ("vessel Eve landed", new[] { "Spawn Moho/Eve entity" }, new[] { "Spawn Eve sea entity", "Spawn ground entity" }),
            ("vessel Moho landed", new[] { "Spawn Moho/Eve entity 200 m ahead" }, new[] { "Spawn Eve sea entity" }),
            ("vessel Eve splashed", new[] { "Spawn Eve sea entity", "Spawn Eve sea entity 200 m ahead" }, new[] { "Spawn Moho/Eve entity" }),
            ("vessel Laythe landed", new[] { "Spawn Laythe Bloop", "Spawn Laythe land creature" }, new[] { "Spawn Eve sea entity" }),
            ("vessel Laythe splashed", new[] { "Spawn Laythe Bloop 200 m ahead" }, new[] { "Spawn Laythe land creature" }),
            ("vessel Jool orbit alt=500000", new[] { "Spawn Jool Eye", "Spawn Grabber" }, new[] { "Spawn Dres anomaly" }),
            ("vessel Jool orbit alt=2000000", new[] { "Spawn Jool Eye 200 m ahead" }, new[] { "Spawn Grabber" }),
            ("vessel Bop landed", new[] { "Spawn Jool Eye" }, new[] { "Spawn Grabber", "Spawn Moho/Eve entity" }),
            ("vessel Dres landed", new[] { "Spawn Dres anomaly" }, new[] { "Spawn Jool Eye", "Spawn ground entity" }),
        };
        foreach (var c in cases)
        {
            // One frame after each vessel change redraws the panel.
            host.Run(c.vessel, "frames 1");
            // Every shown button must be present and every hidden one absent for that body and
            // situation.
            Assert.All(c.shown, b => Assert.Contains("Button: " + b, host.Screen));
            Assert.All(c.hidden, b => Assert.DoesNotContain("Button: " + b, host.Screen));
        }
        host.Run("click Sea monster model credit: sea_model_artist", "frames 1", "click Bloop model credit: bloop_model_artist", "frames 1",
            "click Laythe land creature model credit: Land Model Studio", "frames 1");
        // Each credit button logs one `OpenURL`, in click order.
        Assert.Equal(new[] { "OpenURL: https://sketchfab.com/sea_model_artist", "OpenURL: https://sketchfab.com/bloop_model_artist", "OpenURL: https://sketchfab.com/land_model_studio" },
            Engine.Log.Where(l => l.StartsWith("OpenURL: ")));
    }

    // With map view open, four "?" contacts show, each for 30 s of every 210 s; none with the map closed.
    [Fact]
    public void MapViewShowsFourUnknownContactsThirtySecondsInEvery210()
    {
        Host host = TestHost.Start("randomEncounters = False");
        // With `dt 1` each frame advances one second; contacts stay hidden with the map closed.
        host.Run("vessel Kerbin landed day", "flight", "frames 2", "dt 1", "frames 5");
        Assert.DoesNotContain("Label: ?", host.Screen);
        host.Run("map on");
        var perSecond = new List<int>();
        // Counts "?" rows once per simulated second over one full 210 s cycle.
        for (int i = 0; i < 210; i++) { host.Frames(1); perSecond.Add(host.Screen.Count(r => r == "Label: ?")); }
        // Four contacts at 30 s each give 120, with one extra second each allowed at window edges,
        // up to 124.
        Assert.InRange(perSecond.Sum(), 4 * 30, 4 * 31);
        Assert.InRange(perSecond.Max(), 1, 4);
        // At least one second in the cycle has no contact showing.
        Assert.Contains(0, perSecond);
        host.Run("map off", "frames 1");
        Assert.DoesNotContain("Label: ?", host.Screen);
    }

    // A seismic scan deployed near a chasing Moho/Eve creature pays 10 science with its report on screen.
    [Fact]
    public void SeismicScanNearChasingCreaturePaysBonusWithReport()
    {
        Host host = TestHost.Start("randomEncounters = False");
        // The Moho/Eve creature spawns 200 m ahead on Eve and is chasing after one second.
        host.Run("vessel Eve landed night", "flight", "frames 2", "click launcher", "frames 1", "click Spawn Moho/Eve entity 200 m ahead", "frames 1", "seconds 1");
        Assert.Contains("Label: MOHO/EVE: CHASING", host.Screen);
        host.Run("science deployed seismicScan@EveSrfLandedLowlands");
        // The seismic scan alone pays the 10 science.
        Assert.Equal(10f, ResearchAndDevelopment.Instance.Science);
        Assert.Contains("You should really be running instead of doing science scans.\n+10 science", host.Messages);
    }

    // No creature, no bonus; an EVA report near the black box pays once whether received or deployed; a seismic scan needs the Moho/Eve creature.
    [Fact]
    public void ScienceBonusNeedsACreatureAndIsPaidOnce()
    {
        Host host = TestHost.Start("randomEncounters = False");
        // With no creature, an EVA report pays nothing.
        host.Run("vessel Kerbin landed day eva", "flight", "frames 2", "science received evaReport@KerbinSrfLandedGrasslands");
        Assert.Equal(0f, ResearchAndDevelopment.Instance.Science);
        // P starts an encounter; the report is then both received and deployed, and a seismic scan
        // follows on Kerbin.
        host.Run("key P", "frames 1", "science received evaReport@KerbinSrfLandedGrasslands", "science deployed evaReport@KerbinSrfLandedGrasslands",
            "science deployed seismicScan@KerbinSrfLandedGrasslands");
        // The total of 8 shows the report paid once and the seismic scan paid nothing without the
        // Moho/Eve creature.
        Assert.Equal(8f, ResearchAndDevelopment.Instance.Science);
        Assert.Single(host.Messages, m => m.StartsWith("EVA REPORT\nTo mission control, I see something. It's like a... black box?") && m.EndsWith("\n+8 science"));
    }

    // While the black box closes in, crew courage is 0, faces panic and EVA speed is 1.5x; all restored once it ends.
    [Fact]
    public void ChasingThreatTerrifiesCrewAndSpeedsUpEvaUntilItEnds()
    {
        // A speed multiplier of 20 brings the threat in fast, and a 1 s survival limit ends the
        // chase soon.
        Host host = TestHost.Start("randomEncounters = False", "blackboxSpeedMultiplier = 20", "survivalEscapeSeconds = 1");
        host.Run("vessel Kerbin landed day eva", "flight", "frames 2", "key P", "seconds 2.5");
        ProtoCrewMember kerbal = host.Vessel.GetVesselCrew()[0];
        kerbalExpressionSystem face = host.Vessel.parts[0].GetComponent<kerbalExpressionSystem>();
        Assert.Equal(0f, kerbal.courage);
        Assert.Equal((1f, 1f, 0f, -1f), (face.panicLevel, face.fearFactor, face.wheeLevel, face.expression));
        // EVA speeds are the base 2.2 and 1.3 scaled by 1.5.
        Assert.Equal((2.2f * 1.5f, 1.3f * 1.5f), (Eva(host).runSpeed, Eva(host).boundSpeed));

        // Six more seconds end the encounter; courage returns to 0.5 and speeds to their base
        // values.
        host.Run("seconds 6");
        Assert.DoesNotContain("Label: STATUS: APPROACHING", host.Screen);
        Assert.Equal(0.5f, kerbal.courage);
        Assert.Equal((2.2f, 1.3f), (Eva(host).runSpeed, Eva(host).boundSpeed));
    }

    // A dormant creature speeds up EVA without terror, and repeated checks do not compound the speed.
    [Fact]
    public void DormantCreatureSpeedsUpEvaOnceWithoutTerror()
    {
        Host host = TestHost.Start("randomEncounters = False");
        // A ground entity spawned at night stays dormant for seven seconds of checks.
        host.Run("vessel Kerbin landed night eva", "flight", "frames 2", "click launcher", "frames 1", "click Spawn ground entity", "frames 1", "seconds 7");
        Assert.Contains("Label: STATE: DORMANT", host.Screen);
        // Speeds are scaled by 1.5 once, not compounded across the repeated checks.
        Assert.Equal((2.2f * 1.5f, 1.3f * 1.5f), (Eva(host).runSpeed, Eva(host).boundSpeed));
        // Courage and panic stay at their calm values while the creature is dormant.
        Assert.Equal(0.5f, host.Vessel.GetVesselCrew()[0].courage);
        Assert.Equal(0f, host.Vessel.parts[0].GetComponent<kerbalExpressionSystem>().panicLevel);
    }

    // The forced ambient sound plays on Kerbin, Laythe and Eve, pauses with the game and resumes after.
    [Fact]
    public void ForcedNightAmbiencePlaysOnEachBodyAndFollowsPause()
    {
        Host host = TestHost.Start("randomEncounters = False");
        // Small frames of 0.02 s; the debug button forces the local ambience on Kerbin.
        host.Run("vessel Kerbin landed night", "flight", "dt 0.02", "frames 2", "click launcher", "frames 1", "click Debug: force local ambient sound", "frames 1");
        AudioSource kerbin = Assert.Single(Playing("EntityTracker_KerbinAmbient"));
        host.Run("pause", "frames 1");
        Assert.Empty(Playing("EntityTracker_KerbinAmbient"));
        host.Run("resume", "frames 1");
        // Resume restarts the same source instance instead of making a new one.
        Assert.Equal(new[] { kerbin }, Playing("EntityTracker_KerbinAmbient"));

        foreach (string body in new[] { "Laythe", "Eve" })
        {
            // Moving to another body and forcing again reuses the source object named for Kerbin.
            host.Run("seconds 1", $"vessel {body} landed night", "click Debug: force local ambient sound", "frames 1");
            // The reused source plays a clip named for the new body.
            Assert.Equal($"EntityTracker_{body}Ambient", Assert.Single(Playing("EntityTracker_KerbinAmbient")).clip.name);
        }
    }

    // The horror music roll (2.5% per 30 s) mutes "music" sources and restores them; the night roll (6% per 45 s) plays ambience.
    [Fact]
    public void RareHorrorMusicMutesMusicAndNightAmbienceRollsOnItsTimer()
    {
        Host host = TestHost.Start("randomEncounters = False");
        host.Run("vessel Kerbin landed night", "flight", "frames 2");
        AudioSource music = Object.FindObjectsOfType<AudioSource>().Single(s => s.gameObject.name == "MusicLogic");
        // The seed fixes the rolls so both land at the expected checks; `dt 1` makes each frame
        // one second.
        host.Run("seed 2175", "dt 1");
        int mutedAt = -1, ambienceAt = -1;
        for (int second = 1; second <= 50; second++)
        {
            host.Frames(1);
            // Records the first second at which the music source is silenced.
            if (music.volume == 0f && mutedAt < 0) mutedAt = second;
            if (Playing("EntityTracker_KerbinAmbient").Length > 0 && ambienceAt < 0) ambienceAt = second;
        }
        // The music roll fires at the first 30 s check and the ambience roll at the first 45 s
        // check.
        Assert.InRange(mutedAt, 30, 31);
        Assert.InRange(ambienceAt, 45, 46);
        // By second 50 the music is back at 0.5 volume and still playing.
        Assert.Equal(0.5f, music.volume);
        Assert.True(music.isPlaying);
    }

    // Destroying the add-on despawns everything, clears GPS targets, restores crew and EVA speed, and removes button and handlers.
    [Fact]
    public void DestroyingTheAddonCleansUpEverything()
    {
        Host host = TestHost.Start("randomEncounters = False");
        // A live encounter on EVA with the Moho/Eve creature gives the state that destroy must
        // undo.
        host.Run("vessel Eve landed night eva", "flight", "frames 2", "click launcher", "frames 1", "click Spawn Moho/Eve entity", "frames 1", "key P", "seconds 3");
        ProtoCrewMember kerbal = host.Vessel.GetVesselCrew()[0];
        Assert.NotNull(Host.Entity("MohoEve"));
        Assert.True(HasKKTargets());
        Assert.Equal((0f, 2.2f * 1.5f), (kerbal.courage, Eva(host).runSpeed));

        // Destroying the add-on must remove creatures, sound sources and targets, restore crew and
        // EVA values, and unhook everything.
        host.Run("destroy", "frames 1");
        Assert.Null(Host.Entity("MohoEve"));
        Assert.Null(Host.Entity("SoundSource"));
        Assert.False(HasKKTargets());
        Assert.Equal((0.5f, 2.2f, 1.3f), (kerbal.courage, Eva(host).runSpeed, Eva(host).boundSpeed));
        Assert.Empty(ApplicationLauncher.Instance.Buttons);
        Assert.All(HandlerCounts(), count => Assert.Equal(0, count));
        // Nothing is drawn once the add-on is gone.
        Assert.Empty(host.Screen);
    }

    // Loading a game ends the encounter and despawns creatures; leaving flight does too and takes the button.
    [Fact]
    public void LoadingAGameOrLeavingFlightDespawnsEverything()
    {
        Host host = TestHost.Start("randomEncounters = False");
        host.Run("vessel Eve landed night eva", "flight", "frames 2", "click launcher", "frames 1", "click Spawn Moho/Eve entity", "frames 1", "key P", "seconds 3");
        ProtoCrewMember kerbal = host.Vessel.GetVesselCrew()[0];
        // Loading a game ends the encounter but keeps the panel.
        host.Run("load", "frames 1");
        Assert.Null(Host.Entity("MohoEve"));
        Assert.False(HasKKTargets());
        Assert.Equal(0.5f, kerbal.courage);
        Assert.Contains("Label: NO ACTIVE SIGNAL", host.Screen);
        Assert.Contains("Label: MOHO/EVE: NONE", host.Screen);
        Assert.DoesNotContain("Label: STATUS: APPROACHING", host.Screen);

        // A new creature and encounter let leaving flight be checked the same way.
        host.Run("click Spawn Moho/Eve entity", "frames 1", "key P", "seconds 1");
        // The crew member is fetched again after the load.
        kerbal = host.Vessel.GetVesselCrew()[0];
        Assert.True(HasKKTargets());
        host.Run("leave", "frames 1");
        Assert.Null(Host.Entity("MohoEve"));
        Assert.False(HasKKTargets());
        Assert.Equal(0.5f, kerbal.courage);
        // Leaving flight also clears every screen row.
        Assert.Empty(host.Screen);
        host.Run("vessel Eve landed night", "flight", "frames 2", "click launcher", "frames 1");
        Assert.Contains("Label: NO ACTIVE SIGNAL", host.Screen);
        Assert.Contains("Label: MOHO/EVE: NONE", host.Screen);
        // Re-entering flight after leaving adds exactly one button.
        Assert.Single(ApplicationLauncher.Instance.Buttons);
    }

    // P starts an encounter when none runs, then hides and shows its tracker; it is ignored while typing.
    [Fact]
    public void PKeyStartsEncounterThenTogglesTrackerUnlessTyping()
    {
        Host host = TestHost.Start("randomEncounters = False");
        // While typing, P starts nothing.
        host.Run("vessel Kerbin landed day", "flight", "frames 2", "typing on", "key P", "frames 1");
        Assert.DoesNotContain(host.Screen, r => r.StartsWith("Label: STATUS"));
        host.Run("typing off", "key P", "frames 1");
        Assert.Contains("Label: STATUS: APPROACHING", host.Screen);
        // With an encounter running, P hides its tracker instead of starting another.
        host.Run("key P", "frames 1");
        Assert.DoesNotContain("Label: STATUS: APPROACHING", host.Screen);
        host.Run("typing on", "key P", "frames 1");
        Assert.DoesNotContain("Label: STATUS: APPROACHING", host.Screen);
        // P shows the tracker again once typing ends.
        host.Run("typing off", "key P", "frames 1");
        Assert.Contains("Label: STATUS: APPROACHING", host.Screen);
    }

    // A bad float keeps its default, a bad bool turns its option off, a good value overrides the default.
    [Fact]
    public void SettingsKeepDefaultOnBadFloatTurnOffOnBadBoolAndOverrideOtherwise()
    {
        // "abc" keeps the 45 s default; "yes" is not read as true, so debug tools go off and the
        // Force encounter button is gone.
        Host host = TestHost.Start("randomCheckSeconds = abc", "debugTools = yes");
        host.Run("vessel Kerbin landed day", "flight", "frames 2", "click launcher", "frames 1");
        Assert.Contains("Label: NEXT SHARED CHECK: 45 s", host.Screen);
        Assert.DoesNotContain("Button: Force encounter", host.Screen);
        Assert.Contains("Label: GROUND: NONE", host.Screen);

        // Without a debugTools line the button shows, so the option defaults to on.
        host = TestHost.Start("randomCheckSeconds = 12");
        host.Run("vessel Kerbin landed day", "flight", "frames 2", "click launcher", "frames 1");
        Assert.Contains("Label: NEXT SHARED CHECK: 12 s", host.Screen);
        Assert.Contains("Button: Force encounter", host.Screen);

        // The file's decimal point holds on a machine whose culture writes a decimal comma.
        CultureInfo culture = CultureInfo.CurrentCulture;
        // A German culture writes a decimal comma, so culture-dependent parsing of "12.5" would
        // misread it.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            host = TestHost.Start("randomCheckSeconds = 12.5");
            host.Run("vessel Kerbin landed day", "flight", "frames 2", "click launcher", "frames 1");
            // 12.5 is read as twelve and a half and shown rounded to 13.
            Assert.Contains("Label: NEXT SHARED CHECK: 13 s", host.Screen);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    // Body lists are trimmed and case-blind: " KERBIN " in immuneBodies blocks a certain roll that the default lists allow.
    [Fact]
    public void ImmuneBodyListIsTrimmedAndCaseBlind()
    {
        // Certain encounters every second, with the ground roll off.
        string[] certain = { "baseEncounterChance = 1", "rareEncounterMultiplier = 1", "randomCheckSeconds = 1", "groundEncounterChance = 0" };
        // The list has padding and upper case around Kerbin; it must still match and block the
        // roll.
        Host host = TestHost.Start(certain.Append("immuneBodies = Mun , KERBIN ,Duna").ToArray());
        host.Run("vessel Kerbin landed day", "flight", "seconds 3");
        Assert.DoesNotContain("Label: STATUS: APPROACHING", host.Screen);

        host = TestHost.Start(certain);
        // Without the list, the same settings start an encounter within 3 s.
        host.Run("vessel Kerbin landed day", "flight", "seconds 3");
        Assert.Contains("Label: STATUS: APPROACHING", host.Screen);
    }
}
