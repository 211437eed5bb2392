/*
 * Draws the tracker's immediate-mode interface during flight, reading flags and positions that the
 * rest of the class keeps in shared fields. OnGUI picks, in a fixed order, which pieces to draw:
 * map contacts, a draggable toolbar window, per-entity debug radars, a survival countdown,
 * full-screen entity overlays and the tracker window. The toolbar window has debug spawn buttons
 * that appear only when the active vessel's body, splash state and height above terrain suit that
 * entity. It also has toggles that write straight into fields read by the other draw paths. Debug
 * sky beacons are line renderers held in four fields; they are created lazily and destroyed when
 * their entity goes inactive or debugging is switched off. Each radar turns an entity's
 * body-relative position into the vessel's local frame and plots its horizontal bearing in a fixed
 * box.
 */
using System;
using System.Diagnostics;
using UnityEngine;

public partial class EntityTracker : MonoBehaviour
{
    /// <summary>
    /// Unity can call this more than once per frame, for layout and repaint events, so it only
    /// reads state and draws; anything that changes state happens inside button and toggle
    /// handlers. Later calls draw on top of earlier ones.
    /// </summary>
    public void OnGUI()
    {
        // Outside the flight scene nothing at all is drawn, including the countdown.
        if (!HighLogic.LoadedSceneIsFlight) return;

        if (unknownMapContacts && MapView.MapIsEnabled)
            DrawUnknownMapContacts();

        // GUI.Window returns the rect after any drag, so writing it back keeps the window where
        // the player left it. The id windowId + 1 keeps it apart from the tracker window, which
        // uses windowId.
        if (toolbarVisible)
            toolbarPanel = GUI.Window(windowId + 1, toolbarPanel, DrawToolbarPanel, "ENTITY TRACKER");

        // Each radar needs both the debug toggle and its own entity's active flag. All radars use
        // the same bottom-right rectangle.
        if (groundEntityDebugRadar && groundEntityActive)
            DrawGroundEntityRadar();
        if (groundEntityDebugRadar && bulkEntityActive)
            DrawBulkEntityRadar();
        if (groundEntityDebugRadar && laytheCreatureActive)
            DrawLaytheCreatureRadar();
        if (groundEntityDebugRadar && seaEntityActive)
            DrawSeaEntityRadar();
        if (groundEntityDebugRadar && bloopEntityActive)
            DrawBloopEntityRadar();
        if (groundEntityDebugRadar && rakeEntityActive)
            DrawRakeEntityRadar();
        if (groundEntityDebugRadar && dresSomethingActive)
            DrawDresSomethingRadar();
        // The spawn debug panel depends only on the radar toggle, not on any entity being active.
        if (groundEntityDebugRadar)
            DrawSpawnDebugPanel();

        // Survival countdown, drawn even with debug tools disabled.
        DrawSurvivalCountdown();

        // The eye warning and overlay are hidden while the map view is open, as are the grabber
        // and Dres overlays below.
        if (eyeEntityActive && !MapView.MapIsEnabled)
        {
            DrawEyeWarning();
            DrawEyeOverlay();
        }
        if (grabberEntityActive && !MapView.MapIsEnabled)
            DrawGrabberOverlay();

        if (dresSomethingActive && !MapView.MapIsEnabled)
            DrawDresSomethingOverlay();

        // Past this point the visual overlay needs tracking, but the Dres check lets the tracker
        // window still appear when only the Dres anomaly is active.
        if (!tracking && !dresSomethingActive) return;

        if (tracking)
            DrawVisualOverlay();

        if (debugTools && trackerVisible)
            trackerPanel = GUI.Window(windowId, trackerPanel, DrawTracker, "ENTITY TRACKER");
    }

    /// <summary>
    /// Builds a fresh style from the skin's label on every call, so size and colour changes here
    /// never leak into other labels. The font is 35% of the shorter screen side; on a 1920 by 1080
    /// screen that is round(1080 × 0.35) = 378.
    /// </summary>
    private void DrawSurvivalCountdown()
    {
        GUIStyle countStyle = new GUIStyle(GUI.skin.label);
        countStyle.fontSize = Mathf.RoundToInt(Mathf.Min(Screen.width, Screen.height) * 0.35f);
        countStyle.fontStyle = FontStyle.Bold;
        countStyle.alignment = TextAnchor.MiddleCenter;

        if (survivalTimerStarted)
        {
            // CeilToInt rounds the remaining time up. For example, escape 30 and timer 20.5 leave
            // 9.5, which shows 10, and the label keeps showing 1 until the time is fully used.
            int seconds = Mathf.CeilToInt(survivalEscapeSeconds - survivalTimer);
            // Only the last ten seconds are shown. A value of zero or less, meaning the timer has
            // passed the escape time, draws nothing.
            if (seconds > 0 && seconds <= 10)
            {
                // While the shake timer is positive, the text jumps to a new random offset of up
                // to 28 pixels on each GUI event.
                Vector2 countdownShakeOffset = countdownTextShakeTimer > 0f ? UnityEngine.Random.insideUnitCircle * 28f : Vector2.zero;
                countStyle.normal.textColor = new Color(1f, 0f, 0f, 0.55f);
                // The label rect covers the whole screen, shifted by the shake, so MiddleCenter
                // puts the number in the middle of the screen.
                GUI.Label(new Rect(countdownShakeOffset.x, countdownShakeOffset.y, Screen.width, Screen.height), seconds.ToString(), countStyle);
            }
        }

        // The SAFE message is independent of the countdown and can draw in the same pass. Its
        // alpha is timer/10 clamped to 0..1 and scaled by 0.8. For example, 5 seconds left gives
        // 0.4, and anything from 10 up gives 0.8.
        if (safeMessageTimer > 0f)
        {
            float safeAlpha = Mathf.Clamp01(safeMessageTimer / 10f) * 0.8f;
            // The same style is reused with a smaller font, 24% of the shorter side, which is 259
            // at 1080 pixels.
            countStyle.fontSize = Mathf.RoundToInt(Mathf.Min(Screen.width, Screen.height) * 0.24f);
            countStyle.normal.textColor = new Color(0.25f, 1f, 0.35f, safeAlpha);
            GUI.Label(new Rect(0f, 0f, Screen.width, Screen.height), "SAFE", countStyle);
        }
    }

    /// <summary>
    /// Window callback for the toolbar. The id argument is not read. The scroll view always shows a
    /// vertical bar so the long list stays reachable on small screens.
    /// </summary>
    private void DrawToolbarPanel(int id)
    {
        toolbarScrollPosition = GUILayout.BeginScrollView(toolbarScrollPosition, false, true);
        GUILayout.Label(tracking ? "SIGNAL ACTIVE" : "NO ACTIVE SIGNAL");

        if (debugTools)
        {
            Vessel activeVessel = FlightGlobals.ActiveVessel;
            // One button with three labels: it forces an encounter when nothing is tracked, or
            // shows or hides the tracker when something is. ToggleTracking handles every case.
            if (GUILayout.Button(tracking ? (trackerVisible ? "Hide tracker" : "Show tracker") : "Force encounter")) ToggleTracking();
            // Ground spawns need Kerbin (name compared case-insensitively), a vessel that is not
            // splashed down, and a height above terrain below GroundIgnoreAltitudeMetres. The
            // Moho/Eve check below follows the same rule, with IsBulkEntityBody deciding the body.
            bool canSpawnGroundEntity = activeVessel != null && activeVessel.mainBody != null && string.Equals(activeVessel.mainBody.bodyName, "Kerbin", StringComparison.OrdinalIgnoreCase)
                && !activeVessel.Splashed && activeVessel.heightFromTerrain < GroundIgnoreAltitudeMetres;
            bool canSpawnBulkEntity = activeVessel != null && activeVessel.mainBody != null && IsBulkEntityBody(activeVessel.mainBody)
                && !activeVessel.Splashed && activeVessel.heightFromTerrain < GroundIgnoreAltitudeMetres;
            bool canSpawnSeaEntity = CanSeaEntityTarget(activeVessel);
            bool canSpawnBloop = activeVessel != null && activeVessel.mainBody != null && string.Equals(activeVessel.mainBody.bodyName, "Laythe", StringComparison.OrdinalIgnoreCase);
            // The Laythe land creature takes the Bloop's Laythe check and adds the same
            // not-splashed, near-ground conditions.
            bool canSpawnLaytheCreature = canSpawnBloop
                && activeVessel != null && !activeVessel.Splashed && activeVessel.heightFromTerrain < GroundIgnoreAltitudeMetres;
            // The eye can be spawned while orbiting or flying near either Jool or Bop.
            bool canSpawnEye = activeVessel != null && activeVessel.mainBody != null
                && (string.Equals(activeVessel.mainBody.bodyName, "Jool", StringComparison.OrdinalIgnoreCase) || string.Equals(activeVessel.mainBody.bodyName, "Bop", StringComparison.OrdinalIgnoreCase));
            bool canSpawnGrabber = IsEligibleForGrabberEncounter(activeVessel);
            bool canSpawnDres = activeVessel != null && activeVessel.mainBody != null && string.Equals(activeVessel.mainBody.bodyName, "Dres", StringComparison.OrdinalIgnoreCase);
            // Because the eligibility flag comes first, the button is not laid out at all when the
            // vessel does not qualify. The click handler runs only on the event in which Button
            // returns true.
            if (canSpawnGroundEntity && GUILayout.Button("Spawn ground entity")) SpawnGroundEntity();
            if (canSpawnGroundEntity && GUILayout.Button("Spawn ground entity 200 m ahead")) SpawnGroundEntityForTesting(activeVessel);
            if (canSpawnBulkEntity && GUILayout.Button("Spawn Moho/Eve entity")) SpawnBulkEntity();
            if (canSpawnBulkEntity && GUILayout.Button("Spawn Moho/Eve entity 200 m ahead")) SpawnBulkEntityForTesting(activeVessel);
            if (canSpawnSeaEntity && GUILayout.Button("Spawn Eve sea entity")) SpawnSeaEntity();
            if (canSpawnSeaEntity && GUILayout.Button("Spawn Eve sea entity 200 m ahead")) SpawnSeaEntityForTesting(activeVessel);
            if (canSpawnBloop && GUILayout.Button("Spawn Laythe Bloop")) SpawnBloopEntity(true);
            if (canSpawnBloop && GUILayout.Button("Spawn Laythe Bloop 200 m ahead")) SpawnBloopEntityForTesting(activeVessel);
            if (canSpawnLaytheCreature && GUILayout.Button("Spawn Laythe land creature")) SpawnLaytheCreature();
            if (canSpawnLaytheCreature && GUILayout.Button("Spawn Laythe land creature 200 m ahead")) SpawnLaytheCreatureForTesting(activeVessel);
            if (canSpawnEye && GUILayout.Button("Spawn Jool Eye")) ForceSpawnEyeEntity();
            if (canSpawnEye && GUILayout.Button("Spawn Jool Eye 200 m ahead")) SpawnEyeEntityForTesting(activeVessel);
            if (canSpawnGrabber && GUILayout.Button("Spawn Grabber")) SpawnGrabberEntity(activeVessel);
            if (canSpawnDres && GUILayout.Button("Spawn Dres anomaly")) SpawnDresSomething(activeVessel);
            if (GUILayout.Button("Debug: force local ambient sound")) ForceLocalAmbientSound();
            groundEntityDebugRadar = GUILayout.Toggle(groundEntityDebugRadar, "Debug: entity radar / locator");
            debugGroundEntityBeacons = GUILayout.Toggle(debugGroundEntityBeacons, "Debug: ground-entity sky beacons");
            // Unlike the plain toggles around it, the fog setting goes through
            // SetDebugWaterFogDisabled and only when the value actually changes, so its side
            // effects run once per change rather than on every GUI event.
            bool newDebugDisableWaterFog = GUILayout.Toggle(debugDisableWaterFog, "Debug: disable water fog");
            if (newDebugDisableWaterFog != debugDisableWaterFog) SetDebugWaterFogDisabled(newDebugDisableWaterFog);
            debugImmortality = GUILayout.Toggle(debugImmortality, "Debug: immortality");
            if (GUILayout.Button("Debug: teleport to active monster")) TeleportToActiveMonster();
        }

        GUILayout.Label("GROUND: " + groundEntityStatus);
        GUILayout.Label("MOHO/EVE: " + bulkEntityStatus);
        GUILayout.Label("EVE OCEAN: " + seaEntityStatus);
        GUILayout.Label("LAYTHE BLOOP: " + bloopEntityStatus);
        GUILayout.Label("LAYTHE LAND: " + laytheCreatureStatus);
        GUILayout.Label("RAKE: " + rakeEntityStatus);
        // The eye status comes from two flags, so chasing is shown only while the eye is active.
        GUILayout.Label("JOOL EYE: " + (eyeEntityActive ? (eyeEntityChasing ? "CHASING" : "WATCHING") : "NONE"));
        GUILayout.Label("GRABBER: " + grabberEntityStatus);
        GUILayout.Label("DRES ANOMALY: " + dresSomethingStatus);
        // Each credit button opens an external web page through Application.OpenURL.
        if (GUILayout.Button("Sea monster model credit: sea_model_artist")) Application.OpenURL("https://sketchfab.com/sea_model_artist");
        if (GUILayout.Button("Bloop model credit: bloop_model_artist")) Application.OpenURL("https://sketchfab.com/bloop_model_artist");
        if (GUILayout.Button("Laythe land creature model credit: Land Model Studio")) Application.OpenURL("https://sketchfab.com/land_model_studio");
        GUILayout.Space(4f);
        GUILayout.Label("Return to Space Center to evade.");
        GUILayout.EndScrollView();
        // With no rect argument, DragWindow makes the whole window a drag handle. Calling it last
        // lets the controls above take their clicks first.
        GUI.DragWindow();
    }

    /// <summary>
    /// When debug tools or the beacon toggle are off, every beacon is destroyed at once. Otherwise
    /// each beacon is updated or removed on its own.
    /// </summary>
    private void UpdateGroundEntityDebugBeacons()
    {
        if (!debugTools || !debugGroundEntityBeacons)
        {
            DestroyGroundEntityDebugBeacons();
            return;
        }

        // Each beacon's active flag also needs its GameObject to exist. Vector3.zero is only
        // passed when the object is null, and in that case active is false, so the position is
        // never used.
        UpdateGroundEntityDebugBeacon(ref mimicDebugBeacon, groundEntityActive && groundEntityObject != null, groundEntityObject != null ? groundEntityObject.transform.position : Vector3.zero, groundEntityBody, new Color(1f, 0.05f, 0.75f, 0.9f));
        UpdateGroundEntityDebugBeacon(ref bulkDebugBeacon, bulkEntityActive && bulkEntityObject != null, bulkEntityObject != null ? bulkEntityObject.transform.position : Vector3.zero, bulkEntityBody, new Color(1f, 0.2f, 0.05f, 0.9f));
        UpdateGroundEntityDebugBeacon(ref laytheDebugBeacon, laytheCreatureActive && laytheCreatureObject != null, laytheCreatureObject != null ? laytheCreatureObject.transform.position : Vector3.zero, laytheCreatureBody, new Color(0.05f, 0.9f, 1f, 0.9f));
        // The Dres anomaly has no GameObject here, so its position is rebuilt from the body
        // position plus the stored offset. The cast to Vector3 drops double precision.
        UpdateGroundEntityDebugBeacon(ref dresSomethingDebugBeacon, dresSomethingActive && dresSomethingBody != null, dresSomethingBody != null ? (Vector3)(dresSomethingBody.position + dresSomethingRelativePosition) : Vector3.zero, dresSomethingBody, new Color(1f, 0.08f, 0.08f, 0.9f));
    }

    /// <summary>
    /// Static helper that takes the beacon field by ref, so it can create or destroy the object and
    /// write the result back to the caller's field.
    /// </summary>
    private static void UpdateGroundEntityDebugBeacon(ref GameObject beacon, bool active, Vector3 entityPosition, CelestialBody body, Color color)
    {
        // An inactive entity or a missing body destroys the beacon and clears the field, so the
        // next active call builds a new one.
        if (!active || body == null)
        {
            if (beacon != null) UnityEngine.Object.Destroy(beacon);
            beacon = null;
            return;
        }

        // The object and its material are created only once and then reused on every later update.
        if (beacon == null)
        {
            beacon = new GameObject("BelteTo_DebugGroundBeacon");
            LineRenderer line = beacon.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.startWidth = 2.5f;
            // The line widens from 2.5 at the entity to 16 at the top so it stays visible from far
            // away.
            line.endWidth = 16f;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            // If the first shader is not found, the sprite shader is used instead.
            Shader s = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
            line.material = new Material(s);
        }

        LineRenderer renderer = beacon.GetComponent<LineRenderer>();
        // If the renderer is missing, the beacon is left as it is and not repositioned.
        if (renderer == null) return;
        // Up is the radial direction from the body centre through the entity, so the beam stands
        // vertical on any body.
        Vector3 up = (entityPosition - (Vector3)body.position).normalized;
        renderer.startColor = color;
        // The end colour keeps the hue but drops alpha to 0.05, so the beam fades toward its top.
        renderer.endColor = new Color(color.r, color.g, color.b, 0.05f);
        // The beam runs from 2 m to 18,000 m above the entity along that radial.
        renderer.SetPosition(0, entityPosition + up * 2f);
        renderer.SetPosition(1, entityPosition + up * 18000f);
    }

    /// <summary>
    /// Destroys each beacon that exists and then nulls every field, so
    /// UpdateGroundEntityDebugBeacon later sees null and rebuilds.
    /// </summary>
    private void DestroyGroundEntityDebugBeacons()
    {
        if (mimicDebugBeacon != null) UnityEngine.Object.Destroy(mimicDebugBeacon);
        if (bulkDebugBeacon != null) UnityEngine.Object.Destroy(bulkDebugBeacon);
        if (laytheDebugBeacon != null) UnityEngine.Object.Destroy(laytheDebugBeacon);
        if (dresSomethingDebugBeacon != null) UnityEngine.Object.Destroy(dresSomethingDebugBeacon);
        mimicDebugBeacon = null;
        bulkDebugBeacon = null;
        laytheDebugBeacon = null;
        dresSomethingDebugBeacon = null;
    }
    

    /// <summary>
    /// Plots the ground entity's bearing and distance relative to the active vessel. The four
    /// radars below use the same layout and maths.
    /// </summary>
    private void DrawGroundEntityRadar()
    {
        Vessel activeVessel = FlightGlobals.ActiveVessel;
        if (activeVessel == null || groundEntityBody == null) return;

        // The world position is rebuilt each call from the body's current position plus the stored
        // relative offset, so it follows the body as it moves.
        Vector3d groundPosition = groundEntityBody.position + groundEntityRelativePosition;
        // InverseTransformDirection rotates the world offset into the vessel's local axes,
        // ignoring position and scale.
        Vector3 offset = activeVessel.transform.InverseTransformDirection(groundPosition - activeVessel.GetWorldPos3D());
        // Range is the full 3D distance, vertical part included, while the dot uses only the
        // horizontal part.
        double range = (groundPosition - activeVessel.GetWorldPos3D()).magnitude;
        // A 190 pixel square placed 18 pixels in from the bottom-right corner.
        Rect rect = new Rect(Screen.width - 190f - 18f, Screen.height - 190f - 18f, 190f, 190f);
        GUI.Box(rect, "GROUND ENTITY DEBUG RADAR");
        // The centre sits 106 pixels down, below the box's middle at 95, leaving room for the
        // title and above the two text rows.
        Vector2 center = new Vector2(rect.x + 95f, rect.y + 106f);
        GUI.Label(new Rect(center.x - 8f, center.y - 8f, 16f, 16f), "+");
        // Only the local x and z components count toward the plotted distance. The local y
        // component is ignored.
        float flat = new Vector2(offset.x, offset.z).magnitude;
        // Linear scale with GroundSpawnMaximumMetres at 72 pixels, capped there. For example, if
        // the maximum were 1000 m, 500 m would plot at 36 pixels and 3000 m would stay at 72.
        float radarScale = Mathf.Min(72f, flat * 72f / GroundSpawnMaximumMetres);
        // Below 0.01 m the heading is zero and the dot sits on the centre cross, which avoids
        // normalizing a near-zero vector.
        Vector2 heading = flat > 0.01f ? new Vector2(offset.x, offset.z).normalized : Vector2.zero;
        // The z value is negated because GUI y grows downward, so local +z appears above the
        // centre.
        Vector2 dot = center + new Vector2(heading.x * radarScale, -heading.y * radarScale);
        GUIStyle dotStyle = new GUIStyle(GUI.skin.label);
        dotStyle.fontSize = 22;
        dotStyle.fontStyle = FontStyle.Bold;
        dotStyle.normal.textColor = Color.magenta;
        dotStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(dot.x - 12f, dot.y - 12f, 24f, 24f), "●", dotStyle);
        GUIStyle labelStyle = new GUIStyle(GUI.skin.label);
        labelStyle.fontSize = 11;
        labelStyle.normal.textColor = Color.white;
        labelStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(rect.x + 8f, rect.y + 145f, 174f, 18f), "RANGE " + FormatDistance(range), labelStyle);
        GUI.Label(new Rect(rect.x + 8f, rect.y + 163f, 174f, 18f), groundEntityChasing ? "STATE: CHASING" : "STATE: DORMANT", labelStyle);
    }

    /// <summary>
    /// Same radar, scaled by DresSomethingSpawnMaximumMetres and drawn with a red dot.
    /// </summary>
    private void DrawDresSomethingRadar()
    {
        Vessel activeVessel = FlightGlobals.ActiveVessel;
        if (activeVessel == null || dresSomethingBody == null) return;
        Vector3d targetPosition = dresSomethingBody.position + dresSomethingRelativePosition;
        Vector3 offset = activeVessel.transform.InverseTransformDirection(targetPosition - activeVessel.GetWorldPos3D());
        double range = (targetPosition - activeVessel.GetWorldPos3D()).magnitude;
        Rect rect = new Rect(Screen.width - 190f - 18f, Screen.height - 190f - 18f, 190f, 190f);
        GUI.Box(rect, "DRES ANOMALY DEBUG RADAR");
        Vector2 center = new Vector2(rect.x + 95f, rect.y + 106f);
        GUI.Label(new Rect(center.x - 8f, center.y - 8f, 16f, 16f), "+");
        float flat = new Vector2(offset.x, offset.z).magnitude;
        float radarScale = Mathf.Min(72f, flat * 72f / DresSomethingSpawnMaximumMetres);
        Vector2 heading = flat > 0.01f ? new Vector2(offset.x, offset.z).normalized : Vector2.zero;
        Vector2 dot = center + new Vector2(heading.x * radarScale, -heading.y * radarScale);
        GUIStyle dotStyle = new GUIStyle(GUI.skin.label);
        dotStyle.fontSize = 22;
        dotStyle.fontStyle = FontStyle.Bold;
        dotStyle.normal.textColor = Color.red;
        dotStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(dot.x - 12f, dot.y - 12f, 24f, 24f), "●", dotStyle);
        // Opening takes priority over dropping, and watching is shown only when neither flag is
        // set.
        string state = dresSomethingOpening ? "STATE: OPENING" : dresSomethingDropping ? "STATE: FADING" : "STATE: WATCHING";
        GUIStyle labelStyle = new GUIStyle(GUI.skin.label);
        labelStyle.fontSize = 11;
        labelStyle.normal.textColor = Color.white;
        labelStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(rect.x + 8f, rect.y + 145f, 174f, 18f), "RANGE " + FormatDistance(range), labelStyle);
        GUI.Label(new Rect(rect.x + 8f, rect.y + 163f, 174f, 18f), state, labelStyle);
    }
    /// <summary>
    /// Same radar for the Moho/Eve entity, scaled by BulkSpawnMaximumMetres.
    /// </summary>
    private void DrawBulkEntityRadar()
    {
        Vessel activeVessel = FlightGlobals.ActiveVessel;
        if (activeVessel == null || bulkEntityBody == null) return;

        Vector3d entityPosition = bulkEntityBody.position + bulkEntityRelativePosition;
        Vector3 offset = activeVessel.transform.InverseTransformDirection(entityPosition - activeVessel.GetWorldPos3D());
        double range = (entityPosition - activeVessel.GetWorldPos3D()).magnitude;
        Rect rect = new Rect(Screen.width - 190f - 18f, Screen.height - 190f - 18f, 190f, 190f);
        GUI.Box(rect, "MOHO/EVE ENTITY DEBUG RADAR");
        Vector2 center = new Vector2(rect.x + 95f, rect.y + 106f);
        GUI.Label(new Rect(center.x - 8f, center.y - 8f, 16f, 16f), "+");
        float flat = new Vector2(offset.x, offset.z).magnitude;
        float radarScale = Mathf.Min(72f, flat * 72f / BulkSpawnMaximumMetres);
        Vector2 heading = flat > 0.01f ? new Vector2(offset.x, offset.z).normalized : Vector2.zero;
        Vector2 dot = center + new Vector2(heading.x * radarScale, -heading.y * radarScale);
        GUIStyle dotStyle = new GUIStyle(GUI.skin.label);
        dotStyle.fontSize = 22;
        dotStyle.fontStyle = FontStyle.Bold;
        dotStyle.normal.textColor = Color.red;
        dotStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(dot.x - 12f, dot.y - 12f, 24f, 24f), "●", dotStyle);
        GUIStyle labelStyle = new GUIStyle(GUI.skin.label);
        labelStyle.fontSize = 11;
        labelStyle.normal.textColor = Color.white;
        labelStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(rect.x + 8f, rect.y + 145f, 174f, 18f), "RANGE " + FormatDistance(range), labelStyle);
        GUI.Label(new Rect(rect.x + 8f, rect.y + 163f, 174f, 18f), bulkEntityChasing ? "STATE: CHASING" : "STATE: DORMANT", labelStyle);
    }

    /// <summary>
    /// Same radar for the Laythe land creature, scaled by LaytheCreatureSpawnMaximumMetres and
    /// marked with a yellow asterisk.
    /// </summary>
    private void DrawLaytheCreatureRadar()
    {
        Vessel activeVessel = FlightGlobals.ActiveVessel;
        if (activeVessel == null || laytheCreatureBody == null) return;

        Vector3d creaturePosition = laytheCreatureBody.position + laytheCreatureRelativePosition;
        Vector3 offset = activeVessel.transform.InverseTransformDirection(creaturePosition - activeVessel.GetWorldPos3D());
        double range = (creaturePosition - activeVessel.GetWorldPos3D()).magnitude;
        Rect rect = new Rect(Screen.width - 190f - 18f, Screen.height - 190f - 18f, 190f, 190f);
        GUI.Box(rect, "LAYTHE LAND CREATURE RADAR");
        Vector2 center = new Vector2(rect.x + 95f, rect.y + 106f);
        GUI.Label(new Rect(center.x - 8f, center.y - 8f, 16f, 16f), "+");
        float flat = new Vector2(offset.x, offset.z).magnitude;
        float radarScale = Mathf.Min(72f, flat * 72f / LaytheCreatureSpawnMaximumMetres);
        Vector2 heading = flat > 0.01f ? new Vector2(offset.x, offset.z).normalized : Vector2.zero;
        Vector2 dot = center + new Vector2(heading.x * radarScale, -heading.y * radarScale);
        GUIStyle dotStyle = new GUIStyle(GUI.skin.label);
        dotStyle.fontSize = 22;
        dotStyle.fontStyle = FontStyle.Bold;
        dotStyle.normal.textColor = Color.yellow;
        dotStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(dot.x - 12f, dot.y - 12f, 24f, 24f), "*", dotStyle);
        GUIStyle labelStyle = new GUIStyle(GUI.skin.label);
        labelStyle.fontSize = 11;
        labelStyle.normal.textColor = Color.white;
        labelStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(rect.x + 8f, rect.y + 145f, 174f, 18f), "RANGE " + FormatDistance(range), labelStyle);
        GUI.Label(new Rect(rect.x + 8f, rect.y + 163f, 174f, 18f), laytheCreatureChasing ? "STATE: CHASING" : "STATE: DORMANT", labelStyle);
    }

    /// <summary>
    /// Same radar for the Eve sea entity, scaled by SeaSpawnMaximumMetres and drawn with a cyan
    /// dot.
    /// </summary>
    private void DrawSeaEntityRadar()
    {
        Vessel activeVessel = FlightGlobals.ActiveVessel;
        if (activeVessel == null || seaEntityBody == null) return;

        Vector3d entityPosition = seaEntityBody.position + seaEntityRelativePosition;
        Vector3 offset = activeVessel.transform.InverseTransformDirection(entityPosition - activeVessel.GetWorldPos3D());
        double range = (entityPosition - activeVessel.GetWorldPos3D()).magnitude;
        Rect rect = new Rect(Screen.width - 190f - 18f, Screen.height - 190f - 18f, 190f, 190f);
        GUI.Box(rect, "EVE OCEAN ENTITY RADAR");
        Vector2 center = new Vector2(rect.x + 95f, rect.y + 106f);
        GUI.Label(new Rect(center.x - 8f, center.y - 8f, 16f, 16f), "+");
        float flat = new Vector2(offset.x, offset.z).magnitude;
        float radarScale = Mathf.Min(72f, flat * 72f / SeaSpawnMaximumMetres);
        Vector2 heading = flat > 0.01f ? new Vector2(offset.x, offset.z).normalized : Vector2.zero;
        Vector2 dot = center + new Vector2(heading.x * radarScale, -heading.y * radarScale);
        GUIStyle dotStyle = new GUIStyle(GUI.skin.label);
        dotStyle.fontSize = 22;
        dotStyle.fontStyle = FontStyle.Bold;
        dotStyle.normal.textColor = new Color(0.15f, 0.8f, 0.9f);
        dotStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(dot.x - 12f, dot.y - 12f, 24f, 24f), "●", dotStyle);
        GUIStyle labelStyle = new GUIStyle(GUI.skin.label);
        labelStyle.fontSize = 11;
        labelStyle.normal.textColor = Color.white;
        labelStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(rect.x + 8f, rect.y + 145f, 174f, 18f), "RANGE " + FormatDistance(range), labelStyle);
        GUI.Label(new Rect(rect.x + 8f, rect.y + 163f, 174f, 18f), seaEntityChasing ? "STATE: CHASING" : "STATE: DORMANT", labelStyle);
    }
}
