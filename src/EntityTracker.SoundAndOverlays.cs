/*
 * Drives the tracker's audio and on-screen visuals. Coroutines load WAV clips and PNG textures
 * from the game's asset folder through file URIs, set up AudioSources, key near-white pixels to
 * transparent, and raise loaded flags that the per-frame update methods check before they play or
 * draw. Night ambience for Kerbin, Laythe and Eve is placed a few kilometres ahead of the active
 * vessel on a random schedule, while UpdateSound blends a distant and a nearby layer by the
 * entity's distance. Game pause (timeScale 0) is tracked through pausedByGame flags so that only
 * sources stopped by the pause are resumed. The Draw methods call GUI.DrawTexture, so they only
 * work when called from OnGUI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

public partial class EntityTracker : MonoBehaviour
{
    /// <summary>
    /// Starts a Kerbin night sound at random. While on Kerbin at night, with the clip idle and the
    /// game unpaused, a check runs every 45 s and fires with a 6% chance, so plays come on average
    /// about 750 s apart (45 / 0.06). The timer only advances while all earlier conditions hold, so
    /// leaving Kerbin or reaching daylight freezes it.
    /// </summary>
    private void UpdateKerbinNightAmbience()
    {
        if (!HighLogic.LoadedSceneIsFlight || Time.timeScale <= 0.0f) return;
        if (!kerbinAmbientLoaded || kerbinAmbientAudio == null || kerbinAmbientAudio.isPlaying) return;
        var vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.mainBody == null) return;
        if (!String.Equals(vessel.mainBody.bodyName, "Kerbin", StringComparison.OrdinalIgnoreCase) || !IsNightAtVessel(vessel)) return;
        // Unscaled time is used so that the 45 s interval does not follow Time.timeScale.
        kerbinAmbientCheckTimer += Time.unscaledDeltaTime;
        if (kerbinAmbientCheckTimer < 45.0f) return;
        kerbinAmbientCheckTimer = 0.0f;
        if (UnityEngine.Random.value > 0.06f) return;
        var outward = (vessel.GetWorldPos3D() - vessel.mainBody.position).normalized;
        // Removes the outward (vertical) part of the vessel's forward vector, leaving its
        // horizontal heading; for example, a nose pitched 45° up keeps a horizontal part of length
        // about 0.71.
        var heading = vessel.transform.forward - (Vector3)outward * Vector3.Dot(vessel.transform.forward, outward);
        // A squared length under 0.01 (a horizontal part shorter than 0.1) means the nose points
        // nearly straight up or down, so the vessel's right vector is used instead, without
        // projection.
        if (heading.sqrMagnitude < 0.01f) heading = vessel.transform.right;
        ambientSoundObject.transform.position = vessel.GetWorldPos3D() + (Vector3d)heading.normalized * UnityEngine.Random.Range(2200.0f, 4200.0f);
        // Places the emitter ahead of the vessel along its heading projected onto the local
        // horizontal plane, between 2200 and 4200 m out, so the sound seems to
        // come from the horizon in front.
        SelectKerbinAmbientClip();
        kerbinAmbientAudio.Play();
    }

    /// <summary>
    /// Runs the pause check for the three planetary ambients; each has its own pausedByGame flag,
    /// so they pause and resume independently.
    /// </summary>
    private void UpdateAmbientPauseState()
    {
        bool isPaused = Time.timeScale <= 0.0f;
        PauseOrResumeAmbient(kerbinAmbientAudio, isPaused, ref kerbinAmbientPausedByGame);
        PauseOrResumeAmbient(laytheAmbientAudio, isPaused, ref laytheAmbientPausedByGame);
        PauseOrResumeAmbient(eveAmbientAudio, isPaused, ref eveAmbientPausedByGame);
    }

    /// <summary>
    /// Pauses a playing source when the game pauses and records that in pausedByGame. On unpause it
    /// resumes only sources carrying that flag, so a clip that ended on its own, or never started,
    /// is not restarted. A null source is ignored and its flag is left unchanged.
    /// </summary>
    private static void PauseOrResumeAmbient(AudioSource source, bool paused, ref bool pausedByGame)
    {
        if (source == null) return;
        if (paused)
        {
            if (source.isPlaying)
            {
                source.Pause();
                pausedByGame = true;
            }
        }
        else if (pausedByGame)
        {
            source.UnPause();
            pausedByGame = false;
        }
    }

    /// <summary>
    /// Plays the current body's ambient at once, skipping the night, timer and chance checks of the
    /// Update…Ambience methods and using a fixed 1500 m distance. Bodies are tried in the order
    /// Kerbin, Laythe, Eve, and a body whose clip has not loaded gives no sound.
    /// </summary>
    private void ForceLocalAmbientSound()
    {
        var vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.mainBody == null || ambientSoundObject == null) return;
        AudioSource source = null;
        // A null body name becomes empty, so it matches no body and the method returns.
        var bodyName = vessel.mainBody.bodyName ?? String.Empty;
        if (String.Equals(bodyName, "Kerbin", StringComparison.OrdinalIgnoreCase) && kerbinAmbientLoaded) source = kerbinAmbientAudio;
        else if (String.Equals(bodyName, "Laythe", StringComparison.OrdinalIgnoreCase) && laytheAmbientLoaded) source = laytheAmbientAudio;
        else if (String.Equals(bodyName, "Eve", StringComparison.OrdinalIgnoreCase) && eveAmbientLoaded) source = eveAmbientAudio;
        if (source == null) return;
        var outward = (vessel.GetWorldPos3D() - vessel.mainBody.position).normalized;
        var heading = vessel.transform.forward - (Vector3)outward * Vector3.Dot(vessel.transform.forward, outward);
        if (heading.sqrMagnitude < 0.01f) heading = vessel.transform.right;
        ambientSoundObject.transform.position = vessel.GetWorldPos3D() + (Vector3d)heading.normalized * 1500.0f;
        if (source == kerbinAmbientAudio) SelectKerbinAmbientClip();
        // Stopping before Play restarts the clip from its beginning, even if it was already
        // playing.
        source.Stop();
        source.Play();
    }

    /// <summary>
    /// Loads the Laythe ambient WAV through a file URI built from the game root.
    /// laytheAmbientLoaded is cleared first and set only after a non-null clip is configured, so a
    /// failed request leaves the night update inactive.
    /// </summary>
    private System.Collections.IEnumerator LoadLaytheAmbientSound()
    {
        laytheAmbientLoaded = false;
        var url = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(KSPUtil.ApplicationRootPath)),
            "GameData/ZalrenexUnityAssets/laytheambient.wav");
        var request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(
            new Uri(url).AbsoluteUri, AudioType.WAV);
        // The coroutine resumes here only after the request has completed.
        yield return request.SendWebRequest();
        if (request.isNetworkError || request.isHttpError) yield break;
        var clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
        if (clip == null) yield break;
        clip.name = "EntityTracker_LaytheAmbient";
        laytheAmbientAudio.clip = clip;
        // The clip does not loop: each night trigger plays it once, and isPlaying turning false
        // lets the next check run.
        laytheAmbientAudio.loop = false;
        laytheAmbientAudio.volume = 38.125f;
        laytheAmbientAudio.rolloffMode = AudioRolloffMode.Logarithmic;
        // Logarithmic rolloff starts at 256 m, so the 2200–4200 m placement puts the listener well
        // into the falloff.
        laytheAmbientAudio.minDistance = 256.0f;
        laytheAmbientAudio.maxDistance = 6000.0f;
        laytheAmbientAudio.dopplerLevel = 0.0f;
        // Leaves the freshly assigned clip idle until the night update starts it.
        laytheAmbientAudio.Stop();
        laytheAmbientLoaded = true;
    }

    /// <summary>
    /// Same schedule as the Kerbin version (45 s checks with a 6% chance, at night, on Laythe), but
    /// with no clip selection before Play.
    /// </summary>
    private void UpdateLaytheNightAmbience()
    {
        if (!HighLogic.LoadedSceneIsFlight || Time.timeScale <= 0.0f) return;
        if (!laytheAmbientLoaded || laytheAmbientAudio == null || laytheAmbientAudio.isPlaying) return;
        var vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.mainBody == null) return;
        if (!String.Equals(vessel.mainBody.bodyName, "Laythe", StringComparison.OrdinalIgnoreCase) || !IsNightAtVessel(vessel)) return;
        laytheAmbientCheckTimer += Time.unscaledDeltaTime;
        if (laytheAmbientCheckTimer < 45.0f) return;
        laytheAmbientCheckTimer = 0.0f;
        if (UnityEngine.Random.value > 0.06f) return;
        var outward = (vessel.GetWorldPos3D() - vessel.mainBody.position).normalized;
        var heading = vessel.transform.forward - (Vector3)outward * Vector3.Dot(vessel.transform.forward, outward);
        if (heading.sqrMagnitude < 0.01f) heading = vessel.transform.right;
        ambientSoundObject.transform.position = vessel.GetWorldPos3D() + (Vector3d)heading.normalized * UnityEngine.Random.Range(2200.0f, 4200.0f);
        laytheAmbientAudio.Play();
    }

    /// <summary>
    /// Eve counterpart of LoadLaytheAmbientSound; only the file, clip name and volume differ.
    /// </summary>
    private System.Collections.IEnumerator LoadEveAmbientSound()
    {
        eveAmbientLoaded = false;
        var url = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(KSPUtil.ApplicationRootPath)),
            "GameData/ZalrenexUnityAssets/eveambient.wav");
        var request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(
            new Uri(url).AbsoluteUri, AudioType.WAV);
        yield return request.SendWebRequest();
        if (request.isNetworkError || request.isHttpError) yield break;
        var clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
        if (clip == null) yield break;
        clip.name = "EntityTracker_EveAmbient";
        eveAmbientAudio.clip = clip;
        eveAmbientAudio.loop = false;
        eveAmbientAudio.volume = 35.25f;
        eveAmbientAudio.rolloffMode = AudioRolloffMode.Logarithmic;
        eveAmbientAudio.minDistance = 256.0f;
        eveAmbientAudio.maxDistance = 6000.0f;
        eveAmbientAudio.dopplerLevel = 0.0f;
        eveAmbientAudio.Stop();
        eveAmbientLoaded = true;
    }

    /// <summary>
    /// Eve counterpart of the Laythe night schedule, gated on the vessel orbiting or landing on Eve
    /// at night.
    /// </summary>
    private void UpdateEveNightAmbience()
    {
        if (!HighLogic.LoadedSceneIsFlight || Time.timeScale <= 0.0f) return;
        if (!eveAmbientLoaded || eveAmbientAudio == null || eveAmbientAudio.isPlaying) return;
        var vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.mainBody == null) return;
        if (!String.Equals(vessel.mainBody.bodyName, "Eve", StringComparison.OrdinalIgnoreCase) || !IsNightAtVessel(vessel)) return;
        eveAmbientCheckTimer += Time.unscaledDeltaTime;
        if (eveAmbientCheckTimer < 45.0f) return;
        eveAmbientCheckTimer = 0.0f;
        if (UnityEngine.Random.value > 0.06f) return;
        var outward = (vessel.GetWorldPos3D() - vessel.mainBody.position).normalized;
        var heading = vessel.transform.forward - (Vector3)outward * Vector3.Dot(vessel.transform.forward, outward);
        if (heading.sqrMagnitude < 0.01f) heading = vessel.transform.right;
        ambientSoundObject.transform.position = vessel.GetWorldPos3D() + (Vector3d)heading.normalized * UnityEngine.Random.Range(2200.0f, 4200.0f);
        eveAmbientAudio.Play();
    }

    /// <summary>
    /// Picks the distant clip for the encounter type: the interplanetary clip when
    /// IsInterplanetaryEncounter is true and that clip exists, otherwise the normal clip. Swapping
    /// needs a Stop, and playback resumes only if the source was already playing and the game is
    /// unpaused. distantSoundLoaded follows whether any clip is assigned, so it stays true when the
    /// target is null but an older clip remains.
    /// </summary>
    private void ApplyDistantSoundForEncounter()
    {
        if (distantAudio == null) return;
        AudioClip targetClip = IsInterplanetaryEncounter() ? (interplanetaryDistantClip ?? normalDistantClip) : normalDistantClip;
        if (targetClip != null && distantAudio.clip != targetClip)
        {
            bool wasPlaying = distantAudio.isPlaying;
            distantAudio.Stop();
            distantAudio.clip = targetClip;
            if (wasPlaying && Time.timeScale > 0.0f) distantAudio.Play();
        }
        distantSoundLoaded = distantAudio.clip != null;
    }

    /// <summary>
    /// Nearby-layer mirror of ApplyDistantSoundForEncounter, with the same fallback to the normal
    /// clip and the same resume rule.
    /// </summary>
    private void ApplyNearbySoundForEncounter()
    {
        if (nearbyAudio == null) return;
        AudioClip targetClip = IsInterplanetaryEncounter() ? (interplanetaryNearbyClip ?? normalNearbyClip) : normalNearbyClip;
        if (targetClip != null && nearbyAudio.clip != targetClip)
        {
            bool wasPlaying = nearbyAudio.isPlaying;
            nearbyAudio.Stop();
            nearbyAudio.clip = targetClip;
            if (wasPlaying && Time.timeScale > 0.0f) nearbyAudio.Play();
        }
        nearbySoundLoaded = nearbyAudio.clip != null;
    }

    /// <summary>
    /// Moves the emitter to the given world position on each call and keeps the looping ambient
    /// going. The shared pause helper pauses or resumes it; then, once loaded and while unpaused,
    /// it is started if idle.
    /// </summary>
    private void UpdateDresSomethingAudio(Vector3d position)
    {
        if (dresSomethingSoundObject == null || dresSomethingAmbientAudio == null) return;
        dresSomethingSoundObject.transform.position = position;

        bool isPaused = Time.timeScale <= 0.0f;
        PauseOrResumeAmbient(dresSomethingAmbientAudio, isPaused, ref dresSomethingAmbientPausedByGame);

        if (!isPaused && dresSomethingAmbientSoundLoaded && !dresSomethingAmbientAudio.isPlaying && !dresSomethingAmbientPausedByGame)
        {
            dresSomethingAmbientAudio.Play();
        }
    }

    /// <summary>
    /// Loads one WAV into targetAudio. With ambient true the clip loops at volume 70 and is left
    /// stopped for UpdateDresSomethingAudio to start, with dresSomethingAmbientSoundLoaded marking
    /// that it is ready. Otherwise it is a one-shot at volume 85, played as soon as it loads.
    /// </summary>
    private System.Collections.IEnumerator LoadDresSomethingSound(string filename, AudioSource targetAudio, bool ambient)
    {
        if (ambient) dresSomethingAmbientSoundLoaded = false;
        var url = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(KSPUtil.ApplicationRootPath)),
            "GameData/ZalrenexUnityAssets/" + filename);
        var request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(new Uri(url).AbsoluteUri, AudioType.WAV);
        yield return request.SendWebRequest();
        if (request.isNetworkError || request.isHttpError) yield break;
        var clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
        if (clip == null) yield break;
        clip.name = "EntityTracker_DresSomething_" + filename;
        targetAudio.clip = clip;
        targetAudio.loop = ambient;
        targetAudio.volume = ambient ? 70.0f : 85.0f;
        targetAudio.pitch = 1.0f;
        targetAudio.rolloffMode = AudioRolloffMode.Linear;
        // Linear rolloff gives full volume within 1000 m, fading to silence at 6000 m; for
        // example, half level at 3500 m.
        targetAudio.minDistance = 1000.0f;
        targetAudio.maxDistance = 6000.0f;
        targetAudio.dopplerLevel = 0.0f;
        targetAudio.loop = ambient;
        targetAudio.Stop();
        if (ambient) dresSomethingAmbientSoundLoaded = true; else targetAudio.Play();
    }

    /// <summary>
    /// Loads one animation frame into one of three arrays by index: opening frames, holding frames,
    /// or the default loop. Frames arrive in whatever order their requests finish, so slots stay
    /// null until filled, and the billboard and overlay skip drawing while the chosen slot is null.
    /// The frame index must lie within the target array.
    /// </summary>
    private System.Collections.IEnumerator LoadDresSomethingVisual(string filename, int frame, bool opening = false, bool holding = false)
    {
        var url = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(KSPUtil.ApplicationRootPath)),
            "GameData/ZalrenexUnityAssets/" + filename);
        var request = UnityEngine.Networking.UnityWebRequestTexture.GetTexture(new Uri(url).AbsoluteUri);
        yield return request.SendWebRequest();
        if (request.isNetworkError || request.isHttpError) yield break;
        var texture = UnityEngine.Networking.DownloadHandlerTexture.GetContent(request);
        if (texture == null) yield break;
        texture.name = (opening ? "EntityTracker_DresSomethingOpening_" : holding ? "EntityTracker_DresSomethingHolding_" : "EntityTracker_DresSomething_") + frame;
        texture.wrapMode = TextureWrapMode.Clamp;
        MakeNearWhiteTransparent(texture);
        if (opening) dresSomethingOpenFrames[frame] = texture; else if (holding) dresSomethingHoldFrames[frame] = texture; else dresSomethingFrames[frame] = texture;
    }

    /// <summary>
    /// Chooses the current frame from the timers. Opening shows frames 0, 1, 2 at 0.15 s each, then
    /// holds frame 2 (0.4 s gives floor(2.67) = 2). Dropping loops the hold frames at 0.16 s each.
    /// Otherwise the default frames loop at 0.14 s, so 0.5 s gives frame 3 modulo the array length.
    /// Any returned slot may be null.
    /// </summary>
    private Texture2D GetDresSomethingTexture()
    {
        if (dresSomethingOpening) return dresSomethingOpenFrames[Mathf.Min(2, Mathf.FloorToInt(dresSomethingOpeningTimer / 0.15f))];
        if (dresSomethingDropping) return dresSomethingHoldFrames[Mathf.FloorToInt(dresSomethingFrameTimer / 0.16f) % dresSomethingHoldFrames.Length];
        return dresSomethingFrames[Mathf.FloorToInt(dresSomethingFrameTimer / 0.14f) % dresSomethingFrames.Length];
    }

    /// <summary>
    /// Keeps a world-space quad showing the current frame at dresSomethingBody.position plus the
    /// stored offset, turned toward the camera. The quad is created lazily on the first call that
    /// has a texture; if neither transparent shader is found, it is destroyed and creation is
    /// retried on the next call.
    /// </summary>
    private void UpdateDresSomethingBillboard()
    {
        if (!dresSomethingActive || dresSomethingBody == null) return;
        var texture = GetDresSomethingTexture();
        if (texture == null) return;
        if (dresSomethingBillboardObject == null)
        {
            dresSomethingBillboardObject = GameObject.CreatePrimitive(PrimitiveType.Quad);
            dresSomethingBillboardObject.name = "EntityTracker_DresSomething";
            var collider = dresSomethingBillboardObject.GetComponent<Collider>();
            // The collider is removed so the quad takes no part in physics or raycasts.
            if (collider != null) UnityEngine.Object.Destroy(collider);
            var shader = Shader.Find("Unlit/Transparent") ?? Shader.Find("Legacy Shaders/Transparent/Diffuse");
            if (shader == null) { UnityEngine.Object.Destroy(dresSomethingBillboardObject); dresSomethingBillboardObject = null; return; }
            dresSomethingBillboardMaterial = new Material(shader);
            var renderer = dresSomethingBillboardObject.GetComponent<Renderer>();
            renderer.material = dresSomethingBillboardMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
        var camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
        if (camera == null || dresSomethingBillboardMaterial == null) return;
        dresSomethingBillboardMaterial.mainTexture = texture;
        // While dropping, opacity ramps with dresSomethingFadeTimer over DresSomethingFadeSeconds,
        // clamped to 0..1; otherwise the quad is fully opaque.
        float opacity = dresSomethingDropping ? Mathf.Clamp01(dresSomethingFadeTimer / DresSomethingFadeSeconds) : 1.0f;
        dresSomethingBillboardMaterial.color = new Color(1.0f, 1.0f, 1.0f, opacity);
        Vector3d position = dresSomethingBody.position + dresSomethingRelativePosition;
        // Sway uses unscaled time, so it continues while the game is paused, with amplitudes of
        // 0.06 sideways and 0.04 vertically.
        float idleMotionTimer = Time.unscaledTime;
        var idleMotion = camera.transform.right * (Mathf.Sin(idleMotionTimer * 2.1f) * 0.06f)
            + camera.transform.up * (Mathf.Cos(idleMotionTimer * 2.7f) * 0.04f);
        dresSomethingBillboardObject.transform.position = (Vector3)position + idleMotion;
        var toCamera = camera.transform.position - dresSomethingBillboardObject.transform.position;
        // Skips rotation when the camera is almost at the quad's position, where the direction
        // would be undefined; the extra roll wobbles by up to ±1.2 degrees.
        if (toCamera.sqrMagnitude > 0.001f)
            dresSomethingBillboardObject.transform.rotation = Quaternion.LookRotation(toCamera.normalized, camera.transform.up)
                * Quaternion.Euler(0.0f, 0.0f, Mathf.Sin(idleMotionTimer * 3.5f) * 1.2f);
        dresSomethingBillboardObject.transform.localScale = new Vector3(DresSomethingWorldSizeMetres, DresSomethingWorldSizeMetres, 1.0f);
    }

    /// <summary>
    /// Loads the idle eye texture, then the blink texture. If the idle request fails, nothing else
    /// is loaded and eyeLoaded stays false. If only the blink request fails, eyeBlinkTexture keeps
    /// pointing at the idle texture, so the blink frame shows the open eye.
    /// </summary>
    private System.Collections.IEnumerator LoadVisual()
    {
        eyeLoaded = false;

        var fileUrl = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(KSPUtil.ApplicationRootPath)),
            "GameData/ZalrenexUnityAssets/gigeye.png");
        var blinkUrl = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(KSPUtil.ApplicationRootPath)),
            "GameData/ZalrenexUnityAssets/gravityanomalyblinkwar.png");
        var uri = new Uri(fileUrl);
        var blinkUri = new Uri(blinkUrl);
        var request = UnityEngine.Networking.UnityWebRequestTexture.GetTexture(uri.AbsoluteUri);
        yield return request.SendWebRequest();

        if (request.isNetworkError || request.isHttpError)
        {
            yield break;
        }

        eyeTexture = UnityEngine.Networking.DownloadHandlerTexture.GetContent(request);
        eyeBlinkTexture = eyeTexture;

        var blinkRequest = UnityEngine.Networking.UnityWebRequestTexture.GetTexture(blinkUri.AbsoluteUri);
        yield return blinkRequest.SendWebRequest();
        if (!blinkRequest.isNetworkError && !blinkRequest.isHttpError)
        {
            eyeBlinkTexture = UnityEngine.Networking.DownloadHandlerTexture.GetContent(blinkRequest);
        }

        if (eyeTexture != null)
        {
            eyeTexture.name = "EntityTracker_EyeIdle";
            eyeTexture.wrapMode = TextureWrapMode.Clamp;
            MakeNearWhiteTransparent(eyeTexture);
            eyeLoaded = true;
        }
        if (eyeBlinkTexture != null)
        {
            eyeBlinkTexture.name = "EntityTracker_EyeBlink";
            eyeBlinkTexture.wrapMode = TextureWrapMode.Clamp;
            MakeNearWhiteTransparent(eyeBlinkTexture);
        }
    }

    /// <summary>
    /// Loads the single interplanetary texture; interplanetaryRallyLoaded is cleared first and set
    /// only once a texture has arrived and been keyed.
    /// </summary>
    private System.Collections.IEnumerator LoadInterplanetaryVisual()
    {
        interplanetaryRallyLoaded = false;
        var url = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(KSPUtil.ApplicationRootPath)),
            "GameData/ZalrenexUnityAssets/rallyguyinplane.png");
        var request = UnityEngine.Networking.UnityWebRequestTexture.GetTexture(new Uri(url).AbsoluteUri);
        yield return request.SendWebRequest();
        if (request.isNetworkError || request.isHttpError) yield break;
        interplanetaryVisualTexture = UnityEngine.Networking.DownloadHandlerTexture.GetContent(request);
        if (interplanetaryVisualTexture != null)
        {
            interplanetaryVisualTexture.name = "EntityTracker_RallyGuyInPlane";
            interplanetaryVisualTexture.wrapMode = TextureWrapMode.Clamp;
            MakeNearWhiteTransparent(interplanetaryVisualTexture);
            interplanetaryRallyLoaded = true;
        }
    }

    /// <summary>
    /// Adds one texture to the malignant eye list or the blink list. Several calls can run at once,
    /// list order follows completion order, and malignantEyeLoaded turns true after the first
    /// successful load of either kind; nothing here clears it.
    /// </summary>
    private System.Collections.IEnumerator LoadEyeVisual(string filename, bool blink)
    {
        var url = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(KSPUtil.ApplicationRootPath)),
            "GameData/ZalrenexUnityAssets/" + filename);
        var request = UnityEngine.Networking.UnityWebRequestTexture.GetTexture(new Uri(url).AbsoluteUri);
        yield return request.SendWebRequest();
        if (request.isNetworkError || request.isHttpError) yield break;
        var texture = UnityEngine.Networking.DownloadHandlerTexture.GetContent(request);
        if (texture == null) yield break;
        texture.name = (blink ? "EntityTracker_MalignantEyeBlink_" : "EntityTracker_MalignantEye_")
            + System.IO.Path.GetFileNameWithoutExtension(filename);
        texture.wrapMode = TextureWrapMode.Clamp;
        MakeNearWhiteTransparent(texture);
        if (blink) malignantEyeBlinkTextures.Add(texture);
        else malignantEyeTextures.Add(texture);
        malignantEyeLoaded = true;
    }

    /// <summary>
    /// Loads the warning texture; eyeWarningLoaded stays false unless the request succeeds and
    /// returns a texture.
    /// </summary>
    private System.Collections.IEnumerator LoadEyeWarningVisual()
    {
        eyeWarningLoaded = false;
        var url = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(KSPUtil.ApplicationRootPath)),
            "GameData/ZalrenexUnityAssets/gravityEyeAppearanceWarning.png");
        var request = UnityEngine.Networking.UnityWebRequestTexture.GetTexture(new Uri(url).AbsoluteUri);
        yield return request.SendWebRequest();
        if (request.isNetworkError || request.isHttpError) yield break;
        eyeWarningTexture = UnityEngine.Networking.DownloadHandlerTexture.GetContent(request);
        if (eyeWarningTexture == null) yield break;
        eyeWarningTexture.name = "EntityTracker_GravityEyeWarning";
        eyeWarningTexture.wrapMode = TextureWrapMode.Clamp;
        MakeNearWhiteTransparent(eyeWarningTexture);
        eyeWarningLoaded = true;
    }

    /// <summary>
    /// Appends one texture to the grab list or the idle list, in completion order; this loader sets
    /// no loaded flag.
    /// </summary>
    private System.Collections.IEnumerator LoadGrabberVisual(string filename, bool grabbing)
    {
        var url = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(KSPUtil.ApplicationRootPath)),
            "GameData/ZalrenexUnityAssets/" + filename);
        var request = UnityEngine.Networking.UnityWebRequestTexture.GetTexture(new Uri(url).AbsoluteUri);
        yield return request.SendWebRequest();
        if (request.isNetworkError || request.isHttpError) yield break;
        var texture = UnityEngine.Networking.DownloadHandlerTexture.GetContent(request);
        if (texture == null) yield break;
        texture.name = (grabbing ? "EntityTracker_BreakawayGearGrab_" : "EntityTracker_BreakawayGearIdle_") + System.IO.Path.GetFileNameWithoutExtension(filename);
        texture.wrapMode = TextureWrapMode.Clamp;
        MakeNearWhiteTransparent(texture);
        if (grabbing) grabberGrabTextures.Add(texture);
        else grabberIdleTextures.Add(texture);
    }

    /// <summary>
    /// Makes every pixel whose red, green and blue all exceed 0.92 (about 235 of 255) fully
    /// transparent, keying out a white background; other pixels keep their alpha. Apply uploads the
    /// edited pixels to the GPU, so it must follow SetPixels.
    /// </summary>
    private static void MakeNearWhiteTransparent(Texture2D texture)
    {
        var pixels = texture.GetPixels();
        for (int index = 0; index < pixels.Length; index++)
        {
            var pixel = pixels[index];
            if (pixel.r > 0.92f && pixel.g > 0.92f && pixel.b > 0.92f) pixel.a = 0.0f;
            pixels[index] = pixel;
        }
        texture.SetPixels(pixels);
        texture.Apply();
    }

    /// <summary>
    /// Positions the entity emitter and sets both layer volumes each frame from proximity = 1 −
    /// distance / currentSpawnDistanceMetres, clamped to 0..1. If tracking is off, there is no
    /// active vessel, or the game is paused, it silences and pauses both layers instead.
    /// </summary>
    private void UpdateSound()
    {
        if (distantAudio == null || nearbyAudio == null) return;
        if (!tracking || FlightGlobals.ActiveVessel == null || Time.timeScale <= 0.0f)
        {
            PauseAudio(distantAudio);
            PauseAudio(nearbyAudio);
            return;
        }
        entitySoundObject.transform.position = entityPosition;
        var distance = (entityPosition - FlightGlobals.ActiveVessel.GetWorldPos3D()).magnitude;
        var proximity = Mathf.Clamp01(1.0f - ((float)distance / currentSpawnDistanceMetres));
        // The distant layer rises over the first 0.6 of proximity to a ceiling of 0.7; for
        // example, a 10000 m spawn distance and a 4000 m distance give proximity 0.6 and a curve
        // value of 0.7.
        var distantCurve = Mathf.SmoothStep(0.0f, 0.7f, Mathf.InverseLerp(0.0f, 0.6f, proximity));
        if (IsInterplanetaryEncounter())
        {
            // Interplanetary encounters use 2D sound (spatialBlend 0), so only these volumes, not
            // 3D distance, set loudness. The crossfade runs over the last 50 km: at 25 km the
            // nearby layer is 0.475 and the distant layer is half its curve.
            distantAudio.spatialBlend = 0.0f;
            nearbyAudio.spatialBlend = 0.0f;
            float interplanetaryProximity = Mathf.InverseLerp(50000.0f, 0.0f, (float)distance);
            distantAudio.volume = distantCurve * (1.0f - Mathf.SmoothStep(0.0f, 1.0f, interplanetaryProximity));
            nearbyAudio.volume = Mathf.SmoothStep(0.0f, 0.95f, interplanetaryProximity);
        }
        else
        {
            distantAudio.spatialBlend = 1.0f;
            nearbyAudio.spatialBlend = 1.0f;
            // Above 0.55 proximity the distant layer is reduced as the nearby layer (from 0.35 on)
            // takes over, down to a quarter of its curve at the entity.
            distantAudio.volume = distantCurve * (1.0f - Mathf.SmoothStep(0.0f, 0.75f, Mathf.InverseLerp(0.55f, 1.0f, proximity)));
            // With proximity 0.6 the nearby layer is 0.95 × smoothstep(0.385) ≈ 0.31, while the
            // distant layer is still about 0.68.
            nearbyAudio.volume = Mathf.SmoothStep(0.0f, 0.95f, Mathf.InverseLerp(0.35f, 1.0f, proximity));
        }
        // Volumes are set before Play, so a layer that starts now begins at its computed level; a
        // layer that has not loaded stays silent.
        PlayIfLoaded(distantAudio, distantSoundLoaded);
        PlayIfLoaded(nearbyAudio, nearbySoundLoaded);
    }

    /// <summary>
    /// Footsteps and scream share one condition: they play only while the ground entity is active
    /// and chasing, not standing down or retreating, and the game is unpaused.
    /// </summary>
    private void UpdateGroundEntitySound()
    {
        bool shouldPlayStalking = groundEntityActive && groundEntityChasing && !groundEntityStandingDown && !groundEntityRetreating && Time.timeScale > 0.0f;
        UpdateGroundAudioSource(groundFootstepsAudio, groundFootstepsLoaded, shouldPlayStalking);
        UpdateGroundAudioSource(groundScreamAudio, groundScreamLoaded, shouldPlayStalking);
    }

    /// <summary>
    /// Pauses the source when it should not play; when it should, starts it only if loaded and
    /// idle. A null source is skipped.
    /// </summary>
    private static void UpdateGroundAudioSource(AudioSource source, bool loaded, bool shouldPlay)
    {
        if (source == null) return;
        if (!shouldPlay)
        {
            if (source.isPlaying) source.Pause();
            return;
        }
        if (loaded && !source.isPlaying) source.Play();
    }

    /// <summary>
    /// Zeroing the volume as well as pausing keeps the layer silent until UpdateSound sets a fresh
    /// volume. Callers must pass sources that are not null.
    /// </summary>
    private static void PauseAudio(AudioSource source)
    {
        source.volume = 0.0f;
        if (source.isPlaying) source.Pause();
    }

    private static void PlayIfLoaded(AudioSource source, bool loaded)
    {
        if (loaded && !source.isPlaying) source.Play();
    }

    /// <summary>
    /// Starts an eight-frame window shake, only when survivalJolt is set and the game is windowed.
    /// The current window rectangle is stored as the home position; if the handle or rectangle
    /// cannot be read, no jolt starts.
    /// </summary>
    private void TriggerWindowJolt()
    {
        if (!survivalJolt || Screen.fullScreen) return;
        IntPtr handle = Process.GetCurrentProcess().MainWindowHandle;
        if (handle == IntPtr.Zero || !GetWindowRect(handle, out originalWindowRect)) return;
        hasOriginalWindowRect = true;
        joltFramesRemaining = 8;
    }

    /// <summary>
    /// Each call uses one frame. With 8 frames, calls 1–7 move the window by a random −32..32
    /// pixels on each axis from the stored corner (Range's integer upper bound is exclusive), and
    /// call 8 restores it. A zero window handle ends the jolt without restoring.
    /// </summary>
    private void UpdateWindowJolt()
    {
        if (joltFramesRemaining <= 0) return;
        IntPtr handle = Process.GetCurrentProcess().MainWindowHandle;
        if (handle == IntPtr.Zero)
        {
            joltFramesRemaining = 0;
            return;
        }
        joltFramesRemaining--;
        if (joltFramesRemaining == 0)
        {
            RestoreWindowPosition();
            return;
        }
        int x = originalWindowRect.Left + UnityEngine.Random.Range(-32, 33);
        int y = originalWindowRect.Top + UnityEngine.Random.Range(-32, 33);
        SetWindowPos(handle, IntPtr.Zero, x, y, 0, 0, NoSizeNoZOrderNoActivate);
    }

    /// <summary>
    /// Toggles the debug fog override. The first disable captures RenderSettings.fog, repeated
    /// disables keep that first capture, and re-enabling writes the captured value back and forgets
    /// it. UpdateDebugFogOverride does the actual forcing off.
    /// </summary>
    private void SetDebugWaterFogDisabled(bool disabled)
    {
        if (disabled && !fogStateCaptured)
        {
            fogEnabledBeforeDebug = RenderSettings.fog;
            fogStateCaptured = true;
        }

        debugDisableWaterFog = disabled;
        if (!disabled && fogStateCaptured)
        {
            RenderSettings.fog = fogEnabledBeforeDebug;
            fogStateCaptured = false;
        }
    }

    /// <summary>
    /// While the override flag is set, fog is forced off on every call, so other changes to
    /// RenderSettings.fog do not last.
    /// </summary>
    private void UpdateDebugFogOverride()
    {
        if (debugDisableWaterFog) RenderSettings.fog = false;
    }

    /// <summary>
    /// Moves the window back to the stored corner and clears the jolt state, even if the window
    /// handle can no longer be found.
    /// </summary>
    private void RestoreWindowPosition()
    {
        if (!hasOriginalWindowRect) return;
        IntPtr handle = Process.GetCurrentProcess().MainWindowHandle;
        if (handle != IntPtr.Zero)
            SetWindowPos(handle, IntPtr.Zero, originalWindowRect.Left, originalWindowRect.Top, 0, 0, NoSizeNoZOrderNoActivate);
        hasOriginalWindowRect = false;
        joltFramesRemaining = 0;
    }

    /// <summary>
    /// Draws the eye as a screen-space sprite scaled like a world object of
    /// EyeVisualWorldSizeMetres. worldToScreen is pixels per metre at 1 m depth: a 1080-pixel-high
    /// screen with a 60° field of view gives 1080 / (2·tan 30°) ≈ 935, so a 10 m object at 1000 m
    /// draws about 9 px wide. Size is capped at 900 px.
    /// </summary>
    private void DrawEyeOverlay()
    {
        if (!eyeEntityActive || eyeTexture == null || FlightGlobals.ActiveVessel == null) return;
        var camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
        if (camera == null) return;
        var position = camera.WorldToScreenPoint(eyeEntityPosition);
        // A non-positive depth means the point is behind the camera.
        if (position.z <= 0.0f) return;
        float worldToScreen = Screen.height / (2.0f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f));
        float visualSize = EyeVisualWorldSizeMetres * worldToScreen / Mathf.Max(0.01f, position.z);
        visualSize = Mathf.Min(visualSize, 900.0f);
        // Culls only when the whole square, allowing half its size as margin, lies off screen.
        if (position.x < -visualSize * 0.5f || position.x > Screen.width + visualSize * 0.5f
            || position.y < -visualSize * 0.5f || position.y > Screen.height + visualSize * 0.5f) return;
        // Blinks for 0.3 s out of every 3 s of real time (10% of the time), and only when a blink
        // texture exists.
        bool blinking = Mathf.Repeat(Time.realtimeSinceStartup, 3.0f) < 0.3f;
        var texture = blinking && eyeBlinkTexture != null ? eyeBlinkTexture : eyeTexture;
        // GUI rectangles measure y from the top and WorldToScreenPoint from the bottom, so y is
        // flipped against Screen.height.
        GUI.DrawTexture(
            new Rect(position.x - visualSize * 0.5f, Screen.height - position.y - visualSize * 0.5f, visualSize, visualSize),
            texture, ScaleMode.ScaleToFit, true);
    }

    /// <summary>
    /// Uses the same projection and culling as the eye overlay with an 1100 px cap; the grab
    /// texture replaces the idle one while grabberEntityGrabbing is set and a grab texture exists.
    /// </summary>
    private void DrawGrabberOverlay()
    {
        if (!grabberEntityActive || grabberIdleTexture == null || FlightGlobals.ActiveVessel == null) return;
        var camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
        if (camera == null) return;
        var position = camera.WorldToScreenPoint(grabberVisualPosition);
        if (position.z <= 0.0f) return;
        float worldToScreen = Screen.height / (2.0f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f));
        float visualSize = GrabberVisualWorldSizeMetres * worldToScreen / Mathf.Max(0.01f, position.z);
        visualSize = Mathf.Min(visualSize, 1100.0f);
        if (position.x < -visualSize * 0.5f || position.x > Screen.width + visualSize * 0.5f
            || position.y < -visualSize * 0.5f || position.y > Screen.height + visualSize * 0.5f) return;
        var texture = grabberEntityGrabbing && grabberGrabTexture != null ? grabberGrabTexture : grabberIdleTexture;
        GUI.DrawTexture(
            new Rect(position.x - visualSize * 0.5f, Screen.height - position.y - visualSize * 0.5f, visualSize, visualSize),
            texture, ScaleMode.ScaleToFit, true);
    }

    /// <summary>
    /// GUI counterpart of the billboard: same frame, position and fade, drawn as a screen rectangle
    /// whose height follows the texture's aspect ratio.
    /// </summary>
    private void DrawDresSomethingOverlay()
    {
        if (!dresSomethingActive || dresSomethingBody == null) return;
        var texture = GetDresSomethingTexture();
        if (texture == null) return;
        var camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
        if (camera == null) return;
        Vector3d position = dresSomethingBody.position + dresSomethingRelativePosition;
        var screen = camera.WorldToScreenPoint(position);
        if (screen.z <= 0.0f) return;
        float worldToScreen = Screen.height / (2.0f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f));
        float visualSize = DresSomethingWorldSizeMetres * worldToScreen / Mathf.Max(0.01f, screen.z);
        visualSize = Mathf.Min(visualSize, 900.0f);
        // Max(1, width) avoids dividing by zero; for example, a 256×512 frame gives a ratio of 2,
        // so a sprite 100 px wide is 200 px tall.
        float ratio = (float)texture.height / Mathf.Max(1, texture.width);
        float visualHeight = visualSize * ratio;
        if (screen.x < -visualSize * 0.5f || screen.x > Screen.width + visualSize * 0.5f
            || screen.y < -visualHeight * 0.5f || screen.y > Screen.height + visualHeight * 0.5f) return;
        float opacity = dresSomethingDropping ? Mathf.Clamp01(dresSomethingFadeTimer / DresSomethingFadeSeconds) : 1.0f;
        // GUI.color is global GUI state, so it is saved and restored to keep the fade tint out of
        // later GUI drawing.
        var oldColor = GUI.color;
        GUI.color = new Color(1.0f, 1.0f, 1.0f, opacity);
        GUI.DrawTexture(
            new Rect(screen.x - visualSize * 0.5f, Screen.height - screen.y - visualHeight * 0.5f, visualSize, visualHeight),
            texture, ScaleMode.ScaleToFit, true);
        GUI.color = oldColor;
    }
}
