/*
 * Reads the tracker's settings file into its fields, runs the periodic roll that decides which
 * entity may spawn near the active vessel, and prepares and drives the audio those encounters use.
 * LoadSettings has to run before UpdateRandomEncounters so that the chances, cooldowns and body
 * lists it reads hold configured values; a key absent from the file leaves the field's current
 * value. Each UpdateRandomEncounters call counts down every cooldown, but it rolls only once the
 * check timer passes randomCheckSeconds, trying each encounter type in a fixed order where active
 * flags set by earlier spawns block later ones. CreateWorldSoundSource builds the AudioSources,
 * the Load* coroutines fill clips from files in soundDirectory and set loaded flags, and the
 * Update* methods check those flags before playing, pausing or setting volume.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

public partial class EntityTracker : MonoBehaviour
{
    /// <summary>
    /// A missing file gives a null node, and every read below tests for null, so all fields keep
    /// the defaults they already hold. Each key is the field's own name through nameof, so renaming
    /// a field also renames the key it reads. Booleans go through bool.TryParse, which accepts True
    /// or False in any letter case; if the text doesn't parse, TryParse still writes false into the
    /// field through its out argument, unlike ReadFloatSetting, which keeps the old value.
    /// </summary>
    private void LoadSettings()
    {
        // The file is looked up at GameData/ModFolderName/settings.cfg under the application root
        // path.
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "settings.cfg");
        ConfigNode settings = File.Exists(path) ? ConfigNode.Load(path) : null;

        if (settings != null && settings.HasValue(nameof(quitOnArrival)))
            _ = bool.TryParse(settings.GetValue(nameof(quitOnArrival)), out quitOnArrival);

        if (settings != null && settings.HasValue(nameof(alwaysVisible)))
            _ = bool.TryParse(settings.GetValue(nameof(alwaysVisible)), out alwaysVisible);

        if (settings != null && settings.HasValue(nameof(tufxGlitchOnArrival)))
            _ = bool.TryParse(settings.GetValue(nameof(tufxGlitchOnArrival)), out tufxGlitchOnArrival);

        if (settings != null && settings.HasValue(nameof(randomEncounters)))
            _ = bool.TryParse(settings.GetValue(nameof(randomEncounters)), out randomEncounters);

        if (settings != null && settings.HasValue(nameof(debugTools)))
            _ = bool.TryParse(settings.GetValue(nameof(debugTools)), out debugTools);

        if (settings != null && settings.HasValue(nameof(bdArmoryGpsTargets)))
            _ = bool.TryParse(settings.GetValue(nameof(bdArmoryGpsTargets)), out bdArmoryGpsTargets);

        if (settings != null && settings.HasValue(nameof(bdArmoryGroundRadarTargets)))
            _ = bool.TryParse(settings.GetValue(nameof(bdArmoryGroundRadarTargets)), out bdArmoryGroundRadarTargets);

        if (settings != null && settings.HasValue(nameof(bdArmoryCompatibility)))
            _ = bool.TryParse(settings.GetValue(nameof(bdArmoryCompatibility)), out bdArmoryCompatibility);

        if (settings != null && settings.HasValue(nameof(bdArmoryWeaponDamage)))
            _ = bool.TryParse(settings.GetValue(nameof(bdArmoryWeaponDamage)), out bdArmoryWeaponDamage);

        if (settings != null && settings.HasValue(nameof(unknownMapContacts)))
            _ = bool.TryParse(settings.GetValue(nameof(unknownMapContacts)), out unknownMapContacts);

        if (settings != null && settings.HasValue(nameof(classicMimicBehavior)))
            _ = bool.TryParse(settings.GetValue(nameof(classicMimicBehavior)), out classicMimicBehavior);

        if (settings != null && settings.HasValue(nameof(groundEntityDebugRadar)))
            _ = bool.TryParse(settings.GetValue(nameof(groundEntityDebugRadar)), out groundEntityDebugRadar);

        if (settings != null && settings.HasValue(nameof(debugGroundEntityBeacons)))
            _ = bool.TryParse(settings.GetValue(nameof(debugGroundEntityBeacons)), out debugGroundEntityBeacons);

        // Floats are not range-checked here; they are clamped where they are used, for example by
        // Mathf.Clamp01 on each chance and by the 0.05 to 20 clamp on speed multipliers.
        ReadFloatSetting(settings, nameof(randomCheckSeconds), ref randomCheckSeconds);
        ReadFloatSetting(settings, nameof(baseEncounterChance), ref baseEncounterChance);
        ReadFloatSetting(settings, nameof(grabberEncounterChance), ref grabberEncounterChance);
        ReadFloatSetting(settings, nameof(groundEncounterChance), ref groundEncounterChance);
        ReadFloatSetting(settings, nameof(groundEncounterCooldownSeconds), ref groundEncounterCooldownSeconds);
        ReadFloatSetting(settings, nameof(highEncounterMultiplier), ref highEncounterMultiplier);
        ReadFloatSetting(settings, nameof(rareEncounterMultiplier), ref rareEncounterMultiplier);
        ReadFloatSetting(settings, nameof(randomCooldownSeconds), ref randomCooldownSeconds);
        ReadFloatSetting(settings, nameof(approachSpeedMetresPerSecond), ref approachSpeedMetresPerSecond);
        ReadFloatSetting(settings, nameof(blackboxSpeedMultiplier), ref blackboxSpeedMultiplier);
        ReadFloatSetting(settings, nameof(groundEntitySpeedMultiplier), ref groundEntitySpeedMultiplier);
        ReadFloatSetting(settings, nameof(seaEntitySpeedMultiplier), ref seaEntitySpeedMultiplier);
        ReadFloatSetting(settings, nameof(eyeSpeedMultiplier), ref eyeSpeedMultiplier);
        ReadFloatSetting(settings, nameof(grabberSpeedMultiplier), ref grabberSpeedMultiplier);
        ReadFloatSetting(settings, nameof(escapeDistanceGainMetres), ref escapeDistanceGainMetres);
        ReadFloatSetting(settings, nameof(survivalEscapeSeconds), ref survivalEscapeSeconds);
        ReadFloatSetting(settings, nameof(bulkEncounterChance), ref bulkEncounterChance);
        ReadFloatSetting(settings, nameof(bulkEncounterCooldownSeconds), ref bulkEncounterCooldownSeconds);
        ReadFloatSetting(settings, nameof(bloopEncounterChance), ref bloopEncounterChance);
        ReadFloatSetting(settings, nameof(bloopEncounterCooldownSeconds), ref bloopEncounterCooldownSeconds);
        ReadFloatSetting(settings, nameof(rakeEncounterChance), ref rakeEncounterChance);
        ReadFloatSetting(settings, nameof(rakeEncounterCooldownSeconds), ref rakeEncounterCooldownSeconds);

        // survivalJolt is read after the floats but follows the same bool rule as the flags above.
        if (settings != null && settings.HasValue(nameof(survivalJolt)))
            _ = bool.TryParse(settings.GetValue(nameof(survivalJolt)), out survivalJolt);

        // The three body lists are kept as raw comma-separated strings and are split again on
        // every check by BodyListContains.
        if (settings != null && settings.HasValue(nameof(immuneBodies)))
            immuneBodies = settings.GetValue(nameof(immuneBodies));

        if (settings != null && settings.HasValue(nameof(highEncounterBodies)))
            highEncounterBodies = settings.GetValue(nameof(highEncounterBodies));

        if (settings != null && settings.HasValue(nameof(rareEncounterBodies)))
            rareEncounterBodies = settings.GetValue(nameof(rareEncounterBodies));
    }

    /// <summary>
    /// The value is changed only when the key exists and parses as a float with a decimal point,
    /// whatever the system's culture, so a bad or missing entry leaves the caller's current value.
    /// </summary>
    private static void ReadFloatSetting(ConfigNode settings, string name, ref float value)
    {
        if (settings == null || !settings.HasValue(name))
            return;

        // NumberStyles.Float also allows a leading sign and an exponent, so "1e-2" loads as 0.01.
        if (float.TryParse(settings.GetValue(name), NumberStyles.Float, CultureInfo.InvariantCulture, out float loadedValue))
            value = loadedValue;
    }

    private float GetGroundEntitySpeed(float baseSpeed)
    {
        // The clamp keeps the multiplier between 0.05 and 20: with baseSpeed 10, a setting of 0
        // gives 0.5 and a setting of 50 gives 200.
        return baseSpeed * Mathf.Clamp(groundEntitySpeedMultiplier, 0.05f, 20f);
    }

    private float GetSeaEntitySpeed(float baseSpeed)
    {
        // Same clamp as ground entities, so a zero or huge sea multiplier cannot stop the entity
        // or push it past twenty times its base speed.
        return baseSpeed * Mathf.Clamp(seaEntitySpeedMultiplier, 0.05f, 20f);
    }

    /// <summary>
    /// Returns at once while random encounters are off, while a chase is tracking or has arrived,
    /// while the game is paused with timeScale 0, or when there is no active vessel or main body.
    /// </summary>
    private void UpdateRandomEncounters()
    {
        if (!randomEncounters || tracking || arrived || Time.timeScale <= 0f)
            return;

        Vessel activeVessel = FlightGlobals.ActiveVessel;
        if (activeVessel == null || activeVessel.mainBody == null)
            return;

        // Cooldowns use unscaled delta, so they drain at real-time rate whatever the time scale,
        // and Mathf.Max stops them at zero instead of going negative.
        float delta = Time.unscaledDeltaTime;
        encounterCooldownTimer = Mathf.Max(0f, encounterCooldownTimer - delta);
        groundEncounterCooldownTimer = Mathf.Max(0f, groundEncounterCooldownTimer - delta);
        bulkEncounterCooldownTimer = Mathf.Max(0f, bulkEncounterCooldownTimer - delta);
        laytheCreatureEncounterCooldownTimer = Mathf.Max(0f, laytheCreatureEncounterCooldownTimer - delta);
        seaEncounterCooldownTimer = Mathf.Max(0f, seaEncounterCooldownTimer - delta);
        bloopEncounterCooldownTimer = Mathf.Max(0f, bloopEncounterCooldownTimer - delta);
        rakeEncounterCooldownTimer = Mathf.Max(0f, rakeEncounterCooldownTimer - delta);
        grabberEncounterCooldownTimer = Mathf.Max(0f, grabberEncounterCooldownTimer - delta);
        dresSomethingEncounterCooldownTimer = Mathf.Max(0f, dresSomethingEncounterCooldownTimer - delta);
        encounterCheckTimer += GetCappedSpawnCheckDelta();

        // Nothing is rolled until the check timer reaches randomCheckSeconds.
        if (encounterCheckTimer < randomCheckSeconds)
            return;

        // The timer is reset to zero rather than reduced by the threshold, so time past it is
        // dropped: with randomCheckSeconds 60 and the timer at 61.5, the next roll still waits a
        // full 60.
        encounterCheckTimer = 0f;

        string bodyName = activeVessel.mainBody.bodyName;
        // Both multipliers apply when a body is in both lists: base 0.02, a high multiplier of 3
        // and a rare multiplier of 0.5 give 0.03.
        float chance = baseEncounterChance;

        if (BodyListContains(highEncounterBodies, bodyName))
            chance *= highEncounterMultiplier;

        if (BodyListContains(rareEncounterBodies, bodyName))
            chance *= rareEncounterMultiplier;

        // The immune list blocks only this tracking roll; the other encounter types below use
        // their own eligibility tests. Clamp01 turns any chance above 1 into 1, so every roll
        // passes. The cooldown is set before StartTracking is called.
        if (!BodyListContains(immuneBodies, bodyName) && encounterCooldownTimer <= 0f && UnityEngine.Random.value <= Mathf.Clamp01(chance))
        {
            encounterCooldownTimer = randomCooldownSeconds;
            StartTracking(activeVessel);
        }

        // The later rolls read the active flags again, so a spawn earlier in this pass can block
        // the ones after it. The cooldown is set only if the spawn left grabberEntityActive true,
        // so a failed spawn leaves the type free to roll again at the next check.
        if (!tracking && !grabberEntityActive && grabberEncounterCooldownTimer <= 0f && IsEligibleForGrabberEncounter(activeVessel) && UnityEngine.Random.value <= Mathf.Clamp01(grabberEncounterChance))
        {
            SpawnGrabberEntity(activeVessel);
            if (grabberEntityActive)
                grabberEncounterCooldownTimer = randomCooldownSeconds;
        }

        // Uses IsEligibleForAnyGroundVariant, which omits the biome and night tests of
        // IsEligibleForGroundEncounter, and its cooldown comes from groundEncounterCooldownSeconds
        // rather than randomCooldownSeconds.
        if (!tracking && !groundEntityActive && groundEncounterCooldownTimer <= 0f && IsEligibleForAnyGroundVariant(activeVessel) && UnityEngine.Random.value <= Mathf.Clamp01(groundEncounterChance))
        {
            SpawnGroundEntity(PickGroundVariant(), true);
            if (groundEntityActive)
                groundEncounterCooldownTimer = groundEncounterCooldownSeconds;
        }

        // A bulk spawn is also held back while a ground entity is active.
        if (!tracking && !groundEntityActive && !bulkEntityActive && bulkEncounterCooldownTimer <= 0f && IsEligibleForBulkEncounter(activeVessel) && UnityEngine.Random.value <= Mathf.Clamp01(bulkEncounterChance))
        {
            SpawnBulkEntity();
            if (bulkEntityActive)
                bulkEncounterCooldownTimer = bulkEncounterCooldownSeconds;
        }

        // From here each roll adds the earlier types' active flags to its exclusions, so only one
        // of these creatures tends to be live at a time.
        if (!tracking && !groundEntityActive && !bulkEntityActive && !laytheCreatureActive && laytheCreatureEncounterCooldownTimer <= 0f && IsEligibleForLaytheCreature(activeVessel) && UnityEngine.Random.value <= Mathf.Clamp01(laytheCreatureEncounterChance))
        {
            SpawnLaytheCreature();
            if (laytheCreatureActive)
                laytheCreatureEncounterCooldownTimer = laytheCreatureEncounterCooldownSeconds;
        }

        // The sea roll does not exclude an active Laythe creature; its target test is
        // CanSeaEntityTarget.
        if (!tracking && !groundEntityActive && !bulkEntityActive && !seaEntityActive && seaEncounterCooldownTimer <= 0f && CanSeaEntityTarget(activeVessel) && UnityEngine.Random.value <= Mathf.Clamp01(seaEncounterChance))
        {
            SpawnSeaEntity();
            if (seaEntityActive)
                seaEncounterCooldownTimer = seaEncounterCooldownSeconds;
        }

        // The bloop roll also waits for any sea entity to be gone.
        if (!tracking && !groundEntityActive && !bulkEntityActive && !seaEntityActive && !bloopEntityActive && bloopEncounterCooldownTimer <= 0f && CanBloopTarget(activeVessel) && UnityEngine.Random.value <= Mathf.Clamp01(bloopEncounterChance))
        {
            SpawnBloopEntity();
            if (bloopEntityActive)
                bloopEncounterCooldownTimer = bloopEncounterCooldownSeconds;
        }

        // The rake roll is the only one here that also excludes an active Laythe creature together
        // with the sea and bloop entities.
        if (!tracking && !groundEntityActive && !bulkEntityActive && !seaEntityActive && !bloopEntityActive && !laytheCreatureActive && !rakeEntityActive && rakeEncounterCooldownTimer <= 0f && IsEligibleForRakeEncounter(activeVessel) && UnityEngine.Random.value <= Mathf.Clamp01(rakeEncounterChance))
        {
            SpawnRakeEntity();
            if (rakeEntityActive)
                rakeEncounterCooldownTimer = rakeEncounterCooldownSeconds;
        }

        // The last roll excludes its own type and the Laythe creature but not an active rake.
        if (!tracking && !groundEntityActive && !bulkEntityActive && !seaEntityActive && !bloopEntityActive && !laytheCreatureActive && !dresSomethingActive && dresSomethingEncounterCooldownTimer <= 0f && IsEligibleForDresSomething(activeVessel) && UnityEngine.Random.value <= Mathf.Clamp01(dresSomethingEncounterChance))
        {
            SpawnDresSomething(activeVessel);
            if (dresSomethingActive)
                dresSomethingEncounterCooldownTimer = dresSomethingEncounterCooldownSeconds;
        }
    }

    /// <summary>
    /// Cheap checks run first: the vessel must be on Kerbin, not splashed, and below
    /// GroundIgnoreAltitudeMetres above terrain; only then is the biome looked up and the sun
    /// position tested.
    /// </summary>
    private static bool IsEligibleForGroundEncounter(Vessel vessel)
    {
        bool eligibleByBody = vessel != null && vessel.mainBody != null && !vessel.Splashed && vessel.heightFromTerrain < GroundIgnoreAltitudeMetres && string.Equals(vessel.mainBody.bodyName, "Kerbin", StringComparison.OrdinalIgnoreCase);
        if (!eligibleByBody)
            return false;

        if (IsBlockedGroundBiome(GetCurrentBiomeName(vessel)))
            return false;

        return IsNightAtVessel(vessel);
    }

    /// <summary>
    /// Same body, water and height tests as the first stage of IsEligibleForGroundEncounter,
    /// without the biome or night tests.
    /// </summary>
    private static bool IsEligibleForAnyGroundVariant(Vessel vessel)
    {
        return vessel != null && vessel.mainBody != null && !vessel.Splashed && vessel.heightFromTerrain < GroundIgnoreAltitudeMetres && string.Equals(vessel.mainBody.bodyName, "Kerbin", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsEligibleForBulkEncounter(Vessel vessel)
    {
        // Which bodies count is decided by IsBulkEntityBody.
        return vessel != null && vessel.mainBody != null && !vessel.Splashed && vessel.heightFromTerrain < GroundIgnoreAltitudeMetres && IsBulkEntityBody(vessel.mainBody);
    }

    private static bool IsEligibleForLaytheCreature(Vessel vessel)
    {
        // Same shape as the Kerbin ground test, but for Laythe.
        return vessel != null && vessel.mainBody != null && !vessel.Splashed && vessel.heightFromTerrain < GroundIgnoreAltitudeMetres && string.Equals(vessel.mainBody.bodyName, "Laythe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns "UNKNOWN" when there is no vessel, body or biome map; that name holds none of the
    /// blocked words, so a body without a biome map never blocks a ground spawn.
    /// </summary>
    private static string GetCurrentBiomeName(Vessel vessel)
    {
        if (vessel == null || vessel.mainBody == null || vessel.mainBody.BiomeMap == null)
            return "UNKNOWN";

        return vessel.mainBody.BiomeMap.GetAtt(vessel.latitude, vessel.longitude).name;
    }

    private static bool IsBlockedGroundBiome(string biome)
    {
        if (string.IsNullOrEmpty(biome))
            return false;

        // Matching is by substring on a lowercased copy, so any biome name containing ocean,
        // arctic or mountain, in any letter case, is blocked.
        string lower = biome.ToLowerInvariant();
        return lower.Contains("ocean") || lower.Contains("arctic") || lower.Contains("mountain");
    }

    private static bool IsNightAtVessel(Vessel vessel)
    {
        // With no planetarium or sun the method returns false, so the vessel counts as being in
        // daylight.
        CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
        if (vessel == null || vessel.mainBody == null || sun == null)
            return false;

        // up points from the body's centre through the vessel and toSun from the vessel to the
        // sun; a negative dot product means the sun is below the local horizon plane, and exactly
        // 0 counts as day.
        Vector3d up = (vessel.GetWorldPos3D() - vessel.mainBody.position).normalized;
        Vector3d toSun = (sun.position - vessel.GetWorldPos3D()).normalized;
        return Vector3d.Dot(up, toSun) < 0d;
    }

    /// <summary>
    /// Splits on commas, trims each entry and compares ignoring case, so the list "Mun, minmus"
    /// matches the body name "Minmus".
    /// </summary>
    private static bool BodyListContains(string list, string bodyName)
    {
        string[] bodies = list.Split(',');
        for (int i = 0; i < bodies.Length; i++)
        {
            if (string.Equals(bodies[i].Trim(), bodyName, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The arrivalHandled flag makes the rest run at most once.
    /// </summary>
    private void HandleArrival()
    {
        if (arrivalHandled)
            return;

        // With debugImmortality the encounter simply ends and the flag is not set, so a later
        // arrival can run this method again.
        if (debugImmortality)
        {
            EndEncounter();
            return;
        }

        // tracking is cleared before UpdateSound so the sound state reflects the ended chase
        // before the scene changes or the game quits.
        arrivalHandled = true;
        tracking = false;
        UpdateSound();

        if (quitOnArrival)
            Application.Quit();
        else
            HighLogic.LoadScene(GameScenes.MAINMENU);
    }

    /// <summary>
    /// Searches every loaded assembly by reflection for the loader type, reads its non-public
    /// static INSTANCE field and calls its non-public SetCurrentProfile with the profile name. If
    /// the type, field, method or instance is missing it tries the next assembly and in the end
    /// does nothing; it stops after the first successful call.
    /// </summary>
    private static void TryActivateTufxGlitch()
    {
        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

        for (int i = 0; i < assemblies.Length; i++)
        {
            Assembly assembly = assemblies[i];
            Type loaderType = assembly.GetType("TUFX.TexturesUnlimitedFXLoader", false);
            if (loaderType == null)
                continue;

            FieldInfo instanceField = loaderType.GetField("INSTANCE", BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo setProfileMethod = loaderType.GetMethod("SetCurrentProfile", BindingFlags.Instance | BindingFlags.NonPublic);
            object instance = instanceField != null ? instanceField.GetValue(null) : null;

            if (instance != null && setProfileMethod != null)
            {
                setProfileMethod.Invoke(instance, new object[] { "EntityTracker-Glitch" });
                return;
            }
        }
    }

    /// <summary>
    /// All three GameObjects are marked DontDestroyOnLoad, so the sources outlive scene loads.
    /// Distant and nearby keep ConfigureAudioSource's defaults of looping, 3D and silent; the eye
    /// and horror sources start from those defaults and are then switched to 2D, one-shot or
    /// looping, and given fixed volumes.
    /// </summary>
    private void CreateWorldSoundSource()
    {
        entitySoundObject = new GameObject("EntityTracker_SoundSource");
        UnityEngine.Object.DontDestroyOnLoad(entitySoundObject);

        distantAudio = ConfigureAudioSource(entitySoundObject.AddComponent<AudioSource>());
        nearbyAudio = ConfigureAudioSource(entitySoundObject.AddComponent<AudioSource>());

        eyeWarningAudio = ConfigureAudioSource(entitySoundObject.AddComponent<AudioSource>());
        // spatialBlend 0 makes the source 2D, so it plays at the same level wherever the listener
        // is.
        eyeWarningAudio.spatialBlend = 0f;
        eyeWarningAudio.loop = false;
        eyeWarningAudio.volume = 0.95f;

        eyeSpawnAudio = ConfigureAudioSource(entitySoundObject.AddComponent<AudioSource>());
        eyeSpawnAudio.spatialBlend = 0f;
        eyeSpawnAudio.loop = false;
        eyeSpawnAudio.volume = 0.90f;

        eyeChaseAudio = ConfigureAudioSource(entitySoundObject.AddComponent<AudioSource>());
        eyeChaseAudio.spatialBlend = 0f;
        eyeChaseAudio.loop = true;
        eyeChaseAudio.volume = 0.80f;

        randomHorrorAudio = ConfigureAudioSource(entitySoundObject.AddComponent<AudioSource>());
        randomHorrorAudio.spatialBlend = 0f;
        randomHorrorAudio.loop = false;
        randomHorrorAudio.volume = 0.95f;

        // The open cue is a 2D one-shot, and the ambient loop is 3D with linear rolloff from full
        // volume at 8 m down to silence at 5000 m.
        dresSomethingSoundObject = new GameObject("EntityTracker_DresSomethingAudio");
        UnityEngine.Object.DontDestroyOnLoad(dresSomethingSoundObject);
        dresSomethingOpenAudio = dresSomethingSoundObject.AddComponent<AudioSource>();
        dresSomethingOpenAudio.playOnAwake = false;
        dresSomethingOpenAudio.loop = false;
        dresSomethingOpenAudio.spatialBlend = 0f;
        dresSomethingOpenAudio.volume = 0.9f;
        dresSomethingAmbientAudio = dresSomethingSoundObject.AddComponent<AudioSource>();
        dresSomethingAmbientAudio.playOnAwake = false;
        dresSomethingAmbientAudio.loop = true;
        dresSomethingAmbientAudio.spatialBlend = 1f;
        dresSomethingAmbientAudio.rolloffMode = AudioRolloffMode.Linear;
        dresSomethingAmbientAudio.minDistance = 8f;
        dresSomethingAmbientAudio.maxDistance = 5000f;
        dresSomethingAmbientAudio.volume = 0.28f;

        // The three planet ambience sources share one object and settings: 3D, not looping,
        // logarithmic rolloff starting past 300 m and levelling off at 6000 m; only their volumes
        // differ.
        ambientSoundObject = new GameObject("EntityTracker_KerbinAmbient");
        UnityEngine.Object.DontDestroyOnLoad(ambientSoundObject);
        kerbinAmbientAudio = ambientSoundObject.AddComponent<AudioSource>();
        kerbinAmbientAudio.playOnAwake = false;
        kerbinAmbientAudio.loop = false;
        kerbinAmbientAudio.spatialBlend = 1f;
        kerbinAmbientAudio.rolloffMode = AudioRolloffMode.Logarithmic;
        kerbinAmbientAudio.minDistance = 300f;
        kerbinAmbientAudio.maxDistance = 6000f;
        kerbinAmbientAudio.volume = 0.38f;

        laytheAmbientAudio = ambientSoundObject.AddComponent<AudioSource>();
        laytheAmbientAudio.playOnAwake = false;
        laytheAmbientAudio.loop = false;
        laytheAmbientAudio.spatialBlend = 1f;
        laytheAmbientAudio.rolloffMode = AudioRolloffMode.Logarithmic;
        laytheAmbientAudio.minDistance = 300f;
        laytheAmbientAudio.maxDistance = 6000f;
        laytheAmbientAudio.volume = 0.34f;

        eveAmbientAudio = ambientSoundObject.AddComponent<AudioSource>();
        eveAmbientAudio.playOnAwake = false;
        eveAmbientAudio.loop = false;
        eveAmbientAudio.spatialBlend = 1f;
        eveAmbientAudio.rolloffMode = AudioRolloffMode.Logarithmic;
        eveAmbientAudio.minDistance = 300f;
        eveAmbientAudio.maxDistance = 6000f;
        eveAmbientAudio.volume = 0.32f;
    }

    /// <summary>
    /// Volume starts at 0, so a source made here stays silent until a caller raises it. Linear
    /// rolloff goes from full at 5 m to silent at 50000 m.
    /// </summary>
    private static AudioSource ConfigureAudioSource(AudioSource source)
    {
        source.loop = true;
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 5f;
        source.maxDistance = 50000f;
        source.volume = 0f;
        return source;
    }

    /// <summary>
    /// Like ConfigureAudioSource but with a 3 m minimum, and the caller supplies the maximum
    /// distance and a starting volume.
    /// </summary>
    private static AudioSource ConfigureGroundAudioSource(AudioSource source, float maximumDistance, float volume)
    {
        source.loop = true;
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 3f;
        source.maxDistance = maximumDistance;
        source.volume = volume;
        return source;
    }

    private static void Log(string message)
    {
        // The bracketed prefix lets these lines be picked out of the shared game log.
        Debug.Log("[EntityTracker] " + message);
    }

    /// <summary>
    /// Coroutine that loads a clip from soundDirectory into targetAudio. A missing file, a request
    /// error or a clip that never finishes loading is logged and leaves targetAudio.clip unchanged,
    /// so callers test for a clip after yielding to this.
    /// </summary>
    private IEnumerator LoadGroundSound(string filename, AudioSource targetAudio, bool isFootsteps)
    {
        string path = Path.Combine(soundDirectory, filename);

        if (!File.Exists(path))
        {
            Log("Ground sound file missing: " + path);
            yield break;
        }

        // The path becomes a file URL, with backslashes turned into forward slashes.
        using (WWW request = new WWW("file:///" + path.Replace("\\", "/")))
        {
            yield return request;
            // One extra frame passes here before the first clip read; the other loaders in this
            // class read straight after the request.
            yield return null;

            if (!string.IsNullOrEmpty(request.error))
            {
                Log("Ground sound request error: " + filename + " - " + request.error);
                yield break;
            }

            AudioClip loadedClip = null;

            // Up to 8 reads, one frame apart, with the first in the current frame; an exception
            // from GetAudioClip counts as not ready yet.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    loadedClip = request.GetAudioClip(false, false);
                }
                catch
                {
                    loadedClip = null;
                }

                if (loadedClip != null && loadedClip.loadState == AudioDataLoadState.Loaded)
                    break;

                yield return null;
            }

            if (loadedClip == null || loadedClip.loadState != AudioDataLoadState.Loaded)
            {
                Log("Ground sound failed to parse: " + filename);
                yield break;
            }

            try
            {
                // A failure to rename the clip is ignored, and the clip is still assigned below.
                loadedClip.name = isFootsteps ? "EntityTracker_GroundFootsteps" : "EntityTracker_GroundSpawn";
            }
            catch
            {
            }

            targetAudio.clip = loadedClip;
        }

        Log("Ground sound loaded: " + filename);
    }

    /// <summary>
    /// Works like LoadGroundSound with isFootsteps false, but without the extra frame after the
    /// request and with the rename outside a try block.
    /// </summary>
    private IEnumerator LoadGroundSpawnSound(string filename, AudioSource targetAudio)
    {
        string path = Path.Combine(soundDirectory, filename);

        if (!File.Exists(path))
        {
            Log("Ground spawn sound missing: " + path);
            yield break;
        }

        using (WWW request = new WWW("file:///" + path.Replace("\\", "/")))
        {
            yield return request;

            if (!string.IsNullOrEmpty(request.error))
            {
                Log("Ground spawn sound request error: " + filename + " - " + request.error);
                yield break;
            }

            AudioClip loadedClip = null;

            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    loadedClip = request.GetAudioClip(false, false);
                }
                catch
                {
                    loadedClip = null;
                }

                if (loadedClip != null && loadedClip.loadState == AudioDataLoadState.Loaded)
                    break;

                yield return null;
            }

            if (loadedClip == null || loadedClip.loadState != AudioDataLoadState.Loaded)
            {
                Log("Ground spawn sound failed to parse: " + filename);
                yield break;
            }

            loadedClip.name = "EntityTracker_GroundSpawn";
            targetAudio.clip = loadedClip;
        }

        Log("Ground spawn sound loaded: " + filename);
    }

    /// <summary>
    /// Yielding the nested IEnumerator runs the whole load before the next line. The loaded flag
    /// only checks that the source holds a clip, and the footsteps are then synced with the current
    /// chase state.
    /// </summary>
    private IEnumerator LoadBulkFootsteps()
    {
        yield return LoadGroundSound("stalker_footsteps.mp3", bulkFootstepsAudio, true);
        bulkFootstepsLoaded = bulkFootstepsAudio != null && bulkFootstepsAudio.clip != null;
        UpdateBulkFootsteps(bulkEntityChasing);
    }

    private void UpdateBulkFootsteps(bool chasing)
    {
        // Passes the wanted state as chasing and not paused; the flag and source are handed to
        // UpdateGroundAudioSource.
        UpdateGroundAudioSource(bulkFootstepsAudio, bulkFootstepsLoaded, chasing && Time.timeScale > 0f);
    }

    private void PlayRakeChaseSoundIfReady()
    {
        // Starts playback only when the sound has been requested and loaded and is not already
        // playing, so repeated calls never restart it.
        if (rakeChaseSoundRequested && rakeChaseSoundLoaded && rakeChaseAudio != null && !rakeChaseAudio.isPlaying)
            rakeChaseAudio.Play();
    }

    private void UpdateRakeChaseSound()
    {
        // The chase sound is wanted only while the rake is active, chasing, not standing down or
        // retreating, and not visible. Pause rather than Stop lets a later Play resume where it
        // left off.
        bool shouldPlay = rakeEntityActive && rakeEntityChasing && !rakeEntityStandingDown && !rakeEntityRetreating && !rakeEntityVisible && rakeChaseSoundRequested && rakeChaseSoundLoaded && Time.timeScale > 0f;

        if (rakeChaseAudio == null)
            return;

        if (shouldPlay)
        {
            if (!rakeChaseAudio.isPlaying)
                rakeChaseAudio.Play();
        }
        else if (rakeChaseAudio.isPlaying)
        {
            rakeChaseAudio.Pause();
        }
    }

    private IEnumerator LoadSeaGrowl()
    {
        yield return LoadGroundSound("growl.mp3", seaGrowlAudio, false);
        // The growl state is synced as soon as loading finishes, in case a sea entity is already
        // active.
        seaGrowlLoaded = seaGrowlAudio != null && seaGrowlAudio.clip != null;
        UpdateSeaGrowl();
    }

    private void UpdateSeaGrowl()
    {
        if (seaGrowlAudio == null)
            return;

        Vessel activeVessel = FlightGlobals.ActiveVessel;
        if (activeVessel != null && seaEntityBody != null)
        {
            // The entity's position is rebuilt from its body's position plus the stored offset.
            // Worked example for the curve below: at 950 m InverseLerp gives 0.5 and SmoothStep
            // gives a volume of 0.42.
            Vector3d seaPosition = seaEntityBody.position + seaEntityRelativePosition;
            double distance = (seaPosition - activeVessel.GetWorldPos3D()).magnitude;
            // Volume blends from 0.04 at 1800 m to 0.80 at 100 m. InverseLerp clamps
            // outside that range, and SmoothStep eases both ends.
            float distanceBlend = Mathf.InverseLerp(1800f, 100f, (float)distance);
            seaGrowlAudio.volume = Mathf.SmoothStep(0.04f, 0.80f, distanceBlend);
        }

        // Volume is updated even when the growl is not playing, and without an active vessel or
        // sea body the last volume stays.
        bool shouldPlay = seaEntityActive && seaGrowlLoaded;

        if (shouldPlay)
        {
            if (!seaGrowlAudio.isPlaying)
                seaGrowlAudio.Play();
        }
        else if (seaGrowlAudio.isPlaying)
        {
            seaGrowlAudio.Pause();
        }
    }

    private IEnumerator LoadBloopBurrowSound()
    {
        yield return LoadGroundSound("burrow.mp3", bloopBurrowAudio, false);
        bloopBurrowLoaded = bloopBurrowAudio != null && bloopBurrowAudio.clip != null;
    }

    /// <summary>
    /// Within 1000 m the burrow cue plays once, latched by bloopCloseCuePlayed; the latch resets
    /// when the entity is beyond 1000 m again, so each new approach can replay it.
    /// </summary>
    private void UpdateBloopBurrowSound(double distance)
    {
        if (bloopBurrowAudio == null || !bloopBurrowLoaded || !bloopEntityChasing || Time.timeScale <= 0f)
            return;

        if (distance <= 1000d)
        {
            if (!bloopCloseCuePlayed)
            {
                bloopBurrowAudio.Play();
                bloopCloseCuePlayed = true;
            }

            return;
        }

        bloopCloseCuePlayed = false;
        // This timer counts down by TimeWarp.deltaTime, not by the unscaled delta that the
        // encounter cooldowns use.
        bloopBurrowTimer -= TimeWarp.deltaTime;

        if (bloopBurrowTimer > 0f)
            return;

        // Each time the timer runs out it draws a new interval of 12 to 30 seconds and plays the
        // cue with a 35 percent chance, at most once per expiry and never over itself.
        bloopBurrowTimer = UnityEngine.Random.Range(12f, 30f);
        if (!bloopBurrowAudio.isPlaying && UnityEngine.Random.value <= 0.35f)
            bloopBurrowAudio.Play();
    }

    /// <summary>
    /// Same load-and-retry pattern as LoadGroundSound, but the result goes to one of three clip
    /// fields chosen by the two flags instead of onto an AudioSource.
    /// </summary>
    private IEnumerator LoadEntitySound(string filename, bool isDistantTrack, bool interplanetaryTrack)
    {
        string path = Path.Combine(soundDirectory, filename);

        if (!File.Exists(path))
        {
            Log("Entity sound file missing: " + path);
            yield break;
        }

        using (WWW request = new WWW("file:///" + path.Replace("\\", "/")))
        {
            yield return request;

            if (!string.IsNullOrEmpty(request.error))
            {
                Log("Entity sound request error: " + filename + " - " + request.error);
                yield break;
            }

            AudioClip loadedClip = null;

            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    loadedClip = request.GetAudioClip(false, false);
                }
                catch
                {
                    loadedClip = null;
                }

                if (loadedClip != null && loadedClip.loadState == AudioDataLoadState.Loaded)
                    break;

                yield return null;
            }

            if (loadedClip == null || loadedClip.loadState != AudioDataLoadState.Loaded)
            {
                Log("Entity sound failed to parse: " + filename);
                yield break;
            }

            // The file name is appended to the clip name, so every loaded clip has a distinct
            // name.
            loadedClip.name = "EntityTrackerSound_" + filename;

            // Only one distant variant is kept. Loading the interplanetary clip clears
            // normalDistantClip, and loading any other clip clears interplanetaryDistantClip.
            if (isDistantTrack && interplanetaryTrack)
            {
                interplanetaryDistantClip = loadedClip;
                normalDistantClip = null;
            }
            else
            {
                if (isDistantTrack)
                    normalDistantClip = loadedClip;
                else
                    normalNearbyClip = loadedClip;

                interplanetaryDistantClip = null;
            }
        }

        Log("Entity sound loaded: " + filename);
    }

    /// <summary>
    /// Same load pattern again; isChaseSound picks eyeChaseClip, otherwise eyeWarningClip.
    /// </summary>
    private IEnumerator LoadEyeSound(string filename, bool isChaseSound)
    {
        string path = Path.Combine(soundDirectory, filename);

        if (!File.Exists(path))
        {
            Log("Eye-of-Sauron sound file missing: " + path);
            yield break;
        }

        using (WWW request = new WWW("file:///" + path.Replace("\\", "/")))
        {
            yield return request;

            if (!string.IsNullOrEmpty(request.error))
            {
                Log("Eye-of-Sauron sound request error: " + filename + " - " + request.error);
                yield break;
            }

            AudioClip loadedClip = null;

            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    loadedClip = request.GetAudioClip(false, false);
                }
                catch
                {
                    loadedClip = null;
                }

                if (loadedClip != null && loadedClip.loadState == AudioDataLoadState.Loaded)
                    break;

                yield return null;
            }

            if (loadedClip == null || loadedClip.loadState != AudioDataLoadState.Loaded)
            {
                Log("Eye-of-Sauron sound failed to parse: " + filename);
                yield break;
            }

            loadedClip.name = "EntityTrackerEyeSound_" + filename;

            if (isChaseSound)
                eyeChaseClip = loadedClip;
            else
                eyeWarningClip = loadedClip;
        }

        Log("Eye-of-Sauron sound loaded: " + filename);
    }

    private IEnumerator LoadEyeSpawnSound()
    {
        // The nested load finishes before the lines below read eyeWarningClip.
        yield return LoadEyeSound("sauron.mp3", false);

        // The spawn clip reuses whatever LoadEyeSound stored as the warning clip. If that load
        // failed, eyeSpawnClip is null and eyeSpawnSoundLoaded is false.
        eyeSpawnClip = eyeWarningClip;
        eyeSpawnSoundLoaded = eyeSpawnClip != null;

        Log("Sauron spawn sound loaded and dependency removed: sauron.mp3");
    }

    private IEnumerator LoadRandomHorrorSound()
    {
        yield return LoadGroundSound("musichorror.mp3", randomHorrorAudio, false);
        randomHorrorLoaded = randomHorrorAudio != null && randomHorrorAudio.clip != null;
    }

    /// <summary>
    /// Runs only in flight, when unpaused and with the horror clip loaded.
    /// </summary>
    private void UpdateRandomHorrorMusicEvent()
    {
        if (!HighLogic.LoadedSceneIsFlight || Time.timeScale <= 0f || !randomHorrorLoaded || randomHorrorAudio == null)
            return;

        randomHorrorCheckTimer += Time.unscaledDeltaTime;
        // The timer keeps growing while the clip plays, so the first call after it ends rolls at
        // once.
        if (randomHorrorCheckTimer < 30f || randomHorrorAudio.isPlaying)
            return;

        randomHorrorCheckTimer = 0f;
        // A 2.5 percent roll every 30 real seconds comes to about one hit in 40 checks, roughly
        // once per 20 minutes of flight on average.
        if (UnityEngine.Random.value > 0.025f)
            return;

        // The dictionary is cleared first, so it holds only the sources muted for this play. Every
        // other AudioSource whose GameObject name contains "music" in any letter case is muted,
        // and its old volume is stored so it can be restored later; sources on entitySoundObject
        // are skipped.
        mutedMusicSources.Clear();
        AudioSource[] sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
        for (int i = 0; i < sources.Length; i++)
        {
            AudioSource source = sources[i];
            if (source == randomHorrorAudio || source.gameObject == entitySoundObject)
                continue;
            string lower = source.gameObject.name.ToLowerInvariant();
            if (lower.Contains("music"))
            {
                mutedMusicSources[source] = source.volume;
                source.volume = 0f;
            }
        }
        randomHorrorAudio.Play();
        // Volumes are restored after the clip's length in seconds.
        StartCoroutine(RestoreMusicAfterHorror(randomHorrorAudio.clip.length));
    }

    private IEnumerator RestoreMusicAfterHorror(float seconds)
    {
        // WaitForSecondsRealtime ignores timeScale, so a pause does not stretch the wait.
        yield return new WaitForSecondsRealtime(seconds);
        foreach (KeyValuePair<AudioSource, float> pair in mutedMusicSources)
        {
            // Sources destroyed meanwhile compare equal to null under Unity's rules and are
            // skipped.
            if (pair.Key != null)
                pair.Key.volume = pair.Value;
        }
        mutedMusicSources.Clear();
    }

    /// <summary>
    /// Each successful load appends its clip to kerbinAmbientClips, so several calls build up a
    /// pool of clips.
    /// </summary>
    private IEnumerator LoadKerbinAmbientSound(string filename)
    {
        string path = Path.Combine(soundDirectory, filename);

        if (!File.Exists(path))
        {
            Log("Kerbin random ambience sound file missing: " + path);
            yield break;
        }

        using (WWW request = new WWW("file:///" + path.Replace("\\", "/")))
        {
            yield return request;

            if (!string.IsNullOrEmpty(request.error))
            {
                Log("Kerbin random ambience sound request error: " + filename + " - " + request.error);
                yield break;
            }

            AudioClip loadedClip = null;

            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    loadedClip = request.GetAudioClip(false, false);
                }
                catch
                {
                    loadedClip = null;
                }

                if (loadedClip != null && loadedClip.loadState == AudioDataLoadState.Loaded)
                    break;

                yield return null;
            }

            if (loadedClip == null || loadedClip.loadState != AudioDataLoadState.Loaded)
            {
                Log("Kerbin random ambience sound failed to parse: " + filename);
                yield break;
            }

            loadedClip.name = "EntityTrackerKerbinAmbient_" + filename;
            kerbinAmbientClips.Add(loadedClip);
        }

        // If the source has no clip yet, one is picked at random from the clips loaded so far;
        // Random.Range with ints excludes the upper bound, so the index stays valid.
        if (kerbinAmbientAudio != null && kerbinAmbientAudio.clip == null && kerbinAmbientClips.Count > 0)
            kerbinAmbientAudio.clip = kerbinAmbientClips[UnityEngine.Random.Range(0, kerbinAmbientClips.Count)];

        Log("Kerbin random ambience sound loaded: " + filename);
    }

    /// <summary>
    /// Picks again at random from the whole pool, which can give the same clip as before.
    /// </summary>
    private void SelectKerbinAmbientClip()
    {
        if (kerbinAmbientAudio != null && kerbinAmbientClips.Count > 0)
            kerbinAmbientAudio.clip = kerbinAmbientClips[UnityEngine.Random.Range(0, kerbinAmbientClips.Count)];
    }
}
