/*
 * Draws the debug radars and the spawn-eligibility panel, adds the flight-scene launcher button,
 * and resets encounter state when a game loads. It also hands out one-time bonus science when an
 * EVA report or seismic scan happens during an encounter. While a chase is active it keeps the
 * crew terrified: courage is set to zero and expression fields are forced by reflection, and
 * LateUpdate repeats this every frame. While any entity is active it raises EVA run and bound
 * speeds by half. Original courage and speeds are stored in two dictionaries that are written once
 * per key and emptied on restore, so the first captured value is kept until the restore runs. The
 * ...ForTesting helpers spawn an entity normally, then move it 200 m ahead of the vessel,
 * projected onto ground or sea.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class EntityTracker : MonoBehaviour
{
    /// <summary>
    /// Draws a top-down radar in the bottom-right corner. It puts the entity's world position into
    /// the vessel's local axes and plots the local x/z pair as a blip around a centre cross. It
    /// uses GUI calls, so it only works from an OnGUI pass.
    /// </summary>
    private void DrawBloopEntityRadar()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || bloopEntityBody == null)
            return;

        // The world position is rebuilt from the body's current position plus the stored offset on
        // every draw, so the blip follows the body wherever it is in world space.
        Vector3d targetWorld = bloopEntityBody.position + bloopEntityRelativePosition;
        // InverseTransformDirection takes out the vessel's rotation, so local z is the vessel's
        // forward axis and local x its right. The local y component is later dropped from the
        // plot.
        Vector3 localRadar = vessel.transform.InverseTransformDirection(targetWorld - vessel.GetWorldPos3D());
        double distance = (targetWorld - vessel.GetWorldPos3D()).magnitude;
        // The panel is a 190 px square with an 18 px margin from the bottom-right corner. On a
        // 1920x1080 screen its top-left corner lands at (1712, 872).
        Rect panel = new Rect(Screen.width - 190f - 18f, Screen.height - 190f - 18f, 190f, 190f);
        GUI.Box(panel, "LAYTHE BLOOP RADAR");
        Vector2 center = new Vector2(panel.x + 95f, panel.y + 106f);
        GUI.Label(new Rect(center.x - 8f, center.y - 8f, 16f, 16f), "+");
        // The planar distance maps linearly so that BloopSpawnMaximumMetres equals a 72 px radius,
        // and anything farther is clamped to the edge. For example, an entity at half the maximum
        // spawn distance plots 36 px from the centre.
        float radarScale = Mathf.Min(72f, new Vector2(localRadar.x, localRadar.z).magnitude * (72f / BloopSpawnMaximumMetres));
        // Below 0.01 m of planar offset the direction is zero, so the blip sits on the cross
        // instead of normalising a near-zero vector.
        Vector2 radarDir = new Vector2(localRadar.x, localRadar.z).magnitude > 0.01f ? new Vector2(localRadar.x, localRadar.z).normalized : Vector2.zero;
        // Local z is negated on the vertical axis because GUI y grows downward, which puts targets
        // ahead of the vessel above the centre.
        Vector2 blip = center + new Vector2(radarDir.x * radarScale, -radarDir.y * radarScale);
        GUIStyle labelStyle = new GUIStyle(GUI.skin.label);
        labelStyle.fontSize = 22;
        labelStyle.fontStyle = FontStyle.Bold;
        labelStyle.normal.textColor = new Color(0.1f, 0.45f, 1f);
        labelStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(blip.x - 12f, blip.y - 12f, 24f, 24f), "●", labelStyle);
        GUIStyle infoStyle = new GUIStyle(GUI.skin.label);
        infoStyle.fontSize = 11;
        infoStyle.normal.textColor = Color.white;
        infoStyle.alignment = TextAnchor.MiddleCenter;
        // The range is the full 3D distance, so it still counts the height difference that the
        // blip leaves out.
        GUI.Label(new Rect(panel.x + 8f, panel.y + 145f, 174f, 18f), "RANGE " + FormatDistance(distance), infoStyle);
        GUI.Label(new Rect(panel.x + 8f, panel.y + 163f, 174f, 18f), bloopEntityChasing ? "STATE: CHASING" : "STATE: DORMANT", infoStyle);
    }
    /// <summary>
    /// Uses the same layout and mapping as the bloop radar, but scales by RakeSpawnMaximumMetres,
    /// draws a grey blip and labels the idle state WATCHING.
    /// </summary>
    private void DrawRakeEntityRadar()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || rakeEntityBody == null)
            return;
        Vector3d targetWorld = rakeEntityBody.position + rakeEntityRelativePosition;
        Vector3 localRadar = vessel.transform.InverseTransformDirection(targetWorld - vessel.GetWorldPos3D());
        double distance = (targetWorld - vessel.GetWorldPos3D()).magnitude;
        Rect panel = new Rect(Screen.width - 190f - 18f, Screen.height - 190f - 18f, 190f, 190f);
        GUI.Box(panel, "RAKE DEBUG RADAR");
        Vector2 center = new Vector2(panel.x + 95f, panel.y + 106f);
        GUI.Label(new Rect(center.x - 8f, center.y - 8f, 16f, 16f), "+");
        // The planar magnitude is computed once and reused for both the scale and the
        // zero-direction test.
        float planarMagnitude = new Vector2(localRadar.x, localRadar.z).magnitude;
        float radarScale = Mathf.Min(72f, planarMagnitude * (72f / RakeSpawnMaximumMetres));
        Vector2 radarDir = planarMagnitude > 0.01f ? new Vector2(localRadar.x, localRadar.z).normalized : Vector2.zero;
        Vector2 blip = center + new Vector2(radarDir.x * radarScale, -radarDir.y * radarScale);
        GUIStyle labelStyle = new GUIStyle(GUI.skin.label);
        labelStyle.fontSize = 22;
        labelStyle.fontStyle = FontStyle.Bold;
        labelStyle.normal.textColor = new Color(0.8f, 0.8f, 0.8f);
        labelStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(blip.x - 12f, blip.y - 12f, 24f, 24f), "●", labelStyle);
        GUIStyle infoStyle = new GUIStyle(GUI.skin.label);
        infoStyle.fontSize = 11;
        infoStyle.normal.textColor = Color.white;
        infoStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(panel.x + 8f, panel.y + 145f, 174f, 18f), "RANGE " + FormatDistance(distance), infoStyle);
        GUI.Label(new Rect(panel.x + 8f, panel.y + 163f, 174f, 18f), rakeEntityChasing ? "STATE: CHASING" : "STATE: WATCHING", infoStyle);
    }
    /// <summary>
    /// Shows the encounter timers and each ground-spawn condition separately in the bottom-left
    /// corner, so a blocked spawn can be traced to the condition that fails.
    /// </summary>
    private void DrawSpawnDebugPanel()
    {
        Rect panel = new Rect(18f, Screen.height - 198f, 260f, 180f);
        GUI.Box(panel, "ENTITY SPAWN DEBUG");

        Vessel vessel = FlightGlobals.ActiveVessel;
        // Time left is randomCheckSeconds minus the elapsed encounterCheckTimer, clamped at zero.
        // CeilToInt makes 0.2 s display as 1 s.
        float nextCheck = Mathf.Max(0f, randomCheckSeconds - encounterCheckTimer);
        GUI.Label(new Rect(panel.x + 10f, panel.y + 25f, 240f, 18f), "NEXT SHARED CHECK: " + Mathf.CeilToInt(nextCheck) + " s");
        GUI.Label(new Rect(panel.x + 10f, panel.y + 43f, 240f, 18f), "BLACK BOX COOLDOWN: " + Mathf.CeilToInt(encounterCooldownTimer) + " s");
        GUI.Label(new Rect(panel.x + 10f, panel.y + 61f, 240f, 18f), "GROUND COOLDOWN: " + Mathf.CeilToInt(groundEncounterCooldownTimer) + " s");

        // The timers are drawn before this return, so they still show when there is no active
        // vessel or main body.
        if (vessel == null || vessel.mainBody == null)
        {
            GUI.Label(new Rect(panel.x + 10f, panel.y + 87f, 240f, 18f), "NO ACTIVE VESSEL");
            return;
        }

        // The body name is compared without regard to case.
        bool onKerbin = string.Equals(vessel.mainBody.bodyName, "Kerbin", StringComparison.OrdinalIgnoreCase);
        // Counts as ground only when the vessel is not splashed and is less than
        // GroundIgnoreAltitudeMetres above the terrain.
        bool onGround = !vessel.Splashed && vessel.heightFromTerrain < GroundIgnoreAltitudeMetres;
        string biomeName = GetCurrentBiomeName(vessel);
        bool allowedBiome = !IsBlockedGroundBiome(biomeName);
        bool night = IsNightAtVessel(vessel);

        GUI.Label(new Rect(panel.x + 10f, panel.y + 87f, 240f, 18f), "KERBIN: " + DebugState(onKerbin) + "   GROUND: " + DebugState(onGround));
        GUI.Label(new Rect(panel.x + 10f, panel.y + 105f, 240f, 18f), "BIOME (" + biomeName + "): " + DebugState(allowedBiome));
        GUI.Label(new Rect(panel.x + 10f, panel.y + 123f, 240f, 18f), "NIGHT: " + DebugState(night));

        // The summary adds three conditions not shown on their own lines: no black-box tracking,
        // no ground entity already active, and the ground cooldown at zero or below.
        bool eligible = onKerbin && onGround && allowedBiome && night && !tracking && !groundEntityActive && groundEncounterCooldownTimer <= 0f;
        GUI.Label(new Rect(panel.x + 10f, panel.y + 149f, 240f, 18f), "GROUND SPAWN: " + (eligible ? "ELIGIBLE" : "BLOCKED"));
    }
    private static string DebugState(bool state)
    {
        return state ? "OK" : "BLOCKED";
    }
    /// <summary>
    /// Returns early when a button already exists, so repeated calls add no duplicate. It also does
    /// nothing while the ApplicationLauncher instance is still null.
    /// </summary>
    private void AddToolbarButton()
    {
        if (toolbarButton != null || ApplicationLauncher.Instance == null)
            return;

        // The icon is a 38x38 solid-black RGBA32 texture built in code with no mipmaps. Apply
        // pushes the filled pixels to the GPU before the texture is used.
        toolbarIcon = new Texture2D(38, 38, TextureFormat.RGBA32, false);
        Color[] blackPixels = new Color[38 * 38];
        for (int i = 0; i < blackPixels.Length; i++)
        {
            blackPixels[i] = Color.black;
        }
        toolbarIcon.SetPixels(blackPixels);
        toolbarIcon.Apply();

        // The on-true and on-false callbacks only flip toolbarVisible; the other four callbacks
        // are null. The button appears only in the flight scene.
        toolbarButton = ApplicationLauncher.Instance.AddModApplication(
            () => { toolbarVisible = true; },
            () => { toolbarVisible = false; },
            null,
            null,
            null,
            null,
            ApplicationLauncher.AppScenes.FLIGHT,
            toolbarIcon);
    }

    /// <summary>
    /// Setting the reference back to null lets AddToolbarButton create a new button later.
    /// </summary>
    private void RemoveToolbarButton()
    {
        if (toolbarButton == null)
            return;

        ApplicationLauncher.Instance.RemoveModApplication(toolbarButton);
        toolbarButton = null;
    }

    /// <summary>
    /// Evading shares the full reset and cooldown of a normal end.
    /// </summary>
    private void EvadeEncounter()
    {
        EndEncounter();
    }

    /// <summary>
    /// Returns every black-box encounter field to its idle value, restores the window and starts
    /// the random cooldown.
    /// </summary>
    private void EndEncounter()
    {
        tracking = false;
        arrived = false;
        arrivalHandled = false;
        tufxGlitchStarted = false;
        glitchFramesRemaining = 0;
        entityPosition = Vector3d.zero;
        entityReferenceBody = null;
        entityBodyRelativePosition = Vector3d.zero;
        lastTrackingVesselPosition = Vector3d.zero;
        hasLastTrackingVesselPosition = false;
        orbitalTetherOffset = Vector3d.zero;
        orbitalTetherActive = false;
        // The spawn distance goes back to the SpawnDistanceMetres default.
        currentSpawnDistanceMetres = SpawnDistanceMetres;
        closestEncounterDistance = 0d;
        survivalTimerStarted = false;
        survivalTimer = 0f;
        lastCountdownSecond = -1;
        // Clearing this flag lets the next encounter award its EVA science again.
        blackboxScienceAwarded = false;
        RestoreWindowPosition();
        // Max keeps any longer cooldown already running. If 500 s remain and randomCooldownSeconds
        // is 300, the timer stays at 500. If 10 s remain, it becomes 300.
        encounterCooldownTimer = Mathf.Max(encounterCooldownTimer, randomCooldownSeconds);
        // UpdateSound runs after all the flags are cleared, so it sees the idle state.
        UpdateSound();
    }

    /// <summary>
    /// Runs when a game state loads. It clears every entity and bridge so nothing from the previous
    /// session survives. Because it calls EndEncounter, the load also starts at least a full random
    /// cooldown.
    /// </summary>
    private void OnGameStateLoaded(ConfigNode gameState)
    {
        EndEncounter();
        DespawnGroundEntity();
        DespawnBulkEntity();
        DespawnLaytheCreature();
        DespawnSeaEntity();
        DespawnBloopEntity();
        DespawnRakeEntity();
        DespawnEyeEntity();
        DespawnGrabberEntity();
        DespawnDresSomething();
        // The bridges are null-checked, so each one may be absent.
        if (bdArmoryGpsBridge != null)
            bdArmoryGpsBridge.Clear();
        if (bdArmoryGroundRadarBridge != null)
            bdArmoryGroundRadarBridge.Clear();
        if (bdArmoryDamageBridge != null)
            bdArmoryDamageBridge.Clear();
        eyeLastObservedBody = null;
        safeMessageTimer = 0f;
        countdownTextShakeTimer = 0f;
        trackerVisible = false;
    }
    /// <summary>
    /// The subject id prefix picks the experiment. EVA reports follow a fixed priority: ground
    /// chase, then Tourist nearby, then bulk, then sea, then black box. Only the first matching
    /// branch is tried. If that branch's flag is already set, nothing is awarded, even when a lower
    /// branch would still qualify.
    /// </summary>
    private void OnScienceReceived(float science, ScienceSubject subject, ProtoVessel vessel, bool transmitted)
    {
        if (subject == null || string.IsNullOrEmpty(subject.id))
            return;
        bool isEvaReport = subject.id.StartsWith("evaReport@", StringComparison.OrdinalIgnoreCase);
        bool isSeismic = subject.id.StartsWith("seismicScan@", StringComparison.OrdinalIgnoreCase);
        if (isEvaReport)
        {
            if (groundEntityActive && groundEntityChasing)
                AwardEncounterScience(ref groundScienceAwarded, "EVA REPORT\nGET OUT OF THERE NOW!", 8f);
            else if (IsTouristMimicNearby())
                AwardEncounterScience(ref touristScienceAwarded, "EVA REPORT\nThe Tourist waves at you. Its visor is completely empty.", 4f);
            else if (bulkEntityActive)
                AwardEncounterScience(ref bulkEvaScienceAwarded, bulkEntityChasing ? "EVA REPORT\nRUN!" : "EVA REPORT\nThere's something nearby.", 8f);
            else if (seaEntityActive)
                AwardEncounterScience(ref seaScienceAwarded, "EVA REPORT\nNothing seems out of the ordinary...", 6f);
            else if (tracking)
                AwardEncounterScience(ref blackboxScienceAwarded, "EVA REPORT\nTo mission control, I see something. It's like a... black box?\n\nMission Control: I'm looking at your suit's camera. I don't see anything. You might just be going crazy.", 8f);
        }
        else if (isSeismic && bulkEntityActive)
        {
            // Seismic scans count only with the bulk entity active. They use their own flag, so
            // one bulk encounter can pay both the EVA and the seismometer bonus once each.
            AwardEncounterScience(ref bulkSeismometerScienceAwarded, bulkEntityChasing ? "SEISMOMETER REPORT\nYou should really be running instead of doing science scans." : "SEISMOMETER REPORT\nThe seismometer detects rhythmic pulses of seismic activity, definitely not natural.", 10f);
        }
    }
    /// <summary>
    /// Follows the same priority chain as OnScienceReceived, but edits the ScienceData itself and
    /// shares the same awarded flags. Whichever of the two events runs first for an encounter takes
    /// the bonus.
    /// </summary>
    private void OnExperimentDeployed(ScienceData data)
    {
        if (data == null || string.IsNullOrEmpty(data.subjectID))
            return;
        bool isEvaReport = data.subjectID.StartsWith("evaReport@", StringComparison.OrdinalIgnoreCase);
        bool isSeismic = data.subjectID.StartsWith("seismicScan@", StringComparison.OrdinalIgnoreCase);
        if (isEvaReport)
        {
            if (groundEntityActive && groundEntityChasing)
            {
                // The suffix is appended on every matching call, whether or not science is still
                // awarded.
                data.title = data.title + " (While getting chased by mimic)";
                ApplyEncounterExperimentResult(data, ref groundScienceAwarded, "GET OUT OF THERE NOW!", 8f);
            }
            else if (IsTouristMimicNearby())
            {
                data.title = data.title + " (Near Tourist mimic)";
                ApplyEncounterExperimentResult(data, ref touristScienceAwarded, "The Tourist waves at you. Its visor is completely empty.", 4f);
            }
            else if (bulkEntityActive)
                ApplyEncounterExperimentResult(data, ref bulkEvaScienceAwarded, bulkEntityChasing ? "RUN!" : "There's something nearby.", 8f);
            else if (seaEntityActive)
                ApplyEncounterExperimentResult(data, ref seaScienceAwarded, "Nothing seems out of the ordinary...", 6f);
            else if (tracking)
                ApplyEncounterExperimentResult(data, ref blackboxScienceAwarded, "To mission control, I see something. It's like a... black box?\n\nI'm looking at your suit's camera. I don't see anything. You might just be going crazy.", 8f);
        }
        else if (isSeismic && bulkEntityActive)
        {
            ApplyEncounterExperimentResult(data, ref bulkSeismometerScienceAwarded, bulkEntityChasing ? "You should really be running instead of doing science scans." : "The seismometer detects rhythmic pulses of seismic activity, definitely not natural.", 10f);
        }
    }

    /// <summary>
    /// The report text is always written into the data, even when the bonus was already paid.
    /// </summary>
    private static void ApplyEncounterExperimentResult(ScienceData data, ref bool awarded, string report, float bonusScience)
    {
        data.extraResultString = report;
        AwardEncounterScience(ref awarded, report, bonusScience);
    }

    /// <summary>
    /// The flag is the caller's field, passed by ref, so each flag pays at most once until
    /// something else resets it. The flag is set and the message posted even when the
    /// ResearchAndDevelopment instance is null and no science is added. F0 shows a bonus of 8 as
    /// "+8".
    /// </summary>
    private static void AwardEncounterScience(ref bool awarded, string report, float bonusScience)
    {
        if (awarded)
            return;
        awarded = true;
        if (ResearchAndDevelopment.Instance != null)
            ResearchAndDevelopment.Instance.AddScience(bonusScience, TransactionReasons.ScienceTransmission);
        ScreenMessages.PostScreenMessage(report + "\n+" + bonusScience.ToString("F0") + " science", 8f, ScreenMessageStyle.UPPER_LEFT);
    }
    /// <summary>
    /// True only when the ground entity is active and is the Tourist variant, and the active vessel
    /// is on the same body within 100 m straight-line distance.
    /// </summary>
    private bool IsTouristMimicNearby()
    {
        if (!groundEntityActive || groundVariant != GroundVariant.Tourist || groundEntityBody == null)
            return false;
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.mainBody != groundEntityBody)
            return false;
        Vector3d target = groundEntityBody.position + groundEntityRelativePosition;
        return (vessel.GetWorldPos3D() - target).magnitude <= 100f;
    }

    /// <summary>
    /// Terror applies while the black box is tracking but has not arrived, or while the ground,
    /// bulk or rake entity is chasing without standing down or retreating. A sea chase has no such
    /// exemptions.
    /// </summary>
    private void UpdateCrewTerror()
    {
        bool shouldTerrify = (tracking && !arrived)
                             || (groundEntityChasing && !groundEntityStandingDown && !groundEntityRetreating)
                             || (bulkEntityChasing && !bulkEntityStandingDown && !bulkEntityRetreating)
                             || seaEntityChasing
                             || (rakeEntityChasing && !rakeEntityStandingDown && !rakeEntityRetreating);
        if (!shouldTerrify)
        {
            // When calm, the saved courage values are written back and the dictionary is emptied.
            crewTerrorActive = false;
            RestoreCrewCourage();
            return;
        }

        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null)
            return;

        foreach (ProtoCrewMember crew in vessel.GetVesselCrew())
        {
            if (crew == null)
                continue;
            // Courage is recorded only the first time a crew member is seen. Later calls therefore
            // do not overwrite the original with the zero set below.
            if (!courageBeforeTerror.ContainsKey(crew))
                courageBeforeTerror.Add(crew, crew.courage);
            crew.courage = 0f;
        }
        crewTerrorActive = true;
        // Expressions are forced right away here; LateUpdate then repeats this on every frame
        // while crewTerrorActive stays set.
        ForceTerrifiedExpressions(vessel);
    }

    /// <summary>
    /// Unity runs LateUpdate after every Update in the frame, so the forced expression values are
    /// written last.
    /// </summary>
    public void LateUpdate()
    {
        if (crewTerrorActive && FlightGlobals.ActiveVessel != null)
            ForceTerrifiedExpressions(FlightGlobals.ActiveVessel);
    }

    /// <summary>
    /// Searches every part, including inactive children and each part's internal model, so
    /// expression components both outside and inside the vessel are reached.
    /// </summary>
    private static void ForceTerrifiedExpressions(Vessel vessel)
    {
        if (vessel == null || vessel.parts == null)
            return;

        foreach (Part part in vessel.parts)
        {
            if (part == null)
                continue;
            ForceTerrifiedExpressions(part.gameObject.GetComponentsInChildren<kerbalExpressionSystem>(true));
            if (part.internalModel != null)
                ForceTerrifiedExpressions(part.internalModel.gameObject.GetComponentsInChildren<kerbalExpressionSystem>(true));
        }
    }

    /// <summary>
    /// Each reflected field is skipped when it is null, so a field that could not be found does not
    /// stop the others from being written.
    /// </summary>
    private static void ForceTerrifiedExpressions(kerbalExpressionSystem[] systems)
    {
        foreach (kerbalExpressionSystem expression in systems)
        {
            if (expression == null)
                continue;
            if (ExpressionPanicLevelField != null)
                ExpressionPanicLevelField.SetValue(expression, 1f);
            if (ExpressionFearFactorField != null)
                ExpressionFearFactorField.SetValue(expression, 1f);
            if (ExpressionWheeLevelField != null)
                ExpressionWheeLevelField.SetValue(expression, 0f);
            if (ExpressionTargetField != null)
                ExpressionTargetField.SetValue(expression, -1f);
            if (ExpressionCurrentField != null)
                ExpressionCurrentField.SetValue(expression, -1f);
        }
    }

    /// <summary>
    /// Keys that are now null are skipped. Clearing the dictionary afterwards means the next terror
    /// period records fresh values.
    /// </summary>
    private void RestoreCrewCourage()
    {
        foreach (KeyValuePair<ProtoCrewMember, float> kvp in courageBeforeTerror)
        {
            if (kvp.Key != null)
                kvp.Key.courage = kvp.Value;
        }
        courageBeforeTerror.Clear();
    }

    /// <summary>
    /// Runs once per 2 s of unscaled time, so pausing or time warp does not change the cadence.
    /// Restoring also waits for this tick, so speeds can stay raised for up to 2 s after the last
    /// entity goes away.
    /// </summary>
    private void UpdateEvaPanicSpeed()
    {
        evaPanicSpeedCheckTimer -= Time.unscaledDeltaTime;
        if (evaPanicSpeedCheckTimer > 0f)
            return;
        evaPanicSpeedCheckTimer = 2f;

        // Any active entity is enough, chasing or not, which is a wider condition than the one
        // used for crew terror.
        bool panicSpeedShouldBeActive = tracking || groundEntityActive || bulkEntityActive || seaEntityActive || rakeEntityActive;
        if (!panicSpeedShouldBeActive)
        {
            RestoreEvaPanicSpeed();
            return;
        }

        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.parts == null)
            return;

        foreach (Part part in vessel.parts)
        {
            if (part == null)
                continue;
            // Parts without a KerbalEVA module are skipped, as are all parts when either reflected
            // speed field is missing.
            KerbalEVA eva = part.FindModuleImplementing<KerbalEVA>();
            if (eva == null || EvaRunSpeedField == null || EvaBoundSpeedField == null)
                continue;
            EvaSpeedState originalSpeed;
            // Each module's original speeds are captured once, and the multiplier is always
            // applied to those originals. A run speed of 2.0 therefore stays at 3.0 on every tick
            // instead of growing to 4.5.
            if (!evaSpeedBeforePanic.TryGetValue(eva, out originalSpeed))
            {
                originalSpeed = new EvaSpeedState();
                // The unboxing cast assumes both reflected fields hold float values.
                originalSpeed.runSpeed = (float)EvaRunSpeedField.GetValue(eva);
                originalSpeed.boundSpeed = (float)EvaBoundSpeedField.GetValue(eva);
                evaSpeedBeforePanic.Add(eva, originalSpeed);
            }
            EvaRunSpeedField.SetValue(eva, originalSpeed.runSpeed * 1.5f);
            EvaBoundSpeedField.SetValue(eva, originalSpeed.boundSpeed * 1.5f);
        }
    }

    /// <summary>
    /// Writes the saved speeds back to modules that still exist, then empties the dictionary so the
    /// next panic recaptures them.
    /// </summary>
    private void RestoreEvaPanicSpeed()
    {
        foreach (KeyValuePair<KerbalEVA, EvaSpeedState> kvp in evaSpeedBeforePanic)
        {
            if (kvp.Key == null)
                continue;
            if (EvaRunSpeedField != null)
                EvaRunSpeedField.SetValue(kvp.Key, kvp.Value.runSpeed);
            if (EvaBoundSpeedField != null)
                EvaBoundSpeedField.SetValue(kvp.Key, kvp.Value.boundSpeed);
        }
        evaSpeedBeforePanic.Clear();
    }
    private void SpawnGroundEntity()
    {
        SpawnGroundEntity(PickGroundVariant(), false);
    }

    /// <summary>
    /// Returns a point 200 m ahead of the vessel in the local horizontal plane. The vertical
    /// component is removed from the forward axis. If what remains is under 0.1 in length (within
    /// about 5.7 degrees of straight up or down), the flattened right axis is used instead. Returns
    /// zero when the vessel or body is null.
    /// </summary>
    private static Vector3d GetTestSpawnAhead(Vessel vessel, CelestialBody body)
    {
        if (vessel == null || body == null)
            return Vector3d.zero;
        Vector3d up = (vessel.GetWorldPos3D() - body.position).normalized;
        Vector3d forward = vessel.transform.forward;
        forward -= up * Vector3d.Dot(forward, up);
        if (forward.sqrMagnitude < 0.01)
            forward = (Vector3d)vessel.transform.right - up * Vector3d.Dot((Vector3d)vessel.transform.right, up);
        return vessel.GetWorldPos3D() + forward.normalized * 200.0;
    }

    /// <summary>
    /// Spawns normally and then moves the entity 200 m ahead onto the ground. It returns early if
    /// the spawn left the entity inactive or without a body.
    /// </summary>
    private void SpawnGroundEntityForTesting(Vessel vessel)
    {
        SpawnGroundEntity();
        if (!groundEntityActive || groundEntityBody == null)
            return;

        Vector3d projected = ProjectToGround(GetTestSpawnAhead(vessel, groundEntityBody), groundEntityBody);
        // The body-relative offset is updated so later frames keep the new position. The object is
        // moved directly so the change also shows on this frame.
        groundEntityRelativePosition = projected - groundEntityBody.position;
        if (groundEntityObject != null)
            groundEntityObject.transform.position = projected;
    }

    private void SpawnBulkEntityForTesting(Vessel vessel)
    {
        SpawnBulkEntity();
        if (!bulkEntityActive || bulkEntityBody == null)
            return;

        Vector3d projected = ProjectToGround(GetTestSpawnAhead(vessel, bulkEntityBody), bulkEntityBody);
        bulkEntityRelativePosition = projected - bulkEntityBody.position;
        if (bulkEntityObject != null)
            bulkEntityObject.transform.position = projected;
    }

    private void SpawnLaytheCreatureForTesting(Vessel vessel)
    {
        SpawnLaytheCreature();
        if (!laytheCreatureActive || laytheCreatureBody == null)
            return;

        Vector3d projected = ProjectToGround(GetTestSpawnAhead(vessel, laytheCreatureBody), laytheCreatureBody);
        laytheCreatureRelativePosition = projected - laytheCreatureBody.position;
        if (laytheCreatureObject != null)
            laytheCreatureObject.transform.position = projected;
    }

    private void SpawnSeaEntityForTesting(Vessel vessel)
    {
        SpawnSeaEntity();
        if (!seaEntityActive || seaEntityBody == null)
            return;

        // Projects with ProjectToEveSea instead of ProjectToGround.
        Vector3d projected = ProjectToEveSea(GetTestSpawnAhead(vessel, seaEntityBody), seaEntityBody);
        seaEntityRelativePosition = projected - seaEntityBody.position;
        if (seaEntityObject != null)
            seaEntityObject.transform.position = projected;
    }
    private void SpawnBloopEntityForTesting(Vessel vessel)
    {
        SpawnBloopEntity(true);
        if (!bloopEntityActive || bloopEntityBody == null)
            return;

        // Projects with ProjectToBloopSea.
        Vector3d projected = ProjectToBloopSea(GetTestSpawnAhead(vessel, bloopEntityBody), bloopEntityBody);
        bloopEntityRelativePosition = projected - bloopEntityBody.position;
        if (bloopEntityObject != null)
            bloopEntityObject.transform.position = projected;
    }
    /// <summary>
    /// The eye gets no projection. Its stored position is the raw point 200 m ahead, at the
    /// vessel's own altitude, and it is set only when the vessel and its body exist.
    /// </summary>
    private void SpawnEyeEntityForTesting(Vessel vessel)
    {
        ForceSpawnEyeEntity();
        if (eyeEntityActive && vessel != null && vessel.mainBody != null)
            eyeEntityPosition = GetTestSpawnAhead(vessel, vessel.mainBody);
    }
    /// <summary>
    /// Random.value lies in [0, 1]. This gives a 45% chance each of Pilot and Engineer, and 5% each
    /// of Scientist and Tourist; a roll of exactly 1 falls to Tourist.
    /// </summary>
    private static GroundVariant PickGroundVariant()
    {
        float roll = UnityEngine.Random.value;
        if (roll < 0.45f)
            return GroundVariant.Pilot;
        if (roll < 0.90f)
            return GroundVariant.Engineer;
        if (roll < 0.95f)
            return GroundVariant.Scientist;
        return GroundVariant.Tourist;
    }
}
