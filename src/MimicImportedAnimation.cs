/*
 * Plays the Mimic's idle, one-shot aggro and looping chase, either with legacy Animation clips or
 * with baked frame objects shown one at a time. Configure binds the clips, and
 * ConfigureBakedAnimations swaps the original renderers for frame sets. BeginAggro starts the
 * reveal and IsAggroComplete reports its end. SetChasing switches the loops, while Update advances
 * only baked frames. Without clips, or with baked aggro frames, the reveal is a fixed 3.5-second
 * timer.
 */
using UnityEngine;

// Drives the embedded Mimic imported clips: subtle idling, a one-shot reveal
// and an agitated chase.
public class MimicImportedAnimation : MonoBehaviour
{
    private Animation animationComponent;
    private AnimationState idle;
    private AnimationState aggro;
    private AnimationState chase;
    private bool aggroStarted;
    /// <summary>
    /// When true, aggro completion is timed by fallbackAggroEndsAt instead of by the clip.
    /// </summary>
    private bool fallbackAggro;
    private float fallbackAggroEndsAt;
    private bool chasing;
    private GameObject[] bakedIdleFrames;
    private GameObject[] bakedAggroFrames;
    private GameObject[] bakedChaseFrames;
    private Renderer[] baseRenderers;
    private int bakedFrame;
    private float nextBakedFrameAt;
    private BakedState bakedState;

    private enum BakedState { Idle, Aggro, Chase }

    /// <summary>
    /// Also true for the timed fallback, even when it has no visuals.
    /// </summary>
    public bool HasAggroClip => (bakedAggroFrames != null && bakedAggroFrames.Length > 0) || aggro != null || fallbackAggro;

    public bool IsAggroComplete
    {
        get
        {
            // Before BeginAggro the reveal counts as complete, so callers waiting on it do not
            // block.
            if (!aggroStarted) return true;
            if (fallbackAggro) return Time.time >= fallbackAggroEndsAt;
            return animationComponent == null || aggro == null || !animationComponent.IsPlaying(aggro.name);
        }
    }

    public void Configure(Animation source)
    {
        animationComponent = source;
        if (animationComponent == null) { fallbackAggro = true; return; }
        animationComponent.enabled = true;

        idle = animationComponent["Mimic_Idle"];
        aggro = animationComponent["Mimic_Aggro"];
        chase = animationComponent["Mimic_Chase"];

        if (idle != null)
        {
            idle.wrapMode = WrapMode.Loop;
            animationComponent.Play(idle.name);
        }
        if (aggro != null) aggro.wrapMode = WrapMode.Once;
        if (chase != null) chase.wrapMode = WrapMode.Loop;
    }

    public void ConfigureBakedAnimations(GameObject[] idleFrames, GameObject[] aggroFrames, GameObject[] chaseFrames, Renderer[] originalRenderers)
    {
        bakedIdleFrames = idleFrames;
        bakedAggroFrames = aggroFrames;
        bakedChaseFrames = chaseFrames;
        baseRenderers = originalRenderers;
        if (baseRenderers != null)
            foreach (var renderer in baseRenderers)
                if (renderer != null) renderer.enabled = false;

        // Overwrites the flag from Configure: without baked aggro frames the timed fallback is
        // turned off even when no Animation was supplied.
        fallbackAggro = bakedAggroFrames != null && bakedAggroFrames.Length > 0;
        bakedState = BakedState.Idle;
        bakedFrame = 0;
        ShowBakedFrame(bakedIdleFrames, 0);
        nextBakedFrameAt = Time.time + 0.25f;
    }

    private void HideAllBakedFrames()
    {
        HideFrames(bakedIdleFrames);
        HideFrames(bakedAggroFrames);
        HideFrames(bakedChaseFrames);
    }

    private static void HideFrames(GameObject[] frames)
    {
        if (frames == null) return;
        foreach (var frame in frames)
            if (frame != null) frame.SetActive(false);
    }

    private void ShowBakedFrame(GameObject[] frames, int index)
    {
        // Hides frames from all three sets, so at most one frame is visible.
        HideAllBakedFrames();
        if (frames == null || frames.Length == 0) return;
        int clamped = Mathf.Clamp(index, 0, frames.Length - 1);
        if (frames[clamped] != null) frames[clamped].SetActive(true);
    }

    public void BeginAggro()
    {
        aggroStarted = true;
        chasing = false;
        if (fallbackAggro)
        {
            fallbackAggroEndsAt = Time.time + 3.5f;
            bakedState = BakedState.Aggro;
            bakedFrame = 0;
            ShowBakedFrame(bakedAggroFrames, bakedFrame);
            // Spreads 3.5 seconds across the aggro frames: 7 frames show for 0.5 s each, and an
            // empty set waits the whole 3.5 s.
            nextBakedFrameAt = Time.time + 3.5f / Mathf.Max(1, bakedAggroFrames != null ? bakedAggroFrames.Length : 0);
            return;
        }
        if (animationComponent == null || aggro == null) return;
        // Stops idle or chase so the reveal plays alone from its first frame.
        animationComponent.Stop();
        aggro.time = 0f;
        aggro.speed = 1f;
        animationComponent.Play(aggro.name);
    }

    private void Update()
    {
        // With no baked frames for the current state, this returns every frame without changing
        // anything.
        if (Time.timeScale <= 0f || Time.time < nextBakedFrameAt) return;
        var frames = bakedState == BakedState.Aggro ? bakedAggroFrames
                   : bakedState == BakedState.Chase ? bakedChaseFrames
                   : bakedIdleFrames;
        if (frames == null || frames.Length == 0) return;

        // Aggro holds on its last frame, while idle and chase wrap around: with 4 frames, index 3
        // goes back to 0.
        if (bakedState == BakedState.Aggro) bakedFrame = Mathf.Min(bakedFrame + 1, frames.Length - 1);
        else bakedFrame = (bakedFrame + 1) % frames.Length;
        ShowBakedFrame(frames, bakedFrame);
        // Chase frames step every 0.1 s and idle frames every 0.3 s.
        float interval = bakedState == BakedState.Aggro ? 3.5f / Mathf.Max(1, frames.Length)
                       : bakedState == BakedState.Chase ? 0.1f : 0.3f;
        nextBakedFrameAt = Time.time + interval;
    }

    public void SetChasing(bool value)
    {
        bool changed = chasing != value;
        chasing = value;
        // Baked state changes only when chase frames exist.
        if (bakedChaseFrames != null && bakedChaseFrames.Length > 0)
        {
            // Leaving chase returns to the aggro frames only while the reveal is still running.
            BakedState newState = !chasing ? (!aggroStarted || IsAggroComplete ? BakedState.Idle : BakedState.Aggro) : BakedState.Chase;
            // Repeated calls with the same value keep the current frame instead of restarting the
            // loop.
            if (changed || newState != bakedState)
            {
                bakedState = newState;
                bakedFrame = 0;
                ShowBakedFrame(bakedState == BakedState.Chase ? bakedChaseFrames : (bakedState == BakedState.Aggro ? bakedAggroFrames : bakedIdleFrames), bakedFrame);
                nextBakedFrameAt = Time.time + (bakedState == BakedState.Chase ? 0.1f : 0.3f);
            }
        }
        if (animationComponent == null) return;
        // The aggro clip is never interrupted by a chase or idle switch.
        if (aggroStarted && aggro != null && animationComponent.IsPlaying(aggro.name)) return;
        string target = chasing && chase != null ? chase.name : (idle != null ? idle.name : null);
        // Cross-fades over 0.12 s only when the target loop is not already playing.
        if (!string.IsNullOrEmpty(target) && !animationComponent.IsPlaying(target))
            animationComponent.CrossFade(target, 0.12f);
    }
}
