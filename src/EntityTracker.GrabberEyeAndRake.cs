/*
 * Runs three hostile entities against the active vessel each frame, with helpers that place and
 * gate sea entities. The Grabber approaches in a body-relative frame bent by gravity, then grabs
 * and slows the vessel's orbital velocity. It lets go after sustained full-throttle breakout or a
 * set speed loss, then retreats in a straight line and despawns. The Eye is spawned 50 m from the
 * vessel in a random direction and moved by a capped step or a gravity-bent chase. The Rake is a
 * loaded model on land that chases on line of sight, freezes while seen, stands down once watched
 * long enough, retreats and despawns, or catches an unwatched vessel. Each entity keeps its state
 * in shared fields of the partial class, and its despawn method resets them to defaults.
 */
using System;
using UnityEngine;

public partial class EntityTracker : MonoBehaviour
{
    #region Grabber entity

    /// <summary>
    /// Steps the Grabber once per frame. The checks run in a fixed order: an inactive Grabber does
    /// nothing, a missing, ineligible or off-body vessel despawns it, and a paused game only
    /// refreshes the billboard. After that exactly one of the flee, grab or approach branches runs,
    /// and each sets the status text and refreshes the billboard unless it despawns.
    /// </summary>
    private void UpdateGrabberEntity()
    {
        Vessel activeVessel = FlightGlobals.ActiveVessel;

        if (!grabberEntityActive)
        {
            return;
        }

        if (activeVessel == null ||
            !IsEligibleForGrabberEncounter(activeVessel) ||
            activeVessel.mainBody != grabberEntityBody)
        {
            DespawnGrabberEntity();
            return;
        }

        // When paused, TimeWarp.deltaTime would add no motion, so only the billboard is kept
        // facing the camera.
        if (Time.timeScale <= 0f)
        {
            this.UpdateGrabberBillboard();
            return;
        }

        if (grabberEntityFleeing)
        {
            // Fleeing moves in world space at a constant speed, unlike the body-relative approach.
            // The relative position is re-derived so it stays consistent with the world position.
            grabberFleeTimer += TimeWarp.deltaTime;
            grabberEntityPosition += grabberFleeDirection * GrabberFleeSpeedMetresPerSecond *
                TimeWarp.deltaTime;
            grabberRelativePosition = grabberEntityPosition -
                grabberEntityBody.position;
            this.SmoothGrabberVisualPosition();
            grabberEntityStatus = "RETREATING";

            // Once the flee time runs out the Grabber is removed; otherwise it keeps drawing.
            if (grabberFleeTimer >= GrabberFleeDurationSeconds)
            {
                DespawnGrabberEntity();
            }
            else
            {
                this.UpdateGrabberBillboard();
            }

            return;
        }

        if (grabberEntityGrabbing)
        {
            // On contact, move to the vessel and bleed off orbital speed
            // at a constant, mass-scaled rate.
            grabberEntityPosition = activeVessel.GetWorldPos3D();
            // While attached, the visual snaps to the vessel with no smoothing lag.
            grabberVisualPosition = grabberEntityPosition;

            Vector3d orbitalVelocity = activeVessel.GetObtVelocity();

            // Below 0.1 m/s of orbital speed nothing is slowed, which also keeps the division by
            // startingSpeed below away from zero.
            if (orbitalVelocity.sqrMagnitude > 0.01)
            {
                // The start speed is normally taken at the moment of the catch. If the vessel had
                // no speed then, the first frame with motion supplies it.
                if (grabberGrabStartOrbitalSpeed <= 0.0)
                {
                    grabberGrabStartOrbitalSpeed = orbitalVelocity.magnitude;
                }

                // The breakout timer grows only while every frame meets the thrust test. One
                // failing frame resets it to zero, so the thrust must be held without a break.
                if (CanBreakFreeFromGrabber(activeVessel))
                {
                    grabberBreakoutTimer += TimeWarp.deltaTime;
                }
                else
                {
                    grabberBreakoutTimer = 0f;
                }

                if (grabberBreakoutTimer >= GrabberBreakoutSustainSeconds)
                {
                    ScreenMessages.PostScreenMessage("The Grabber loses its grip.", 4f,
                        ScreenMessageStyle.UPPER_LEFT);
                    this.ReleaseGrabberEntity(activeVessel, orbitalVelocity);
                    return;
                }

                // Release is measured against the speed at the catch. For example, a catch at 2000
                // m/s and a current 1500 m/s gives a loss of 500, which releases if the threshold
                // is 500 or less.
                if (grabberGrabStartOrbitalSpeed - orbitalVelocity.magnitude >= GrabberReleaseSpeedLossMetresPerSecond)
                {
                    ScreenMessages.PostScreenMessage("The Grabber lets go.", 4f,
                        ScreenMessageStyle.UPPER_LEFT);
                    this.ReleaseGrabberEntity(activeVessel, orbitalVelocity);
                    return;
                }

                double startingSpeed = orbitalVelocity.magnitude;
                // Mass is floored at 0.1 so a tiny or zero mass cannot give an unbounded
                // deceleration. Force in kilonewtons divided by mass in tonnes gives m/s².
                float mass = Mathf.Max(0.1f, activeVessel.GetTotalMass());
                double drag = GrabberBrakingForceKilonewtons / mass;
                // Clamping to startingSpeed keeps the step from reversing the velocity. A
                // deceleration of 5 m/s² over a 0.02 s frame removes 0.1 m/s.
                double speedLoss = Math.Min(startingSpeed, drag * TimeWarp.deltaTime);
                // Scaling the vector keeps its direction and shrinks only its size. At 1000 m/s
                // with a 0.1 m/s loss the factor is 0.9999.
                Vector3d dampedVelocity = orbitalVelocity *
                    ((startingSpeed - speedLoss) / startingSpeed);
                // ChangeWorldVelocity takes a change, so the difference between the damped
                // velocity and the current one is passed.
                activeVessel.ChangeWorldVelocity(dampedVelocity - orbitalVelocity);
            }

            grabberEntityStatus = "GRABBING — BLEEDING ORBITAL SPEED";
            this.UpdateGrabberBillboard();
            return;
        }

        // The approach position is rebuilt from the body's current position, so the Grabber moves
        // with the body's frame between frames.
        grabberEntityPosition = grabberEntityBody.position + grabberRelativePosition;

        Vector3d toVessel = activeVessel.GetWorldPos3D() - grabberEntityPosition;
        double distance = toVessel.magnitude;

        // Within the catch distance the Grabber switches to grabbing and skips this frame's
        // movement.
        if (distance <= GrabberCatchDistanceMetres)
        {
            grabberEntityGrabbing = true;
            // This snapshot is the reference for the speed-loss release check in the grab branch.
            grabberGrabStartOrbitalSpeed = activeVessel.GetObtVelocity().magnitude;
            grabberBreakoutTimer = 0f;
            grabberVisualPosition = activeVessel.GetWorldPos3D();
            grabberEntityStatus = "GRABBING";
            this.UpdateGrabberBillboard();
            return;
        }

        double radiusSqr = grabberRelativePosition.sqrMagnitude;

        // Gravity is skipped within 1 m of the body centre, where the inverse-square term would
        // blow up.
        if (radiusSqr > 1.0)
        {
            // The central body's gravity bends the path.
            Vector3d gravitationalAccel = -grabberRelativePosition.normalized *
                (grabberEntityBody.gravParameter / radiusSqr);
            // Only the base velocity builds up gravity over time. The chase velocity is recomputed
            // fresh each frame and never stored.
            grabberBaseVelocity += gravitationalAccel * TimeWarp.deltaTime;
        }

        // The speed multiplier is clamped to the range 0.05 to 20 times the chase speed.
        Vector3d chaseVelocity = toVessel.normalized * GrabberChaseSpeedMetresPerSecond *
            Mathf.Clamp(grabberSpeedMultiplier, 0.05f, 20f);
        grabberRelativePosition += (grabberBaseVelocity + chaseVelocity) *
            TimeWarp.deltaTime;
        grabberEntityPosition = grabberEntityBody.position + grabberRelativePosition;
        this.SmoothGrabberVisualPosition();
        grabberEntityStatus = "APPROACHING";
        this.UpdateGrabberBillboard();
    }

    /// <summary>
    /// Switches from grabbing to fleeing and sets a fixed flee direction. The direction is the unit
    /// vector away from the body plus the unit vector opposite the orbital velocity. If those two
    /// are perpendicular, it points 45° between them. If they cancel, as when the vessel moves
    /// straight outward, the sum falls below 0.01 in squared length and world up is used instead.
    /// </summary>
    private void ReleaseGrabberEntity(Vessel vessel, Vector3d orbitalVelocity)
    {
        grabberEntityGrabbing = false;
        grabberEntityFleeing = true;
        grabberFleeTimer = 0f;
        grabberBreakoutTimer = 0f;
        Vector3d awayFromBody = vessel.GetWorldPos3D() - grabberEntityBody.position;
        Vector3d fleePreference = awayFromBody.sqrMagnitude > 1.0 ?
            awayFromBody.normalized : Vector3d.up;

        if (orbitalVelocity.sqrMagnitude > 0.01)
        {
            fleePreference += -orbitalVelocity.normalized;
        }

        if (fleePreference.sqrMagnitude < 0.01)
        {
            fleePreference = Vector3d.up;
        }

        grabberFleeDirection = fleePreference.normalized;
        // The flight starts from the vessel's position, and the visual snaps there so it does not
        // slide over from the old spot.
        grabberEntityPosition = vessel.GetWorldPos3D();
        grabberVisualPosition = grabberEntityPosition;
        grabberEntityStatus = "RETREATING";
        this.UpdateGrabberBillboard();
    }

    /// <summary>
    /// Tests whether the vessel is out-thrusting the Grabber. The throttle must be at least 0.95,
    /// and finalThrust is summed over every ignited, operational engine module on every part. Both
    /// accelerations share the same floored mass, so the test means thrust ≥ braking force + margin
    /// × mass. A 10 t vessel, for example, needs 10 × margin kN more than the braking force.
    /// </summary>
    private static bool CanBreakFreeFromGrabber(Vessel vessel)
    {
        if (vessel == null || vessel.ctrlState.mainThrottle < 0.95f ||
            vessel.parts == null)
        {
            return false;
        }

        float thrust = 0f;

        for (int i = 0; i < vessel.parts.Count; i++)
        {
            Part part = vessel.parts[i];

            if (part == null || part.Modules == null)
            {
                continue;
            }

            for (int j = 0; j < part.Modules.Count; j++)
            {
                ModuleEngines engine = part.Modules[j] as ModuleEngines;

                if (engine != null && engine.EngineIgnited && engine.isOperational)
                {
                    // Negative thrust readings are floored at zero so they cannot lower the total.
                    thrust += Mathf.Max(0f, engine.finalThrust);
                }
            }
        }

        float mass = Mathf.Max(0.1f, vessel.GetTotalMass());
        float thrustAcceleration = thrust / mass;
        float grabberAcceleration = GrabberBrakingForceKilonewtons / mass;
        return thrustAcceleration >= grabberAcceleration + GrabberBreakoutAccelerationMetresPerSecondSquared;
    }

    /// <summary>
    /// Resets every Grabber field, including the body, so that UpdateGrabberEntity returns at once
    /// until the Grabber is active again. It then destroys the billboard object and drops the
    /// material reference.
    /// </summary>
    private void DespawnGrabberEntity()
    {
        grabberEntityActive = false;
        grabberEntityGrabbing = false;
        grabberEntityFleeing = false;
        grabberEntityBody = null;
        grabberEntityPosition = Vector3d.zero;
        grabberVisualPosition = Vector3d.zero;
        grabberRelativePosition = Vector3d.zero;
        grabberBaseVelocity = Vector3d.zero;
        grabberHasVisualPosition = false;
        grabberGrabStartOrbitalSpeed = 0.0;
        grabberFleeDirection = Vector3d.zero;
        grabberFleeTimer = 0f;
        grabberBreakoutTimer = 0f;
        grabberEntityStatus = "NONE";

        if (grabberBillboardObject != null)
        {
            UnityEngine.Object.Destroy(grabberBillboardObject);
        }

        grabberBillboardObject = null;
        grabberBillboardMaterial = null;
    }

    /// <summary>
    /// The first call after a reset snaps the visual to the true position, so it never lerps in
    /// from the zeroed vector.
    /// </summary>
    private void SmoothGrabberVisualPosition()
    {
        if (!grabberHasVisualPosition)
        {
            grabberVisualPosition = grabberEntityPosition;
            grabberHasVisualPosition = true;
            return;
        }

        // Exponential catch-up smooths the visual motion.
        float blend = 1f - Mathf.Exp(-8f * TimeWarp.deltaTime);
        // Because the blend uses an exponential, it does not depend on frame rate. At dt 0.02 s
        // the blend is 1 − e^−0.16 ≈ 0.148, and about 63% of any gap closes in 0.125 s.
        grabberVisualPosition = Vector3d.Lerp(grabberVisualPosition,
            grabberEntityPosition, blend);
    }

    #endregion

    #region Eye entity

    /// <summary>
    /// Places the Eye 50 m from the vessel in a random direction. The guard on the random vector
    /// falls back to the vessel's right axis, and the result is normalised so the distance stays 50
    /// m. The spawn sound plays only once its clip has loaded.
    /// </summary>
    private void SpawnEyeEntity(Vessel vessel)
    {
        if (vessel == null)
        {
            return;
        }

        eyeWatchDirection = UnityEngine.Random.onUnitSphere;

        if (eyeWatchDirection.sqrMagnitude < 0.01)
        {
            eyeWatchDirection = vessel.transform.right;
        }

        eyeWatchDirection.Normalize();
        eyeEntityPosition = vessel.GetWorldPos3D() + eyeWatchDirection * 50.0;
        eyeEntityActive = true;
        eyeEntityChasing = false;
        eyeChaseTimer = 0f;
        eyeWarningTextTimer = 10f;

        if (eyeSpawnAudio != null && eyeSpawnSoundLoaded)
        {
            eyeSpawnAudio.Play();
        }
    }

    /// <summary>
    /// Debug spawn that works only when the vessel orbits Jool or Bop, matching the name without
    /// regard to case. A null body name becomes an empty string, which matches neither and is
    /// refused. Any existing Eye is despawned first, so only one exists.
    /// </summary>
    private void ForceSpawnEyeEntity()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;

        if (vessel == null || vessel.mainBody == null)
        {
            return;
        }

        string bodyName = vessel.mainBody.bodyName ?? string.Empty;
        if (!string.Equals(bodyName, "Jool", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(bodyName, "Bop", StringComparison.OrdinalIgnoreCase))
        {
            ScreenMessages.PostScreenMessage("The Jool Eye can only be forced in Jool's or Bop's SOI.",
                4f, ScreenMessageStyle.UPPER_LEFT);
            return;
        }

        this.DespawnEyeEntity();
        this.SpawnEyeEntity(vessel);
        eyeLastObservedBody = vessel.mainBody;
    }

    // Fixed speed toward the target.
    private void MoveEyeToward(Vector3d target, float speed)
    {
        // Paused time or a target within 0.01 m produces no movement.
        if (Time.timeScale <= 0f)
        {
            return;
        }

        Vector3d toTarget = target - eyeEntityPosition;
        double distance = toTarget.magnitude;

        if (distance <= 0.01)
        {
            return;
        }

        // The step is capped at the remaining distance, so the Eye never overshoots. A target 3 m
        // away with speed 200 and dt 0.02 would step 4 m but is held to 3 m.
        eyeEntityPosition += toTarget.normalized * Math.Min(distance, speed * TimeWarp.deltaTime);
    }

    /// <summary>
    /// Each frame the Eye first drifts on a body-relative path bent by gravity, then takes a capped
    /// chase step toward the vessel. Nothing changes without a reference body or while paused.
    /// </summary>
    private void UpdateEyeChaseOrbit(Vessel vessel, float chaseSpeed)
    {
        if (vessel == null || eyeChaseReferenceBody == null || Time.timeScale <= 0f)
        {
            return;
        }

        double radiusSqr = eyeChaseRelativePosition.sqrMagnitude;

        if (radiusSqr > 1.0)
        {
            Vector3d gravitationalAccel = -eyeChaseRelativePosition.normalized *
                (eyeChaseReferenceBody.gravParameter / radiusSqr);
            eyeChaseBaseVelocity += gravitationalAccel * TimeWarp.deltaTime;
        }

        eyeChaseRelativePosition += eyeChaseBaseVelocity * TimeWarp.deltaTime;
        eyeEntityPosition = eyeChaseReferenceBody.position + eyeChaseRelativePosition;

        // The chase step then aims at where the vessel is now and stops on it rather than past it.
        MoveEyeToward(vessel.GetWorldPos3D(), chaseSpeed);
        // The relative position is re-derived after the chase step, so the chase displacement
        // carries into the next frame's orbit integration. The base velocity does not absorb it.
        eyeChaseRelativePosition = eyeEntityPosition - eyeChaseReferenceBody.position;
    }

    /// <summary>
    /// Clears the Eye state, stops all three of its audio sources and destroys the billboard.
    /// eyeLastObservedBody is left unchanged.
    /// </summary>
    private void DespawnEyeEntity()
    {
        eyeEntityActive = false;
        eyeEntityChasing = false;
        eyeChaseTimer = 0f;
        eyeWarningTextTimer = 0f;
        eyeEntityPosition = Vector3d.zero;
        eyeChaseReferenceBody = null;
        eyeChaseRelativePosition = Vector3d.zero;
        eyeChaseBaseVelocity = Vector3d.zero;

        if (eyeSpawnAudio != null)
        {
            eyeSpawnAudio.Stop();
        }

        if (eyeWarningAudio != null)
        {
            eyeWarningAudio.Stop();
        }

        if (eyeChaseAudio != null)
        {
            eyeChaseAudio.Stop();
        }

        if (eyeBillboardObject != null)
        {
            UnityEngine.Object.Destroy(eyeBillboardObject);
        }

        eyeBillboardObject = null;
        eyeBillboardMaterial = null;
    }

    #endregion

    #region Sea rule helpers

    /// <summary>
    /// Keeps the latitude and longitude and moves the point SeaDepthMetres below sea level, since
    /// the altitude passed is negative.
    /// </summary>
    private static Vector3d ProjectToEveSea(Vector3d worldPosition, CelestialBody body)
    {
        double latitude = body.GetLatitude(worldPosition);
        double longitude = body.GetLongitude(worldPosition);
        return body.GetWorldSurfacePosition(latitude, longitude, -SeaDepthMetres);
    }

    /// <summary>
    /// True only on Eve at or below 30 m altitude.
    /// </summary>
    private static bool IsSeaEntityActiveRange(Vessel vessel)
    {
        return vessel != null && vessel.mainBody != null && vessel.altitude <= 30.0 &&
            string.Equals(vessel.mainBody.bodyName, "Eve", StringComparison.OrdinalIgnoreCase);
    }

    private static bool CanSeaEntityTarget(Vessel vessel)
    {
        // Targeting also needs the vessel to be splashed or more than 0.1 m below sea level.
        return IsSeaEntityActiveRange(vessel) && (vessel.Splashed || vessel.altitude < -0.1);
    }

    private static Vector3d ProjectToBloopSea(Vector3d worldPosition, CelestialBody body)
    {
        double latitude = body.GetLatitude(worldPosition);
        double longitude = body.GetLongitude(worldPosition);
        // Same projection as the Eve sea, using the Bloop's depth.
        return body.GetWorldSurfacePosition(latitude, longitude, -BloopDepthMetres);
    }

    private static bool CanBloopRemainActive(Vessel vessel)
    {
        // The Bloop stays only on Laythe at 100 m or more below sea level.
        return vessel != null && vessel.mainBody != null && vessel.altitude <= -100.0 &&
            string.Equals(vessel.mainBody.bodyName, "Laythe", StringComparison.OrdinalIgnoreCase);
    }

    private static bool CanBloopTarget(Vessel vessel)
    {
        // Targeting uses the same condition as staying active.
        return CanBloopRemainActive(vessel);
    }

    #endregion

    #region Rake entity

    /// <summary>
    /// Builds a fresh Rake near the active vessel. Any earlier Rake is despawned first. If no land
    /// spawn point or model is found, the body is cleared again and only a status is left, so
    /// UpdateRakeEntity does nothing. The body is assigned before the spawn search because the
    /// search is passed that body.
    /// </summary>
    private void SpawnRakeEntity()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (!IsEligibleForRakeEncounter(vessel))
        {
            rakeEntityStatus = "NOT ON AN ELIGIBLE BODY";
            return;
        }

        DespawnRakeEntity();

        rakeEntityBody = vessel.mainBody;
        Vector3d spawnPosition;
        if (!TryFindLandSpawnPosition(vessel, rakeEntityBody, RakeSpawnMinimumMetres, RakeSpawnMaximumMetres, out spawnPosition))
        {
            rakeEntityBody = null;
            rakeEntityStatus = "NO LAND SPAWN POSITION";
            return;
        }

        // With no game database the model counts as unavailable.
        rakeEntityObject = GameDatabase.Instance != null ?
            GameDatabase.Instance.GetModel(RakeModelPath) : null;

        if (rakeEntityObject == null)
        {
            rakeEntityBody = null;
            rakeEntityStatus = "MODEL UNAVAILABLE";
            return;
        }

        rakeEntityObject.name = "EntityTracker_Rake";
        rakeEntityObject.SetActive(true);
        rakeEntityObject.transform.localScale = Vector3.one * 1.2f;

        // Activate the whole hierarchy and put it on the default layer.
        Transform[] renderTransforms = rakeEntityObject.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < renderTransforms.Length; i++)
        {
            Transform childTransform = renderTransforms[i];
            childTransform.gameObject.SetActive(true);
            childTransform.gameObject.layer = 0;
        }

        Renderer[] renderers = rakeEntityObject.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            renderers[i].enabled = true;
        }

        Collider[] colliders = rakeEntityObject.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            // Destroying colliders and rigidbodies keeps the model out of physics: it cannot
            // collide with or push the vessel. Unity removes them at the end of the frame.
            UnityEngine.Object.Destroy(colliders[i]);
        }

        Rigidbody[] rigidBodies = rakeEntityObject.GetComponentsInChildren<Rigidbody>(true);
        for (int i = 0; i < rigidBodies.Length; i++)
        {
            UnityEngine.Object.Destroy(rigidBodies[i]);
        }

        // With imported root motion off, the script alone sets the transform each frame.
        DisableImportedRootMotion(rakeEntityObject);

        // Anchor the visual to the body frame.
        rakeEntityRelativePosition = spawnPosition - rakeEntityBody.position;
        rakeEntityObject.transform.position = spawnPosition;

        rakeEntityAnimation = rakeEntityObject.AddComponent<RakeEntityAnimation>();
        rakeEntityAnimation.Configure(rakeEntityObject);
        rakeBoneAnimation = rakeEntityObject.AddComponent<RakeBoneAnimation>();
        rakeBoneAnimation.Configure(rakeEntityObject);
        rakeChaseAudio = ConfigureGroundAudioSource(
            rakeEntityObject.AddComponent<AudioSource>(), 4000f, 1.0f);
        rakeChaseAudio.loop = true;
        // The chase clip loads in a coroutine, so it may not be ready when the chase begins.
        StartCoroutine(LoadRakeChaseSound());

        rakeEntityActive = true;
        rakeEntityChasing = false;
        rakeEntityStandingDown = false;
        rakeEntityRetreating = false;
        rakeWithdrawalTimer = 0f;
        rakeChaseSurvivalTimer = 0f;
        rakeEntityVisible = false;
        rakeObservationTimer = 0f;
        // A random phase in [0, 2π) staggers the gait bob.
        rakeAnimationPhase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        rakeEntityStatus = "WATCHING";
    }

    // Low flight within 10 m of the terrain counts as being on the ground.
    private static bool IsEligibleForRakeEncounter(Vessel vessel)
    {
        // Splashed vessels and those at or above the ground-ignore height are ineligible.
        // string.Equals accepts a null body name and simply returns false.
        if (vessel == null || vessel.mainBody == null || vessel.Splashed ||
            vessel.heightFromTerrain >= GroundIgnoreAltitudeMetres)
        {
            return false;
        }

        string bodyName = vessel.mainBody.bodyName;
        if (string.Equals(bodyName, "Kerbin", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(bodyName, "Mun", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A body without a PQS controller has no procedural terrain to walk on.
        return vessel.mainBody.pqsController != null;
    }

    // Uses the flight camera's view and a raycast against every collider between the
    // camera and the model.
    private bool IsRakeVisibleToPlayer(Vessel vessel)
    {
        // The flight camera is preferred, with Camera.main as the fallback.
        Camera camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
        if (camera == null || rakeEntityObject == null)
        {
            return false;
        }

        // Test the model's centre, which lies above its root.
        const float surfaceContactToModelCentreMetres = 7.66f;
        Vector3 awayFromBody = ((Vector3)(rakeEntityObject.transform.position -
            rakeEntityBody.position)).normalized;
        Vector3 modelCentre = rakeEntityObject.transform.position +
            awayFromBody * surfaceContactToModelCentreMetres;
        Vector3 viewport = camera.WorldToViewportPoint(modelCentre);
        // A z of zero or below means the point is behind the camera, and x or y outside [0, 1]
        // means it is off screen. Only the centre point is tested, so a model whose centre is off
        // screen counts as unseen even if its edges show.
        if (viewport.z <= 0f || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f)
        {
            return false;
        }

        // Any collider that belongs neither to the vessel nor to the model blocks the view.
        Vector3 direction = modelCentre - camera.transform.position;
        float distance = direction.magnitude;
        if (distance < 0.01f)
        {
            // A camera sitting on the model's centre counts as seeing it.
            return true;
        }
        RaycastHit[] queryHits = Physics.RaycastAll(camera.transform.position, direction / distance,
            distance, ~0, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in queryHits)
        {
            Transform hitTransform = hit.collider != null ? hit.collider.transform : null;
            if (hitTransform == null)
            {
                continue;
            }

            if (vessel != null && hitTransform.IsChildOf(vessel.transform))
            {
                continue;
            }

            if (rakeEntityObject != null && hitTransform.IsChildOf(rakeEntityObject.transform))
            {
                continue;
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs the Rake's state machine each frame. The flow is watching, then chasing, then frozen
    /// while seen. After enough watching it stands still, then retreats, then despawns. The other
    /// outcome is a catch of an unwatched vessel. A null vessel only pauses the update, but moving
    /// to another body despawns the Rake.
    /// </summary>
    private void UpdateRakeEntity()
    {
        if (!rakeEntityActive || rakeEntityObject == null || rakeEntityBody == null)
        {
            return;
        }

        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null)
        {
            return;
        }
        if (vessel.mainBody != rakeEntityBody)
        {
            DespawnRakeEntity();
            return;
        }

        // The world position is rebuilt from the stored body-relative offset.
        Vector3d entityPosition = rakeEntityBody.position + rakeEntityRelativePosition;
        Vector3d toVessel = vessel.GetWorldPos3D() - entityPosition;
        double vesselDistance = toVessel.magnitude;
        // The same height threshold as eligibility decides whether the Rake can chase the vessel
        // along the ground.
        bool vesselOnGround = vessel.heightFromTerrain < GroundIgnoreAltitudeMetres;

        // A chase can start only from the watching state. The vessel must be on the ground, within
        // activation range and in ground line of sight.
        if (!rakeEntityChasing && !rakeEntityStandingDown && !rakeEntityRetreating &&
            vesselOnGround && vesselDistance <= RakeActivationMetres &&
            HasGroundLineOfSight(entityPosition, vessel.GetWorldPos3D(), rakeEntityBody))
        {
            rakeEntityChasing = true;
            // The request is recorded before the play attempt, because the clip may still be
            // loading.
            rakeChaseSoundRequested = true;
            this.PlayRakeChaseSoundIfReady();
        }

        // Only a chasing entity can be pinned by the player's view.
        rakeEntityVisible = rakeEntityChasing && !rakeEntityStandingDown && !rakeEntityRetreating &&
            this.IsRakeVisibleToPlayer(vessel);

        if (rakeEntityVisible)
        {
            rakeObservationTimer += TimeWarp.deltaTime;

            // The timer only counts up through unbroken visibility, since any unseen frame while
            // chasing resets it. Once it passes the escape time, the Rake stands still for
            // WithdrawalStandSeconds.
            if (rakeObservationTimer >= RakeObservationEscapeSeconds)
            {
                rakeEntityStandingDown = true;
                rakeEntityVisible = false;
                rakeWithdrawalTimer = WithdrawalStandSeconds;
            }
        }
        else
        {
            // Looking away resets the observation timer.
            if (!rakeEntityRetreating && !rakeEntityStandingDown)
            {
                // While standing down or retreating the timer is left alone, so it cannot restart
                // a stand-down.
                rakeObservationTimer = 0f;
            }
        }

        // A Rake that is being watched never catches the vessel, however close it is.
        if (rakeEntityChasing && !rakeEntityStandingDown && !rakeEntityRetreating &&
            !rakeEntityVisible && vesselDistance <= RakeArrivalDistanceMetres)
        {
            this.DespawnRakeEntity();
            this.HandleEntityCatch(vessel);
            return;
        }

        Vector3d upDirection = (entityPosition - rakeEntityBody.position).normalized;

        // After the stand time runs out the Rake starts retreating, and the same timer is reloaded
        // with the flee duration.
        if (rakeEntityStandingDown)
        {
            rakeWithdrawalTimer -= TimeWarp.deltaTime;
            rakeEntityStatus = "STANDING STILL";

            if (rakeWithdrawalTimer <= 0f)
            {
                rakeEntityStandingDown = false;
                rakeEntityRetreating = true;
                rakeWithdrawalTimer = WithdrawalFleeSeconds;
            }
        }
        else if (rakeEntityRetreating)
        {
            // The retreat timer counts down even when the Rake cannot move, so it despawns on time
            // anyway.
            rakeWithdrawalTimer -= TimeWarp.deltaTime;

            // Walk away from the vessel along the ground.
            if (vesselOnGround && Time.timeScale > 0f)
            {
                Vector3d awayFromVessel = -toVessel;
                // Removing the radial part leaves only the direction along the surface. Grounding
                // then snaps the result onto the terrain.
                Vector3d tangentialRetreat = awayFromVessel -
                    upDirection * Vector3d.Dot(awayFromVessel, upDirection);

                if (tangentialRetreat.sqrMagnitude > 1.0)
                {
                    entityPosition += tangentialRetreat.normalized *
                        GetGroundEntitySpeed(RakeChaseSpeedMetresPerSecond) *
                        TimeWarp.deltaTime;
                    entityPosition = ProjectToGround(entityPosition, rakeEntityBody);
                    rakeEntityRelativePosition = entityPosition - rakeEntityBody.position;
                }
            }

            rakeEntityStatus = "RETREATING";

            if (rakeWithdrawalTimer <= 0f)
            {
                this.DespawnRakeEntity();
                return;
            }
        }
        else if (rakeEntityVisible)
        {
            rakeEntityStatus = "FROZEN - WATCHING";
        }
        else if (rakeEntityChasing && vesselOnGround && Time.timeScale > 0f)
        {
            // Within 20 m the step goes straight at the vessel in 3D and is not put back onto the
            // terrain.
            if (vesselDistance <= 20.0)
            {
                // Close to the vessel, move straight at it.
                entityPosition += toVessel.normalized *
                    GetGroundEntitySpeed(RakeChaseSpeedMetresPerSecond) * TimeWarp.deltaTime;
            }
            else
            {
                Vector3d tangentialChase = toVessel -
                    upDirection * Vector3d.Dot(toVessel, upDirection);

                // A surface direction shorter than 1 m is skipped so that normalising it stays
                // stable.
                if (tangentialChase.sqrMagnitude > 1.0)
                {
                    // Move along the surface and follow the terrain.
                    entityPosition += tangentialChase.normalized *
                        GetGroundEntitySpeed(RakeChaseSpeedMetresPerSecond) *
                        TimeWarp.deltaTime;
                    entityPosition = ProjectToGround(entityPosition, rakeEntityBody);
                }
            }

            rakeEntityRelativePosition = entityPosition - rakeEntityBody.position;
            rakeEntityStatus = "CHASING";
        }
        else if (rakeEntityChasing)
        {
            // The vessel is off the ground or time is paused.
            rakeEntityStatus = "CANNOT REACH";
        }

        // The gait phase advances at 11 rad/s only while the Rake chases unseen. |sin| repeats
        // every π, which gives about 3.5 bobs per second with a peak of 0.22 m. The model root is
        // set RakeModelRootBelowFeetMetres below the entity's feet position.
        bool chasingUnseen = rakeEntityChasing && !rakeEntityStandingDown &&
            !rakeEntityRetreating && !rakeEntityVisible;
        rakeAnimationPhase += chasingUnseen ? TimeWarp.deltaTime * 11f : 0f;
        float gaitBob = chasingUnseen ? Mathf.Abs(Mathf.Sin(rakeAnimationPhase)) * 0.22f : 0f;
        rakeEntityObject.transform.position = entityPosition + upDirection * (gaitBob -
            RakeModelRootBelowFeetMetres);

        if (toVessel.sqrMagnitude > 0.01)
        {
            // A retreating Rake faces away from the vessel, and every other state faces toward it.
            // The heading is flattened against the local up.
            Vector3d headingVector = rakeEntityRetreating ? -toVessel : toVessel;
            Vector3d horizontalHeading = headingVector - upDirection *
                Vector3d.Dot(headingVector, upDirection);

            if (horizontalHeading.sqrMagnitude > 0.01)
            {
                // After facing the heading, a 180° yaw and RakeModelAxisCorrection are applied to
                // line up the model's own axes.
                Quaternion rotation = Quaternion.LookRotation(
                    horizontalHeading.normalized, upDirection) *
                    Quaternion.Euler(0f, 180f, 0f) * RakeModelAxisCorrection;

                if (chasingUnseen)
                {
                    // Slight procedural stride pitch and roll while chasing.
                    rotation *= Quaternion.Euler(
                        3.0f * Mathf.Sin(rakeAnimationPhase * 2.0f),
                        0f,
                        5.0f * Mathf.Sin(rakeAnimationPhase));
                }
                rakeEntityObject.transform.rotation = rotation;
            }
        }

        if (rakeEntityAnimation != null)
        {
            // Both animation components get the same unseen-chase flag that drives the bob.
            rakeEntityAnimation.SetChasing(
                rakeEntityChasing && !rakeEntityStandingDown &&
                !rakeEntityRetreating && !rakeEntityVisible);
        }

        if (rakeBoneAnimation != null)
        {
            rakeBoneAnimation.SetChasing(
                rakeEntityChasing && !rakeEntityStandingDown &&
                !rakeEntityRetreating && !rakeEntityVisible);
        }

        this.UpdateRakeChaseSound();
    }

    /// <summary>
    /// Destroying the model also removes the animation and audio components added to it, so their
    /// references are cleared with it. The sound flags reset so the next Rake starts silent.
    /// </summary>
    private void DespawnRakeEntity()
    {
        if (rakeEntityObject != null)
        {
            UnityEngine.Object.Destroy(rakeEntityObject);
        }

        rakeEntityObject = null;
        rakeEntityAnimation = null;
        rakeBoneAnimation = null;
        rakeChaseAudio = null;
        rakeChaseSoundLoaded = false;
        rakeChaseSoundRequested = false;
        rakeEntityBody = null;
        rakeEntityRelativePosition = Vector3d.zero;
        rakeEntityActive = false;
        rakeEntityChasing = false;
        rakeEntityStandingDown = false;
        rakeEntityRetreating = false;
        rakeWithdrawalTimer = 0f;
        rakeChaseSurvivalTimer = 0f;
        rakeEntityVisible = false;
        rakeObservationTimer = 0f;
        rakeAnimationPhase = 0f;
        rakeEntityStatus = "NONE";
    }

    // Drops a position onto the terrain and keeps it outside the space centre.
    private static Vector3d ProjectToGround(Vector3d worldPosition, CelestialBody body)
    {
        double latitude = body.GetLatitude(worldPosition);
        double longitude = body.GetLongitude(worldPosition);
        // The result sits GroundVisualClearanceMetres above the terrain height at the same
        // latitude and longitude.
        double groundAltitude = body.TerrainAltitude(latitude, longitude);
        Vector3d groundedPosition = body.GetWorldSurfacePosition(latitude, longitude,
            groundAltitude + GroundVisualClearanceMetres);
        return KeepOutsideSpaceCenter(groundedPosition, body);
    }

    /// <summary>
    /// Only acts on the space centre's own body. Any point whose distance across the surface from
    /// the centre is under the safety radius is moved out along the same bearing to the edge and
    /// grounded again. For example, a point 100 m out is moved to exactly the safety radius if that
    /// radius is more than 100 m.
    /// </summary>
    private static Vector3d KeepOutsideSpaceCenter(Vector3d groundPosition, CelestialBody body)
    {
        SpaceCenter spaceCenter = SpaceCenter.Instance;

        if (spaceCenter == null || body == null || spaceCenter.cb != body)
        {
            return groundPosition;
        }

        // Measure the horizontal distance from the space centre and push anything
        // inside the safety radius out to its edge.
        double centerLatitude = spaceCenter.Latitude;
        double centerLongitude = spaceCenter.Longitude;
        double centerAltitude = body.TerrainAltitude(centerLatitude, centerLongitude);
        Vector3d center = body.GetWorldSurfacePosition(centerLatitude,
            centerLongitude, centerAltitude);
        Vector3d fromCenter = groundPosition - center;
        Vector3d radialOutward = (center - body.position).normalized;
        // The radial part is removed so height differences do not count toward the radius.
        Vector3d horizontalOffset = fromCenter - radialOutward *
            Vector3d.Dot(fromCenter, radialOutward);
        double radius = horizontalOffset.magnitude;

        if (radius >= SpaceCenterSafetyRadiusMetres)
        {
            return groundPosition;
        }

        // A point right on the centre has no bearing, so a perpendicular is built with the world
        // up axis. If up is parallel to the radial direction, the right axis is used instead.
        if (radius < 0.01)
        {
            horizontalOffset = Vector3d.Cross(radialOutward, Vector3d.up);

            if (horizontalOffset.sqrMagnitude < 0.001)
            {
                horizontalOffset = Vector3d.Cross(radialOutward, Vector3d.right);
            }
        }

        Vector3d safeCandidate = center + horizontalOffset.normalized *
            SpaceCenterSafetyRadiusMetres;
        double safeLatitude = body.GetLatitude(safeCandidate);
        double safeLongitude = body.GetLongitude(safeCandidate);
        double safeAltitude = body.TerrainAltitude(safeLatitude, safeLongitude);
        return body.GetWorldSurfacePosition(safeLatitude, safeLongitude,
            safeAltitude + GroundVisualClearanceMetres);
    }

    #endregion
}
