/*
 * Runs a flight-scene horror mod from one persistent MonoBehaviour that keeps a single instance
 * alive across scene loads. Awake registers game-event handlers, and Start creates sound sources
 * and map contacts and starts coroutines that load clips and textures from disk. Each Update ticks
 * the UI timers, despawns every active entity once the scene is no longer flight, and runs the
 * per-entity, ambience and screen-shake routines. It then moves the main tracked entity toward the
 * active vessel until the vessel escapes, survives the countdown or is reached. Between frames
 * that entity's position is kept relative to a reference body, so it stays put when the body's
 * world coordinates change.
 */
using UnityEngine;
using System;
using System.Runtime.InteropServices;
using KSP.UI.Screens;

[KSPAddon(KSPAddon.Startup.Flight, false)]
public partial class EntityTracker : MonoBehaviour
{
    const string ModFolderName = "Kraken's Kreations";
    /// <summary>
    /// Spawn distance for a normal encounter; spawn distances at or above the interplanetary value
    /// below mark an encounter as interplanetary in IsInterplanetaryEncounter.
    /// </summary>
    const float SpawnDistanceMetres = 50000f;
    const float InterplanetarySpawnDistanceMetres = 1000000f;
    /// <summary>
    /// Radius at which the main entity counts as arrived. It also sizes the glitch trigger window
    /// and caps each step, so the entity stops at this distance rather than passing through the
    /// vessel.
    /// </summary>
    const float ArrivalDistanceMetres = 15f;
    const float VisualWorldSizeMetres = 6f;
    const float EyeVisualWorldSizeMetres = 6f;
    const float GrabberVisualWorldSizeMetres = 12f;
    const float DresSomethingSpawnMinimumMetres = 3000f;
    const float DresSomethingSpawnMaximumMetres = 10000f;
    const float DresSomethingTriggerDistanceMetres = 30f;
    const float DresSomethingWorldSizeMetres = 10f;
    const float DresSomethingHoverHeightMetres = 24f;
    const float DresSomethingFadeSeconds = 7f;
    const float GrabberSpawnDistanceMetres = 50000f;
    const float GrabberCatchDistanceMetres = 28f;
    const float GrabberChaseSpeedMetresPerSecond = 650f;
    const float GrabberReleaseSpeedLossMetresPerSecond = 300f;
    const float GrabberFleeSpeedMetresPerSecond = 1250f;
    const float GrabberFleeDurationSeconds = 7f;
    const float GrabberBrakingForceKilonewtons = 35f;
    const float GrabberBreakoutAccelerationMetresPerSecondSquared = 8f;
    const float GrabberBreakoutSustainSeconds = 0.75f;
    const float GrabberLowJoolOrbitMaximumAltitude = 1000000f;
    /// <summary>
    /// Far-range top speed in GetApproachSpeed, which blends down to the base approach speed as the
    /// entity closes to SlowdownDistanceMetres.
    /// </summary>
    const float MaximumApproachSpeedMetresPerSecond = 1500f;
    const float SlowdownDistanceMetres = 10000f;
    /// <summary>
    /// Pursuit speed factors chosen by GetPursuitSpeedMultiplier; the interplanetary factor is also
    /// applied to the main encounter's approach speed.
    /// </summary>
    const float OrbitalSpeedMultiplier = 10f;
    const float InterplanetarySpeedMultiplier = 40f;
    const float GroundSpawnMinimumMetres = 6000f;
    const float GroundSpawnMaximumMetres = 18000f;
    const float GroundActivationMetres = 16000f;
    const double SpaceCenterSafetyRadiusMetres = 750.0;
    const float GroundSightHeightMetres = 35f;
    const float VesselSightHeightMetres = 6f;
    const float GroundIgnoreAltitudeMetres = 10f;
    const float GroundArrivalDistanceMetres = 2f;
    const float GroundChaseSpeedMetresPerSecond = 30f;
    const float GroundRoamSpeedMetresPerSecond = 2.5f;
    const float GroundStalkSpeedMetresPerSecond = 6f;
    const float GroundAggroDistanceMetres = 150f;
    const float GroundVisualClearanceMetres = 0.12f;
    const float ScientistFollowSpeedMetresPerSecond = 9f;
    const float ScientistFleeSpeedMetresPerSecond = 28f;
    const float ScientistFleeDistanceMetres = 100f;
    const float ScientistFleeSeconds = 5f;
    const float BulkSpawnMinimumMetres = 6000f;
    const float BulkSpawnMaximumMetres = 18000f;
    const float BulkActivationMetres = 16000f;
    const float BulkArrivalDistanceMetres = 8f;
    const float BulkChaseSpeedMetresPerSecond = 42f;
    const float BulkVisualScale = 2.2f;
    const float WithdrawalStandSeconds = 3f;
    const float WithdrawalFleeSeconds = 30f;
    const float BulkEscapeDistanceMetres = 10000f;
    const string BulkModelPath = "Kraken's Kreations/Models/nightmare_creature_1";
    const string MimicModelPath = "Kraken's Kreations/Models/kerbal_mimic";
    const float LaytheCreatureSpawnMinimumMetres = 6000f;
    const float LaytheCreatureSpawnMaximumMetres = 18000f;
    const float LaytheCreatureActivationMetres = 2500f;
    const float LaytheCreatureArrivalDistanceMetres = 3f;
    const float LaytheCreatureChaseSpeedMetresPerSecond = 34f;
    const float LaytheCreatureRoamSpeedMetresPerSecond = 2.4f;
    const float LaytheCreatureVisualScale = 0.42f;
    const string LaytheCreatureModelPath = "Kraken's Kreations/Models/the_smile";
    const float SeaSpawnMinimumMetres = 900f;
    const float SeaSpawnMaximumMetres = 2200f;
    const float SeaActivationMetres = 1500f;
    const float SeaArrivalDistanceMetres = 18f;
    const float SeaChaseSpeedMetresPerSecond = 52f;
    const float SeaDepthMetres = 18f;
    const float SeaVisualElevationMetres = 16f;
    const float SeaVisualScale = 0.035f;
    const string SeaModelPath = "Kraken's Kreations/Models/sea_monster_shark_concept";
    const float BloopSpawnMinimumMetres = 3000f;
    const float BloopSpawnMaximumMetres = 10000f;
    const float BloopActivationMetres = 8000f;
    const float BloopArrivalDistanceMetres = 120f;
    const float BloopCloseLungeDistanceMetres = 300f;
    const float BloopChaseSpeedMetresPerSecond = 18f;
    const float BloopDepthMetres = 70f;
    const float BloopVisualElevationMetres = 0f;
    const float BloopVisualScale = 6f;
    const string BloopModelPath = "Kraken's Kreations/Models/bloop";
    const float RakeSpawnMinimumMetres = 6000f;
    const float RakeSpawnMaximumMetres = 18000f;
    const float RakeActivationMetres = 16000f;
    const float RakeArrivalDistanceMetres = 8f;
    const float RakeChaseSpeedMetresPerSecond = 58f;
    const float RakeObservationEscapeSeconds = 20f;
    const float RakeModelRootBelowFeetMetres = 6.56f;
    const string RakeModelPath = "Kraken's Kreations/Models/the_rake";
    /// <summary>
    /// Label shown for map contacts whose identity is hidden.
    /// </summary>
    const string UnknownMapContactLabel = "?";
    /// <summary>
    /// Win32 SetWindowPos flags SWP_NOSIZE, SWP_NOZORDER and SWP_NOACTIVATE combined, so a call
    /// moves the game window without resizing it, changing its stacking order or activating it.
    /// </summary>
    const uint NoSizeNoZOrderNoActivate = 0x0001u | 0x0004u | 0x0010u;
    /// <summary>
    /// Singleton reference checked in Awake so later copies of the addon destroy themselves.
    /// </summary>
    static EntityTracker instance;
    /// <summary>
    /// True while the main entity encounter is running; Update only moves the entity while this is
    /// set and arrived is false.
    /// </summary>
    bool tracking;
    bool arrived;
    bool arrivalHandled;
    bool quitOnArrival;
    BDArmoryGpsBridge bdArmoryGpsBridge;
    BDArmoryGroundRadarBridge bdArmoryGroundRadarBridge;
    BDArmoryDamageBridge bdArmoryDamageBridge;
    bool classicMimicBehavior;
    float dresSomethingEncounterCooldownTimer;
    float encounterCheckTimer;
    float encounterCooldownTimer;
    float groundEncounterCooldownTimer;
    /// <summary>
    /// Smallest distance to the vessel seen so far this encounter. Update ends the encounter once
    /// the vessel gets escapeDistanceGainMetres farther than this, so escape is measured from the
    /// closest approach and not from the spawn point.
    /// </summary>
    double closestEncounterDistance;
    /// <summary>
    /// Latched when the entity first comes within 10 km; after that survivalTimer accumulates
    /// scaled time until it reaches survivalEscapeSeconds.
    /// </summary>
    bool survivalTimerStarted;
    float survivalTimer;
    /// <summary>
    /// Set to 0.22 s on each countdown tick in the last ten seconds and decayed in Update on
    /// unscaled time.
    /// </summary>
    float countdownTextShakeTimer;
    /// <summary>
    /// Set to 10 s when the survival countdown completes and decayed in Update on unscaled time.
    /// </summary>
    float safeMessageTimer;
    /// <summary>
    /// Non-zero while a window jolt is in progress; UpdateProximityScreenShake starts no new jolt
    /// until it reaches zero.
    /// </summary>
    int joltFramesRemaining;
    /// <summary>
    /// Seconds until the next proximity jolt; its interval shrinks as the threat gets closer.
    /// </summary>
    float proximityJoltTimer;
    WindowRect originalWindowRect;
    bool hasOriginalWindowRect;
    float bulkEncounterCooldownTimer;
    GameObject bulkEntityObject;
    BulkEntityBoneAnimation bulkEntityBoneAnimation;
    AudioSource bulkFootstepsAudio;
    bool bulkFootstepsLoaded;
    CelestialBody bulkEntityBody;
    /// <summary>
    /// Offset from bulkEntityBody's centre rather than a world position, so the entity stays fixed
    /// to the body when world coordinates change.
    /// </summary>
    Vector3d bulkEntityRelativePosition;
    bool bulkEntityActive;
    bool bulkEntityChasing;
    bool bulkEntityStandingDown;
    bool bulkEntityRetreating;
    float bulkWithdrawalTimer;
    float bulkChaseAnimationPhase;
    float laytheCreatureEncounterCooldownTimer;
    GameObject laytheCreatureObject;
    LaytheCreatureBoneAnimation laytheCreatureBoneAnimation;
    Animation laytheCreatureAnimation;
    AudioSource laytheCreatureFootstepsAudio;
    AudioSource laytheCreatureScreamAudio;
    bool laytheCreatureFootstepsLoaded;
    bool laytheCreatureScreamLoaded;
    CelestialBody laytheCreatureBody;
    Vector3d laytheCreatureRelativePosition;
    bool laytheCreatureActive;
    bool laytheCreatureChasing;
    float laytheCreatureAnimationPhase;
    float seaEncounterCooldownTimer;
    GameObject seaEntityObject;
    AudioSource seaGrowlAudio;
    bool seaGrowlLoaded;
    CelestialBody seaEntityBody;
    Vector3d seaEntityRelativePosition;
    bool seaEntityActive;
    bool seaEntityChasing;
    float seaAnimationPhase;
    float bloopEncounterCooldownTimer;
    GameObject bloopEntityObject;
    AudioSource bloopBurrowAudio;
    bool bloopBurrowLoaded;
    float bloopBurrowTimer;
    bool bloopCloseCuePlayed;
    CelestialBody bloopEntityBody;
    Vector3d bloopEntityRelativePosition;
    bool bloopEntityActive;
    bool bloopEntityChasing;
    float bloopAnimationPhase;
    float rakeEncounterCooldownTimer;
    GameObject rakeEntityObject;
    RakeEntityAnimation rakeEntityAnimation;
    RakeBoneAnimation rakeBoneAnimation;
    AudioSource rakeChaseAudio;
    bool rakeChaseSoundLoaded;
    bool rakeChaseSoundRequested;
    CelestialBody rakeEntityBody;
    Vector3d rakeEntityRelativePosition;
    bool rakeEntityActive;
    bool rakeEntityChasing;
    bool rakeEntityStandingDown;
    bool rakeEntityRetreating;
    float rakeWithdrawalTimer;
    float rakeChaseSurvivalTimer;
    bool rakeEntityVisible;
    float rakeObservationTimer;
    float rakeAnimationPhase;
    GameObject groundEntityObject;
    GroundEntityGlitchAnimation groundEntityAnimation;
    MimicImportedAnimation groundEntityMimicAnimation;
    bool groundEntityAggroPending;
    AudioSource groundFootstepsAudio;
    AudioSource groundScreamAudio;
    bool groundFootstepsLoaded;
    bool groundScreamLoaded;
    CelestialBody groundEntityBody;
    Vector3d groundEntityRelativePosition;
    bool groundEntityActive;
    bool groundEntityChasing;
    float groundEntitySpottingTimer;
    bool groundEntityFleeing;
    float groundEntityFleeTimer;
    bool groundEntityStandingDown;
    bool groundEntityRetreating;
    float groundEntityWithdrawalTimer;
    float groundEntityChaseSurvivalTimer;
    GroundVariant groundVariant;
    Vector3d groundRoamDirection;
    float groundRoamDirectionTimer;
    bool debugGroundEntityBeacons;
    GameObject mimicDebugBeacon;
    GameObject bulkDebugBeacon;
    GameObject laytheDebugBeacon;
    GameObject dresSomethingDebugBeacon;
    bool debugDisableWaterFog;
    bool debugImmortality;
    bool fogStateCaptured;
    bool fogEnabledBeforeDebug;
    ApplicationLauncherButton toolbarButton;
    Texture2D toolbarIcon;
    bool toolbarVisible;
    Vector2 toolbarScrollPosition;
    /// <summary>
    /// Latched once the entity enters the glitch window, so the glitch and the three-frame arrival
    /// delay begin only once.
    /// </summary>
    bool tufxGlitchStarted;
    /// <summary>
    /// Frames left before the entity snaps onto the vessel; while non-zero, Update stops moving the
    /// entity and returns early.
    /// </summary>
    int glitchFramesRemaining;
    /// <summary>
    /// World-space position of the main entity. It is valid only after RestoreEntityWorldPosition
    /// rebuilds it from entityBodyRelativePosition at the start of a moving frame.
    /// </summary>
    Vector3d entityPosition;
    CelestialBody entityReferenceBody;
    Vector3d entityBodyRelativePosition;
    Vector3d lastTrackingVesselPosition;
    bool hasLastTrackingVesselPosition;
    /// <summary>
    /// Offset from the vessel captured on the first orbital frame; re-adding it each frame makes
    /// the entity travel with an orbiting vessel instead of being left behind at orbital speed.
    /// </summary>
    Vector3d orbitalTetherOffset;
    bool orbitalTetherActive;
    GameObject entitySoundObject;
    AudioSource distantAudio;
    AudioSource nearbyAudio;
    AudioClip normalDistantClip;
    AudioClip interplanetaryDistantClip;
    AudioClip normalNearbyClip;
    AudioClip interplanetaryNearbyClip;
    AudioClip eyeWarningClip;
    AudioClip eyeSpawnClip;
    AudioClip eyeChaseClip;
    Texture2D visualTexture;
    Texture2D interplanetaryVisualTexture;
    Texture2D eyeTexture;
    Texture2D eyeBlinkTexture;
    Texture2D eyeWarningTexture;
    bool eyeLoaded;
    bool eyeWarningLoaded;
    bool malignantEyeLoaded;
    bool interplanetaryRallyLoaded;
    CelestialBody dresSomethingBody;
    Vector3d dresSomethingRelativePosition;
    bool dresSomethingActive;
    bool dresSomethingDropping;
    bool dresSomethingOpening;
    float dresSomethingOpeningTimer;
    float dresSomethingFadeTimer;
    float dresSomethingFrameTimer;
    GameObject dresDroppedPartObject;
    Vector3d dresDroppedPartPosition;
    bool dresDroppedPartLanded;
    GameObject dresSomethingBillboardObject;
    Material dresSomethingBillboardMaterial;
    GameObject dresSomethingSoundObject;
    AudioSource dresSomethingOpenAudio;
    AudioSource dresSomethingAmbientAudio;
    bool dresSomethingOpenSoundLoaded;
    bool dresSomethingAmbientSoundLoaded;
    bool dresSomethingAmbientPausedByGame;
    GameObject eyeBillboardObject;
    Material eyeBillboardMaterial;
    CelestialBody eyeLastObservedBody;
    Vector3d eyeEntityPosition;
    Vector3d eyeWatchDirection;
    CelestialBody eyeChaseReferenceBody;
    Vector3d eyeChaseRelativePosition;
    Vector3d eyeChaseBaseVelocity;
    bool eyeEntityActive;
    bool eyeEntityChasing;
    float eyeChaseTimer;
    float eyeWarningTextTimer;
    AudioSource eyeSpawnAudio;
    AudioSource eyeWarningAudio;
    AudioSource eyeChaseAudio;
    AudioSource randomHorrorAudio;
    bool randomHorrorLoaded;
    float randomHorrorCheckTimer;
    GameObject ambientSoundObject;
    AudioSource kerbinAmbientAudio;
    bool kerbinAmbientLoaded;
    float kerbinAmbientCheckTimer;
    AudioSource laytheAmbientAudio;
    bool laytheAmbientLoaded;
    float laytheAmbientCheckTimer;
    AudioSource eveAmbientAudio;
    bool eveAmbientLoaded;
    float eveAmbientCheckTimer;
    bool kerbinAmbientPausedByGame;
    bool laytheAmbientPausedByGame;
    bool eveAmbientPausedByGame;
    bool eyeWarningSoundLoaded;
    bool eyeSpawnSoundLoaded;
    bool eyeChaseSoundLoaded;
    Texture2D grabberIdleTexture;
    Texture2D grabberGrabTexture;
    GameObject grabberBillboardObject;
    Material grabberBillboardMaterial;
    CelestialBody grabberEntityBody;
    Vector3d grabberEntityPosition;
    Vector3d grabberVisualPosition;
    Vector3d grabberRelativePosition;
    Vector3d grabberBaseVelocity;
    bool grabberEntityActive;
    bool grabberEntityGrabbing;
    bool grabberEntityFleeing;
    bool grabberHasVisualPosition;
    double grabberGrabStartOrbitalSpeed;
    Vector3d grabberFleeDirection;
    float grabberFleeTimer;
    float grabberBreakoutTimer;
    float grabberEncounterCooldownTimer;
    bool distantSoundLoaded;
    bool nearbySoundLoaded;
    bool blackboxScienceAwarded;
    bool groundScienceAwarded;
    bool touristScienceAwarded;
    float evaPanicSpeedCheckTimer;
    bool crewTerrorActive;
    bool bulkEvaScienceAwarded;
    bool bulkSeismometerScienceAwarded;
    bool seaScienceAwarded;
    /// <summary>
    /// IMGUI window id built from a fresh GUID hash, making a clash with other windows' ids
    /// unlikely.
    /// </summary>
    int windowId;
    /// <summary>
    /// KSPAddon with once set to false creates a new copy on each flight scene load;
    /// DontDestroyOnLoad keeps the first alive, so any later copy destroys its own GameObject and
    /// returns before registering handlers a second time.
    /// </summary>
    public void Awake() { if (instance != null && instance != this) { Destroy(gameObject); return; } instance = this; windowId = Guid.NewGuid().GetHashCode(); LoadSettings(); DontDestroyOnLoad(gameObject); GameEvents.onGUIApplicationLauncherReady.Add(AddToolbarButton); GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveToolbarButton); GameEvents.onGameStateLoad.Add(OnGameStateLoaded); GameEvents.OnScienceRecieved.Add(OnScienceReceived); GameEvents.OnExperimentDeployed.Add(OnExperimentDeployed); }
    /// <summary>
    /// Start adds the toolbar button directly when the launcher is already ready, because the
    /// onGUIApplicationLauncherReady event may have fired before the handler was registered.
    /// </summary>
    public void Start()
    {
        CreateWorldSoundSource(); CreateUnknownMapContacts(); if (ApplicationLauncher.Ready) AddToolbarButton();
        // All asset loads run as concurrent coroutines and finish in no fixed order; the arguments
        // of each call pick the slot it fills, and flags such as distantSoundLoaded record which
        // assets have arrived.
        StartCoroutine(LoadDistantSoundFile("DistantA120.mp3.mpeg", true, false)); StartCoroutine(LoadDistantSoundFile("orin-ayo-made-with-Voicemod.mp3", true, true)); StartCoroutine(LoadDistantSoundFile("NearbyA120.mp3.mpeg", false, false)); StartCoroutine(LoadDistantSoundFile("radio-glitch-sound-(loud)-made-with-Voicemod.mp3", false, true)); StartCoroutine(LoadVisualSprite()); StartCoroutine(LoadInterplanetaryVisualSprite()); StartCoroutine(LoadEyeTextureFromFile("eye.png", false)); StartCoroutine(LoadEyeTextureFromFile("eye blink.png", true)); StartCoroutine(LoadEyeWarningVisual()); StartCoroutine(LoadGrabberTexture("grabber-idle.png", false)); StartCoroutine(LoadGrabberTexture("grabber-grab.png", true)); StartCoroutine(LoadDresSomethingVisual("dres-something-1.png", 0, false, false)); StartCoroutine(LoadDresSomethingVisual("dres-something-2.png", 1, false, false)); StartCoroutine(LoadDresSomethingVisual("dres-something-3.png", 2, false, false)); StartCoroutine(LoadDresSomethingVisual("dres-something-open-1.png", 0, true, false)); StartCoroutine(LoadDresSomethingVisual("dres-something-open-2.png", 1, true, false)); StartCoroutine(LoadDresSomethingVisual("dres-something-open-3.png", 2, true, false)); StartCoroutine(LoadDresSomethingVisual("dres-something-hold-1.png", 0, false, true)); StartCoroutine(LoadDresSomethingVisual("dres-something-hold-2.png", 1, false, true)); StartCoroutine(LoadDresSomethingClip("dres-something-open.mp3", dresSomethingOpenAudio, false)); StartCoroutine(LoadDresSomethingClip("dres-something-ambient.wav", dresSomethingAmbientAudio, true)); StartCoroutine(LoadEyeSpawnClip()); StartCoroutine(LoadEyeSoundFile("sound_artist_one-horrifying-entity-scream-216936.mp3", false)); StartCoroutine(LoadEyeSoundFile("eye-chase.mp3", true)); StartCoroutine(LoadRandomHorrorSound()); StartCoroutine(LoadKerbinAmbientClips("audio-maker-two-creepy-distant-footsteps-482883.mp3")); StartCoroutine(LoadKerbinAmbientClips("sound_artist_one-distant-train-190312.mp3")); StartCoroutine(LoadKerbinAmbientClips("freesound_community-201110-distant-sirens-urban-night-quiet-roof-11pm-49901.mp3")); StartCoroutine(LoadLaytheAmbientSound()); StartCoroutine(LoadEveAmbientSound());
    }
    public void Update()
    {
        // The hotkey is ignored while a text field has focus, so typing a P does not start or stop
        // an encounter.
        if (Input.GetKeyDown(KeyCode.P) && !IsTypingInControl()) ToggleTracking();
        // UI timers decay on unscaled time, so messages and text shake still expire while the game
        // is paused or under time warp.
        UpdateWindowJolt(); UpdateDebugFogOverride(); countdownTextShakeTimer = Mathf.Max(0f, countdownTextShakeTimer - Time.unscaledDeltaTime); safeMessageTimer = Mathf.Max(0f, safeMessageTimer - Time.unscaledDeltaTime); eyeWarningTextTimer = Mathf.Max(0f, eyeWarningTextTimer - Time.unscaledDeltaTime);
        // Every active entity is despawned as soon as the scene leaves flight. These checks run
        // before the per-entity updates so that nothing updates outside flight.
        if (tracking && !HighLogic.LoadedSceneIsFlight) EvadeEncounter(); if (groundEntityActive && !HighLogic.LoadedSceneIsFlight) DespawnGroundEntity(); if (bulkEntityActive && !HighLogic.LoadedSceneIsFlight) DespawnBulkEntity(); if (laytheCreatureActive && !HighLogic.LoadedSceneIsFlight) DespawnLaytheCreature(); if (seaEntityActive && !HighLogic.LoadedSceneIsFlight) DespawnSeaEntity(); if (bloopEntityActive && !HighLogic.LoadedSceneIsFlight) DespawnBloopEntity();if (rakeEntityActive && !HighLogic.LoadedSceneIsFlight) DespawnRakeEntity(); if (eyeEntityActive && !HighLogic.LoadedSceneIsFlight) DespawnEyeEntity(); if (grabberEntityActive && !HighLogic.LoadedSceneIsFlight) DespawnGrabberEntity(); if (dresSomethingActive && !HighLogic.LoadedSceneIsFlight) DespawnDresSomething(); UpdateRandomEncounters(); UpdateGroundEntity(); UpdateBulkEntity(); UpdateLaytheCreature(); UpdateGroundEntityDebugBeacons(); UpdateSeaEntity(); UpdateBloopEntity(); UpdateRakeEntity(); UpdateEyeEntity(); UpdateGrabberEntity(); UpdateDresSomething(); UpdateBDArmoryGpsTargets(); UpdateBDArmoryGroundRadarTargets(); UpdateBDArmoryWeaponDamage(); UpdateRandomHorrorMusicEvent(); UpdateAmbientPauseState(); UpdateKerbinNightAmbience(); UpdateLaytheNightAmbience(); UpdateEveNightAmbience();
        // Runs after all entity updates, so jolt intensity uses this frame's entity positions.
        UpdateProximityScreenShake();
        UpdateCrewTerror();
        UpdateEvaPanicSpeed();
        // When paused only sound updates. Otherwise the entity is rebuilt from its body offset,
        // tethered to an orbiting vessel, and checked for escape and for the survival countdown,
        // which jolts once per second over the last ten. Within ArrivalDistanceMetres plus three
        // frames of base-speed travel it freezes for three frames, the trigger frame included,
        // then snaps onto the vessel. Otherwise each step is clamped to distance minus
        // ArrivalDistanceMetres, so it never overshoots, and the tether and body offset are
        // re-saved.
        if (tracking && !arrived && FlightGlobals.ActiveVessel != null) { if (!(Time.timeScale > 0f)) UpdateSound(); else { Vessel vessel = FlightGlobals.ActiveVessel; RestoreEntityWorldPosition(); Vector3d vesselPosition = vessel.GetWorldPos3D(); if (IsOrbital(vessel)) { if (!orbitalTetherActive) { orbitalTetherOffset = entityPosition - vesselPosition; orbitalTetherActive = true; } entityPosition = vesselPosition + orbitalTetherOffset; } else orbitalTetherActive = false; lastTrackingVesselPosition = vesselPosition; hasLastTrackingVesselPosition = true; Vector3d direction = vesselPosition - entityPosition; double distance = direction.magnitude; if (distance < closestEncounterDistance) closestEncounterDistance = distance; else if (distance >= closestEncounterDistance + escapeDistanceGainMetres) { EndEncounter(); return; } if (!survivalTimerStarted && distance <= 10000.0) survivalTimerStarted = true; if (survivalTimerStarted){ survivalTimer += TimeWarp.deltaTime; int remainingSeconds = Mathf.CeilToInt(survivalEscapeSeconds - survivalTimer); if (remainingSeconds > 0 && remainingSeconds <= 10 && remainingSeconds != lastCountdownSecond){ lastCountdownSecond = remainingSeconds; countdownTextShakeTimer = 0.22f; TriggerWindowJolt(); } if (survivalTimer >= survivalEscapeSeconds){ safeMessageTimer = 10f; EndEncounter(); return; } } if (!tufxGlitchStarted && distance <= ArrivalDistanceMetres + approachSpeedMetresPerSecond * TimeWarp.deltaTime * 3.0) { tufxGlitchStarted = true; glitchFramesRemaining = 3; if (tufxGlitchOnArrival) TryActivateTufxGlitch(); } if (glitchFramesRemaining > 0) { glitchFramesRemaining--; if (glitchFramesRemaining > 0) return; entityPosition = vesselPosition; arrived = true; UpdateSound(); HandleArrival(); return; } if (distance <= ArrivalDistanceMetres) { entityPosition = vesselPosition; arrived = true; UpdateSound(); HandleArrival(); } else { double travel = GetApproachSpeed(distance) * TimeWarp.deltaTime; entityPosition += direction.normalized * Math.Min(travel, distance - ArrivalDistanceMetres); if (orbitalTetherActive) orbitalTetherOffset = entityPosition - vesselPosition; SaveEntityWorldPosition(); UpdateSound(); } } } else UpdateSound();
    }
    /// <summary>
    /// closeness is 0 at or inside 10 km and 1 at the spawn distance; for a 50 km spawn at 30 km it
    /// is 0.5, giving a speed midway between the base approach speed and 1500 m/s. The result is
    /// scaled by the blackbox multiplier, clamped to 0.05 to 20, and by 40 for interplanetary
    /// encounters.
    /// </summary>
    float GetApproachSpeed(double distance) { float closeness = Mathf.InverseLerp(SlowdownDistanceMetres, currentSpawnDistanceMetres, (float)distance); float speed = Mathf.Lerp(approachSpeedMetresPerSecond, MaximumApproachSpeedMetresPerSecond, closeness); speed *= Mathf.Clamp(blackboxSpeedMultiplier, 0.05f, 20f); return IsInterplanetaryEncounter() ? speed * InterplanetarySpeedMultiplier : speed; }
    /// <summary>
    /// The Sun check must come first, since every interplanetary vessel also passes IsOrbital and
    /// would otherwise get only the orbital factor; a null vessel gets 1.
    /// </summary>
    static float GetPursuitSpeedMultiplier(Vessel vessel) { if (vessel == null) return 1f; if (IsInterplanetaryOrbit(vessel)) return InterplanetarySpeedMultiplier; return IsOrbital(vessel) ? OrbitalSpeedMultiplier : 1f; }
    /// <summary>
    /// Suborbital and escaping count as orbital; landed, splashed, flying and prelaunch vessels do
    /// not.
    /// </summary>
    static bool IsOrbital(Vessel vessel) { return vessel != null && (vessel.situation == Vessel.Situations.ORBITING || vessel.situation == Vessel.Situations.SUB_ORBITAL || vessel.situation == Vessel.Situations.ESCAPING); }
    /// <summary>
    /// True only for an orbital vessel whose main body is the Sun, so an escaping trajectory still
    /// inside a planet's sphere of influence does not count.
    /// </summary>
    static bool IsInterplanetaryOrbit(Vessel vessel) { return IsOrbital(vessel) && vessel.mainBody != null && Planetarium.fetch != null && vessel.mainBody == Planetarium.fetch.Sun; }
    /// <summary>
    /// Decided by the spawn distance chosen for the encounter, not by where the vessel is now, and
    /// always false when no encounter is tracked.
    /// </summary>
    bool IsInterplanetaryEncounter() { return tracking && currentSpawnDistanceMetres >= InterplanetarySpawnDistanceMetres; }
    /// <summary>
    /// Caps the scaled frame step at ten real frame times, so spawn-roll timers do not leap forward
    /// under time warp; with a 20 s scaled step and a 0.02 s real frame the result is 0.2 s.
    /// </summary>
    static float GetCappedSpawnCheckDelta() { return Mathf.Min(TimeWarp.deltaTime, Time.unscaledDeltaTime * 10f); }
    /// <summary>
    /// Intensity is 0 at 350 m and 1 at 2 m from a chasing ground entity on the same body; for an
    /// interplanetary encounter it is 0 at 50 km and 1 at 15 m, and the larger value wins. At 176 m
    /// intensity is 0.5, giving a jolt every 0.45 s.
    /// </summary>
    void UpdateProximityScreenShake() {
        if (Time.timeScale <= 0f || !HighLogic.LoadedSceneIsFlight) return;
        float intensity = 0f;
        Vessel activeVessel = FlightGlobals.ActiveVessel;
        if (activeVessel != null && groundEntityActive && groundEntityChasing && !groundEntityStandingDown && !groundEntityRetreating && groundEntityBody == activeVessel.mainBody) {
            Vector3d groundEntityWorldPosition = groundEntityBody.position + groundEntityRelativePosition;
            intensity = Mathf.InverseLerp(350f, GroundArrivalDistanceMetres, (float)(groundEntityWorldPosition - activeVessel.GetWorldPos3D()).magnitude);
        }
        if (tracking && IsInterplanetaryEncounter() && activeVessel != null) {
            double mainEncounterDistance = (entityPosition - activeVessel.GetWorldPos3D()).magnitude;
            intensity = Mathf.Max(intensity, Mathf.InverseLerp(50000f, ArrivalDistanceMetres, (float)mainEncounterDistance));
        }
        // Zeroing the timer when there is no threat makes the first jolt fire as soon as one
        // appears.
        if (intensity <= 0f) { proximityJoltTimer = 0f; return; }
        proximityJoltTimer -= Time.unscaledDeltaTime;
        // Skips a frame while the countdown runs or while a previous jolt is still playing its
        // frames.
        if (proximityJoltTimer > 0f || joltFramesRemaining > 0) return;
        proximityJoltTimer = Mathf.Lerp(0.7f, 0.2f, intensity);
        TriggerWindowJolt();
    }
    /// <summary>
    /// Rebuilds world position from the body offset; with no reference body the stored world
    /// position is used unchanged.
    /// </summary>
    void RestoreEntityWorldPosition() { if (entityReferenceBody != null) entityPosition = entityReferenceBody.position + entityBodyRelativePosition; }
    /// <summary>
    /// Must run after each move, or the next RestoreEntityWorldPosition would undo it.
    /// </summary>
    void SaveEntityWorldPosition() { if (entityReferenceBody != null) entityBodyRelativePosition = entityPosition - entityReferenceBody.position; }
    /// <summary>
    /// Win32 imports from user32.dll, a Windows library, used to read the game window's screen
    /// rectangle and move it for the jolt effect.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowRect")] static extern bool GetWindowRect(IntPtr handle, out WindowRect rect);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")] static extern bool SetWindowPos(IntPtr handle, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
}
