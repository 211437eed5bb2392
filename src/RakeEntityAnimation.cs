using System.Collections.Generic;
using UnityEngine;

// Whole-body motion for the Rake: a hunched, jerky stalking sway while it chases
// unseen, and dead stillness otherwise ("frozen while watched").
// It touches only the root's direct children; RakeBoneAnimation owns every deeper
// transform, so the two components never write the same transform.
public class RakeEntityAnimation : MonoBehaviour
{
    // Same gait rate as the root bob in UpdateRakeEntity.
    private const float GaitRate = 11f;
    // Time is sampled in 1/10 s steps, so the body snaps between poses like stop-motion.
    private const float StepsPerSecond = 10f;
    private List<CreatureBonePose> poses = new List<CreatureBonePose>();
    private bool chasing;
    private float phase;

    public void SetChasing(bool value) { chasing = value; }

    public void Configure(GameObject root)
    {
        // One shared phase: the direct children are the body and must move as one piece.
        phase = Random.Range(0f, Mathf.PI * 2f);
        poses = CreatureBonePose.Capture(root, child => child.parent == root.transform);
    }

    private void Update()
    {
        if (Time.timeScale <= 0f) return;
        float stepped = Mathf.Floor(Time.time * StepsPerSecond) / StepsPerSecond;
        // Hunched 12° forward, swaying ±7° side to side once per two steps and bobbing ±3° in pitch.
        Quaternion sway = Quaternion.Euler(
            12f + 3f * Mathf.Sin(stepped * GaitRate * 2f + phase),
            0f,
            7f * Mathf.Sin(stepped * GaitRate + phase));
        foreach (var pose in poses)
        {
            if (pose.transform == null) continue;
            // Rebuilt from the rest pose every frame; when not chasing this is exactly the rest pose.
            pose.Apply(chasing ? sway : Quaternion.identity);
        }
    }
}
