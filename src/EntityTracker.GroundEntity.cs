/*
 * Spawns and drives creatures that appear on the ground near the active vessel, and prepares their
 * imported models. The ground entity has chasing variants (Pilot and Engineer), a following or
 * fleeing Scientist and a wandering Tourist; the bulk entity appears on Moho or Eve.
 * SpawnGroundEntity and SpawnBulkEntity check where the vessel is, pick a land point near it,
 * build the visual and audio, and reset the per-encounter flags and timers. UpdateGroundEntity
 * then reads and writes those same fields on each call, running a small state machine. Each
 * entity's position is stored as an offset from its body's centre and rebuilt from the body's
 * current position on every update.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EntityTracker : MonoBehaviour
{
    /// <summary>
    /// Runs its checks in a fixed order: on the ground, on Kerbin, at night, then encounter
    /// conditions. Each failed check writes a status string and returns before anything is changed.
    /// </summary>
    private void SpawnGroundEntity(GroundVariant variant, bool naturalSpawn)
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        // A missing vessel or body, or a height at or above GroundIgnoreAltitudeMetres, counts as
        // not on the ground.
        if (vessel == null || vessel.mainBody == null || vessel.heightFromTerrain >= GroundIgnoreAltitudeMetres)
        {
            groundEntityStatus = "REQUIRES GROUND";
            return;
        }
        if (!string.Equals(vessel.mainBody.bodyName, "Kerbin", StringComparison.OrdinalIgnoreCase))
        {
            groundEntityStatus = "KERBIN ONLY";
            return;
        }
        // The night check and the conditions check apply only to natural spawns, so a forced spawn
        // (naturalSpawn false) skips both.
        if (naturalSpawn && !IsNightAtVessel(vessel))
        {
            groundEntityStatus = "NIGHT REQUIRED";
            return;
        }
        // The Engineer skips the conditions check even on a natural spawn.
        if (naturalSpawn && variant != GroundVariant.Engineer && !IsEligibleForGroundEncounter(vessel))
        {
            groundEntityStatus = "CONDITIONS BLOCKED";
            return;
        }

        // The existing entity is removed only after every check has passed, so a rejected request
        // leaves the current entity in place.
        DespawnGroundEntity();
        groundVariant = variant;
        groundEntityBody = vessel.mainBody;

        // Builds a random heading in the vessel's forward/right plane, with each component between
        // -1 and 1. If both components come out near zero, the normalized vector has almost no
        // length, so the vessel's forward direction is used instead.
        Vector3 direction = (vessel.transform.forward * UnityEngine.Random.Range(-1.0f, 1.0f) + vessel.transform.right * UnityEngine.Random.Range(-1.0f, 1.0f)).normalized;
        if (direction.sqrMagnitude < 0.01f) direction = vessel.transform.forward.normalized;
        Vector3d spawnPosition = Vector3d.zero;
        bool foundPosition = false;

        // Tries up to 24 points. Attempt 0 reuses the heading chosen above, and later attempts
        // draw a fresh one. Each point lies GroundSpawnMinimumMetres to GroundSpawnMaximumMetres
        // out and is projected onto the ground. A point is rejected if it is not on land, or if
        // projection left it closer to the vessel than the minimum.
        for (int attempt = 0; attempt < 24; attempt++)
        {
            Vector3 candidateDirection = attempt == 0 ? direction : (vessel.transform.forward * UnityEngine.Random.Range(-1.0f, 1.0f) + vessel.transform.right * UnityEngine.Random.Range(-1.0f, 1.0f)).normalized;
            if (candidateDirection.sqrMagnitude < 0.01f) candidateDirection = vessel.transform.forward.normalized;
            Vector3d candidatePosition = vessel.GetWorldPos3D() + (Vector3d)(candidateDirection * UnityEngine.Random.Range(GroundSpawnMinimumMetres, GroundSpawnMaximumMetres));
            spawnPosition = ProjectToGround(candidatePosition, groundEntityBody);
            if (!IsLandAt(spawnPosition, groundEntityBody)) continue;
            if ((spawnPosition - vessel.GetWorldPos3D()).magnitude >= GroundSpawnMinimumMetres)
            {
                foundPosition = true;
                break;
            }
        }

        // groundEntityBody was assigned before the search, so it is cleared again here when no
        // point qualifies.
        if (!foundPosition)
        {
            groundEntityBody = null;
            groundEntityStatus = "NO VALID SPAWN POSITION";
            return;
        }
        // Stored relative to the body centre rather than as a world position, because
        // UpdateGroundEntity rebuilds the world position each call as groundEntityBody.position
        // plus this offset.
        groundEntityRelativePosition = spawnPosition - groundEntityBody.position;

        groundEntityObject = CreateGroundEntityVisual(groundVariant);
        if (groundEntityObject == null)
        {
            // Undoes both the body and the offset assigned above, so a failed model load leaves no
            // half-built entity behind.
            groundEntityBody = null;
            groundEntityRelativePosition = Vector3d.zero;
            groundEntityStatus = "KERBAL MODEL UNAVAILABLE";
            return;
        }
        groundEntityObject.transform.position = spawnPosition;
        // Either component may be missing. The update code checks each for null and prefers the
        // mimic animation when it is present.
        groundEntityAnimation = groundEntityObject.GetComponent<GroundEntityGlitchAnimation>();
        groundEntityMimicAnimation = groundEntityObject.GetComponent<MimicImportedAnimation>();
        // Only Pilot and Engineer get sound: a looping footsteps source, a chase scream source and
        // a one-shot spawn thump that plays as soon as it loads. Scientist and Tourist spawn
        // silent.
        if (groundVariant == GroundVariant.Pilot || groundVariant == GroundVariant.Engineer)
        {
            groundFootstepsAudio = ConfigureGroundAudioSource(groundEntityObject.AddComponent<AudioSource>(), GroundAggroDistanceMetres, 0.85f);
            groundScreamAudio = ConfigureGroundAudioSource(groundEntityObject.AddComponent<AudioSource>(), 2200f, 1f);
            AudioSource groundSpawnAudio = ConfigureGroundAudioSource(groundEntityObject.AddComponent<AudioSource>(), 5000f, 1f);
            groundSpawnAudio.loop = false;
            StartCoroutine(LoadGroundEntitySound("seek-footsteps-made-with-Voicemod.mp3", groundFootstepsAudio, true));
            StartCoroutine(LoadGroundEntitySound("mimic-chase.mp3", groundScreamAudio, false));
            StartCoroutine(LoadAndPlaySound("horror-thump-made-with-Voicemod.mp3", groundSpawnAudio));
        }
        // Resets the per-encounter flags and timers so a new spawn does not inherit chase, flee or
        // withdrawal progress, or the set of seen vessels, from the previous entity.
        groundEntityActive = true;
        groundScienceAwarded = false;
        touristScienceAwarded = false;
        groundEntityChasing = false;
        groundEntitySpottingTimer = 0f;
        groundSeenVesselIds.Clear();
        groundEntityFleeing = false;
        groundEntityFleeTimer = 0f;
        groundEntityStandingDown = false;
        groundEntityRetreating = false;
        groundEntityWithdrawalTimer = 0f;
        groundEntityChaseSurvivalTimer = 0f;
        // Picks a starting roam heading from the spawn point, so roaming movement has a direction
        // on the first update.
        ChooseGroundRoamDirection(spawnPosition);
        // Variants without a fixed label use the enum name, so a Pilot shows "Pilot: ROAMING".
        groundEntityStatus = groundVariant == GroundVariant.Scientist ? "SCIENTIST: WATCHING" : groundVariant == GroundVariant.Tourist ? "TOURIST: WANDERING" : (groundVariant + ": ROAMING");
    }

    /// <summary>
    /// Starts the chase at once when there is no mimic animation or it has no aggro clip. Otherwise
    /// it sets the pending flag and starts the clip, and UpdateGroundEntity switches to chasing
    /// once IsAggroComplete reports true.
    /// </summary>
    private void BeginGroundEntityAggro()
    {
        groundEntitySpottingTimer = 0f;
        if (groundEntityMimicAnimation == null || !groundEntityMimicAnimation.HasAggroClip)
        {
            groundEntityChasing = true;
            return;
        }
        groundEntityAggroPending = true;
        groundEntityMimicAnimation.BeginAggro();
    }

    /// <summary>
    /// Advances the ground entity by one step. It despawns the entity if the active vessel has left
    /// its body and hands Scientist and Tourist to their own updates. For the chasing variants it
    /// runs, in order: detection, aggro completion, retargeting, the catch check, one movement
    /// branch, then position, facing, animation and sound.
    /// </summary>
    private void UpdateGroundEntity()
    {
        if (!groundEntityActive || groundEntityObject == null || groundEntityBody == null) return;
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null) return;
        // The entity is tied to the body it spawned on, so moving to another body removes it
        // instead of carrying it along.
        if (vessel.mainBody != groundEntityBody)
        {
            DespawnGroundEntity();
            return;
        }

        Vector3d entityPosition = groundEntityBody.position + groundEntityRelativePosition;
        double distance = (vessel.GetWorldPos3D() - entityPosition).magnitude;
        // Uses the same altitude threshold as spawning to decide whether the target counts as
        // grounded.
        bool vesselOnGround = vessel.heightFromTerrain < GroundIgnoreAltitudeMetres;

        if (groundVariant == GroundVariant.Scientist)
        {
            UpdateScientistEntity(vessel, entityPosition, distance, vesselOnGround);
            return;
        }
        if (groundVariant == GroundVariant.Tourist)
        {
            UpdateTouristEntity(vessel, entityPosition, vesselOnGround);
            return;
        }

        // Detection runs only while the entity is idle: not chasing, not waiting on aggro and not
        // withdrawing.
        if (!groundEntityChasing && !groundEntityAggroPending && !groundEntityStandingDown && !groundEntityRetreating)
        {
            if (classicMimicBehavior)
            {
                // Classic mode needs three things: the vessel is on the ground, within
                // GroundActivationMetres, and in line of sight. Losing sight resets the spotting
                // timer to zero, so separate glimpses never add up.
                bool hasLineOfSight = vesselOnGround && distance <= GroundActivationMetres && HasGroundLineOfSight(entityPosition, vessel.GetWorldPos3D(), groundEntityBody);
                if (!hasLineOfSight)
                {
                    groundEntitySpottingTimer = 0f;
                }
                else
                {
                    // Example: at 400 m the spotting time is 3 s. Once the timer reaches 1.8 s,
                    // the status shows "SPOTTING 2 s", the ceiling of the 1.2 s left. Within 100 m
                    // the time is 0 and aggro starts at once.
                    float spottingTime = GetGroundSpottingTime(distance);
                    if (spottingTime <= 0f)
                    {
                        BeginGroundEntityAggro();
                    }
                    else
                    {
                        // The timer does not advance while the game is paused (timeScale 0).
                        if (Time.timeScale > 0f) groundEntitySpottingTimer += TimeWarp.deltaTime;
                        if (groundEntitySpottingTimer >= spottingTime)
                        {
                            BeginGroundEntityAggro();
                            groundEntitySpottingTimer = 0f;
                        }
                        else groundEntityStatus = "SPOTTING " + Mathf.CeilToInt(spottingTime - groundEntitySpottingTimer) + " s";
                    }
                }
            }
            else
            {
                // Non-classic mode has no spotting delay and no line-of-sight test. Aggro starts
                // as soon as a grounded vessel is within GroundAggroDistanceMetres.
                groundEntitySpottingTimer = 0f;
                if (vesselOnGround && distance <= GroundAggroDistanceMetres) BeginGroundEntityAggro();
            }
        }

        if (groundEntityAggroPending && !groundEntityStandingDown && !groundEntityRetreating)
        {
            // A missing mimic animation counts as a finished aggro clip, so the chase cannot stall
            // in the pending state.
            if (groundEntityMimicAnimation == null || groundEntityMimicAnimation.IsAggroComplete)
            {
                groundEntityAggroPending = false;
                groundEntityChasing = true;
            }
            else
            {
                groundEntityStatus = "AGGRO";
            }
        }

        // Each step while chasing, the target becomes the nearest vessel that has been sighted,
        // which need not be the active vessel. From here on in this call, vessel, distance and
        // vesselOnGround describe that target.
        if (groundEntityChasing && !groundEntityStandingDown && !groundEntityRetreating)
        {
            Vessel sightedTarget = SelectNearestSeenGroundVessel(entityPosition, groundEntityBody, GroundActivationMetres, groundSeenVesselIds);
            if (sightedTarget == null)
            {
                // With no sighted vessel in range, the chase ends and the seen set is emptied, so
                // the next call goes back to idle detection.
                groundEntityChasing = false;
                groundEntitySpottingTimer = 0f;
                groundSeenVesselIds.Clear();
                groundEntityStatus = "NO LOCAL TARGETS";
            }
            else
            {
                vessel = sightedTarget;
                distance = (vessel.GetWorldPos3D() - entityPosition).magnitude;
                vesselOnGround = vessel.heightFromTerrain < GroundIgnoreAltitudeMetres;
            }
        }

        // The catch happens within GroundArrivalDistanceMetres of a grounded target. A target with
        // more than 10 parts makes the entity despawn instead: 11 parts means it vanishes, while
        // 10 parts means the vessel is caught.
        if (groundEntityChasing && !groundEntityStandingDown && !groundEntityRetreating && vesselOnGround && distance <= GroundArrivalDistanceMetres)
        {
            if (vessel.parts != null && vessel.parts.Count > 10)
            {
                ScreenMessages.PostScreenMessage("The Mimic strikes a vessel too large to kill and vanishes.", 5f, ScreenMessageStyle.UPPER_LEFT);
                DespawnGroundEntity();
                return;
            }
            // Removing the caught vessel from the seen set means it must be sighted again before
            // it can be chosen. Chasing stays true, so the next call selects the next sighted
            // vessel.
            groundSeenVesselIds.Remove(vessel.id);
            HandleEntityCatch(vessel);
            groundEntityStatus = "SEEKING NEXT TARGET";
            return;
        }

        // Withdrawal has two timed stages. The entity stands still for WithdrawalStandSeconds,
        // then retreats for WithdrawalFleeSeconds, then despawns.
        if (groundEntityStandingDown)
        {
            groundEntityWithdrawalTimer -= TimeWarp.deltaTime;
            groundEntityStatus = groundVariant + ": STANDING STILL";
            if (groundEntityWithdrawalTimer <= 0f)
            {
                groundEntityStandingDown = false;
                groundEntityRetreating = true;
                groundEntityWithdrawalTimer = WithdrawalFleeSeconds;
            }
        }
        else if (groundEntityRetreating)
        {
            groundEntityWithdrawalTimer -= TimeWarp.deltaTime;
            // The retreat uses only the horizontal part of the away-from-vessel vector, with the
            // part along local up removed, and the result is projected back onto the ground. No
            // move is made when that part is 1 m or less (squared length at most 1.0), which
            // avoids normalizing a near-zero vector.
            Vector3d groundNormal = (entityPosition - groundEntityBody.position).normalized;
            Vector3d toVessel = vessel.GetWorldPos3D() - entityPosition;
            if (vesselOnGround && Time.timeScale > 0f)
            {
                Vector3d awayFromVessel = -toVessel;
                Vector3d tangentialAway = awayFromVessel - groundNormal * Vector3d.Dot(awayFromVessel, groundNormal);
                if (tangentialAway.sqrMagnitude > 1.0)
                {
                    entityPosition += tangentialAway.normalized * GetGroundEntitySpeed(GroundChaseSpeedMetresPerSecond) * TimeWarp.deltaTime;
                    entityPosition = ProjectToGround(entityPosition, groundEntityBody);
                    groundEntityRelativePosition = entityPosition - groundEntityBody.position;
                }
            }
            groundEntityStatus = groundVariant + ": RETREATING";
            if (groundEntityWithdrawalTimer <= 0f)
            {
                DespawnGroundEntity();
                return;
            }
        }
        else if (groundEntityChasing && vesselOnGround && Time.timeScale > 0f)
        {
            Vector3d groundNormal = (entityPosition - groundEntityBody.position).normalized;
            Vector3d toVessel = vessel.GetWorldPos3D() - entityPosition;
            // The chase moves the same way as the retreat, toward the target along the ground at
            // chase speed.
            Vector3d tangentialDirection = toVessel - groundNormal * Vector3d.Dot(toVessel, groundNormal);
            if (tangentialDirection.sqrMagnitude > 1.0)
            {
                entityPosition += tangentialDirection.normalized * GetGroundEntitySpeed(GroundChaseSpeedMetresPerSecond) * TimeWarp.deltaTime;
                entityPosition = ProjectToGround(entityPosition, groundEntityBody);
            }
            // The new offset is stored only when the target is more than 0.1 m away (squared
            // distance above 0.01).
            if (toVessel.sqrMagnitude > 0.01) groundEntityRelativePosition = entityPosition - groundEntityBody.position;
            groundEntityStatus = "CHASING";
            // Surviving the chase for survivalEscapeSeconds makes the mimic stand still, then retreat.
            groundEntityChaseSurvivalTimer += TimeWarp.deltaTime;
            // Example: with survivalEscapeSeconds at 30, a target that stays out of reach for 30 s
            // of chasing makes the entity stop and begin withdrawing.
            if (groundEntityChaseSurvivalTimer >= survivalEscapeSeconds)
            {
                groundEntityStandingDown = true;
                groundEntityWithdrawalTimer = WithdrawalStandSeconds;
            }
        }
        else if (!groundEntityChasing && !groundEntityAggroPending && vesselOnGround && Time.timeScale > 0f)
        {
            // Idle movement: classic mode wanders along groundRoamDirection and picks a new
            // heading whenever the roam timer runs out. Non-classic mode walks toward the vessel
            // at stalk speed. Both results are projected onto the ground and stored.
            if (classicMimicBehavior)
            {
                groundRoamDirectionTimer -= TimeWarp.deltaTime;
                if (groundRoamDirectionTimer <= 0f) ChooseGroundRoamDirection(entityPosition);
                entityPosition += groundRoamDirection * GroundRoamSpeedMetresPerSecond * TimeWarp.deltaTime;
                groundEntityStatus = "CLASSIC: ROAMING";
            }
            else
            {
                Vector3d groundNormal = (entityPosition - groundEntityBody.position).normalized;
                Vector3d toVessel = vessel.GetWorldPos3D() - entityPosition;
                Vector3d tangentialDirection = toVessel - groundNormal * Vector3d.Dot(toVessel, groundNormal);
                if (tangentialDirection.sqrMagnitude > 1.0) entityPosition += tangentialDirection.normalized * GroundStalkSpeedMetresPerSecond * TimeWarp.deltaTime;
                groundEntityStatus = "STALKING (WALK)";
            }
            entityPosition = ProjectToGround(entityPosition, groundEntityBody);
            groundEntityRelativePosition = entityPosition - groundEntityBody.position;
        }
        else if (!groundEntityChasing && !groundEntityAggroPending)
        {
            groundEntityStatus = classicMimicBehavior ? "CLASSIC: WATCHING" : "WATCHING";
        }
        else
        {
            // A chase whose target is airborne or paused reports "CANNOT REACH". A pending aggro
            // also lands here and keeps its "AGGRO" status.
            if (groundEntityChasing)
            {
                groundEntityStatus = "CANNOT REACH";
            }
        }

        groundEntityObject.transform.position = entityPosition;
        // The model turns toward the target, or away from it while retreating. The horizontal
        // heading is passed to LookAt with local up, so the model stays upright on the curved
        // surface. Turning is skipped when the horizontal offset is 0.1 m or less, where the
        // heading is undefined.
        if (vesselOnGround)
        {
            Vector3d toTarget = groundEntityRetreating ? entityPosition - vessel.GetWorldPos3D() : vessel.GetWorldPos3D() - entityPosition;
            Vector3d targetGroundNormal = (entityPosition - groundEntityBody.position).normalized;
            toTarget -= targetGroundNormal * Vector3d.Dot(toTarget, targetGroundNormal);
            if (toTarget.sqrMagnitude > 0.01) groundEntityObject.transform.LookAt(entityPosition + toTarget, targetGroundNormal);
        }
        // The chase animation is off during both withdrawal stages. The glitch animation roams
        // whenever it is neither chasing nor standing still, so it roams while retreating.
        bool playChaseAnimation = groundEntityChasing && !groundEntityStandingDown && !groundEntityRetreating;
        if (groundEntityMimicAnimation != null) groundEntityMimicAnimation.SetChasing(playChaseAnimation);
        else if (groundEntityAnimation != null)
        {
            groundEntityAnimation.SetChasing(playChaseAnimation);
            groundEntityAnimation.SetRoaming(!playChaseAnimation && !groundEntityStandingDown);
        }
        UpdateGroundEntitySound();
    }

    /// <summary>
    /// Scans every vessel and keeps only those on the given body that are not dead, are grounded
    /// and are within range. Any of these in line of sight is added to the caller's set, and
    /// membership stays after sight is lost. It returns the nearest vessel in the set, or null if
    /// none qualifies.
    /// </summary>
    private static Vessel SelectNearestSeenGroundVessel(Vector3d entityPosition, CelestialBody body, float range, HashSet<Guid> seenVesselIds)
    {
        Vessel closestSeen = null;
        double closestDistance = double.MaxValue;
        foreach (Vessel candidate in FlightGlobals.Vessels)
        {
            if (candidate == null || candidate.mainBody != body || candidate.state == Vessel.State.DEAD || candidate.heightFromTerrain >= GroundIgnoreAltitudeMetres) continue;
            double distance = (candidate.GetWorldPos3D() - entityPosition).magnitude;
            if (distance > range) continue;
            if (HasGroundLineOfSight(entityPosition, candidate.GetWorldPos3D(), body)) seenVesselIds.Add(candidate.id);
            if (!seenVesselIds.Contains(candidate.id) || distance >= closestDistance) continue;
            closestSeen = candidate;
            closestDistance = distance;
        }
        return closestSeen;
    }

    private static float GetGroundSpottingTime(double distance)
    {
        // The spotting delay grows with distance, and each bound is inclusive. Exactly 300 m gives
        // 2 s, 301 m gives 3 s, and anything beyond 2000 m gives 15 s.
        if (distance <= 100d) return 0f;       if (distance <= 300d) return 2f;
        if (distance <= 500d) return 3f;
        if (distance <= 750d) return 5f;
        if (distance <= 1200d) return 7f;
        if (distance <= 2000d) return 10f;
        return 15f;
    }

    /// <summary>
    /// The Scientist follows a grounded vessel at follow speed. Once the vessel comes within
    /// ScientistFleeDistanceMetres, it switches for good to fleeing at flee speed, and despawns
    /// after ScientistFleeSeconds.
    /// </summary>
    private void UpdateScientistEntity(Vessel vessel, Vector3d entityPosition, double distance, bool vesselOnGround)
    {
        Vector3d toVessel = vessel.GetWorldPos3D() - entityPosition;
        Vector3d groundNormal = (entityPosition - groundEntityBody.position).normalized;
        // The flee trigger checks only distance, so even an airborne vessel close enough sets it
        // off.
        if (!groundEntityFleeing && distance <= ScientistFleeDistanceMetres)
        {
            groundEntityFleeing = true;
            groundEntityFleeTimer = ScientistFleeSeconds;
        }
        if (Time.timeScale > 0f && vesselOnGround)
        {
            Vector3d tangential = toVessel - groundNormal * Vector3d.Dot(toVessel, groundNormal);
            if (tangential.sqrMagnitude > 1.0)
            {
                float speed = groundEntityFleeing ? ScientistFleeSpeedMetresPerSecond : ScientistFollowSpeedMetresPerSecond;
                // Fleeing reverses the horizontal vector to the vessel, so the Scientist moves
                // directly away along the ground.
                if (groundEntityFleeing) tangential = -tangential;
                entityPosition += tangential.normalized * speed * TimeWarp.deltaTime;
                entityPosition = ProjectToGround(entityPosition, groundEntityBody);
                groundEntityRelativePosition = entityPosition - groundEntityBody.position;
            }
        }
        if (groundEntityFleeing)
        {
            // The flee countdown runs even on calls where the Scientist does not move.
            groundEntityFleeTimer -= TimeWarp.deltaTime;
            groundEntityStatus = "SCIENTIST: FLEEING";
            if (groundEntityFleeTimer <= 0f)
            {
                DespawnGroundEntity();
                return;
            }
        }
        else groundEntityStatus = vesselOnGround ? "SCIENTIST: FOLLOWING" : "SCIENTIST: WATCHING";

        groundEntityObject.transform.position = entityPosition;
        // The facing uses the vessel offset measured before this call's move, and points away from
        // the vessel while fleeing.
        if (toVessel.sqrMagnitude > 0.01)
        {
            Vector3d heading = groundEntityFleeing ? -toVessel : toVessel;
            heading -= groundNormal * Vector3d.Dot(heading, groundNormal);
            if (heading.sqrMagnitude > 0.01) groundEntityObject.transform.LookAt(groundEntityObject.transform.position + (Vector3)heading, groundNormal);
        }
        if (groundEntityAnimation != null)
        {
            groundEntityAnimation.SetChasing(groundEntityFleeing);
            groundEntityAnimation.SetRoaming(!groundEntityFleeing);
        }
    }

    /// <summary>
    /// The Tourist only wanders along its roam heading and re-picks the heading when the roam timer
    /// expires. It moves even when the vessel is airborne, and its position does not depend on the
    /// vessel.
    /// </summary>
    private void UpdateTouristEntity(Vessel vessel, Vector3d entityPosition, bool vesselOnGround)
    {
        if (Time.timeScale > 0f)
        {
            groundRoamDirectionTimer -= TimeWarp.deltaTime;
            if (groundRoamDirectionTimer <= 0f) ChooseGroundRoamDirection(entityPosition);
            entityPosition += groundRoamDirection * GroundRoamSpeedMetresPerSecond * TimeWarp.deltaTime;
            entityPosition = ProjectToGround(entityPosition, groundEntityBody);
            groundEntityRelativePosition = entityPosition - groundEntityBody.position;
        }
        groundEntityStatus = "TOURIST: IGNORING YOU";
        groundEntityObject.transform.position = entityPosition;
        Vector3d normal = (entityPosition - groundEntityBody.position).normalized;
        // The Tourist faces along its roam heading rather than toward the vessel, and skips
        // turning when that heading is near zero.
        if (groundRoamDirection.sqrMagnitude > 0.001) groundEntityObject.transform.LookAt(entityPosition + groundRoamDirection, normal);
        if (groundEntityAnimation != null)
        {
            groundEntityAnimation.SetChasing(false);
            groundEntityAnimation.SetRoaming(true);
        }
    }

    /// <summary>
    /// Spawns the bulk entity on Moho or Eve when the active vessel is on the ground. The old bulk
    /// entity is removed only after the ground and body checks pass. The land search is done by
    /// TryFindLandSpawnPosition between BulkSpawnMinimumMetres and BulkSpawnMaximumMetres.
    /// </summary>
    private void SpawnBulkEntity()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.mainBody == null || vessel.heightFromTerrain >= GroundIgnoreAltitudeMetres)
        {
            bulkEntityStatus = "REQUIRES GROUND";
            return;
        }
        if (!IsBulkEntityBody(vessel.mainBody))
        {
            bulkEntityStatus = "MOHO / EVE ONLY";
            return;
        }

        DespawnBulkEntity();
        bulkEntityBody = vessel.mainBody;
        Vector3d spawnPosition;
        if (!TryFindLandSpawnPosition(vessel, bulkEntityBody, BulkSpawnMinimumMetres, BulkSpawnMaximumMetres, out spawnPosition))
        {
            // bulkEntityBody was assigned before the search, so it is cleared again on failure.
            bulkEntityBody = null;
            bulkEntityStatus = "NO LAND SPAWN POSITION";
            return;
        }

        bulkEntityObject = CreateBulkEntityVisual();
        if (bulkEntityObject == null)
        {
            bulkEntityBody = null;
            bulkEntityStatus = "MODEL UNAVAILABLE";
            return;
        }

        // The offset is written only after the model loads, so a failed load leaves the old value
        // untouched.
        bulkEntityRelativePosition = spawnPosition - bulkEntityBody.position;
        bulkEntityObject.transform.position = spawnPosition;
        bulkEntityBoneAnimation = bulkEntityObject.AddComponent<BulkEntityBoneAnimation>();
        bulkEntityBoneAnimation.Configure(bulkEntityObject);
        // The footsteps carry 2200 m.
        bulkFootstepsAudio = ConfigureGroundAudioSource(bulkEntityObject.AddComponent<AudioSource>(), 2200f, 0.85f);
        StartCoroutine(LoadBulkFootsteps());
        bulkEntityActive = true;
        bulkEvaScienceAwarded = false;
        bulkSeismometerScienceAwarded = false;
        bulkEntityChasing = false;
        bulkSeenVesselIds.Clear();
        bulkEntityStandingDown = false;
        bulkEntityRetreating = false;
        bulkWithdrawalTimer = 0f;
        // A random starting phase between 0 and 2π for the chase animation.
        bulkChaseAnimationPhase = UnityEngine.Random.Range(0f, Mathf.PI * 2.0f);
        bulkEntityStatus = "DORMANT";
    }

    /// <summary>
    /// Matches the body name without regard to case, and returns false for a null body.
    /// </summary>
    private static bool IsBulkEntityBody(CelestialBody body)
    {
        if (body == null) return false;
        return string.Equals(body.bodyName, "Moho", StringComparison.OrdinalIgnoreCase)
            || string.Equals(body.bodyName, "Eve", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Loads the model from GameDatabase under BulkModelPath, and logs and returns null if it is
    /// missing. It then activates every child, moves them to layer 0, enables the renderers,
    /// switches to lit materials, removes colliders and rigidbodies, and strips behaviours and
    /// joints. Object.Destroy runs at the end of the frame, so the animators are still present when
    /// DisableImportedRootMotion stops them.
    /// </summary>
    private static GameObject CreateBulkEntityVisual()
    {
        GameObject root = GameDatabase.Instance != null ? GameDatabase.Instance.GetModel(BulkModelPath) : null;
        if (root == null)
        {
            Debug.Log("[EntityTracker] Could not load " + BulkModelPath + ".mu");
            return null;
        }

        root.name = "EntityTracker_MohoEveEntity";
        root.SetActive(true);
        root.transform.localScale = Vector3.one * BulkVisualScale;
        Transform[] allTransforms = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < allTransforms.Length; i++)
        {
            Transform child = allTransforms[i];
            child.gameObject.SetActive(true);
            child.gameObject.layer = 0;
        }
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++) renderers[i].enabled = true;
        ConfigureLitEntityMaterials(root);
        Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++) UnityEngine.Object.Destroy(colliders[i]);
        Rigidbody[] rigidbodies = root.GetComponentsInChildren<Rigidbody>(true);
        for (int i = 0; i < rigidbodies.Length; i++) UnityEngine.Object.Destroy(rigidbodies[i]);
        StripImportedEntityControllers(root);
        DisableImportedRootMotion(root);
        return root;
    }

    /// <summary>
    /// Moves every material onto a diffuse shader, trying "KSP/Diffuse" first and then "Legacy
    /// Shaders/Diffuse". If neither is found, it logs and leaves the materials unchanged. Reading
    /// renderer.materials gives that renderer its own material instances, so the edits apply
    /// without assigning the array back.
    /// </summary>
    private static void ConfigureLitEntityMaterials(GameObject root)
    {
        if (root == null) return;
        Shader litShader = Shader.Find("KSP/Diffuse");
        if (litShader == null) litShader = Shader.Find("Legacy Shaders/Diffuse");
        if (litShader == null)
        {
            Debug.Log("[EntityTracker] Could not find a lit shader for imported entity materials.");
            return;
        }

        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
        {
            Renderer renderer = renderers[rendererIndex];
            if (renderer == null) continue;
            Material[] materials = renderer.materials;
            for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
            {
                Material material = materials[materialIndex];
                if (material == null) continue;
                // The texture and colour are read before the shader swap and then reapplied, so
                // the model keeps its look on the new shader.
                Texture mainTexture = material.mainTexture;
                Color color = material.HasProperty("_Color") ? material.color : Color.white;
                material.shader = litShader;
                material.mainTexture = mainTexture;
                if (material.HasProperty("_Color")) material.color = color;
                // Emission is forced to black under either property name, and the keyword is
                // turned off so nothing glows.
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
                if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", Color.black);
                material.DisableKeyword("_EMISSION");
            }
        }
    }

    /// <summary>
    /// Disables every Animator and stops and disables every legacy Animation, including inactive
    /// children, so imported clips cannot move or pose the model.
    /// </summary>
    private static void DisableImportedRootMotion(GameObject root)
    {
        if (root == null) return;
        Animator[] animators = root.GetComponentsInChildren<Animator>(true);
        for (int i = 0; i < animators.Length; i++) animators[i].enabled = false;
        Animation[] animations = root.GetComponentsInChildren<Animation>(true);
        for (int i = 0; i < animations.Length; i++)
        {
            Animation animation = animations[i];
            animation.Stop();
            animation.enabled = false;
        }
    }

    /// <summary>
    /// Destroys every Behaviour except the legacy Animation, so imported clips stay available. It
    /// also destroys every Joint. An Animator is not an Animation, so it is destroyed too.
    /// </summary>
    private static void StripImportedEntityControllersKeepAnimation(GameObject root)
    {
        if (root == null) return;
        Behaviour[] behaviours = root.GetComponentsInChildren<Behaviour>(true);
        for (int i = 0; i < behaviours.Length; i++)
        {
            Behaviour behaviour = behaviours[i];
            if (behaviour == null || behaviour is Animation) continue;
            UnityEngine.Object.Destroy(behaviour);
        }
        Joint[] joints = root.GetComponentsInChildren<Joint>(true);
        for (int i = 0; i < joints.Length; i++)
        {
            Joint joint = joints[i];
            if (joint != null) UnityEngine.Object.Destroy(joint);
        }
    }

    /// <summary>
    /// Destroys every Behaviour on the model, including Animation and Animator, along with every
    /// Joint, inactive children included.
    /// </summary>
    private static void StripImportedEntityControllers(GameObject root)
    {
        if (root == null) return;
        Behaviour[] behaviours = root.GetComponentsInChildren<Behaviour>(true);
        for (int i = 0; i < behaviours.Length; i++)
        {
            Behaviour behaviour = behaviours[i];
            if (behaviour != null) UnityEngine.Object.Destroy(behaviour);
        }
        Joint[] joints = root.GetComponentsInChildren<Joint>(true);
        for (int i = 0; i < joints.Length; i++)
        {
            Joint joint = joints[i];
            if (joint != null) UnityEngine.Object.Destroy(joint);
        }
    }
}
