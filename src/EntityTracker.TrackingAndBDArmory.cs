/*
 * Handles several jobs for the entity encounters: finding land spawn points and testing terrain
 * line of sight for the ground entity, building its visual from either a baked mimic model or a
 * cloned stock Kerbal model, resetting all ground-entity state, drawing short-lived fake contacts
 * around the sun on the map view, drawing the tracker window, and starting a tracking encounter.
 * Each sync pass pushes the five creature entities (active flag, object, position) into three
 * lazily created bridge objects for GPS, ground radar and weapon damage. The damage bridge is
 * handed despawn callbacks that first call the matching Despawn method and then set a status
 * string.
 */
using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;
using Random = UnityEngine.Random;

public partial class EntityTracker : MonoBehaviour
{
    /// <summary>
    /// Makes up to 32 random tries. Each try picks a direction in the plane of the vessel's forward
    /// and right axes and a distance between the minimum and maximum, then projects that point to
    /// the ground. A candidate is accepted only if it is land and is still at least the minimum
    /// distance from the vessel. Returns false when either argument is null or all tries fail, and
    /// groundPosition is then left at zero.
    /// </summary>
    private static bool TryFindLandSpawnPosition(
        Vessel vessel,
        CelestialBody body,
        float minimumDistance,
        float maximumDistance,
        out Vector3d groundPosition)
    {
        // The out parameter has to be assigned before any return, including the early null return.
        groundPosition = Vector3d.zero;

        if (vessel == null || body == null)
            return false;

        for (int attempt = 0; attempt < 32; attempt++)
        {
            Vector3 localDirection =
                (vessel.transform.forward * Random.Range(-1.0f, 1.0f) +
                 vessel.transform.right * Random.Range(-1.0f, 1.0f)).normalized;

            // A normalized vector has squared length 1 unless normalization collapsed a near-zero
            // sum to zero, so this only catches the case where both random weights were close to
            // zero.
            if (localDirection.sqrMagnitude < 0.01f)
                localDirection = vessel.transform.forward.normalized;

            Vector3d samplePosition =
                vessel.GetWorldPos3D() +
                (Vector3d)(localDirection *
                           Random.Range(minimumDistance, maximumDistance));

            Vector3d candidateGround = ProjectToGround(samplePosition, body);

            // The distance is measured from the projected ground point, not the sample point,
            // because projection can move the point closer than the sampled distance.
            if (IsLandAt(candidateGround, body) &&
                (candidateGround - vessel.GetWorldPos3D()).magnitude >= minimumDistance)
            {
                groundPosition = candidateGround;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A null body, or a body without an ocean, counts as land everywhere. On an ocean body, a
    /// point is land only when the terrain altitude under it is above 0.01, so terrain at -5
    /// returns false (sea) and terrain at 3 returns true.
    /// </summary>
    private static bool IsLandAt(Vector3d worldPosition, CelestialBody body)
    {
        if (body == null || !body.ocean)
            return true;

        double latitude = body.GetLatitude(worldPosition);
        double longitude = body.GetLongitude(worldPosition);

        return body.TerrainAltitude(latitude, longitude) > 0.01;
    }

    /// <summary>
    /// Raises both endpoints along their local up directions by the sight heights, then samples the
    /// straight line between them at evenly spaced interior points. The step count is ceil(length /
    /// 350) clamped to 12..72. A 10 km line gives 29 steps, sampled at fractions 1/29 to 28/29. A
    /// 50 km line would give 143 and is clamped to 72. The endpoints themselves are never tested. A
    /// null body returns false.
    /// </summary>
    private static bool HasGroundLineOfSight(
        Vector3d entityPosition,
        Vector3d vesselPosition,
        CelestialBody body)
    {
        if (body == null)
            return false;

        Vector3d entityUp = (entityPosition - body.position).normalized;
        Vector3d vesselUp = (vesselPosition - body.position).normalized;

        Vector3d endpointA = entityPosition + entityUp * GroundSightHeightMetres;
        Vector3d endpointB = vesselPosition + vesselUp * VesselSightHeightMetres;

        double sightLineLength = (endpointB - endpointA).magnitude;

        int steps = Mathf.Clamp(
            Mathf.CeilToInt((float)(sightLineLength / 350.0)),
            12,
            72);

        for (int index = 1; index < steps; index++)
        {
            double fraction = (double)index / steps;

            Vector3d linePosition = Vector3d.Lerp(endpointA, endpointB, fraction);

            double latitude = body.GetLatitude(linePosition);
            double longitude = body.GetLongitude(linePosition);

            double terrainAltitude =
                body.TerrainAltitude(latitude, longitude);

            // Heights are compared as distances from the body centre. The line must stay more than
            // 0.5 above the terrain surface at each sample, or sight is blocked.
            Vector3d terrainPosition =
                body.GetWorldSurfacePosition(
                    latitude,
                    longitude,
                    terrainAltitude);

            // If terrain rises above the line, the two entities cannot see each other at eye level.
            if ((linePosition - body.position).magnitude <=
                (terrainPosition - body.position).magnitude + 0.5)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Sets a new roam heading tangent to the surface and a random hold time between 8 and 22. With
    /// no body, it returns without changing either field.
    /// </summary>
    private void ChooseGroundRoamDirection(Vector3d entityPosition)
    {
        if (groundEntityBody == null)
            return;

        Vector3d entityUp = (entityPosition - groundEntityBody.position).normalized;

        // Pick a new slow heading around the planet, projected onto the ground plane.
        Vector3 randomDirection = Random.onUnitSphere;
        Vector3d tangentialDirection =
            (Vector3d)randomDirection - entityUp * Vector3d.Dot((Vector3d)randomDirection, entityUp);

        // A squared length of 0.001 means a tangent of about 0.032, so the random vector was
        // within roughly 1.8 degrees of up. In that case the cross product with world up is used
        // instead.
        groundRoamDirection =
            tangentialDirection.sqrMagnitude > 0.001
            ? tangentialDirection.normalized
            : Vector3d.Cross(entityUp, Vector3d.up).normalized;

        groundRoamDirectionTimer = Random.Range(8.0f, 22.0f);
    }

    /// <summary>
    /// Pilot and Engineer take the baked-mimic path: the model is fetched from the game database,
    /// physics is removed, controllers are stripped while animation is kept, and baked frame sets
    /// plus a MimicImportedAnimation component are attached. Every other variant clones a loaded
    /// stock Kerbal model, strips its controllers, adds the glitch rig, removes physics and Kerbal
    /// or Part components, and disables its animation. Either path returns null, after logging,
    /// when its source model is unavailable.
    /// </summary>
    private static GameObject CreateGroundEntityVisual(GroundVariant variant)
    {
        bool loadBakedMimic = variant == GroundVariant.Pilot || variant == GroundVariant.Engineer;
        bool compactStretchedKerbal = variant == GroundVariant.Tourist;
        if (loadBakedMimic)
        {
            GameObject importedParent = GameDatabase.Instance != null ? GameDatabase.Instance.GetModel(MimicModelPath) : null;
            if (importedParent == null)
            {
                Debug.Log("[EntityTracker] Could not load Kraken's Kreations/Models/kerbal_mimic.mu");
                return null;
            }

            importedParent.name = "EntityTracker_AnimatedMimic";
            importedParent.SetActive(true);
            foreach (Transform item in importedParent.GetComponentsInChildren<Transform>(true))
            {
                item.gameObject.SetActive(true);
                // Layer 0 is Unity's Default layer, so every child is moved onto it whatever layer
                // the source model used.
                item.gameObject.layer = 0;
            }
            foreach (Renderer renderer in importedParent.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = true;
                SkinnedMeshRenderer skinnedRenderer = renderer as SkinnedMeshRenderer;
                // Makes Unity recompute the skinned bounds each frame, so moved or animated bones
                // don't cause the mesh to be culled while still on screen.
                if (skinnedRenderer != null) skinnedRenderer.updateWhenOffscreen = true;
            }
            foreach (Collider item in importedParent.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(item);
            foreach (Rigidbody item in importedParent.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(item);
            StripImportedEntityControllersKeepAnimation(importedParent);
            importedParent.transform.localScale = Vector3.one * 1.25f;
            // The renderers are captured before any baked frames are parented below the model, so
            // this array holds only the base model's renderers.
            Renderer[] mimicRenderers = importedParent.GetComponentsInChildren<Renderer>(true);
            // The idle, aggro and chase sets ask for 4, 6 and 4 frames. Any frame that fails to
            // load is skipped, so an array can be shorter.
            GameObject[] idleFrames = LoadBakedMimicFrames(importedParent, "kerbal_mimic_idle_", 4);
            GameObject[] aggroFrames = LoadBakedMimicFrames(importedParent, "kerbal_mimic_aggro_", 6);
            GameObject[] chaseFrames = LoadBakedMimicFrames(importedParent, "kerbal_mimic_chase_", 4);
            MimicImportedAnimation mimicAnimation = importedParent.AddComponent<MimicImportedAnimation>();
            // Passes the first legacy Animation found anywhere under the model; this is null if
            // the model has none.
            mimicAnimation.Configure(importedParent.GetComponentInChildren<Animation>(true));
            mimicAnimation.ConfigureBakedAnimations(idleFrames, aggroFrames, chaseFrames, mimicRenderers);
            return importedParent;
        }

        Component loadedKerbal = FindLoadedKerbalModel();
        if (loadedKerbal == null)
        {
            Debug.Log("[EntityTracker] No stock Kerbal model is currently loaded.");
            return null;
        }

        GameObject visual = UnityEngine.Object.Instantiate(loadedKerbal.gameObject);
        visual.name = "EntityTracker_StretchedKerbal";
        visual.SetActive(true);

        foreach (Transform item in visual.GetComponentsInChildren<Transform>(true))
        {
            item.gameObject.SetActive(true);
            item.gameObject.layer = 0;
        }

        // A clone with no renderer at all is destroyed here, before any scaling or stripping is
        // done.
        if (visual.GetComponentsInChildren<Renderer>(true).Length == 0)
        {
            UnityEngine.Object.Destroy(visual);
            Debug.Log("[EntityTracker] The selected EVA prefab contained no visible Kerbal mesh.");
            return null;
        }

        foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = true;

            SkinnedMeshRenderer skinnedRenderer
                = renderer as SkinnedMeshRenderer;

            if (skinnedRenderer != null)
                skinnedRenderer.updateWhenOffscreen = true;
        }

        // Tourist clones are scaled to 0.72 and other variants to 1.25, the same scale the mimic
        // path uses.
        visual.transform.localScale = Vector3.one * (compactStretchedKerbal ? 0.72f : 1.25f);

        // Remove the stock EVA controllers, but retain the meshes,
        // skeleton and transforms.
        StripImportedEntityControllers(visual);
        // Adds the glitch component, driven by the skinned-mesh bones of this clone.
        ConfigureGlitchRig(visual);

        foreach (Collider item in visual.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.Destroy(item);

        foreach (Rigidbody item in visual.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.Destroy(item);

        // Matching is on the exact runtime type name, so a component whose class derives from one
        // of these under another name is not removed.
        foreach (Component item in visual.GetComponentsInChildren<Component>(true))
        {
            string typeName = item.GetType().Name;
            if (typeName == "KerbalEVA" || typeName == "Kerbal3DModel" ||
                typeName == "Kerbal" || typeName == "Part" || typeName == "PartModule")
                UnityEngine.Object.Destroy(item);
        }

        // Animators are disabled, and legacy Animations are stopped and disabled, so stock
        // animation no longer drives the bones.
        foreach (Animator animator in visual.GetComponentsInChildren<Animator>(true))
            animator.enabled = false;

        foreach (Animation animation in visual.GetComponentsInChildren<Animation>(true))
        {
            animation.Stop();
            animation.enabled = false;
        }

        return visual;
    }

    /// <summary>
    /// Loads models named prefix plus index for indices 0 through count - 1. A prefix of
    /// "kerbal_mimic_idle_" with count 4 asks for indices 0 to 3. Each frame found is parented
    /// under the given object, reset to its local origin, and left inactive. Missing frames are
    /// skipped, and an absent game database yields an empty array.
    /// </summary>
    private static GameObject[] LoadBakedMimicFrames(
        GameObject parent,
        string filePrefix,
        int count)
    {
        List<GameObject> frames = new List<GameObject>();
        for (int index = 0; index < count; index++)
        {
            GameObject frame = GameDatabase.Instance != null ? GameDatabase.Instance.GetModel(
                "Kraken's Kreations/Models/" + filePrefix + index) : null;
            if (frame == null) continue;
            // SetParent with false keeps the frame's old local values, so position, rotation and
            // scale are then reset explicitly to make the frame overlap the parent exactly.
            frame.transform.SetParent(parent.transform, false);
            frame.transform.localPosition = Vector3.zero;
            frame.transform.localRotation = Quaternion.identity;
            frame.transform.localScale = Vector3.one;
            frame.SetActive(false);
            frames.Add(frame);
        }
        return frames.ToArray();
    }

    /// <summary>
    /// Collects the bones of every skinned renderer under the root. The set drops bones shared by
    /// several renderers, null entries are skipped, and the root itself is left out.
    /// </summary>
    private static void ConfigureGlitchRig(GameObject root)
    {
        HashSet<Transform> movableBones = new HashSet<Transform>();
        foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            foreach (Transform bone in renderer.bones)
            {
                if (bone != null && bone != root.transform) movableBones.Add(bone);
            }
        }
        GroundEntityGlitchAnimation glitch = root.AddComponent<GroundEntityGlitchAnimation>();
        glitch.Configure(new List<Transform>(movableBones));
    }

    /// <summary>
    /// Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets. The first
    /// component named Kerbal3DModel or Kerbal that has any renderer wins. If none is found, it
    /// falls back to the part prefab of the loaded part named kerbalEVA, and otherwise returns
    /// null.
    /// </summary>
    private static Component FindLoadedKerbalModel()
    {
        UnityEngine.Object[] allObjects =
            Resources.FindObjectsOfTypeAll(typeof(Component));

        foreach (UnityEngine.Object item in allObjects)
        {
            Component component = item as Component;

            if (component != null &&
                (component.GetType().Name == "Kerbal3DModel" ||
                 component.GetType().Name == "Kerbal") &&
                component.GetComponentsInChildren<Renderer>(true).Length > 0)
                return component;
        }

        if (PartLoader.LoadedPartsList != null)
        {
            foreach (AvailablePart part in PartLoader.LoadedPartsList)
            {
                if (part != null &&
                    part.name == "kerbalEVA" &&
                    part.partPrefab != null)
                    return part.partPrefab;
            }
        }

        return null;
    }

    /// <summary>
    /// Destroys the visual and returns every ground-entity field to its starting value: variant
    /// Pilot, status "NONE", timers zero, the flags cleared, and the seen-vessel set emptied. Any
    /// caller that wants another status must set it after this call.
    /// </summary>
    private void DespawnGroundEntity()
    {
        if (groundEntityObject != null)
            UnityEngine.Object.Destroy(groundEntityObject);

        groundEntityObject = null;
        groundEntityAnimation = null;
        groundFootstepsAudio = null;
        groundScreamAudio = null;
        groundFootstepsLoaded = false;
        groundScreamLoaded = false;
        groundEntityBody = null;
        groundEntityRelativePosition = Vector3d.zero;
        groundEntityActive = false;
        groundEntityChasing = false;
        groundEntityAggroPending = false;
        groundEntitySpottingTimer = 0.0f;
        groundSeenVesselIds.Clear();
        groundEntityFleeing = false;
        groundEntityFleeTimer = 0.0f;
        groundEntityStandingDown = false;
        groundEntityRetreating = false;
        groundEntityWithdrawalTimer = 0f;
        groundEntityChaseSurvivalTimer = 0f;
        groundVariant = GroundVariant.Pilot;
        groundRoamDirection = Vector3d.zero;
        groundRoamDirectionTimer = 0.0f;
        groundEntityStatus = "NONE";
    }

    /// <summary>
    /// Appends four contacts to whatever mapContacts already holds. Each gets a random phase in
    /// degrees, an orbit radius of 0.75 to 1.25 times a chosen solar orbit, a small vertical
    /// factor, an angular rate, and an offset into the visibility cycle.
    /// </summary>
    private void CreateUnknownMapContacts()
    {
        for (int index = 0; index < 4; index++)
            mapContacts.Add(new UnknownMapContact
            {
                phase = Random.Range(0f, 360f),
                radius = SelectSolarOrbitRadius() * Random.Range(0.75f, 1.25f),
                inclination = Random.Range(-0.12f, 0.12f),
                angularRate = Random.Range(0.002f, 0.012f),
                visibleStart = Random.Range(0f, 210f)
            });
    }

    /// <summary>
    /// Returns the semi-major axis of a random body that orbits the sun directly. If there is no
    /// sun or no such body, it returns 1.5e10. The integer Random.Range excludes its upper bound,
    /// so every index is valid.
    /// </summary>
    private static double SelectSolarOrbitRadius()
    {
        CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
        if (sun != null)
        {
            List<CelestialBody> moving = new List<CelestialBody>();
            foreach (CelestialBody body in FlightGlobals.Bodies)
                if (body != sun && body.orbit != null && body.orbit.referenceBody == sun)
                    moving.Add(body);
            if (moving.Count > 0)
                return moving[Random.Range(0, moving.Count)].orbit.semiMajorAxis;
        }
        return 1.5e10;
    }

    /// <summary>
    /// Each contact is shown for 30 out of every 210 time units, shifted by its visibleStart. With
    /// visibleStart 200 at now 20, Repeat(220, 210) is 10, so the contact is drawn. The angle in
    /// degrees advances by angularRate each unit, so a rate of 0.012 takes 30000 units per loop.
    /// The position lies on a circle in the x-z plane around the sun, with y scaled by the
    /// inclination factor.
    /// </summary>
    private void DrawUnknownMapContacts()
    {
        if (Planetarium.fetch == null || Planetarium.fetch.Sun == null ||
            PlanetariumCamera.Camera == null)
            return;
        float now = Time.realtimeSinceStartup;
        GUIStyle style = new GUIStyle(GUI.skin.label);
        style.fontSize = 18;
        style.fontStyle = FontStyle.Bold;
        style.normal.textColor = new Color(1f, 0.15f, 0.15f, 0.9f);
        style.alignment = TextAnchor.MiddleCenter;

        foreach (UnknownMapContact contact in mapContacts)
        {
            if (Mathf.Repeat(now + contact.visibleStart, 210f) > 30f) continue;
            double angle = (contact.phase + now * contact.angularRate) * Mathf.Deg2Rad;
            double distance = contact.radius;
            Vector3d position = Planetarium.fetch.Sun.position + new Vector3d(
                Math.Cos(angle) * distance,
                Math.Sin(angle) * distance * contact.inclination,
                Math.Sin(angle) * distance);
            Vector3 scaledPosition = ScaledSpace.LocalToScaledSpace(position);
            Vector3 screen = PlanetariumCamera.Camera.WorldToScreenPoint(scaledPosition);
            // Skips contacts behind the map camera (z <= 0) or outside the screen rectangle.
            if (screen.z <= 0f || screen.x < 0f || screen.x > Screen.width ||
                screen.y < 0f || screen.y > Screen.height) continue;
            // Screen coordinates start at the bottom left and GUI coordinates at the top left, so
            // y is flipped. The 20 by 20 label is centred on the point.
            GUI.Label(new Rect(screen.x - 10f, Screen.height - screen.y - 10f, 20f, 20f),
                UnknownMapContactLabel, style);
        }
    }

    /// <summary>
    /// Window contents for the tracker. When nothing is being tracked and the anomaly is active on
    /// a known body, the anomaly is shown instead. Its position is taken as body position plus a
    /// stored offset, so it moves with the body.
    /// </summary>
    private void DrawTracker(int id)
    {
        Vessel vessel = FlightGlobals.ActiveVessel;

        if (vessel == null)
        {
            GUILayout.Label("NO ACTIVE VESSEL");
            // DragWindow is called on both the early-return path and the normal path, so the
            // window can be dragged in either case.
            GUI.DragWindow();
            return;
        }

        bool dresActive =
            !tracking && dresSomethingActive &&
            dresSomethingBody != null;

        Vector3d trackerPosition =
            dresActive
            ? dresSomethingBody.position +
              dresSomethingRelativePosition
            : entityPosition;

        double distance = (trackerPosition - vessel.GetWorldPos3D()).magnitude;

        string status =
            dresActive
            ? (dresSomethingOpening ? "STATUS: OPENING"
               : dresSomethingDropping ? "STATUS: FADING"
               : "STATUS: ANOMALY DETECTED")
            : (arrived ? "STATUS: SIGNAL COINCIDENT" : "STATUS: APPROACHING");

        Vector3 direction =
            ((Vector3)(trackerPosition - vessel.GetWorldPos3D())).normalized;

        // The signed angle from vessel forward to the target, measured about vessel up, lies in
        // -180..180. Adding 360 and taking the remainder maps it to a compass value, so -90
        // becomes 270. The "000" format then pads a value such as 45 to 045.
        int bearing = Mathf.RoundToInt(
            (Vector3.SignedAngle(vessel.transform.forward, direction, vessel.transform.up) + 360f) % 360f);

        GUILayout.Label(status);
        GUILayout.Label("DISTANCE: " + FormatDistance(distance));
        GUILayout.Label("BEARING: " + bearing.ToString("000") + "°");
        GUILayout.Space(5f);
        GUILayout.Label("[P]  hide tracker");

        GUI.DragWindow();
    }

    /// <summary>
    /// While tracking, this only shows or hides the window and never stops the encounter. Otherwise
    /// it starts a new encounter on the active vessel.
    /// </summary>
    private void ToggleTracking()
    {
        if (tracking)
        {
            trackerVisible = !trackerVisible;
        }
        else
            StartTracking(FlightGlobals.ActiveVessel);
    }

    // Starts an entity encounter around the given vessel
    private void StartTracking(Vessel vessel)
    {
        if (vessel == null)
            return;

        // Spawn in any horizontal direction around the selected vessel
        Vector3 localDirection =
            (vessel.transform.forward * Random.Range(-1.0f, 1.0f)
             + vessel.transform.right * Random.Range(-1.0f, 1.0f)).normalized;

        // Prevent a nearly vertical spawn
        if (localDirection.sqrMagnitude < 0.01f)
            localDirection = vessel.transform.forward.normalized;

        // Spawn much farther away when the vessel is in interplanetary orbit.
        currentSpawnDistanceMetres =
            IsInterplanetaryOrbit(vessel) ? InterplanetarySpawnDistanceMetres : SpawnDistanceMetres;

        // The entity is placed at the chosen spawn distance from the vessel, along the horizontal
        // direction.
        entityPosition =
            vessel.GetWorldPos3D() +
            (Vector3d)(localDirection * currentSpawnDistanceMetres);

        entityReferenceBody = vessel.mainBody;
        SaveEntityWorldPosition();
        lastTrackingVesselPosition = vessel.GetWorldPos3D();
        hasLastTrackingVesselPosition = true;
        // Records the spawn offset from the vessel. The closest distance starts at the spawn
        // distance, so any approach lowers it.
        orbitalTetherOffset = entityPosition - vessel.GetWorldPos3D();
        orbitalTetherActive = IsOrbital(vessel);
        closestEncounterDistance = currentSpawnDistanceMetres;
        blackboxScienceAwarded = false;
        survivalTimerStarted = false;
        survivalTimer = 0.0f;
        lastCountdownSecond = -1;
        countdownTextShakeTimer = 0.0f;
        safeMessageTimer = 0.0f;

        arrived = false;
        arrivalHandled = false;
        tufxGlitchStarted = false;
        glitchFramesRemaining = 0;
        tracking = true;
        trackerVisible = true;

        // This call must come after tracking is set to true, because the method returns early when
        // nothing is being tracked.
        ResetBoxEncounterTimeWarp();
        ApplyDistantSoundForEncounter();

        ApplyNearbySoundForEncounter();
        // The audio ranges are set from this encounter's spawn distance, which is either the
        // interplanetary or the normal value.
        if (distantAudio != null)
            distantAudio.maxDistance =
                currentSpawnDistanceMetres;

        if (nearbyAudio != null)
            nearbyAudio.maxDistance =
                currentSpawnDistanceMetres;

        UpdateSound();
    }

    /// <summary>
    /// Drops time warp to rate index 0 only during tracking in the flight scene, and makes no call
    /// when warp is already at index 0.
    /// </summary>
    private void ResetBoxEncounterTimeWarp()
    {
        if (!tracking || !HighLogic.LoadedSceneIsFlight)
        return;

        if (TimeWarp.CurrentRateIndex != 0)
        TimeWarp.SetRate(0, true, true);
    }

    /// <summary>
    /// When the feature is off, an existing bridge is cleared and none is created. Otherwise the
    /// bridge is created on first use, and each of the five entities is synced with its label, an
    /// active flag that also requires its object to exist, and its world position (zero when there
    /// is no object).
    /// </summary>
    private void UpdateBDArmoryGpsTargets()
    {
        if (!bdArmoryCompatibility || !bdArmoryGpsTargets)
        {
            if (bdArmoryGpsBridge != null) bdArmoryGpsBridge.Clear();
            return;
        }
        if (bdArmoryGpsBridge == null) bdArmoryGpsBridge = new BDArmoryGpsBridge();
        bdArmoryGpsBridge.Sync("KK Mimic",
            groundEntityActive && groundEntityObject != null,
            groundEntityObject != null ? (Vector3d)groundEntityObject.transform.position : Vector3d.zero);
        bdArmoryGpsBridge.Sync("KK Moho-Eve Creature",
            bulkEntityActive && bulkEntityObject != null,
            bulkEntityObject != null ? (Vector3d)bulkEntityObject.transform.position : Vector3d.zero);
        bdArmoryGpsBridge.Sync("KK Eve Sea Creature",
            seaEntityActive && seaEntityObject != null,
            seaEntityObject != null ? (Vector3d)seaEntityObject.transform.position : Vector3d.zero);
        bdArmoryGpsBridge.Sync("KK Laythe Bloop",
            bloopEntityActive && bloopEntityObject != null,
            bloopEntityObject != null ? (Vector3d)bloopEntityObject.transform.position : Vector3d.zero);
        bdArmoryGpsBridge.Sync("KK Laythe Land Creature",
            laytheCreatureActive && laytheCreatureObject != null,
            laytheCreatureObject != null ? (Vector3d)laytheCreatureObject.transform.position : Vector3d.zero);
    }

    /// <summary>
    /// Follows the same pattern as the GPS sync, but with Vector3 positions and an extra fixed
    /// number per entity that is passed on to the radar bridge.
    /// </summary>
    private void UpdateBDArmoryGroundRadarTargets()
    {
        if (!bdArmoryCompatibility || !bdArmoryGroundRadarTargets)
        {
            if (bdArmoryGroundRadarBridge != null) bdArmoryGroundRadarBridge.Clear();
            return;
        }
        if (bdArmoryGroundRadarBridge == null) bdArmoryGroundRadarBridge = new BDArmoryGroundRadarBridge();
        bdArmoryGroundRadarBridge.Sync("KK Mimic", groundEntityActive && groundEntityObject != null,
            groundEntityObject != null ? groundEntityObject.transform.position : Vector3.zero, 18f);
        bdArmoryGroundRadarBridge.Sync("KK Moho-Eve Creature", bulkEntityActive && bulkEntityObject != null,
            bulkEntityObject != null ? bulkEntityObject.transform.position : Vector3.zero, 30f);
        bdArmoryGroundRadarBridge.Sync("KK Eve Sea Creature", seaEntityActive && seaEntityObject != null,
            seaEntityObject != null ? seaEntityObject.transform.position : Vector3.zero, 28f);
        bdArmoryGroundRadarBridge.Sync("KK Laythe Bloop", bloopEntityActive && bloopEntityObject != null,
            bloopEntityObject != null ? bloopEntityObject.transform.position : Vector3.zero, 75f);
        bdArmoryGroundRadarBridge.Sync("KK Laythe Land Creature",
            laytheCreatureActive && laytheCreatureObject != null,
            laytheCreatureObject != null ? laytheCreatureObject.transform.position : Vector3.zero,
            24f);
    }

    /// <summary>
    /// Each entity is synced with its active flag, its object, a fixed number, and a callback that
    /// despawns it. Update runs once after all five syncs.
    /// </summary>
    private void UpdateBDArmoryWeaponDamage()
    {
        if (!bdArmoryCompatibility || !bdArmoryWeaponDamage)
        {
            if (bdArmoryDamageBridge != null) bdArmoryDamageBridge.Clear();
            return;
        }
        if (bdArmoryDamageBridge == null) bdArmoryDamageBridge = new BDArmoryDamageBridge();
        bdArmoryDamageBridge.Sync("Mimic", groundEntityActive, groundEntityObject,
            12f, DestroyGroundEntityFromBda);
        bdArmoryDamageBridge.Sync("Moho-Eve Creature", bulkEntityActive, bulkEntityObject,
            150f, DestroyBulkEntityFromBda);
        bdArmoryDamageBridge.Sync("Eve Sea Creature", seaEntityActive, seaEntityObject,
            140f, DestroySeaEntityFromBda);
        bdArmoryDamageBridge.Sync("Laythe Bloop", bloopEntityActive, bloopEntityObject,
            600f, DestroyBloopEntityFromBda);
        bdArmoryDamageBridge.Sync("Laythe Land Creature", laytheCreatureActive, laytheCreatureObject,
            100f, DestroyLaytheCreatureFromBda);
        bdArmoryDamageBridge.Update();
    }

    /// <summary>
    /// The status is set after despawning because DespawnGroundEntity resets it to "NONE". The
    /// other four callbacks follow the same despawn-then-status order.
    /// </summary>
    private void DestroyGroundEntityFromBda()
    {
        DespawnGroundEntity();
        groundEntityStatus = "DESTROYED BY BDA";
    }

    private void DestroyBulkEntityFromBda()
    {
        DespawnBulkEntity();
        bulkEntityStatus = "DESTROYED BY BDA";
    }

    private void DestroySeaEntityFromBda()
    {
        DespawnSeaEntity();
        seaEntityStatus = "DESTROYED BY BDA";
    }

    private void DestroyBloopEntityFromBda()
    {
        DespawnBloopEntity();
        bloopEntityStatus = "DESTROYED BY BDA";
    }

    private void DestroyLaytheCreatureFromBda()
    {
        DespawnLaytheCreature();
        laytheCreatureStatus = "DESTROYED BY BDA";
    }
}
