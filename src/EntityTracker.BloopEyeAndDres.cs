/*
 * Runs scripted creature encounters, each tied to a named celestial body: a sea creature at
 * Laythe, an eye that appears on arriving at Jool and chases once the vessel is at Bop, a hovering
 * object at Dres that drops a part when approached, and the spawn of a grabber in low Jool orbit.
 * The bloop and Dres code follow a spawn, per-frame update and despawn cycle. The spawn validates
 * the active vessel and seeds shared fields, the update moves the creature and sets a status
 * string, and the despawn resets those fields so a later spawn starts clean. Bloop, Dres and
 * grabber positions are kept as offsets from their body's centre, so they follow the body as its
 * world position changes. A catch goes through HandleEntityCatch, which explodes all parts or a
 * random subset unless debugImmortality is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EntityTracker : MonoBehaviour
{
    private void SpawnBloopEntity(bool debugForce)
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        // The Laythe check ignores case, so "laythe" also passes; any other body, or no vessel,
        // stops the spawn before any state is touched.
        if (vessel == null || vessel.mainBody == null || !string.Equals(vessel.mainBody.bodyName, "Laythe", StringComparison.OrdinalIgnoreCase))
        {
            bloopEntityStatus = "LAYTHE REQUIRED";
            return;
        }
        // The depth rule is bypassed only when debugForce is true; the Laythe rule above always
        // applies.
        if (!debugForce && !CanBloopRemainActive(vessel)) { bloopEntityStatus = "100 M DEPTH REQUIRED"; return; }

        // Clears any existing bloop first, so a second spawn replaces the old creature instead of
        // leaving an orphaned object.
        DespawnBloopEntity();
        bloopEntityBody = vessel.mainBody;
        Vector3 radialUp = (vessel.GetWorldPos3D() - bloopEntityBody.position).normalized;
        // Removes the vertical part of the vessel's forward vector, leaving a direction along the
        // sea surface ahead of the vessel.
        Vector3 spawnDirection = vessel.transform.forward - radialUp * Vector3.Dot(vessel.transform.forward, radialUp);
        // A squared length under 0.01 means the tangent part is shorter than 0.1, as when the
        // vessel points nearly straight up or down; a fixed sideways direction is used instead.
        if (spawnDirection.sqrMagnitude < 0.01f) spawnDirection = Vector3.Cross(radialUp, Vector3.right);
        spawnDirection.Normalize();
        Vector3d spawnStart = vessel.GetWorldPos3D() + (Vector3d)(spawnDirection * UnityEngine.Random.Range(BloopSpawnMinimumMetres, BloopSpawnMaximumMetres));
        Vector3d spawnPosition = ProjectToBloopSea(spawnStart, bloopEntityBody);
        // If there is no game database, or the model is not found, bloopEntityObject stays null
        // and the next check abandons the spawn.
        bloopEntityObject = GameDatabase.Instance != null ? GameDatabase.Instance.GetModel(BloopModelPath) : null;
        // bloopEntityBody is cleared again here because it was set before the model was known to
        // exist.
        if (bloopEntityObject == null) { bloopEntityBody = null; bloopEntityStatus = "MODEL UNAVAILABLE"; return; }
        bloopEntityObject.name = "EntityTracker_LaytheBloop";
        bloopEntityObject.SetActive(true);
        bloopEntityObject.transform.localScale = Vector3.one * BloopVisualScale;
        Transform[] visualTransforms = bloopEntityObject.GetComponentsInChildren<Transform>(true);
        // Every child, inactive ones included, is switched on and moved to layer 0 so the whole
        // model is drawn.
        for (int i = 0; i < visualTransforms.Length; i++) { Transform visualTransform = visualTransforms[i]; visualTransform.gameObject.SetActive(true); visualTransform.gameObject.layer = 0; }
        Renderer[] renderers = bloopEntityObject.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++) renderers[i].enabled = true;
        ConfigureLitEntityMaterials(bloopEntityObject);
        Collider[] colliders = bloopEntityObject.GetComponentsInChildren<Collider>(true);
        // Colliders and rigidbodies are stripped so the model is purely visual; movement and
        // catches are computed from stored positions, not physics.
        for (int i = 0; i < colliders.Length; i++) Destroy(colliders[i]);
        Rigidbody[] rigidbodies = bloopEntityObject.GetComponentsInChildren<Rigidbody>(true);
        for (int i = 0; i < rigidbodies.Length; i++) Destroy(rigidbodies[i]);
        // The logical position is stored relative to the body; UpdateBloopEntity rebuilds the
        // world position from it every frame.
        bloopEntityRelativePosition = spawnPosition - bloopEntityBody.position;
        bloopEntityObject.transform.position = spawnPosition;
        bloopBurrowAudio = ConfigureGroundAudioSource(bloopEntityObject.AddComponent<AudioSource>(), 6000f, 0.9f);
        bloopBurrowAudio.loop = false;
        StartCoroutine(LoadBloopBurrowSound());
        bloopEntityActive = true;
        bloopEntityChasing = false;
        // A random phase from 0 to 2π starts the swim sway at a random point of its sine cycle.
        bloopAnimationPhase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        bloopBurrowTimer = UnityEngine.Random.Range(10f, 24f);
        bloopCloseCuePlayed = false;
        // The creature starts dormant; UpdateBloopEntity only switches it to chasing once the
        // vessel is eligible and within BloopActivationMetres.
        bloopEntityStatus = "DORMANT";
    }

    /// <summary>
    /// Per-frame bloop logic: works out the distance to the active vessel, decides whether to
    /// chase, checks for a catch, moves the creature and then places and orients the visible model.
    /// </summary>
    private void UpdateBloopEntity()
    {
        if (!bloopEntityActive || bloopEntityObject == null || bloopEntityBody == null) return;
        Vessel vessel = FlightGlobals.ActiveVessel;
        // Leaving the bloop's body, or losing the active vessel, removes the creature entirely.
        if (vessel == null || vessel.mainBody != bloopEntityBody) { DespawnBloopEntity(); return; }
        Vector3d entityPosition = bloopEntityBody.position + bloopEntityRelativePosition;
        Vector3d toVessel = vessel.GetWorldPos3D() - entityPosition;
        double distance = toVessel.magnitude;
        bool eligible = CanBloopTarget(vessel);
        // Losing eligibility cancels any chase, so the vessel must come back within
        // BloopActivationMetres to restart it.
        if (!eligible) { bloopEntityChasing = false; bloopEntityStatus = "WAITING BELOW -100 M"; }
        else if (!bloopEntityChasing && distance <= BloopActivationMetres) bloopEntityChasing = true;
        // The visible centre can differ from the logical position because of the elevation and
        // bounds shifts applied in PositionBloopVisual.
        double visibleDistance = (vessel.GetWorldPos3D() - GetBloopVisibleCentre()).magnitude;
        // A catch needs both the logical position and the drawn model within
        // BloopArrivalDistanceMetres, so the model must visibly reach the vessel. The creature is
        // removed before the catch is handled.
        if (eligible && bloopEntityChasing && distance <= BloopArrivalDistanceMetres && visibleDistance <= BloopArrivalDistanceMetres)
        {
            DespawnBloopEntity();
            HandleEntityCatch(vessel);
            return;
        }
        Vector3 radialUp = (entityPosition - bloopEntityBody.position).normalized;
        // Movement only happens while the game is not paused, and it scales with
        // TimeWarp.deltaTime.
        if (eligible && bloopEntityChasing && Time.timeScale > 0f)
        {
            // Within lunge range the creature moves straight at the vessel, vertical part
            // included. Farther out it moves only along the tangent plane and is projected back to
            // the sea, so it stays at sea level. The 1 m squared-length guard avoids normalising a
            // near-zero vector.
            if (distance <= BloopCloseLungeDistanceMetres && toVessel.sqrMagnitude > 1d) { entityPosition += toVessel.normalized * GetSeaEntitySpeed(BloopChaseSpeedMetresPerSecond) * TimeWarp.deltaTime; }
            else { Vector3d tangent = toVessel - (Vector3d)radialUp * Vector3d.Dot(toVessel, radialUp); if (tangent.sqrMagnitude > 1d) { entityPosition += tangent.normalized * GetSeaEntitySpeed(BloopChaseSpeedMetresPerSecond) * TimeWarp.deltaTime; entityPosition = ProjectToBloopSea(entityPosition, bloopEntityBody); } }
            bloopEntityRelativePosition = entityPosition - bloopEntityBody.position;
            bloopEntityStatus = "CHASING";
            // The swim phase advances only while chasing, at 0.65 radians per second of game time,
            // one sway cycle in about 9.7 s.
            bloopAnimationPhase += TimeWarp.deltaTime * 0.65f;
        }
        // Recomputed because the position may have moved this frame.
        radialUp = (entityPosition - bloopEntityBody.position).normalized;
        // The facing direction is the horizontal part of the direction to the vessel. The fixed
        // rotations are multiplied in this order to line up the model's own axes; quaternion
        // products depend on order, so swapping them changes the pose.
        if (toVessel.sqrMagnitude > 0.01)
        {
            Vector3 gelatinousForward = toVessel;
            gelatinousForward -= radialUp * Vector3.Dot(gelatinousForward, radialUp);
            if (gelatinousForward.sqrMagnitude > 0.01f)
                bloopEntityObject.transform.rotation = Quaternion.LookRotation(gelatinousForward.normalized, radialUp) * Quaternion.Euler(0f, 180f, 0f) * BloopModelAxisCorrection * Quaternion.Euler(0f, 90f, 0f) * Quaternion.Euler(0f, 0f, -90f);
        }
        // The swim offset sways up to 2 m above or below the base elevation while chasing and is
        // zero when dormant.
        float swim = bloopEntityChasing ? Mathf.Sin(bloopAnimationPhase) * 2f : 0f;
        PositionBloopVisual(entityPosition, radialUp, swim);
        UpdateBloopBurrowSound(distance);
    }

    /// <summary>
    /// Places the model so the centre of all its renderers' combined bounds lies at the logical
    /// position raised by BloopVisualElevationMetres plus the swim offset. Example: if the bounds
    /// centre ends up 3 m below the target, the whole transform is moved up 3 m.
    /// </summary>
    private void PositionBloopVisual(Vector3d logicalPosition, Vector3 radialUp, float swim)
    {
        if (bloopEntityObject == null) return;
        Vector3 target = logicalPosition + (radialUp * (BloopVisualElevationMetres + swim));
        bloopEntityObject.transform.position = target;
        // Inactive or disabled renderers are included, so the correction uses the whole model's
        // bounds.
        Renderer[] renderers = bloopEntityObject.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0) return;
        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++) if (renderers[i] != null) bounds.Encapsulate(renderers[i].bounds);
        bloopEntityObject.transform.position += target - bounds.center;
    }

    /// <summary>
    /// Returns the centre of the bounds of every enabled renderer. It falls back to the transform
    /// position when none is enabled and to the zero vector when there is no model.
    /// </summary>
    private Vector3d GetBloopVisibleCentre()
    {
        if (bloopEntityObject == null) return Vector3d.zero;
        // The start value is replaced by the first enabled renderer's bounds, so the zero-size box
        // at the transform is never merged into the result.
        Bounds bounds = new Bounds(bloopEntityObject.transform.position, Vector3.zero);
        bool found = false;
        Renderer[] renderers = bloopEntityObject.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null || !renderer.enabled) continue;
            if (!found) { bounds = renderer.bounds; found = true; }
            else bounds.Encapsulate(renderer.bounds);
        }
        return found ? bounds.center : bloopEntityObject.transform.position;
    }

    /// <summary>
    /// Resets every bloop field to its idle value and destroys the model. Because bloopEntityActive
    /// becomes false, UpdateBloopEntity returns at once until another spawn.
    /// </summary>
    private void DespawnBloopEntity()
    {
        if (bloopEntityObject != null) Destroy(bloopEntityObject);
        bloopEntityObject = null;
        bloopBurrowAudio = null;
        bloopBurrowLoaded = false;
        bloopBurrowTimer = 0f;
        bloopCloseCuePlayed = false;
        bloopEntityBody = null;
        bloopEntityRelativePosition = Vector3d.zero;
        bloopEntityActive = false;
        bloopEntityChasing = false;
        bloopAnimationPhase = 0f;
        bloopEntityStatus = "NONE";
    }

    private void HandleEntityCatch(Vessel vessel)
    {
        // debugImmortality prevents any damage from a catch; what becomes of the creature is left
        // to the caller.
        if (debugImmortality) return;
        DestroyCaughtVessel(vessel);
    }

    /// <summary>
    /// Partial-damage variant: debugImmortality blocks it too; otherwise randomPartsToDestroy parts
    /// are exploded at random.
    /// </summary>
    private void HandleEntityCatch(Vessel vessel, int randomPartsToDestroy)
    {
        if (debugImmortality) return;
        DestroyRandomCaughtVesselParts(vessel, randomPartsToDestroy);
    }

    /// <summary>
    /// Moves the active vessel onto the first active creature, checked in a fixed order: eye,
    /// bloop, sea, bulk, ground, then rake. The non-eye creatures also need their body to be set,
    /// and nothing happens when none qualifies.
    /// </summary>
    private void TeleportToActiveMonster()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null) return;
        Vector3d target;
        if (eyeEntityActive) target = eyeEntityPosition;
        else if (bloopEntityActive && bloopEntityBody != null) target = bloopEntityBody.position + bloopEntityRelativePosition;
        else if (seaEntityActive && seaEntityBody != null) target = seaEntityBody.position + seaEntityRelativePosition;
        else if (bulkEntityActive && bulkEntityBody != null) target = bulkEntityBody.position + bulkEntityRelativePosition;
        else if (groundEntityActive && groundEntityBody != null) target = groundEntityBody.position + groundEntityRelativePosition;
        else if (rakeEntityActive && rakeEntityBody != null) target = rakeEntityBody.position + rakeEntityRelativePosition;
        else return;
        vessel.SetPosition(target);
    }

    /// <summary>
    /// With no parts the vessel is removed with Die; otherwise every part is exploded.
    /// </summary>
    private static void DestroyCaughtVessel(Vessel vessel)
    {
        if (vessel == null) return;
        if (vessel.parts == null || vessel.parts.Count == 0)
        {
            vessel.Die();
            return;
        }
        // Iterates over a copy, so the loop is unaffected if exploding a part changes
        // vessel.parts.
        List<Part> partsToDestroy = new List<Part>(vessel.parts);
        foreach (Part part in partsToDestroy)
            if (part != null) part.explode();
    }

    /// <summary>
    /// When the vessel has fewer parts than requested, the whole vessel is destroyed instead.
    /// Example: asking for 5 parts of a 3-part vessel explodes all 3.
    /// </summary>
    private static void DestroyRandomCaughtVesselParts(Vessel vessel, int partCount)
    {
        if (vessel == null) return;
        if (vessel.parts == null || vessel.parts.Count < partCount)
        {
            DestroyCaughtVessel(vessel);
            return;
        }
        List<Part> parts = new List<Part>(vessel.parts);
        // Fisher–Yates shuffle: each index from the end swaps with a random index at or below it,
        // so the first partCount entries form a uniform random choice.
        for (int i = parts.Count - 1; i > 0; i--)
        {
            int swap = UnityEngine.Random.Range(0, i + 1);
            Part temp = parts[i];
            parts[i] = parts[swap];
            parts[swap] = temp;
        }
        int destroyed = Mathf.Min(partCount, parts.Count);
        for (int i = 0; i < destroyed; i++) if (parts[i] != null) parts[i].explode();
    }

    /// <summary>
    /// Per-frame eye logic: may spawn the eye on arrival at Jool, makes it hover above the vessel
    /// while the vessel stays at Jool, starts a chase once the vessel is at Bop, and removes it at
    /// any other body.
    /// </summary>
    private void UpdateEyeEntity()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.mainBody == null) return;
        CelestialBody body = vessel.mainBody;
        string bodyName = body.bodyName ?? string.Empty;
        // Set only when the body differs from the one seen last frame; on the very first
        // observation the last body is null, so no spawn can happen.
        bool justEnteredJool = eyeLastObservedBody != null && eyeLastObservedBody != body;
        // Each change of body to Jool gives a 25% chance of spawning the eye.
        if (!eyeEntityActive && justEnteredJool && string.Equals(bodyName, "Jool", StringComparison.OrdinalIgnoreCase) && UnityEngine.Random.value <= 0.25f) SpawnEyeEntity(vessel);
        eyeLastObservedBody = body;
        if (!eyeEntityActive) return;
        // The eye survives only at Jool or Bop, matched ignoring case.
        if (!string.Equals(bodyName, "Jool", StringComparison.OrdinalIgnoreCase) && !string.Equals(bodyName, "Bop", StringComparison.OrdinalIgnoreCase)) { DespawnEyeEntity(); return; }
        // While paused, the eye is only redrawn and does not move.
        if (Time.timeScale <= 0f) { UpdateEyeBillboard(); return; }

        // Runs once per chase: the position relative to Bop and the vessel's orbital velocity at
        // that moment are recorded for UpdateEyeChaseOrbit, and the warning sound plays once.
        if (string.Equals(bodyName, "Bop", StringComparison.OrdinalIgnoreCase) && !eyeEntityChasing)
        {
            eyeEntityChasing = true;
            eyeChaseReferenceBody = vessel.mainBody;
            eyeChaseRelativePosition = eyeEntityPosition - eyeChaseReferenceBody.position;
            eyeChaseBaseVelocity = vessel.orbit != null ? vessel.orbit.GetVel() : Vector3d.zero;
            if (eyeWarningAudio != null && eyeWarningSoundLoaded) eyeWarningAudio.Play();
        }

        if (eyeEntityChasing)
        {
            if (Time.timeScale > 0f) eyeChaseTimer += TimeWarp.deltaTime;
            // Speed ramps from 1× at the chase start to 1000× after 10 s as 1000^(t/10); at t = 5
            // s it is about 31.6×. The user multiplier, clamped to 0.05–20, scales the result.
            float speedMultiplier = Mathf.Min(1000f, Mathf.Pow(1000f, Mathf.Min(eyeChaseTimer, 10f) / 10f)) * Mathf.Clamp(eyeSpeedMultiplier, 0.05f, 20f);
            UpdateEyeChaseOrbit(vessel, speedMultiplier);
            if (eyeChaseAudio != null && eyeChaseSoundLoaded && Time.timeScale > 0f && !eyeChaseAudio.isPlaying) eyeChaseAudio.Play();
            // A catch happens within 3 m. A vessel on EVA sends the game to the main menu; any
            // other vessel is handled as a normal catch.
            if ((eyeEntityPosition - vessel.GetWorldPos3D()).magnitude <= 3d)
            {
                DespawnEyeEntity();
                if (vessel.isEVA) HighLogic.LoadScene(GameScenes.MAINMENU);
                else HandleEntityCatch(vessel);
            }
            UpdateEyeBillboard();
            return;
        }

        // Outside a chase the eye hovers 50 m ± 12 m along eyeWatchDirection. The height follows
        // real time at 0.45 radians per second, one bob in about 14 s.
        float height = 50f + Mathf.Sin(Time.realtimeSinceStartup * 0.45f) * 12f;
        eyeEntityPosition = vessel.GetWorldPos3D() + (eyeWatchDirection * height);
        UpdateEyeBillboard();
    }

    private static bool IsEligibleForDresSomething(Vessel vessel)
    {
        return vessel != null && vessel.mainBody != null && string.Equals(vessel.mainBody.bodyName, "Dres", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Places the Dres object at a random horizontal direction from the vessel, projected to the
    /// ground and raised by DresSomethingHoverHeightMetres. A second spawn while one is active does
    /// nothing.
    /// </summary>
    private void SpawnDresSomething(Vessel vessel)
    {
        if (dresSomethingActive || !IsEligibleForDresSomething(vessel)) return;
        Vector3 initialDoorDirection = (vessel.transform.forward * UnityEngine.Random.Range(-1f, 1f) + vessel.transform.right * UnityEngine.Random.Range(-1f, 1f)).normalized;
        // If both random factors are near zero, the sum has almost no length, so the vessel's
        // forward direction is used.
        if (initialDoorDirection.sqrMagnitude < 0.01f) initialDoorDirection = vessel.transform.forward.normalized;
        Vector3d target = vessel.GetWorldPos3D() + (Vector3d)initialDoorDirection * UnityEngine.Random.Range(DresSomethingSpawnMinimumMetres, DresSomethingSpawnMaximumMetres);
        Vector3d planetSurface = ProjectToGround(target, vessel.mainBody);
        Vector3d radialUp = (planetSurface - vessel.mainBody.position).normalized;
        dresSomethingBody = vessel.mainBody;
        dresSomethingRelativePosition = (planetSurface + radialUp * DresSomethingHoverHeightMetres) - dresSomethingBody.position;
        dresSomethingActive = true;
        dresSomethingDropping = false;
        dresSomethingFadeTimer = 0f;
        // A random frame-timer offset of up to 0.15 s.
        dresSomethingFrameTimer = UnityEngine.Random.Range(0f, 0.15f);
        dresSomethingStatus = "WATCHING";
    }

    /// <summary>
    /// Per-frame Dres logic: drives a falling visual-only drop, then steps through watching,
    /// opening for 0.45 s, dropping a part, and fading out after DresSomethingFadeSeconds.
    /// </summary>
    private void UpdateDresSomething()
    {
        if (!dresSomethingActive) return;
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.mainBody != dresSomethingBody || !IsEligibleForDresSomething(vessel)) { DespawnDresSomething(); return; }
        // The mesh-only drop falls at 5 m/s toward the ground point below it and snaps to the
        // ground once within 0.35 m. It also tumbles slowly about all three axes.
        if (dresDroppedPartObject != null && !dresDroppedPartLanded && Time.timeScale > 0f)
        {
            Vector3d droppedRadialUp = (dresDroppedPartPosition - dresSomethingBody.position).normalized;
            Vector3d droppedTarget = ProjectToGround(dresDroppedPartPosition, dresSomethingBody);
            dresDroppedPartPosition -= droppedRadialUp * 5d * TimeWarp.deltaTime;
            if ((dresDroppedPartPosition - droppedTarget).magnitude <= 0.35) { dresDroppedPartPosition = droppedTarget; dresDroppedPartLanded = true; }
            dresDroppedPartObject.transform.position = dresDroppedPartPosition;
            dresDroppedPartObject.transform.Rotate(21f * TimeWarp.deltaTime, 37f * TimeWarp.deltaTime, 13f * TimeWarp.deltaTime, Space.Self);
        }
        Vector3d hoverPosition = dresSomethingBody.position + dresSomethingRelativePosition;
        // Audio is updated before the pause check, so it is still handled while the game is
        // paused.
        UpdateDresSomethingAudio(hoverPosition);
        if (Time.timeScale <= 0f) return;

        dresSomethingFrameTimer += TimeWarp.deltaTime;
        // While opening, the method returns early, so the fade cannot start until the part has
        // been dropped.
        if (dresSomethingOpening)
        {
            dresSomethingOpeningTimer += TimeWarp.deltaTime;
            if (dresSomethingOpeningTimer >= 0.45f)
            {
                dresSomethingOpening = false;
                DropDresSomethingPart(hoverPosition);
                dresSomethingDropping = true;
                dresSomethingFadeTimer = DresSomethingFadeSeconds;
                dresSomethingStatus = "LEAVING SOMETHING BEHIND";
            }
            return;
        }

        if (!dresSomethingDropping)
        {
            // Triggers once the vessel is within DresSomethingTriggerDistanceMetres of the hover
            // point. Restarting the open sound replays it from the start.
            if ((hoverPosition - vessel.GetWorldPos3D()).magnitude <= DresSomethingTriggerDistanceMetres)
            {
                dresSomethingOpening = true; dresSomethingOpeningTimer = 0f; dresSomethingFrameTimer = 0f; dresSomethingStatus = "OPENING";
                if (dresSomethingOpenSoundLoaded && dresSomethingOpenAudio != null) { dresSomethingOpenAudio.Stop(); dresSomethingOpenAudio.Play(); }
            }
            return;
        }

        dresSomethingFadeTimer -= TimeWarp.deltaTime;
        // When the fade ends the object is removed, but the dropped part and its falling state are
        // not cleared by DespawnDresSomething.
        if (dresSomethingFadeTimer <= 0f) DespawnDresSomething();
    }

    /// <summary>
    /// Accepts a part when its lower-cased title contains one of the listed phrases or its
    /// lower-cased internal name matches exactly. Example: the title "FL-T400 Fuel Tank" passes
    /// through the substring test.
    /// </summary>
    private static bool IsAllowedDresDropPart(AvailablePart available)
    {
        if (available == null)
            return false;
        string title = (available.title ?? string.Empty).ToLowerInvariant();
        string name = (available.name ?? string.Empty).ToLowerInvariant();
        return title.Contains("mk1 command pod")
            || title.Contains("fl-t400 fuel tank")
            || title.Contains("experiment storage unit")
            || title.Contains("engine nacelle")
            || title.Contains("modular girder segment xl")
            || name == "mk1pod"
            || name == "fueltanksmall"
            || name == "sciencebox"
            || name == "nacellebody"
            || name == "structuralibeam3";
    }

    /// <summary>
    /// Tries to spawn the chosen part as a real one-part vessel at the given position. Returns
    /// false on missing inputs or on any exception, so the caller can fall back to a visual-only
    /// copy.
    /// </summary>
    private bool SpawnDresDroppedVessel(AvailablePart chosen, Vector3d position)
    {
        Vessel activeVessel = FlightGlobals.ActiveVessel;
        if (chosen == null || chosen.partPrefab == null || activeVessel == null || dresSomethingBody == null || HighLogic.CurrentGame == null || HighLogic.CurrentGame.flightState == null)
            return false;
        try
        {
            Orbit orbit = new Orbit();
            Vector3d relativePosition = position - dresSomethingBody.position;
            // Taking the active vessel's orbital velocity makes the new part start out moving with
            // the vessel.
            Vector3d velocity = activeVessel.GetObtVelocity();
            orbit.UpdateFromStateVectors(relativePosition, velocity, dresSomethingBody, Planetarium.GetUniversalTime());
            // The post-increment passes the current launchID to the part and then advances the
            // game's counter.
            ConfigNode partNode = ProtoVessel.CreatePartNode(chosen.name, HighLogic.CurrentGame.launchID++, (ProtoCrewMember[])null);
            ConfigNode vesselNode = ProtoVessel.CreateVesselNode($"Unclaimed {chosen.title}", VesselType.DroppedPart, orbit, 0, new ConfigNode[] { partNode }, (ConfigNode[])null);
            ProtoVessel protoVessel = new ProtoVessel(vesselNode, HighLogic.CurrentGame);
            // The vessel is added to the flight state before it is loaded.
            HighLogic.CurrentGame.flightState.protoVessels.Add(protoVessel);
            protoVessel.Load(HighLogic.CurrentGame.flightState);
            return true;
        }
        catch (Exception ex)
        {
            Debug.Log($"[Kraken's Quavitro] Failed to spawn Dres dropped vessel: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Picks a random allowed part that has at least one mesh and spawns it as a real vessel. If
    /// that fails, it builds a falling mesh-only copy that UpdateDresSomething animates.
    /// </summary>
    private void DropDresSomethingPart(Vector3d position)
    {
        if (PartLoader.LoadedPartsList == null || dresSomethingBody == null)
            return;
        List<AvailablePart> choices = new List<AvailablePart>();
        foreach (AvailablePart available in PartLoader.LoadedPartsList)
        {
            if (!IsAllowedDresDropPart(available) || available.partPrefab == null || available.partPrefab.GetComponentsInChildren<MeshFilter>(true).Length <= 0)
                continue;
            choices.Add(available);
        }
        // With no allowed part loaded, nothing is dropped, though the caller still moves to the
        // fading stage.
        if (choices.Count == 0)
            return;
        AvailablePart chosen = choices[UnityEngine.Random.Range(0, choices.Count)];
        if (SpawnDresDroppedVessel(chosen, position))
        {
            ScreenMessages.PostScreenMessage("Something falls out of it.", 4f, ScreenMessageStyle.UPPER_LEFT);
            return;
        }
        // Any earlier mesh-only drop is replaced, so only one exists at a time.
        if (dresDroppedPartObject != null)
            Destroy(dresDroppedPartObject);
        dresDroppedPartObject = new GameObject($"Dres Something Drop — {chosen.title}");
        Transform source = chosen.partPrefab.transform;
        foreach (MeshFilter meshFilter in chosen.partPrefab.GetComponentsInChildren<MeshFilter>(true))
        {
            Renderer renderer = meshFilter.GetComponent<Renderer>();
            if (meshFilter.sharedMesh == null || renderer == null)
                continue;
            GameObject visualChild = new GameObject("Part mesh");
            visualChild.transform.SetParent(dresDroppedPartObject.transform, false);
            // Each mesh keeps its position and rotation relative to the part prefab's root, so the
            // copy keeps the part's layout.
            visualChild.transform.localPosition = source.InverseTransformPoint(meshFilter.transform.position);
            visualChild.transform.localRotation = Quaternion.Inverse(source.rotation) * meshFilter.transform.rotation;
            visualChild.transform.localScale = meshFilter.transform.lossyScale;
            MeshFilter childFilter = visualChild.AddComponent<MeshFilter>();
            childFilter.sharedMesh = meshFilter.sharedMesh;
            MeshRenderer childRenderer = visualChild.AddComponent<MeshRenderer>();
            childRenderer.sharedMaterials = renderer.sharedMaterials;
            childRenderer.enabled = true;
        }
        Renderer[] childRenderers = dresDroppedPartObject.GetComponentsInChildren<Renderer>(true);
        // If no mesh had both a shared mesh and a renderer, the empty object is discarded.
        if (childRenderers.Length == 0)
        {
            Destroy(dresDroppedPartObject);
            dresDroppedPartObject = null;
            return;
        }
        Vector3d radialUp = (position - dresSomethingBody.position).normalized;
        // The copy starts 3 m below the hover point, set at a random rotation, and not yet landed
        // so the fall begins on the next frame.
        dresDroppedPartPosition = position - radialUp * 3d;
        dresDroppedPartObject.transform.position = dresDroppedPartPosition;
        dresDroppedPartObject.transform.rotation = UnityEngine.Random.rotation;
        dresDroppedPartLanded = false;
        ScreenMessages.PostScreenMessage("Something falls out of it.", 4f, ScreenMessageStyle.UPPER_LEFT);
    }

    /// <summary>
    /// Stops both sounds, destroys the billboard and resets the object's fields.
    /// </summary>
    private void DespawnDresSomething()
    {
        dresSomethingActive = false; dresSomethingDropping = false; dresSomethingFadeTimer = 0f; dresSomethingFrameTimer = 0f;
        dresSomethingBody = null; dresSomethingRelativePosition = Vector3d.zero; dresSomethingStatus = "NONE";
        if (dresSomethingOpenAudio != null) dresSomethingOpenAudio.Stop();
        if (dresSomethingAmbientAudio != null) dresSomethingAmbientAudio.Stop();
        dresSomethingAmbientPausedByGame = false;
        if (dresSomethingBillboardObject != null) Destroy(dresSomethingBillboardObject);
        dresSomethingBillboardObject = null; dresSomethingBillboardMaterial = null;
    }
    /// <summary>
    /// Eligible only in orbit around Jool, matched ignoring case, at an altitude above zero and no
    /// higher than GrabberLowJoolOrbitMaximumAltitude.
    /// </summary>
    private static bool IsEligibleForGrabberEncounter(Vessel vessel)
    {
        return vessel != null && vessel.mainBody != null && IsOrbital(vessel)
            && string.Equals(vessel.mainBody.bodyName, "Jool", StringComparison.OrdinalIgnoreCase)
            && vessel.altitude > 0d && vessel.altitude <= GrabberLowJoolOrbitMaximumAltitude;
    }

    /// <summary>
    /// Places the grabber GrabberSpawnDistanceMetres from the vessel in a random direction and
    /// records the vessel's orbital velocity as its base velocity. It starts approaching, with no
    /// grabbing, fleeing or timers.
    /// </summary>
    private void SpawnGrabberEntity(Vessel vessel)
    {
        if (grabberEntityActive || !IsEligibleForGrabberEncounter(vessel)) return;
        Vector3 awayFromVessel = UnityEngine.Random.onUnitSphere;
        if (awayFromVessel.sqrMagnitude < 0.01f) awayFromVessel = vessel.transform.right;
        awayFromVessel.Normalize();
        grabberEntityBody = vessel.mainBody;
        grabberEntityPosition = vessel.GetWorldPos3D() + (Vector3d)awayFromVessel * GrabberSpawnDistanceMetres;
        // The visual position starts equal to the logical one and is flagged as set.
        grabberVisualPosition = grabberEntityPosition;
        grabberHasVisualPosition = true;
        grabberRelativePosition = grabberEntityPosition - grabberEntityBody.position;
        grabberBaseVelocity = vessel.orbit != null ? vessel.orbit.GetVel() : Vector3d.zero;
        grabberEntityActive = true;
        grabberEntityGrabbing = false;
        grabberEntityFleeing = false;
        grabberFleeTimer = 0f;
        grabberBreakoutTimer = 0f;
        grabberEntityStatus = "APPROACHING";
        UpdateGrabberBillboard();
        ScreenMessages.PostScreenMessage("Something large is moving through low Jool orbit.", 5f, ScreenMessageStyle.UPPER_LEFT);
    }
}
