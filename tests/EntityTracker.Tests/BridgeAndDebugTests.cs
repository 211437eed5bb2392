/*
 * Runs a simulated flight through text commands on a Host and checks that spawned creatures reach
 * BDArmory as GPS targets, as radar contacts and as targets that gun and missile hits destroy. The
 * same tests cover the debug radar, the spawn panel, the sky beacon, the fog override and
 * immortality. Most tests start from Flight, then read creature state back through Host.Entity and
 * the screen rows that Status parses. The last three tests build a bone hierarchy by hand after
 * Engine.Reset, step Engine.RunFrame at 0.1 s and measure each bone's largest angle from a fixed
 * rest rotation.
 */
using System.Collections.Generic;
using System.Linq;
using BDArmory.Radar;
using BDArmory.Targeting;
using BDArmory.UI;
using BDArmory.Weapons;
using BDArmory.Weapons.Missiles;
using UnityEngine;
using Xunit;

public class BridgeAndDebugTests
{
    /// <summary>
    /// Settings go to TestHost.Start, so a switch such as bdArmoryGpsTargets = False holds from the
    /// first frame; the returned host is already in flight with the launcher clicked and one more
    /// frame run.
    /// </summary>
    static Host Flight(string vessel, params string[] settings)
    {
        Host host = TestHost.Start(settings);
        host.Run("vessel " + vessel, "flight", "frames 2", "click launcher", "frames 1");
        return host;
    }

    /// <summary>
    /// Finds the one row of the form "Label: &lt;creature&gt;: &lt;status&gt;" and returns the
    /// status; the 9 covers "Label: " (7) and ": " (2), so "Label: LAYTHE LAND: DESTROYED BY BDA"
    /// gives "DESTROYED BY BDA" from index 11 + 9 = 20. Single throws if no row or several rows
    /// match.
    /// </summary>
    static string Status(Host host, string creature) =>
        host.Screen.Single(r => r.StartsWith("Label: " + creature + ": ")).Substring(creature.Length + 9);

    /// <summary>
    /// Pools the contacts of every VesselRadarData in the scene, so Single() in a test asserts
    /// exactly one contact across all radars.
    /// </summary>
    static List<TargetSignatureData> Contacts() => Object.FindObjectsOfType<VesselRadarData>().SelectMany(d => d.contacts).ToList();

    static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

    // A creature is a "KK" GPS target and a radar contact that follow it, and guns destroy it.
    [Fact]
    public void BdArmorySeesFollowsAndDestroysACreature()
    {
        Host host = Flight("Laythe landed night");
        // The radar is set to 1 before the spawn; GroundRadarSkipsLowClutterRadars shows that 0.5
        // gives no contacts.
        host.Run("radar 1", "click Spawn Laythe land creature", "frames 2");
        GameObject creature = Host.Entity("LandCreature");
        var gps = BDATargetManager.GPSTargets["Player"].Single();
        Assert.Equal("KK Laythe Land Creature", gps.name);
        // The GPS coordinates and the radar contact must both sit within 0.01 m of the creature's
        // transform.
        Assert.True(Distance((Vector3)gps.gpsCoordinates, creature.transform.position) < 0.01f);
        Assert.True(Distance(Contacts().Single().position, creature.transform.position) < 0.01f);
        Vector3 start = creature.transform.position;
        // After 100 frames the creature has moved more than 10 m, and the GPS target and contact
        // must still match it, so they follow it rather than stay where it spawned.
        host.Frames(100);
        Assert.True(Distance(creature.transform.position, start) > 10f);
        Assert.True(Distance((Vector3)gps.gpsCoordinates, creature.transform.position) < 0.01f);
        Assert.True(Distance(Contacts().Single().position, creature.transform.position) < 0.01f);
        // Calibre 90 deals the flat 250 a scan, more than the land creature's 100, so two frames
        // are enough; afterwards the entity, its GPS target and its contact must all be gone.
        host.Run("gun 90 LandCreature", "frames 2");
        Assert.Equal("DESTROYED BY BDA", Status(host, "LAYTHE LAND"));
        Assert.Null(Host.Entity("LandCreature"));
        Assert.Empty(BDATargetManager.GPSTargets["Player"]);
        Assert.Empty(Contacts());
    }

    // Calibre 90 and above deals a flat 250 per scan: the Bloop (600) survives two scans and not three.
    [Fact]
    public void HeavyGunsDealAFlat250PerScan()
    {
        Host host = Flight("Laythe landed night");
        // The calibre 400 burst falls in the flat 250 band too: two scans make 500 of the Bloop's
        // 600, and the one extra scan from the 0.1 s burst makes 750.
        host.Run("click Spawn Laythe Bloop 200 m ahead", "frames 1", "dt 0.15", "gun 400 Bloop 0.25", "frames 3");
        Assert.NotNull(Host.Entity("Bloop"));
        host.Run("gun 90 Bloop 0.1", "frames 1");
        Assert.Null(Host.Entity("Bloop"));
        Assert.Equal("DESTROYED BY BDA", Status(host, "LAYTHE BLOOP"));
    }

    // Smaller calibres deal 0.09 x calibre per second (at least 1.2) against each creature's own health.
    [Theory]
    [InlineData("Laythe landed night", "Spawn Laythe land creature", "LandCreature", "LAYTHE LAND", 50, 100 / 4.5)]
    [InlineData("Laythe landed night", "Spawn Laythe land creature", "LandCreature", "LAYTHE LAND", 5, 100 / 1.2)]
    [InlineData("Moho landed night", "Spawn Moho/Eve entity", "MohoEve", "MOHO/EVE", 50, 150 / 4.5)]
    [InlineData("Eve splashed night alt=0", "Spawn Eve sea entity 200 m ahead", "EveSea", "EVE OCEAN", 50, 140 / 4.5)]
    public void SmallGunsDealAPerSecondRateAgainstEachCreaturesHealth(string vessel, string spawn, string entity, string label, int calibre, double seconds)
    {
        Host host = Flight(vessel);
        // On Eve the vessel leaves the water so the sea creature waits instead of chasing.
        host.Run("click " + spawn, "frames 1", "situation landed", "dt 0.15");
        // seconds is health over rate: calibre 50 gives 0.09 x 50 = 4.5 a second, so the land
        // creature's 100 lasts 22.2 s, while calibre 5 gives 0.45, raised to the 1.2 floor, so
        // 83.3 s. Firing 2 s short and running 1.7 s short must leave it alive; :F1 rounds, so
        // 22.22 gives "20.2" and "20.5".
        host.Run($"gun {calibre} {entity} {seconds - 2:F1}", $"seconds {seconds - 1.7:F1}");
        Assert.NotNull(Host.Entity(entity));
        // Four more seconds of fire, with 0.3 s of running past the burst, bring the total to 2 s
        // beyond the creature's lifetime.
        host.Run($"gun {calibre} {entity} 4", "seconds 4.3");
        Assert.Null(Host.Entity(entity));
        Assert.Equal("DESTROYED BY BDA", Status(host, label));
    }

    // The Mimic (12) takes at least 3 per hit, through a hitbox twice the size of its model.
    [Fact]
    public void MimicTakesAtLeastThreePerHitThroughADoubledHitbox()
    {
        Host host = Flight("Kerbin landed night");
        // At 3 a hit the Mimic's 12 needs four hits: this first burst must leave it alive and the
        // single 0.1 s burst after it finishes it, although calibre 10 by the per-second rule
        // would give only 1.2 a second.
        host.Run("click Spawn ground entity 200 m ahead", "frames 1", "dt 0.15", "gun 10 Mimic 0.4", "frames 4");
        Assert.NotNull(Host.Entity("Mimic"));
        host.Run("gun 10 Mimic 0.1", "frames 1");
        Assert.Equal("DESTROYED BY BDA", Status(host, "GROUND"));

        host.Run("dt 0.1", "click Spawn ground entity 200 m ahead", "frames 2");
        GameObject mimic = Host.Entity("Mimic");
        // half is the largest half-extent over all the Mimic's renderers, so a hitbox twice the
        // model reaches 2 x half from its centre: aiming 2.2 x half to the side must miss and 1.6
        // x half must hit.
        float half = mimic.GetComponentsInChildren<Renderer>().Max(r => Mathf.Max(r.bounds.extents.x, Mathf.Max(r.bounds.extents.y, r.bounds.extents.z)));
        Vector3 muzzle = host.Vessel.transform.position;
        // side is perpendicular to both the line of fire and the vessel's up, so the aim point
        // moves sideways off the creature without changing range or height.
        Vector3 side = Vector3.Cross(mimic.transform.position - muzzle, host.Vessel.transform.up).normalized;
        ModuleWeapon gun = new GameObject("test gun").AddComponent<ModuleWeapon>();
        gun.transform.position = muzzle;
        gun.fireTransforms = new[] { gun.transform };
        // With recentlyFiring set and its one fire transform at the muzzle the bare weapon fires
        // each frame; calibre 90 deals 250, more than the Mimic's 12, so the two frames differ
        // only by hit or miss.
        gun.caliber = 90f;
        gun.recentlyFiring = true;
        gun.finalAimTarget = mimic.transform.position + side * half * 2.2f;
        host.Frames(1);
        Assert.NotNull(Host.Entity("Mimic"));
        gun.finalAimTarget = mimic.transform.position + side * half * 1.6f;
        host.Frames(1);
        Assert.Null(Host.Entity("Mimic"));
    }

    // A fired missile damages one target once: the first within 140 m for the Bloop, 24 m for the others.
    [Fact]
    public void MissileDamagesOneTargetOnceWithinItsBlastRadius()
    {
        Host host = Flight("Laythe landed night");
        host.Run("click Spawn Laythe Bloop 200 m ahead", "frames 1", "click Spawn Laythe land creature 200 m ahead", "frames 1");
        GameObject bloop = Host.Entity("Bloop"), creature = Host.Entity("LandCreature");
        // The two creatures are between 24 and 140 m apart, so a blast at one lies within the
        // Bloop's 140 m radius but outside the 24 m one.
        Assert.InRange(Distance(bloop.transform.position, creature.transform.position), 24f, 140f);
        // Neither creature dies from this missile, and the Bloop then survives one more and falls
        // only to a second, so no missile deals damage twice or to two creatures.
        host.Run("missile LandCreature", "frames 10");
        Assert.NotNull(Host.Entity("LandCreature"));
        Assert.NotNull(Host.Entity("Bloop"));
        host.Run("missile Bloop", "frames 5");
        Assert.NotNull(Host.Entity("Bloop"));
        host.Run("missile Bloop", "frames 5");
        Assert.Equal("DESTROYED BY BDA", Status(host, "LAYTHE BLOOP"));

        MissileBase missile = new GameObject("test missile").AddComponent<MissileBase>();
        // A fired missile placed by hand: 30 m above the creature is outside the 24 m radius, so
        // nothing happens, and 20 m is inside, so the next frame destroys it.
        missile.HasFired = true;
        Vector3 up = host.Vessel.transform.up;
        missile.transform.position = creature.transform.position + up * 30f;
        host.Frames(1);
        Assert.NotNull(Host.Entity("LandCreature"));
        missile.transform.position = creature.transform.position + up * 20f;
        host.Frames(1);
        Assert.Equal("DESTROYED BY BDA", Status(host, "LAYTHE LAND"));
    }

    // Only radars with a ground clutter factor of at least 1 get contacts, with the Mimic's signature (18) and its velocity.
    [Fact]
    public void GroundRadarSkipsLowClutterRadars()
    {
        Host host = Flight("Kerbin landed night");
        // With a ground clutter factor of 0.5 the creature is in range yet gives no contact.
        host.Run("radar 0.5", "click Spawn ground entity 200 m ahead", "frames 2");
        Assert.Empty(Contacts());
        Vector3 before = Host.Entity("Mimic").transform.position;
        host.Run("radar 1", "frames 1");
        var contact = Contacts().Single();
        Assert.Equal(18f, contact.signalStrength);
        // The contact's velocity must equal the creature's displacement over the one frame run
        // since before was read, divided by 0.1 s, the frame length this test relies on; the
        // magnitude check keeps a still creature from passing.
        Assert.True(Distance(contact.velocity, (contact.position - before) / 0.1f) < 0.01f);
        Assert.True(contact.velocity.magnitude > 1f);
    }

    // Each setting switches its bridge off; bdArmoryCompatibility switches off all three.
    [Theory]
    [InlineData("bdArmoryCompatibility = False", false, false, false)]
    [InlineData("bdArmoryGpsTargets = False", false, true, true)]
    [InlineData("bdArmoryGroundRadarTargets = False", true, false, true)]
    [InlineData("bdArmoryWeaponDamage = False", true, true, false)]
    public void SettingsSwitchEachBridgeOff(string setting, bool gps, bool radar, bool damage)
    {
        Host host = Flight("Kerbin landed night", setting);
        host.Run("radar 1", "click Spawn ground entity 200 m ahead", "frames 2");
        // GPS targets are named "KK " plus the creature's name, as "KK Laythe Land Creature" in
        // the first test.
        Assert.Equal(gps, BDATargetManager.GPSTargets["Player"].Any(t => t.name == "KK Mimic"));
        Assert.Equal(radar, Contacts().Count == 1);
        host.Run("gun 90 Mimic", "frames 2");
        // Calibre 90 deals 250 against the Mimic's 12, so with the damage bridge on it is gone
        // after two frames and with it off it remains.
        Assert.Equal(damage, Host.Entity("Mimic") == null);
    }

    // Creature radar, spawn debug panel, sky beacon, water fog off, teleport (immortality: its own test).
    [Fact]
    public void DebugToolsShowRadarSpawnPanelBeaconFogAndTeleport()
    {
        Host host = Flight("Kerbin landed night");
        host.Run("click Spawn ground entity 200 m ahead", "frames 2");
        // GROUND SPAWN reads BLOCKED here although Kerbin at night shows ELIGIBLE in
        // DebugRadarAndSpawnPanelFollowStateAndToggle, where no creature has been spawned yet.
        string[] expected = { "Box: GROUND ENTITY DEBUG RADAR", "Label: RANGE 199 m", "Label: STATE: DORMANT", "Box: ENTITY SPAWN DEBUG", "Label: GROUND SPAWN: BLOCKED" };
        Assert.All(expected, r => Assert.Contains(r, host.Screen));
        host.Run("click Debug: ground-entity sky beacons", "frames 2");
        Assert.Single(Object.FindObjectsOfType<LineRenderer>(), l => l.gameObject.name == "BelteTo_DebugGroundBeacon");
        // The fog button toggles: the first click forces fog off and the second hands
        // RenderSettings.fog back.
        host.Run("click Debug: disable water fog", "frames 2");
        Assert.False(RenderSettings.fog);
        host.Run("click Debug: disable water fog", "frames 1");
        Assert.True(RenderSettings.fog);
        host.Run("click Debug: teleport to active monster", "frames 1");
        // Teleport must leave the vessel within 3 m of the Mimic.
        Assert.True(Distance(host.Vessel.transform.position, Host.Entity("Mimic").transform.position) < 3f);
    }

    // A beacon stands from 2 m to 18 km over the creature and goes with the creature or the toggle.
    [Fact]
    public void SkyBeaconStandsOverTheCreatureAndGoesWithIt()
    {
        Host host = Flight("Kerbin landed night");
        host.Run("click Debug: ground-entity sky beacons", "click Spawn ground entity 200 m ahead", "frames 2");
        Vector3 mimic = Host.Entity("Mimic").transform.position;
        // up runs from the body's centre through the Mimic, so the beacon is checked along the
        // local vertical rather than the vessel's axis.
        Vector3 up = (mimic - (Vector3)host.Vessel.mainBody.position).normalized;
        LineRenderer line = Object.FindObjectsOfType<LineRenderer>().Single(l => l.gameObject.name == "BelteTo_DebugGroundBeacon");
        // The beacon's ends must lie 2 m and 18000 m above the Mimic, each within 0.5 m.
        Assert.True(Distance(line.GetPosition(0), mimic + up * 2f) < 0.5f);
        Assert.True(Distance(line.GetPosition(1), mimic + up * 18000f) < 0.5f);
        host.Run("click Debug: ground-entity sky beacons", "frames 2");
        Assert.Empty(Object.FindObjectsOfType<LineRenderer>());
        host.Run("click Debug: ground-entity sky beacons", "frames 2");
        Assert.Single(Object.FindObjectsOfType<LineRenderer>());
        // Killing the Mimic with a calibre 90 burst must also remove its beacon while the toggle
        // is still on.
        host.Run("gun 90 Mimic", "frames 2");
        Assert.Empty(Object.FindObjectsOfType<LineRenderer>());
    }

    // The fog override is held every frame and gives back the game's own setting, even when it was off.
    [Fact]
    public void WaterFogOverrideHoldsEachFrameAndRestoresTheGamesSetting()
    {
        Host host = Flight("Kerbin landed night");
        // Fog is already off when the override starts; the game then sets it on, and the override
        // must force it off again on the next frame.
        RenderSettings.fog = false;
        host.Run("click Debug: disable water fog", "frames 1");
        RenderSettings.fog = true;
        host.Frames(1);
        Assert.False(RenderSettings.fog);
        // Releasing the override gives back false, the value at the click, not the true set while
        // it was held.
        host.Run("click Debug: disable water fog", "frames 1");
        Assert.False(RenderSettings.fog);
        // Once released nothing holds fog, so a value set afterwards stays.
        RenderSettings.fog = true;
        host.Frames(1);
        Assert.True(RenderSettings.fog);
    }

    // With immortality on, every creature's catch spares the vessel.
    [Theory]
    [InlineData("Laythe splashed night alt=-150", "Spawn Laythe Bloop 200 m ahead", "seconds 15", "LAYTHE BLOOP", "NONE")]
    [InlineData("Kerbin landed night", "Spawn ground entity 200 m ahead", "click Debug: teleport to active monster", "GROUND", "SEEKING NEXT TARGET")]
    [InlineData("Moho landed", "Spawn Moho/Eve entity 200 m ahead", "click Debug: teleport to active monster", "MOHO/EVE", "SEEKING NEXT TARGET")]
    [InlineData("Laythe landed", "Spawn Laythe land creature 200 m ahead", "seconds 30", "LAYTHE LAND", "SEEKING NEXT TARGET")]
    [InlineData("Bop orbit alt=20000", "Spawn Jool Eye", "seconds 30", "JOOL EYE", "NONE")]
    public void ImmortalitySparesTheVesselFromACatch(string vessel, string spawn, string approach, string creature, string status)
    {
        Host host = Flight(vessel);
        // approach is either some game seconds of waiting or a teleport onto the creature, and ten
        // more seconds leave time for a catch.
        host.Run("click Debug: immortality", "click " + spawn, "frames 2", approach, "seconds 10");
        // A vessel that is still there has outlived the catch; the status then reads NONE for the
        // Bloop and the Jool Eye and SEEKING NEXT TARGET for the others.
        Assert.NotNull(host.Vessel);
        Assert.Equal(status, Status(host, creature));
    }

    // The radar shows the chase; its toggle hides it and the spawn panel; the panel lists each spawn condition.
    [Fact]
    public void DebugRadarAndSpawnPanelFollowStateAndToggle()
    {
        Host host = Flight("Kerbin landed day");
        string[] day = { "Label: KERBIN: OK   GROUND: OK", "Label: BIOME (Grasslands): OK", "Label: NIGHT: BLOCKED", "Label: GROUND SPAWN: BLOCKED" };
        Assert.All(day, r => Assert.Contains(r, host.Screen));
        host.Run("vessel Kerbin landed night", "frames 1");
        Assert.Contains("Label: GROUND SPAWN: ELIGIBLE", host.Screen);
        // Mountains is a blocked biome, and one blocked condition blocks the ground spawn although
        // it is still night on Kerbin.
        host.Run("body Kerbin biome Mountains", "frames 1");
        Assert.Contains("Label: BIOME (Mountains): BLOCKED", host.Screen);
        Assert.Contains("Label: GROUND SPAWN: BLOCKED", host.Screen);
        host.Run("vessel Laythe landed night", "click Spawn Laythe land creature 200 m ahead", "frames 5");
        Assert.Contains("Box: LAYTHE LAND CREATURE RADAR", host.Screen);
        Assert.Contains("Label: STATE: CHASING", host.Screen);
        // On Laythe the Kerbin row turns to BLOCKED, so the panel tests the body the vessel is on.
        Assert.Contains("Label: KERBIN: BLOCKED   GROUND: OK", host.Screen);
        host.Run("click Debug: entity radar / locator", "frames 1");
        // One toggle hides both the creature radar and the spawn panel.
        Assert.DoesNotContain("Box: LAYTHE LAND CREATURE RADAR", host.Screen);
        Assert.DoesNotContain("Box: ENTITY SPAWN DEBUG", host.Screen);
    }

    /// <summary>
    /// Rest is not the identity, so Turn tells a bone back at its rest pose apart from one reset to
    /// identity.
    /// </summary>
    static readonly Quaternion Rest = Quaternion.Euler(10f, 20f, 30f);

    static Transform Bone(Transform parent, string name)
    {
        Transform bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        // Every bone starts at local position (1, 2, 3) and at Rest; AssertPausedThenRebuilt
        // checks that both come back.
        bone.localPosition = new Vector3(1f, 2f, 3f);
        bone.localRotation = Rest;
        return bone;
    }

    /// <summary>
    /// The angle in degrees between the bone's current local rotation and Rest.
    /// </summary>
    static float Turn(Transform bone) => Quaternion.Angle(bone.localRotation, Rest);

    /// <summary>The largest turn from rest each bone reaches over the frames.</summary>
    static float[] MaxTurns(int frames, params Transform[] bones)
    {
        // Each frame lasts 0.1 s, so 20 frames cover 2 s; max starts at 0, so a bone that never
        // leaves rest reports exactly 0.
        float[] max = new float[bones.Length];
        for (int i = 0; i < frames; i++)
        {
            Engine.RunFrame(0.1f);
            for (int b = 0; b < bones.Length; b++) max[b] = Mathf.Max(max[b], Turn(bones[b]));
        }
        return max;
    }

    /// <summary>At time scale 0 the pose holds even when the state changes; it is rebuilt from rest afterwards.</summary>
    static void AssertPausedThenRebuilt(Transform limb, System.Action stop)
    {
        Quaternion held = limb.localRotation;
        // The limb must be posed away from rest on entry, so callers run this while the animation
        // is moving it.
        Assert.True(Turn(limb) > 1f);
        Time.timeScale = 0f;
        // stop runs while paused, so neither the state change nor the three frames after it may
        // move the pose.
        stop();
        for (int i = 0; i < 3; i++) Engine.RunFrame(0.1f);
        Assert.Equal(0f, Quaternion.Angle(limb.localRotation, held));
        Time.timeScale = 1f;
        // Position and scale are scrambled by hand after resuming, and one frame must put position
        // back to (1, 2, 3), scale to one and rotation exactly to Rest.
        limb.localPosition = Vector3.one * 50f;
        limb.localScale = Vector3.one * 3f;
        Engine.RunFrame(0.1f);
        Assert.Equal(new Vector3(1f, 2f, 3f), limb.localPosition);
        Assert.Equal(Vector3.one, limb.localScale);
        Assert.Equal(0f, Turn(limb));
    }

    // Bulk creature: legs planted while idle, a run while chasing, still when paused, rebuilt from rest.
    [Fact]
    public void BulkCreatureAnimationRunsOnlyWhileChasing()
    {
        // The bone tests build their own scene, so they reset the engine instead of starting a
        // host.
        Engine.Reset();
        GameObject root = new GameObject("bulk");
        Transform leg = Bone(root.transform, "leg_l"), arm = Bone(root.transform, "arm_r"), spine = Bone(root.transform, "spine");
        var animation = root.AddComponent<BulkEntityBoneAnimation>();
        animation.Configure(root);
        // Idle: the leg stays exactly at rest while the spine moves more than 0.5 degrees.
        float[] idle = MaxTurns(20, leg, spine);
        Assert.Equal(0f, idle[0]);
        Assert.True(idle[1] > 0.5f);
        animation.SetChasing(true);
        float[] chase = MaxTurns(10, leg, arm, spine);
        Assert.True(chase[0] > 20f && chase[1] > 12f && chase[2] >= 6f);
        // The chase moves only the bones, never the root's own rotation.
        Assert.Equal(Quaternion.identity, root.transform.localRotation);
        AssertPausedThenRebuilt(leg, () => animation.SetChasing(false));
    }

    // Laythe land creature: limbs still when neither roaming nor chasing, an amble when roaming, a lunging run when chasing.
    [Fact]
    public void LaytheCreatureAnimationFollowsRoamingAndChasing()
    {
        Engine.Reset();
        GameObject root = new GameObject("laythe");
        Transform leg = Bone(root.transform, "thigh_r"), arm = Bone(root.transform, "arm_l"), spine = Bone(root.transform, "spine");
        var animation = root.AddComponent<LaytheCreatureBoneAnimation>();
        animation.Configure(root);
        float[] still = MaxTurns(20, leg, arm, spine);
        // Neither roaming nor chasing: leg and arm stay exactly at rest, while the spine still
        // moves.
        Assert.True(still[0] == 0f && still[1] == 0f && still[2] > 0.5f);
        // SetState takes chasing first and roaming second, so this call starts the amble.
        animation.SetState(false, true);
        float[] roam = MaxTurns(20, leg, arm);
        // The amble keeps the leg between 6 and 12 degrees; the 0.01 allows for float rounding.
        Assert.True(roam[0] > 6f && roam[0] <= 12.01f && roam[1] > 4f);
        animation.SetState(true, false);
        float[] chase = MaxTurns(10, leg, spine);
        Assert.True(chase[0] > 20f && chase[1] >= 4f);
        AssertPausedThenRebuilt(leg, () => animation.SetState(false, false));
    }

    // Rake: the body (direct child) sways and the deeper limbs stride in 0.1 s snaps while chasing, each
    // component only on its own transforms; exactly at rest otherwise.
    [Fact]
    public void RakeAnimationMovesOnlyWhileChasing()
    {
        Engine.Reset();
        GameObject root = new GameObject("rake");
        Transform body = Bone(root.transform, "body");
        Transform leg = Bone(body, "leg_l"), arm = Bone(body, "arm_r");
        var whole = root.AddComponent<RakeEntityAnimation>();
        var limbs = root.AddComponent<RakeBoneAnimation>();
        whole.Configure(root);
        limbs.Configure(root);
        // With neither component chasing, no bone moves at all.
        Assert.All(MaxTurns(10, body, leg, arm), turn => Assert.Equal(0f, turn));
        whole.SetChasing(true);
        float[] sway = MaxTurns(10, body, leg, arm);
        // The whole-body component sways only body, its direct child, by 9 degrees or more and
        // leaves the deeper limbs untouched.
        Assert.True(sway[0] >= 9f && sway[1] == 0f && sway[2] == 0f);
        whole.SetChasing(false);
        limbs.SetChasing(true);
        float[] stride = MaxTurns(10, body, leg, arm);
        // The limb component moves only leg and arm, past 15 degrees each, and never body.
        Assert.True(stride[0] == 0f && stride[1] > 15f && stride[2] > 15f);
        whole.SetChasing(true);
        var poses = new List<Quaternion>();
        // Five 0.02 s frames span 0.1 s, so a body that changes pose in 0.1 s snaps shows at most
        // two distinct rotations.
        for (int i = 0; i < 5; i++) { Engine.RunFrame(0.02f); poses.Add(body.localRotation); }
        Assert.InRange(poses.Distinct().Count(), 1, 2);
        AssertPausedThenRebuilt(leg, () => { whole.SetChasing(false); limbs.SetChasing(false); });
        // The body too must be exactly back at Rest after the rebuild.
        Assert.Equal(0f, Turn(body));
    }
}
