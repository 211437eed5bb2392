using System.Collections.Generic;
using UnityEngine;

// Limb motion for the Rake: long, jerky reaching strides and head twitches while it
// chases unseen, and exactly the rest pose otherwise ("frozen while watched").
// It touches only transforms below the root's direct children; RakeEntityAnimation
// owns the direct children, so the two components never write the same transform.
public class RakeBoneAnimation : MonoBehaviour
{
    // Same gait rate as the root bob in UpdateRakeEntity.
    private const float GaitRate = 11f;
    // Time is sampled in 1/10 s steps, in step with RakeEntityAnimation's body snaps.
    private const float StepsPerSecond = 10f;
    private List<CreatureBonePose> poses = new List<CreatureBonePose>();
    private bool chasing;
    private Quaternion headTwitch = Quaternion.identity;
    private float nextTwitchAt;

    public void SetChasing(bool value) { chasing = value; }

    public void Configure(GameObject root)
    {
        poses = CreatureBonePose.Capture(root, bone => bone.parent != root.transform);
    }

    private void Update()
    {
        if (Time.timeScale <= 0f) return;
        float stepped = Mathf.Floor(Time.time * StepsPerSecond) / StepsPerSecond;
        // The head snaps to a new random angle every 0.15-0.4 s and holds it in between.
        if (chasing && Time.time >= nextTwitchAt)
        {
            headTwitch = Quaternion.Euler(Random.Range(-10f, 10f), Random.Range(-15f, 15f), Random.Range(-8f, 8f));
            nextTwitchAt = Time.time + Random.Range(0.15f, 0.4f);
        }
        foreach (var pose in poses)
        {
            if (pose.transform == null) continue;
            // Rebuilt from the rest pose every frame; when not chasing this is exactly the rest pose.
            if (!chasing) { pose.Apply(Quaternion.identity); continue; }
            float wave = Mathf.Sin(stepped * GaitRate + pose.phase);
            Quaternion offset;
            switch (pose.part)
            {
                // Long strides, and arms reaching forward against them.
                case CreatureBonePose.BodyPart.Leg: offset = Quaternion.AngleAxis(30f * wave, Vector3.right); break;
                case CreatureBonePose.BodyPart.Arm: offset = Quaternion.AngleAxis(-35f * wave, Vector3.right); break;
                case CreatureBonePose.BodyPart.Spine: offset = Quaternion.AngleAxis(5f * Mathf.Sin(stepped * GaitRate * 2f), Vector3.right); break;
                case CreatureBonePose.BodyPart.Head: offset = headTwitch; break;
                case CreatureBonePose.BodyPart.Tail: offset = Quaternion.AngleAxis(10f * wave, Vector3.up); break;
                default: offset = Quaternion.AngleAxis(3f * wave, Vector3.right); break;
            }
            pose.Apply(offset);
        }
    }
}
