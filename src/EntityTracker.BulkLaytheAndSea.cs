/*
 * Runs three spawned creatures as per-frame state machines: a ground creature kept in the bulk
 * fields, a land creature kept in the laythe fields, and a sea creature kept in the sea fields.
 * Each stores its position relative to its body's centre, so each update rebuilds the world
 * position, picks or keeps a target, steps along the local horizontal plane, re-projects onto
 * terrain or sea, then orients and places the model. Spawn methods load a model from GameDatabase,
 * strip physics components and attach audio. Despawn methods destroy the object and reset every
 * field, so later updates return early until the next spawn.
 */
using System;
using System.Collections;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

public partial class EntityTracker : MonoBehaviour
{
    /// <summary>
    /// Each frame the creature moves from dormant to chasing, catches or vanishes at arrival, and,
    /// once bulkEntityStandingDown is set, stands still until bulkWithdrawalTimer runs out, then
    /// retreats for WithdrawalFleeSeconds before despawning.
    /// </summary>
    private void UpdateBulkEntity()
    {
        // DespawnBulkEntity nulls these fields, so after a despawn every later call exits here.
        if (!bulkEntityActive || bulkEntityObject == null || bulkEntityBody == null)
            return;

        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null)
            return;
        // If the player's vessel leaves the creature's body, the creature is removed rather than
        // left behind.
        if (vessel.mainBody != bulkEntityBody)
        {
            DespawnBulkEntity();
            return;
        }

        // World position is rebuilt from the body-relative offset each frame, so the creature
        // stays at the same surface spot as the body moves and rotates.
        Vector3d bodyPosition = bulkEntityBody.position;
        Vector3d entityPosition = bodyPosition + bulkEntityRelativePosition;
        Vector3d toVessel = vessel.GetWorldPos3D() - entityPosition;
        double distance = toVessel.magnitude;
        // Only vessels below GroundIgnoreAltitudeMetres above terrain count as reachable; airborne
        // vessels stop movement further down.
        bool vesselOnGround = vessel.heightFromTerrain < GroundIgnoreAltitudeMetres;
        // Activation needs a dormant creature, a grounded active vessel inside
        // BulkActivationMetres and a clear ground line of sight. The retreat states block
        // re-activation.
        if (!bulkEntityChasing && !bulkEntityStandingDown && !bulkEntityRetreating && vesselOnGround &&
            (distance <= BulkActivationMetres && HasGroundLineOfSight(entityPosition, vessel.GetWorldPos3D(), bulkEntityBody)))
        {
            bulkEntityChasing = true;
        }
        if (bulkEntityChasing && !bulkEntityStandingDown && !bulkEntityRetreating)
        {
            // While chasing, the target can be any vessel the selector returns from
            // bulkSeenVesselIds, not just the active one. An empty result ends the chase and
            // clears the seen set, so detection starts over.
            Vessel nextTarget = SelectNearestSeenGroundVessel(entityPosition, bulkEntityBody, BulkActivationMetres, bulkSeenVesselIds);
            if (nextTarget == null)
            {
                bulkEntityChasing = false;
                bulkSeenVesselIds.Clear();
                bulkEntityStatus = "NO LOCAL TARGETS";
            }
            else
            {
                // Replacing vessel here makes the arrival test, movement, part-count check and
                // facing below all use the chosen target.
                vessel = nextTarget;
                toVessel = vessel.GetWorldPos3D() - entityPosition;
                distance = toVessel.magnitude;
                vesselOnGround = vessel.heightFromTerrain < GroundIgnoreAltitudeMetres;
            }
        }

        // Arrival is tested before any movement, and both outcomes return, so the model is not
        // repositioned on the frame of a catch.
        if (bulkEntityChasing && !bulkEntityStandingDown && !bulkEntityRetreating && distance <= BulkArrivalDistanceMetres)
        {
            // Vessels above 17 parts end the encounter: 18 parts despawns the creature, 17 parts
            // is caught. A null parts list falls through to a catch.
            if (vessel.parts != null && vessel.parts.Count > 17)
            {
                ScreenMessages.PostScreenMessage(
                    "The Moho/Eve creature strikes a vessel too large to kill and vanishes.",
                    5f,
                    ScreenMessageStyle.UPPER_LEFT);
                DespawnBulkEntity();
                return;
            }

            // The caught vessel's id is dropped from the seen set and chasing stays true, so the
            // next frame selects another target.
            bulkSeenVesselIds.Remove(vessel.id);
            HandleEntityCatch(vessel);
            bulkEntityStatus = "SEEKING NEXT TARGET";
            return;
        }
        if (bulkEntityStandingDown)
        {
            // Standing still performs no surface movement; only the withdrawal timer advances.
            bulkWithdrawalTimer -= TimeWarp.deltaTime;
            bulkEntityStatus = "STANDING STILL";
            if (bulkWithdrawalTimer <= 0f)
            {
                bulkEntityStandingDown = false;
                bulkEntityRetreating = true;
                bulkWithdrawalTimer = WithdrawalFleeSeconds;
            }
        }
        else if (bulkEntityRetreating)
        {
            // The retreat countdown runs even when the creature cannot move, so it still despawns
            // on time while the target is airborne or the game is paused.
            bulkWithdrawalTimer -= TimeWarp.deltaTime;
            if (vesselOnGround && Time.timeScale > 0f)
            {
                // Time.timeScale of zero means paused, and no step is taken then.
                Vector3d up = (entityPosition - bodyPosition).normalized;
                // Removes the vertical part of the direction away from the target, leaving a
                // horizontal flee direction. The sqrMagnitude test against 1.0 skips the step when
                // that horizontal offset is 1 m or less.
                Vector3d outward = (-toVessel) - up * Vector3d.Dot(-toVessel, up);
                if (outward.sqrMagnitude > 1.0)
                {
                    // A straight tangent step leaves the curved surface, so ProjectToGround snaps
                    // the point back to terrain before it is stored as a body-relative offset.
                    entityPosition += outward.normalized * GetGroundEntitySpeed(BulkChaseSpeedMetresPerSecond) * TimeWarp.deltaTime;
                    entityPosition = ProjectToGround(entityPosition, bulkEntityBody);
                    bulkEntityRelativePosition = entityPosition - bulkEntityBody.position;
                }
            }
            bulkEntityStatus = "RETREATING";
            if (bulkWithdrawalTimer <= 0f)
            {
                DespawnBulkEntity();
                return;
            }
        }
        else if (bulkEntityChasing && vesselOnGround && Time.timeScale > 0f)
        {
            Vector3d up = (entityPosition - bulkEntityBody.position).normalized;
            // Within 20 m the creature steps straight along toVessel, including its vertical part,
            // and skips ground projection. Example: a target 15 m away and 3 m higher pulls the
            // creature slightly upward.
            if (distance <= 20.0)
            {
                // At close range, allow a natural direct strike instead of
                // separating for a largely tangential follow movement.
                entityPosition += toVessel.normalized * GetGroundEntitySpeed(BulkChaseSpeedMetresPerSecond) * TimeWarp.deltaTime;
            }
            else
            {
                // Beyond 20 m only the horizontal component is followed. A horizontal gap of 1 m
                // or less leaves the creature where it is.
                Vector3d horizontal = toVessel - up * Vector3d.Dot(toVessel, up);
                if (horizontal.sqrMagnitude > 1.0)
                {
                    entityPosition += horizontal.normalized * GetGroundEntitySpeed(BulkChaseSpeedMetresPerSecond) * TimeWarp.deltaTime;
                    entityPosition = ProjectToGround(entityPosition, bulkEntityBody);
                }
            }
            // The offset is stored even when no step was taken, so it always matches
            // entityPosition.
            bulkEntityRelativePosition = entityPosition - bulkEntityBody.position;
            bulkEntityStatus = "CHASING";
        }
        else if (bulkEntityChasing)
        {
            // Chasing but unable to move means the target is above ground range or the game is
            // paused.
            bulkEntityStatus = "CANNOT REACH";
        }

        Vector3d radialUp = (entityPosition - bulkEntityBody.position).normalized;
        float bodyBob = 0f;

        // The previous rotation is kept when there is no usable direction, for example when the
        // target is airborne or almost exactly overhead.
        Quaternion visualRotation = bulkEntityObject.transform.rotation;
        if (vesselOnGround && toVessel.sqrMagnitude > 0.01)
        {
            // Face the target, or away from it while retreating.
            Vector3d faceDirection = bulkEntityRetreating ? -toVessel : toVessel;
            // Removes the radial component so the creature turns only about its up axis and never
            // pitches toward a vessel above or below it.
            faceDirection -= radialUp * Vector3d.Dot(faceDirection, radialUp);
            if (faceDirection.sqrMagnitude > 0.01)
                visualRotation = Quaternion.LookRotation(faceDirection.normalized, radialUp) * Quaternion.Euler(0f, 180f, 0f);
        }

        // Running visuals apply only to an active chase, and not to standing still or retreating.
        bool bulkVisuallyRunning = bulkEntityChasing && !bulkEntityStandingDown && !bulkEntityRetreating;
        if (bulkVisuallyRunning)
        {
            // The phase advances 12 rad per second of game time. Bob is |sin|·0.38, so at phase
            // π/2 the body rises 0.38 m and scales to 1.02·BulkVisualScale. Roll runs at twice
            // that rate with a ±2.5° tilt, and stride tilts ±4°.
            bulkChaseAnimationPhase += TimeWarp.deltaTime * 12f;
            float stride = Mathf.Sin(bulkChaseAnimationPhase);
            float roll = Mathf.Sin(bulkChaseAnimationPhase * 2f);
            bodyBob = Mathf.Abs(stride) * 0.38f;
            visualRotation *= Quaternion.Euler(2.5f * roll, 0f, 4f * stride);
            bulkEntityObject.transform.localScale = Vector3.one * BulkVisualScale * (1f + 0.02f * Mathf.Abs(stride));
        }
        else
        {
            // Reset squash/stretch when standing still or waiting outside target range.
            bulkEntityObject.transform.localScale = Vector3.one * BulkVisualScale;
        }

        // The bobbed point is passed to the foot alignment, so the bob survives: the lowest mesh
        // point ends up bob + 0.03 m above entityPosition along up.
        bulkEntityObject.transform.position = entityPosition + radialUp * bodyBob;
        bulkEntityObject.transform.rotation = visualRotation;
        AlignBulkEntityFeetToGround(entityPosition + radialUp * bodyBob, radialUp);

        if (bulkEntityBoneAnimation != null)
            bulkEntityBoneAnimation.SetChasing(bulkVisuallyRunning);
        UpdateBulkFootsteps(bulkVisuallyRunning);
    }

    /// <summary>
    /// Measures the lowest point of the whole model along radialUp and moves the object so that
    /// point sits 0.03 m above groundPosition. Measuring rendered bounds keeps the result correct
    /// even though bones deform the mesh.
    /// </summary>
    private void AlignBulkEntityFeetToGround(Vector3d groundPosition, Vector3 radialUp)
    {
        if (bulkEntityObject == null)
            return;
        Renderer[] renderers = bulkEntityObject.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0)
            return;

        // Measure the deformed model's lowest corner rather than nested bone
        // origins.
        float lowestAlongUp = float.MaxValue;
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null || !renderer.enabled)
                continue;
            // A world AABB's lowest point along a direction u is centre·u minus Σ|u_i|·extent_i.
            // Example: u = (0,1,0), centre y = 5 and extent y = 2 give 3.
            Bounds bounds = renderer.bounds;
            float centreAlongUp = Vector3.Dot(bounds.center, radialUp);
            float extentAlongUp = Mathf.Abs(radialUp.x) * bounds.extents.x +
                                  Mathf.Abs(radialUp.y) * bounds.extents.y +
                                  Mathf.Abs(radialUp.z) * bounds.extents.z;
            // With ground at 1, the target is 1.03 and the object shifts by −1.97 along up.
            lowestAlongUp = Mathf.Min(lowestAlongUp, centreAlongUp - extentAlongUp);
        }
        // When every renderer is null or disabled, the position is left unchanged.
        if (lowestAlongUp == float.MaxValue)
            return;

        const float footClearance = 0.03f;
        float targetLowest = Vector3.Dot(groundPosition, radialUp) + footClearance;
        bulkEntityObject.transform.position += radialUp * (targetLowest - lowestAlongUp);
    }

    /// <summary>
    /// Also works when the object is already null, so spawn and update paths can call it
    /// unconditionally to return to the idle state.
    /// </summary>
    private void DespawnBulkEntity()
    {
        if (bulkEntityObject != null)
            UnityEngine.Object.Destroy(bulkEntityObject);

        bulkEntityObject = null;
        bulkEntityBoneAnimation = null;
        bulkFootstepsAudio = null;
        bulkFootstepsLoaded = false;
        bulkEntityBody = null;
        bulkEntityRelativePosition = Vector3d.zero;
        bulkEntityActive = false;
        bulkEntityChasing = false;
        bulkSeenVesselIds.Clear();
        bulkEntityStandingDown = false;
        bulkEntityRetreating = false;
        bulkWithdrawalTimer = 0f;
        bulkChaseAnimationPhase = 0f;
        bulkEntityStatus = "NONE";
    }

    /// <summary>
    /// Each check runs in order: eligibility, removal of any existing creature, spawn-point search,
    /// then model load. Every failure clears laytheCreatureBody, so UpdateLaytheCreature exits
    /// early and the status string explains why.
    /// </summary>
    private void SpawnLaytheCreature()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (!IsEligibleForLaytheCreature(vessel))
        {
            laytheCreatureStatus = "LAYTHE GROUND REQUIRED";
            return;
        }

        // Any previous creature is destroyed before its fields are overwritten.
        DespawnLaytheCreature();
        laytheCreatureBody = vessel.mainBody;
        Vector3d spawnPosition;
        if (!TryFindLandSpawnPosition(vessel, laytheCreatureBody, LaytheCreatureSpawnMinimumMetres, LaytheCreatureSpawnMaximumMetres, out spawnPosition))
        {
            laytheCreatureBody = null;
            laytheCreatureStatus = "NO LAND SPAWN POSITION";
            return;
        }

        // A missing GameDatabase or model path yields null, which is handled as a failed spawn.
        laytheCreatureObject = GameDatabase.Instance != null
            ? GameDatabase.Instance.GetModel(LaytheCreatureModelPath)
            : null;
        if (laytheCreatureObject == null)
        {
            laytheCreatureBody = null;
            laytheCreatureStatus = "MODEL UNAVAILABLE";
            Debug.Log("[EntityTracker] Could not load " + LaytheCreatureModelPath + ".mu");
            return;
        }

        laytheCreatureObject.name = "EntityTracker_LaytheLandCreature";
        laytheCreatureObject.SetActive(true);
        laytheCreatureObject.transform.localScale = LaytheCreatureVisualScaleVector;

        // Enable the full hierarchy on the Default layer.
        Transform[] hierarchy = laytheCreatureObject.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < hierarchy.Length; i++)
        {
            hierarchy[i].gameObject.SetActive(true);
            hierarchy[i].gameObject.layer = 0;
        }

        // Colliders and rigidbodies are removed so the model is purely visual and cannot collide
        // with or push vessels.
        Collider[] colliders = laytheCreatureObject.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
            UnityEngine.Object.Destroy(colliders[i]);

        Rigidbody[] rigidbodies = laytheCreatureObject.GetComponentsInChildren<Rigidbody>(true);
        for (int i = 0; i < rigidbodies.Length; i++)
            UnityEngine.Object.Destroy(rigidbodies[i]);

        StripImportedEntityControllers(laytheCreatureObject);
        DisableImportedRootMotion(laytheCreatureObject);
        ConfigureLitEntityMaterials(laytheCreatureObject);

        // Only the body-relative offset is kept between frames, and the world position is rebuilt
        // from it on each update.
        laytheCreatureRelativePosition = spawnPosition - laytheCreatureBody.position;
        laytheCreatureObject.transform.position = spawnPosition;

        // The model is animated procedurally rather than through imported clips.
        laytheCreatureBoneAnimation = laytheCreatureObject.AddComponent<LaytheCreatureBoneAnimation>();
        laytheCreatureBoneAnimation.Configure(laytheCreatureObject);
        // With no Animation component assigned, PlayLaytheCreatureAnimation returns immediately
        // and the bone component drives all motion.
        laytheCreatureAnimation = null;

        // Footsteps use a 180 m range source and the scream a 3000 m one. Both clips load
        // asynchronously, and each update passes the matching loaded flag to
        // UpdateGroundAudioSource.
        laytheCreatureFootstepsAudio = ConfigureGroundAudioSource(laytheCreatureObject.AddComponent<AudioSource>(), 180f, 0.8f);
        laytheCreatureScreamAudio = ConfigureGroundAudioSource(laytheCreatureObject.AddComponent<AudioSource>(), 3000f, 0.9f);
        StartCoroutine(LoadLaytheCreatureSound("soundartist-robot-heavy-mechanical-footsteps-194039.mp3", laytheCreatureFootstepsAudio, true));
        StartCoroutine(LoadLaytheCreatureSound("soundartist-reversed-monster-screams-or-roars-angry-425881.mp3", laytheCreatureScreamAudio, false));

        laytheCreatureActive = true;
        laytheCreatureChasing = false;
        laytheSeenVesselIds.Clear();
        // A random starting phase keeps the roaming sway from starting at the same point each
        // spawn.
        laytheCreatureAnimationPhase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        laytheCreatureStatus = "DORMANT";
    }

    // Keeps the creature on the terrain while the visible model faces the target vessel.
    private void UpdateLaytheCreature()
    {
        // A creature that was despawned or failed to spawn leaves these null or false, so nothing
        // runs.
        if (!laytheCreatureActive || laytheCreatureObject == null || laytheCreatureBody == null)
            return;

        Vessel vessel = FlightGlobals.ActiveVessel;
        // The creature is removed when there is no active vessel, when the vessel is on another
        // body, or when it is splashed down.
        if (vessel == null || vessel.mainBody != laytheCreatureBody || vessel.Splashed)
        {
            DespawnLaytheCreature();
            return;
        }

        Vector3d bodyPosition = laytheCreatureBody.position;
        Vector3d entityPosition = bodyPosition + laytheCreatureRelativePosition;
        Vector3d toVessel = vessel.GetWorldPos3D() - entityPosition;
        double distance = toVessel.magnitude;
        bool vesselOnGround = vessel.heightFromTerrain < GroundIgnoreAltitudeMetres;

        // The same dormant-to-chasing trigger as the ground creature, using the land creature's
        // own activation range.
        if (!laytheCreatureChasing && vesselOnGround &&
            (distance <= LaytheCreatureActivationMetres &&
             HasGroundLineOfSight(entityPosition, vessel.GetWorldPos3D(), laytheCreatureBody)))
            laytheCreatureChasing = true;
        if (laytheCreatureChasing)
        {
            Vessel nextTarget = SelectNearestSeenGroundVessel(
                entityPosition,
                laytheCreatureBody,
                LaytheCreatureActivationMetres,
                laytheSeenVesselIds);
            if (nextTarget == null)
            {
                laytheCreatureChasing = false;
                laytheSeenVesselIds.Clear();
                laytheCreatureStatus = "NO LOCAL TARGETS";
            }
            else
            {
                vessel = nextTarget;
                toVessel = vessel.GetWorldPos3D() - entityPosition;
                distance = toVessel.magnitude;
                vesselOnGround = vessel.heightFromTerrain < GroundIgnoreAltitudeMetres;
            }
        }

        if (laytheCreatureChasing && distance <= LaytheCreatureArrivalDistanceMetres)
        {
            // The size limit here is 10 parts: 11 or more makes the creature vanish with a
            // message, and 10 is caught.
            if (vessel.parts != null && vessel.parts.Count > 10)
            {
                ScreenMessages.PostScreenMessage(
                    "The Laythe creature strikes a vessel too large to kill and vanishes.",
                    5f,
                    ScreenMessageStyle.UPPER_LEFT);
                DespawnLaytheCreature();
                return;
            }

            // There is no return after the catch, but the visual update lives in the else branch,
            // so the model is not moved or re-oriented this frame.
            laytheSeenVesselIds.Remove(vessel.id);
            HandleEntityCatch(vessel);
            laytheCreatureStatus = "SEEKING NEXT TARGET";
        }
        else
        {
            Vector3d radialUp = (entityPosition - bodyPosition).normalized;
            // Chasing movement follows the horizontal direction only and re-projects to terrain.
            // radialUp is recomputed after the step so facing and foot alignment use the new
            // surface normal.
            if (laytheCreatureChasing && vesselOnGround && Time.timeScale > 0f)
            {
                Vector3d horizontal = toVessel - radialUp * Vector3d.Dot(toVessel, radialUp);
                if (horizontal.sqrMagnitude > 1.0)
                {
                    entityPosition += horizontal.normalized *
                        GetGroundEntitySpeed(LaytheCreatureChaseSpeedMetresPerSecond) * TimeWarp.deltaTime;
                    entityPosition = ProjectToGround(entityPosition, laytheCreatureBody);
                    laytheCreatureRelativePosition = entityPosition - bodyPosition;
                    radialUp = (entityPosition - bodyPosition).normalized;
                }
                laytheCreatureStatus = "CHASING";
                // The animation phase advances 9 rad/s while chasing and 2.2 rad/s while roaming,
                // which speeds up the sway used in the roaming step.
                laytheCreatureAnimationPhase += TimeWarp.deltaTime * 9f;
            }
            else if (laytheCreatureChasing)
            {
                laytheCreatureStatus = "CANNOT REACH";
            }
            else if (vesselOnGround && Time.timeScale > 0f)
            {
                Vector3d horizontal = toVessel - radialUp * Vector3d.Dot(toVessel, radialUp);
                if (distance > 400.0 && horizontal.sqrMagnitude > 1.0)
                {
                    Vector3d forward = horizontal.normalized;
                    Vector3d side = Vector3d.Cross(radialUp, forward).normalized;
                    // The sway is at most ±0.3 of the forward vector. After normalising, (forward
                    // + 0.3·side) is about 16.7° off course at full speed.
                    float sway = Mathf.Sin(laytheCreatureAnimationPhase * 0.55f) * 0.3f;
                    entityPosition += (forward + side * sway).normalized * LaytheCreatureRoamSpeedMetresPerSecond * TimeWarp.deltaTime;
                    entityPosition = ProjectToGround(entityPosition, laytheCreatureBody);
                    laytheCreatureRelativePosition = entityPosition - bodyPosition;
                    radialUp = (entityPosition - bodyPosition).normalized;
                    // toVessel is refreshed after the drift so facing below uses the new position.
                    toVessel = vessel.GetWorldPos3D() - entityPosition;
                }
                laytheCreatureAnimationPhase += TimeWarp.deltaTime * 2.2f;
                laytheCreatureStatus = "ROAMING NEARBY";
            }

            // Facing uses only the horizontal direction to the vessel. When that is near zero, the
            // current forward is kept to avoid an undefined LookRotation.
            Vector3d facing = toVessel - radialUp * Vector3d.Dot(toVessel, radialUp);
            Vector3 forwardDirection = facing.sqrMagnitude > 0.01 ? (Vector3)facing.normalized : laytheCreatureObject.transform.forward;
            Quaternion visualRotation = Quaternion.LookRotation(forwardDirection, radialUp) * LaytheCreatureModelAxisCorrection;
            laytheCreatureObject.transform.rotation = visualRotation;
            laytheCreatureObject.transform.localScale = LaytheCreatureVisualScaleVector;
            // Lift slightly off the ground before bounds alignment.
            laytheCreatureObject.transform.position = entityPosition + radialUp * 0.02d;
            AlignVisualFeetToGround(laytheCreatureObject, entityPosition, radialUp, 0.02f);

            if (laytheCreatureBoneAnimation != null)
                laytheCreatureBoneAnimation.SetState(laytheCreatureChasing, !laytheCreatureChasing);
            PlayLaytheCreatureAnimation(laytheCreatureChasing ? "Walk_Object_5" : "Idle_Object_5");
            // Both sounds run only while chasing and unpaused.
            UpdateGroundAudioSource(laytheCreatureFootstepsAudio, laytheCreatureFootstepsLoaded, laytheCreatureChasing && Time.timeScale > 0f);
            UpdateGroundAudioSource(laytheCreatureScreamAudio, laytheCreatureScreamLoaded, laytheCreatureChasing && Time.timeScale > 0f);
        }
    }

    // Visual-only contact calibration, deliberately independent of vessel physics.
    private static void AlignVisualFeetToGround(GameObject visual, Vector3d groundPosition, Vector3 radialUp, float clearance)
    {
        if (visual == null)
            return;

        float lowestAlongUp = float.MaxValue;
        foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || !renderer.enabled)
                continue;
            Bounds bounds = renderer.bounds;
            float centreAlongUp = Vector3.Dot(bounds.center, radialUp);
            float extentAlongUp = Mathf.Abs(radialUp.x) * bounds.extents.x +
                                  Mathf.Abs(radialUp.y) * bounds.extents.y +
                                  Mathf.Abs(radialUp.z) * bounds.extents.z;
            lowestAlongUp = Mathf.Min(lowestAlongUp, centreAlongUp - extentAlongUp);
        }

        if (lowestAlongUp != float.MaxValue)
        {
            float target = Vector3.Dot(groundPosition, radialUp) + clearance;
            visual.transform.position += radialUp * (target - lowestAlongUp);
        }
    }

    private void DespawnLaytheCreature()
    {
        if (laytheCreatureObject != null)
            UnityEngine.Object.Destroy(laytheCreatureObject);

        laytheCreatureObject = null;
        laytheCreatureBoneAnimation = null;
        laytheCreatureAnimation = null;
        laytheCreatureFootstepsAudio = null;
        laytheCreatureScreamAudio = null;
        laytheCreatureFootstepsLoaded = false;
        laytheCreatureScreamLoaded = false;
        laytheCreatureBody = null;
        laytheCreatureRelativePosition = Vector3d.zero;
        laytheCreatureActive = false;
        laytheCreatureChasing = false;
        laytheSeenVesselIds.Clear();
        laytheCreatureAnimationPhase = 0f;
        laytheCreatureStatus = "NONE";
    }

    /// <summary>
    /// Does nothing without an Animation component, when the clip is missing, or when the clip is
    /// already playing. The last check keeps each frame's call from restarting the 0.12 s
    /// crossfade.
    /// </summary>
    private void PlayLaytheCreatureAnimation(string clipName)
    {
        if (laytheCreatureAnimation == null || laytheCreatureAnimation[clipName] == null || laytheCreatureAnimation.IsPlaying(clipName))
            return;
        laytheCreatureAnimation.CrossFade(clipName, 0.12f);
    }

    /// <summary>
    /// The spawn point is placed ahead of the vessel along its forward direction, flattened into
    /// the local horizontal plane, at a random distance between the sea minimum and maximum, then
    /// projected to the sea surface.
    /// </summary>
    private void SpawnSeaEntity()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (!CanSeaEntityTarget(vessel))
        {
            seaEntityStatus = "EVE OCEAN REQUIRED";
            return;
        }

        DespawnSeaEntity();
        seaEntityBody = vessel.mainBody;
        Vector3 radialUp = ((Vector3)(vessel.GetWorldPos3D() - seaEntityBody.position)).normalized;
        Vector3 tangent = vessel.transform.forward - radialUp * Vector3.Dot(vessel.transform.forward, radialUp);
        // When the vessel's forward points nearly straight up or down, its horizontal part is too
        // short, so a direction derived from Vector3.right replaces it.
        if (tangent.sqrMagnitude < 0.01f)
            tangent = Vector3.Cross(radialUp, Vector3.right);
        tangent.Normalize();
        Vector3d spawnPosition = vessel.GetWorldPos3D() +
                                 (Vector3d)(tangent * UnityEngine.Random.Range(SeaSpawnMinimumMetres, SeaSpawnMaximumMetres));
        Vector3d visualPosition = ProjectToEveSea(spawnPosition, seaEntityBody);

        seaEntityObject = GameDatabase.Instance != null
            ? GameDatabase.Instance.GetModel(SeaModelPath)
            : null;
        // Clearing seaEntityBody on failure makes UpdateSeaEntity exit early.
        if (seaEntityObject == null)
        {
            seaEntityBody = null;
            seaEntityStatus = "MODEL UNAVAILABLE";
            return;
        }

        seaEntityObject.name = "EntityTracker_EveSeaMonster";
        seaEntityObject.SetActive(true);
        seaEntityObject.transform.localScale = Vector3.one * SeaVisualScale;
        Transform[] hierarchy = seaEntityObject.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < hierarchy.Length; i++)
        {
            hierarchy[i].gameObject.SetActive(true);
            hierarchy[i].gameObject.layer = 0;
        }

        // Make sure every renderer is enabled and uses lit materials.
        Renderer[] renderers = seaEntityObject.GetComponentsInChildren<Renderer>(true);
        // Renderers are force-enabled because AlignVisualFeetToGround-style measurement and
        // visibility both skip disabled ones, and the model file may ship some disabled.
        for (int i = 0; i < renderers.Length; i++)
            renderers[i].enabled = true;
        ConfigureLitEntityMaterials(seaEntityObject);

        // Physics components are removed, as with the land creature, so the model cannot interact
        // with vessels.
        Collider[] colliders = seaEntityObject.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
            UnityEngine.Object.Destroy(colliders[i]);

        Rigidbody[] rigidbodies = seaEntityObject.GetComponentsInChildren<Rigidbody>(true);
        for (int i = 0; i < rigidbodies.Length; i++)
            UnityEngine.Object.Destroy(rigidbodies[i]);

        seaEntityRelativePosition = visualPosition - seaEntityBody.position;
        seaEntityObject.transform.position = visualPosition;

        // The growl carries 2500 m.
        seaGrowlAudio = ConfigureGroundAudioSource(seaEntityObject.AddComponent<AudioSource>(), 2500f, 0.8f);
        StartCoroutine(LoadSeaGrowl());

        seaEntityActive = true;
        // The science flag is reset for each new spawn.
        seaScienceAwarded = false;
        seaEntityChasing = false;
        seaAnimationPhase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        seaEntityStatus = "DORMANT";
    }

    /// <summary>
    /// With no active vessel the creature is kept and simply skipped. Leaving the active range
    /// despawns it.
    /// </summary>
    private void UpdateSeaEntity()
    {
        if (!seaEntityActive || seaEntityObject == null || seaEntityBody == null)
            return;

        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null)
            return;
        if (!IsSeaEntityActiveRange(vessel))
        {
            DespawnSeaEntity();
            return;
        }

        bool targetable = CanSeaEntityTarget(vessel);
        Vector3d seaSurfacePosition = seaEntityBody.position + seaEntityRelativePosition;
        Vector3d toVessel = vessel.GetWorldPos3D() - seaSurfacePosition;
        double distance = toVessel.magnitude;
        // An untargetable vessel cancels the chase, and the creature holds position until chasing
        // starts again within SeaActivationMetres.
        if (!targetable)
        {
            // Wait until the vessel can be targeted again.
            seaEntityChasing = false;
            seaEntityStatus = "WAITING BELOW SURFACE";
        }
        else
        {
            if (!seaEntityChasing && distance <= SeaActivationMetres)
                seaEntityChasing = true;
        }

        // A catch ends the encounter. The creature is despawned before HandleEntityCatch runs, so
        // its fields are already reset during that call, and it does not hunt further targets.
        if (targetable && seaEntityChasing && distance <= SeaArrivalDistanceMetres)
        {
            DespawnSeaEntity();
            HandleEntityCatch(vessel);
            return;
        }

        Vector3d up = (seaSurfacePosition - seaEntityBody.position).normalized;
        if (targetable && seaEntityChasing && Time.timeScale > 0f)
        {
            Vector3d horizontal = toVessel - up * Vector3d.Dot(toVessel, up);
            if (horizontal.sqrMagnitude > 1.0)
            {
                // The step is horizontal only, then ProjectToEveSea returns it to the sea surface.
                seaSurfacePosition += horizontal.normalized * GetSeaEntitySpeed(SeaChaseSpeedMetresPerSecond) * TimeWarp.deltaTime;
                seaSurfacePosition = ProjectToEveSea(seaSurfacePosition, seaEntityBody);
                seaEntityRelativePosition = seaSurfacePosition - seaEntityBody.position;
            }
            seaEntityStatus = "CHASING";
            seaAnimationPhase += TimeWarp.deltaTime * 3f;
        }

        up = (seaSurfacePosition - seaEntityBody.position).normalized;
        // Facing uses toVessel from before this frame's step, which differs from the new position
        // by at most one step.
        if (toVessel.sqrMagnitude > 0.01)
        {
            Vector3 horizontalToVessel = toVessel;
            horizontalToVessel -= (Vector3)up * Vector3.Dot(horizontalToVessel, (Vector3)up);
            if (horizontalToVessel.sqrMagnitude > 0.01f)
                seaEntityObject.transform.rotation = Quaternion.LookRotation(horizontalToVessel.normalized, up) *
                                                     Quaternion.Euler(0f, 180f, 0f) * SeaModelAxisCorrection;
        }

        // The bob is ±0.14 m only while chasing. At 3 rad/s that is a period of about 2.1 s. A
        // dormant creature rests flat at SeaVisualElevationMetres.
        float bob = seaEntityChasing ? Mathf.Sin(seaAnimationPhase) * 0.14f : 0f;
        seaEntityObject.transform.position = seaSurfacePosition + up * (SeaVisualElevationMetres + bob);
        UpdateSeaGrowl();
    }

    /// <summary>
    /// Like the other despawn methods, this runs even when the object is already null.
    /// seaScienceAwarded is left as it is and only reset on the next spawn.
    /// </summary>
    private void DespawnSeaEntity()
    {
        if (seaEntityObject != null)
            UnityEngine.Object.Destroy(seaEntityObject);

        seaEntityObject = null;
        seaGrowlAudio = null;
        seaGrowlLoaded = false;
        seaEntityBody = null;
        seaEntityRelativePosition = Vector3d.zero;
        seaEntityActive = false;
        seaEntityChasing = false;
        seaAnimationPhase = 0f;
        seaEntityStatus = "NONE";
    }

    /// <summary>
    /// The parameterless overload forwards false to the overload taking a flag.
    /// </summary>
    private void SpawnBloopEntity()
    {
        SpawnBloopEntity(false);
    }
}
