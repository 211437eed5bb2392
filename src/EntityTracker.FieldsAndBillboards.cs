/*
 * Declares the tracker component's tuning values, per-entity status strings, seen-vessel sets and
 * texture and audio caches, then handles the visual, audio and teardown work that reads them. The
 * two billboard methods build a collider-free transparent quad the first time they run. On each
 * later call they move it to the entity's position and turn it toward the flight camera. The IMGUI
 * methods draw a fading, shaking warning image (or a red text fallback) and a screen-space icon
 * sized by perspective projection. Coroutines load MP3 files from the mod's Sounds folder through
 * WWW, put the clip on an AudioSource, set a loaded flag and refresh the matching sound state.
 * OnDestroy restores altered crew and EVA values, calls the despawn methods, clears the bridges
 * and unregisters game events; small helpers give a bearing to the entity, format distances and
 * detect keyboard focus.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public partial class EntityTracker : MonoBehaviour
{
    private float currentSpawnDistanceMetres = SpawnDistanceMetres;
    private bool alwaysVisible = true;
    private bool tufxGlitchOnArrival = true;
    private bool randomEncounters = true;
    private bool debugTools = true;
    private bool bdArmoryCompatibility = true;
    private bool bdArmoryGpsTargets = true;
    private bool bdArmoryGroundRadarTargets = true;
    private bool bdArmoryWeaponDamage = true;
    private float approachSpeedMetresPerSecond = 120f;
    private float blackboxSpeedMultiplier = 1f;
    private float groundEntitySpeedMultiplier = 1f;
    private float seaEntitySpeedMultiplier = 1f;
    private float eyeSpeedMultiplier = 1f;
    private float grabberSpeedMultiplier = 1f;
    private float randomCheckSeconds = 45f;
    private float baseEncounterChance = 0.01875f;
    private float grabberEncounterChance = 0.025f;
    private float dresSomethingEncounterChance = 0.12f;
    private float dresSomethingEncounterCooldownSeconds = 900f;
    private float groundEncounterChance = 0.35f;
    private float highEncounterMultiplier = 8f;
    private float rareEncounterMultiplier = 0.2f;
    private float randomCooldownSeconds = 1800f;
    private float groundEncounterCooldownSeconds = 600f;
    /// <summary>
    /// Comma-separated body names with no spaces, so any split of these strings yields bare names.
    /// </summary>
    private string immuneBodies = "Laythe,Vall,Tylo,Bop";
    private string highEncounterBodies = "Eeloo";
    private string rareEncounterBodies = "Pol,Kerbin";
    private float escapeDistanceGainMetres = 3000f;
    private float survivalEscapeSeconds = 180f;
    private bool survivalJolt = true;
    private int lastCountdownSecond = -1;
    private float bulkEncounterChance = 0.2f;
    private float bulkEncounterCooldownSeconds = 600f;
    /// <summary>
    /// Sets of vessel Guids; as HashSets they hold each vessel at most once, so adding a vessel
    /// that is already present has no effect.
    /// </summary>
    private readonly HashSet<Guid> bulkSeenVesselIds = new HashSet<Guid>();
    private string bulkEntityStatus = "NONE";
    private float laytheCreatureEncounterChance = 0.18f;
    private float laytheCreatureEncounterCooldownSeconds = 600f;
    private readonly HashSet<Guid> laytheSeenVesselIds = new HashSet<Guid>();
    private string laytheCreatureStatus = "NONE";
    private float seaEncounterChance = 0.18f;
    private float seaEncounterCooldownSeconds = 600f;
    private string seaEntityStatus = "NONE";
    private float bloopEncounterChance = 0.14f;
    private float bloopEncounterCooldownSeconds = 900f;
    private string bloopEntityStatus = "NONE";
    private float rakeEncounterChance = 0.06f;
    private float rakeEncounterCooldownSeconds = 1200f;
    private string rakeEntityStatus = "NONE";
    private readonly HashSet<Guid> groundSeenVesselIds = new HashSet<Guid>();
    private bool groundEntityDebugRadar = true;
    private string groundEntityStatus = "NONE";
    private bool unknownMapContacts = true;
    private readonly List<UnknownMapContact> mapContacts = new List<UnknownMapContact>();
    private bool trackerVisible = true;
    private Rect toolbarPanel = new Rect(18f, 285f, 250f, 320f);
    private readonly Texture2D[] dresSomethingFrames = new Texture2D[3];
    private readonly Texture2D[] dresSomethingOpenFrames = new Texture2D[3];
    private readonly Texture2D[] dresSomethingHoldFrames = new Texture2D[2];
    private string dresSomethingStatus = "NONE";
    private readonly List<AudioClip> kerbinAmbientClips = new List<AudioClip>();
    /// <summary>
    /// Keyed by AudioSource, so each music source has one stored float and a repeated entry
    /// replaces the earlier value rather than adding a second.
    /// </summary>
    private readonly Dictionary<AudioSource, float> mutedMusicSources = new Dictionary<AudioSource, float>();
    private string grabberEntityStatus = "NONE";
    /// <summary>
    /// Maps each crew member to a float, and OnDestroy calls RestoreCrewCourage, which restores
    /// crew courage, before the component goes away.
    /// </summary>
    private readonly Dictionary<ProtoCrewMember, float> courageBeforeTerror = new Dictionary<ProtoCrewMember, float>();
    private readonly Dictionary<KerbalEVA, EvaSpeedState> evaSpeedBeforePanic = new Dictionary<KerbalEVA, EvaSpeedState>();
    private Rect trackerPanel = new Rect(18f, 120f, 275f, 145f);
    private readonly string soundDirectory = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds");
    private readonly List<Texture2D> malignantEyeTextures = new List<Texture2D>();
    private readonly List<Texture2D> malignantEyeBlinkTextures = new List<Texture2D>();
    private readonly List<Texture2D> grabberIdleTextures = new List<Texture2D>();
    private readonly List<Texture2D> grabberGrabTextures = new List<Texture2D>();

    /// <summary>
    /// Runs only while the eye entity is active and has a texture, so calling it at other times is
    /// a no-op.
    /// </summary>
    private void UpdateEyeBillboard()
    {
        if (!eyeEntityActive || eyeTexture == null) { return; }

        if (eyeBillboardObject == null)
        {
            eyeBillboardObject = GameObject.CreatePrimitive(PrimitiveType.Quad);
            eyeBillboardObject.name = "EntityTracker_JoolEye";
            // The primitive quad comes with a collider; removing it keeps the billboard out of
            // physics contacts and raycasts.
            Collider collider = eyeBillboardObject.GetComponent<Collider>();
            if (collider != null) { Destroy(collider); }

            Shader shader = Shader.Find("Unlit/Transparent");
            if (shader == null) { shader = Shader.Find("Legacy Shaders/Transparent/Diffuse"); }
            // If neither shader exists, the half-built quad is destroyed and the field reset to
            // null, so the next call tries to create it again.
            if (shader == null)
            {
                Destroy(eyeBillboardObject);
                eyeBillboardObject = null;
                return;
            }

            eyeBillboardMaterial = new Material(shader);
            Renderer renderer = eyeBillboardObject.GetComponent<Renderer>();
            renderer.material = eyeBillboardMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // The renderer starts disabled and is enabled once the quad has been placed below.
            renderer.enabled = false;
        }

        // Prefers the flight camera and falls back to Camera.main; with neither available the quad
        // is left where it was.
        Camera camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
        if (camera == null || eyeBillboardMaterial == null) { return; }

        // Blinks for 0.3 s of every 3 s cycle: at t = 6.1 s Repeat gives 0.1, under 0.3, so the
        // blink frame shows; at t = 7.5 s it gives 1.5, so the open eye shows.
        bool blinking = Mathf.Repeat(Time.realtimeSinceStartup, 3f) < 0.3f;
        eyeBillboardMaterial.mainTexture = blinking && eyeBlinkTexture != null ? eyeBlinkTexture : eyeTexture;
        eyeBillboardObject.transform.position = eyeEntityPosition;
        Vector3 toCamera = camera.transform.position - eyeBillboardObject.transform.position;
        // LookRotation with a near-zero vector has no defined direction, so rotation is skipped
        // when the camera is within about 0.03 m (squared 0.001) of the quad.
        if (toCamera.sqrMagnitude > 0.001f)
        {
            // Aligns the quad's forward axis with the direction to the camera, using the camera's
            // up so the image stays upright in view.
            eyeBillboardObject.transform.rotation = Quaternion.LookRotation(toCamera.normalized, camera.transform.up);
        }
        // Width comes from the size constant while height is a fixed number, so changing
        // EyeVisualWorldSizeMetres alone alters the aspect of the drawn eye.
        eyeBillboardObject.transform.localScale = new Vector3(EyeVisualWorldSizeMetres, 3.6757345f, 1f);
        eyeBillboardObject.GetComponent<Renderer>().enabled = true;
    }

    private void UpdateGrabberBillboard()
    {
        // Same lazy-create and face-the-camera pattern as the eye billboard, keyed on the
        // grabber's active flag and idle texture.
        if (!grabberEntityActive || grabberIdleTexture == null) { return; }

        if (grabberBillboardObject == null)
        {
            grabberBillboardObject = GameObject.CreatePrimitive(PrimitiveType.Quad);
            grabberBillboardObject.name = "EntityTracker_Grabber";
            Collider collider = grabberBillboardObject.GetComponent<Collider>();
            if (collider != null) { Destroy(collider); }

            Shader shader = Shader.Find("Unlit/Transparent");
            if (shader == null) { shader = Shader.Find("Legacy Shaders/Transparent/Diffuse"); }
            if (shader == null)
            {
                Destroy(grabberBillboardObject);
                grabberBillboardObject = null;
                return;
            }

            grabberBillboardMaterial = new Material(shader);
            Renderer renderer = grabberBillboardObject.GetComponent<Renderer>();
            renderer.material = grabberBillboardMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.enabled = false;
        }

        Camera camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
        if (camera == null || grabberBillboardMaterial == null) { return; }

        // Shows the grab frame only while grabbing and when that texture loaded; otherwise it
        // falls back to the idle frame.
        grabberBillboardMaterial.mainTexture = grabberEntityGrabbing && grabberGrabTexture != null ? grabberGrabTexture : grabberIdleTexture;
        grabberBillboardObject.transform.position = grabberEntityPosition;
        Vector3 toCamera = camera.transform.position - grabberBillboardObject.transform.position;
        if (toCamera.sqrMagnitude > 0.001f)
        {
            grabberBillboardObject.transform.rotation = Quaternion.LookRotation(toCamera.normalized, camera.transform.up);
        }
        // Width follows GrabberVisualWorldSizeMetres and height is fixed, so the two are set
        // independently.
        grabberBillboardObject.transform.localScale = new Vector3(GrabberVisualWorldSizeMetres, 6.7605634f, 1f);
    }

    private void DrawEyeWarning()
    {
        // The timer is the only visibility switch: zero or negative draws nothing.
        if (eyeWarningTextTimer <= 0f) { return; }

        // Opacity fades over the last 10 s of the timer: with 4 s left alpha is 0.4, and any value
        // of 10 s or more is fully opaque.
        float alpha = Mathf.Clamp01(eyeWarningTextTimer / 10f);
        if (eyeWarningTexture == null)
        {
            GUIStyle warningStyle = new GUIStyle(GUI.skin.label);
            // Font size is 5.5% of the shorter screen side: on a 1920×1080 screen that is 59.4,
            // rounded to 59.
            warningStyle.fontSize = Mathf.RoundToInt(Mathf.Min(Screen.width, Screen.height) * 0.055f);
            warningStyle.fontStyle = FontStyle.Bold;
            warningStyle.alignment = TextAnchor.MiddleCenter;
            warningStyle.normal.textColor = new Color(1f, 0.08f, 0.08f, alpha);
            GUI.Label(new Rect(0f, Screen.height * 0.62f, Screen.width, warningStyle.fontSize * 1.7f), "DON'T GO TO BOP", warningStyle);
            return;
        }

        // Caps the image at 92% of screen width or 1020 px: a 1920 px screen gives min(1766.4,
        // 1020) = 1020, and height keeps the texture's aspect, e.g. a 2048×512 texture yields 255
        // px.
        float width = Mathf.Min(Screen.width * 0.92f, 1020f);
        float height = width * eyeWarningTexture.height / eyeWarningTexture.width;
        // Perlin noise sampled at 17× unscaled time moves quickly; subtracting 0.5 and scaling
        // gives a jitter of roughly ±2.5 px horizontally and ±2 px vertically, and unscaled time
        // keeps it shaking when game time is slowed.
        float shakeTime = Time.unscaledTime * 17f;
        float shakeX = (Mathf.PerlinNoise(shakeTime, 0.13f) - 0.5f) * 5f;
        float shakeY = (Mathf.PerlinNoise(0.57f, shakeTime) - 0.5f) * 4f;
        Rect warningRect = new Rect((Screen.width - width) * 0.5f + shakeX, Screen.height * 0.62f + shakeY, width, height);
        // GUI.color is global IMGUI state; saving and restoring it keeps the alpha fade from
        // tinting later GUI draws.
        Color previousColor = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, alpha);
        GUI.DrawTexture(warningRect, eyeWarningTexture, ScaleMode.ScaleToFit, true);
        GUI.color = previousColor;
    }

    private void DrawVisualOverlay()
    {
        if (visualTexture == null || FlightGlobals.ActiveVessel == null) { return; }

        Camera camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
        if (camera == null) { return; }

        Vector3 screenPoint = camera.WorldToScreenPoint(entityPosition);
        // A non-positive z means the point is behind the camera, where the projected x and y are
        // not meaningful.
        if (screenPoint.z <= 0f) { return; }

        // Focal length in pixels from the vertical field of view: at 60° and 1080 px height, 1080
        // / (2 × tan 30°) ≈ 935 px.
        float focalLength = Screen.height / (2f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f));
        double distance = (entityPosition - FlightGlobals.ActiveVessel.GetWorldPos3D()).magnitude;
        // During an interplanetary encounter the apparent diameter is multiplied by 100.
        float diameter = VisualWorldSizeMetres * (IsInterplanetaryEncounter() ? 100f : 1f);
        // Perspective size = diameter × focal / distance; the 0.01 m floor avoids dividing by
        // zero. Example: a 20 m diameter at 10 km with focal 935 px gives about 1.9 px.
        float size = diameter * focalLength / Mathf.Max(0.01f, (float)distance);
        // With alwaysVisible the icon never drops below 3 px, so the 1.9 px case above draws at 3
        // px; the 900 px cap then limits close range.
        if (alwaysVisible) { size = Mathf.Max(size, 3f); }
        size = Mathf.Min(size, 900f);

        float radius = size * 0.5f;
        float x = screenPoint.x;
        float y = screenPoint.y;
        // Culls only when the whole icon, padded by its radius, lies off screen, so a partly
        // visible icon at an edge still draws.
        if (x < -radius || x > Screen.width + radius || y < -radius || y > Screen.height + radius) { return; }

        // WorldToScreenPoint measures y from the bottom while GUI rects measure from the top,
        // hence Screen.height − y.
        Rect drawRect = new Rect(x - radius, Screen.height - y - radius, size, size);
        Texture2D visualToDraw = IsInterplanetaryEncounter() && interplanetaryVisualTexture != null
            ? interplanetaryVisualTexture
            : visualTexture;
        GUI.DrawTexture(drawRect, visualToDraw, ScaleMode.ScaleToFit, true);
    }

    public void OnDestroy()
    {
        // Clears the static instance only when it still points to this component, so a newer
        // instance is not cleared by an older one's teardown.
        if (instance == this) { instance = null; }
        // Restores crew and EVA values first so the kerbals are not left with altered values once
        // this component is gone.
        RestoreCrewCourage();
        RestoreEvaPanicSpeed();
        RestoreWindowPosition();
        SetDebugWaterFogDisabled(false);
        DespawnGroundEntity();
        DespawnBulkEntity();
        DespawnLaytheCreature();
        DespawnSeaEntity();
        DespawnBloopEntity();
        DespawnRakeEntity();
        DespawnEyeEntity();
        DespawnGrabberEntity();
        DespawnDresSomething();
        if (bdArmoryGpsBridge != null) { bdArmoryGpsBridge.Clear(); }
        if (bdArmoryGroundRadarBridge != null) { bdArmoryGroundRadarBridge.Clear(); }
        if (bdArmoryDamageBridge != null) { bdArmoryDamageBridge.Clear(); }
        DestroyGroundEntityDebugBeacons();
        // Unregisters each game-event handler so the events stop calling methods on a destroyed
        // component.
        GameEvents.onGUIApplicationLauncherReady.Remove(AddToolbarButton);
        GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveToolbarButton);
        GameEvents.onGameStateLoad.Remove(OnGameStateLoaded);
        GameEvents.OnScienceRecieved.Remove(OnScienceReceived);
        GameEvents.OnExperimentDeployed.Remove(OnExperimentDeployed);
        // Removes the toolbar button directly as well as unsubscribing its add/remove handlers.
        RemoveToolbarButton();
        if (entitySoundObject != null) { Destroy(entitySoundObject); }
        if (ambientSoundObject != null) { Destroy(ambientSoundObject); }
        if (dresSomethingSoundObject != null) { Destroy(dresSomethingSoundObject); }
    }

    /// <summary>
    /// Instance fields of either visibility; GetField returns null when no field of that name
    /// exists.
    /// </summary>
    private static readonly BindingFlags ExpressionFieldFlags =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly FieldInfo ExpressionPanicLevelField =
        typeof(kerbalExpressionSystem).GetField("panicLevel", ExpressionFieldFlags);
    private static readonly FieldInfo ExpressionFearFactorField =
        typeof(kerbalExpressionSystem).GetField("fearFactor", ExpressionFieldFlags);
    private static readonly FieldInfo ExpressionWheeLevelField =
        typeof(kerbalExpressionSystem).GetField("wheeLevel", ExpressionFieldFlags);
    private static readonly FieldInfo ExpressionTargetField =
        typeof(kerbalExpressionSystem).GetField("targetExpression", ExpressionFieldFlags);
    private static readonly FieldInfo ExpressionCurrentField =
        typeof(kerbalExpressionSystem).GetField("expression", ExpressionFieldFlags);
    private static readonly FieldInfo EvaRunSpeedField = typeof(KerbalEVA).GetField("runSpeed", ExpressionFieldFlags);
    private static readonly FieldInfo EvaBoundSpeedField = typeof(KerbalEVA).GetField("boundSpeed", ExpressionFieldFlags);
    /// <summary>
    /// X and Z use the creature scale constant while Y is fixed at 0.21, so the model's height does
    /// not follow that constant.
    /// </summary>
    private static readonly Vector3 LaytheCreatureVisualScaleVector = new Vector3(LaytheCreatureVisualScale, 0.21f, LaytheCreatureVisualScale);
    private static readonly Quaternion LaytheCreatureModelAxisCorrection = Quaternion.identity;
    /// <summary>
    /// Euler(90, 0, 0) is a quarter turn about X; the rake uses the opposite turn and the Laythe
    /// creature none.
    /// </summary>
    private static readonly Quaternion SeaModelAxisCorrection = Quaternion.Euler(90f, 0f, 0f);
    private static readonly Quaternion BloopModelAxisCorrection = Quaternion.Euler(90f, 0f, 0f);
    private static readonly Quaternion RakeModelAxisCorrection = Quaternion.Euler(-90f, 0f, 0f);

    /// <summary>
    /// Holds the two EVA speed values as the value type of evaSpeedBeforePanic, one entry per
    /// KerbalEVA.
    /// </summary>
    private sealed class EvaSpeedState
    {
        public float runSpeed;
        public float boundSpeed;
    }

    private class UnknownMapContact
    {
        public float phase;
        public double radius;
        public float inclination;
        public float angularRate;
        public float visibleStart;
    }

    private IEnumerator LoadLaytheCreatureSound(string filename, AudioSource target, bool footsteps)
    {
        string path = Path.Combine(new string[] { KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", filename });
        if (!File.Exists(path) || target == null) { yield break; }

        WWW request = new WWW("file:///" + path.Replace("\\", "/"));
        // Suspends the coroutine until the WWW request completes.
        yield return request;

        // The target is checked again because the AudioSource can be destroyed during the wait; on
        // an error nothing is assigned and the loaded flag keeps its previous value.
        if (string.IsNullOrEmpty(request.error) && target != null)
        {
            target.clip = request.GetAudioClip(false, false, AudioType.MPEG);
            if (footsteps) { laytheCreatureFootstepsLoaded = target.clip != null; }
            else { laytheCreatureScreamLoaded = target.clip != null; }
        }
    }

    private IEnumerator LoadGroundEntitySound(string filename, AudioSource targetAudio, bool isFootsteps)
    {
        string path = Path.Combine(new string[] { KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", filename });
        if (!File.Exists(path) || targetAudio == null) { yield break; }

        WWW request = new WWW(new Uri(path).AbsoluteUri);
        yield return request;

        if (string.IsNullOrEmpty(request.error) && targetAudio != null)
        {
            // The first argument requests a 3D clip here, unlike the other loaders; the clip is
            // decoded fully rather than streamed.
            targetAudio.clip = request.GetAudioClip(true, false, AudioType.MPEG);
            if (isFootsteps) { groundFootstepsLoaded = targetAudio.clip != null; }
            else { groundScreamLoaded = targetAudio.clip != null; }
            // Refreshes ground sound playback now that a clip exists.
            UpdateGroundEntitySound();
        }
    }

    private IEnumerator LoadAndPlaySound(string filename, AudioSource targetAudio)
    {
        string path = Path.Combine(new string[] { KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", filename });
        if (!File.Exists(path) || targetAudio == null) { yield break; }

        WWW request = new WWW(new Uri(path).AbsoluteUri);
        yield return request;

        if (string.IsNullOrEmpty(request.error) && targetAudio != null)
        {
            targetAudio.clip = request.GetAudioClip(false, false, AudioType.MPEG);
            // Plays once immediately after loading; a failed load leaves the source silent.
            if (targetAudio.clip != null) { targetAudio.Play(); }
        }
    }

    private IEnumerator LoadRakeChaseSound()
    {
        string path = Path.Combine(new string[] { KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", "entity-chase-sound-1-(loud-ver)-made-with-Voicemod.mp3" });
        if (!File.Exists(path) || rakeChaseAudio == null) { yield break; }

        WWW request = new WWW(new Uri(path).AbsoluteUri);
        yield return request;

        if (string.IsNullOrEmpty(request.error) && rakeChaseAudio != null)
        {
            rakeChaseAudio.clip = request.GetAudioClip(false, false, AudioType.MPEG);
            rakeChaseSoundLoaded = rakeChaseAudio.clip != null;
            // Refreshes chase playback once the clip and flag are set.
            UpdateRakeChaseSound();
        }
    }

    private IEnumerator LoadBulkFootstepsSound()
    {
        string path = Path.Combine(new string[] { KSPUtil.ApplicationRootPath, "GameData", ModFolderName, "Sounds", "big-heavy-robot-footsteps-sound-effect-made-with-Voicemod.mp3" });
        if (!File.Exists(path) || bulkFootstepsAudio == null) { yield break; }

        WWW request = new WWW(new Uri(path).AbsoluteUri);
        yield return request;

        if (string.IsNullOrEmpty(request.error) && bulkFootstepsAudio != null)
        {
            bulkFootstepsAudio.clip = request.GetAudioClip(false, false, AudioType.MPEG);
            bulkFootstepsLoaded = bulkFootstepsAudio.clip != null;
            // Footsteps run only while chasing and neither standing down nor retreating.
            UpdateBulkFootsteps(bulkEntityChasing && !bulkEntityStandingDown && !bulkEntityRetreating);
        }
    }

    private int BearingTo(Vessel vessel)
    {
        // Direction from the vessel to the entity, narrowed from double to float precision.
        Vector3 toTarget = ((Vector3)(entityPosition - vessel.GetWorldPos3D())).normalized;
        float signedAngle = Vector3.SignedAngle(vessel.transform.forward, toTarget, vessel.transform.up);
        // SignedAngle around the vessel's up axis returns −180 to 180; adding 360 and taking
        // modulo maps it to 0–360, so −90 becomes 270.
        return Mathf.RoundToInt((signedAngle + 360f) % 360f);
    }

    private static string FormatDistance(double metres)
    {
        // 1500 m gives "1.50 km" and 999.4 m gives "999 m"; formatting follows the current
        // culture's decimal separator.
        return metres >= 1000d ? (metres / 1000d).ToString("F2") + " km" : metres.ToString("F0") + " m";
    }

    private static bool IsTypingInControl()
    {
        // keyboardControl is non-zero whenever any IMGUI control holds keyboard focus, so this
        // reports true while a text field is being typed into.
        return GUIUtility.keyboardControl != 0;
    }
}
