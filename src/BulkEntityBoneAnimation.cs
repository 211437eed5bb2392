using System.Collections.Generic;
using UnityEngine;

// Gives the heavy Moho/Eve bulk entity a pounding run and a slow breathing idle
// on top of the stride bob, roll and pitch that UpdateBulkEntity puts on the root.
public class BulkEntityBoneAnimation : MonoBehaviour
{
    // Matches the 12 rad/s stride UpdateBulkEntity uses for the root bob.
    private const float StrideRate = 12f;
    private List<CreatureBonePose> poses = new List<CreatureBonePose>();
    private bool chasing;

    public void SetChasing(bool value) { chasing = value; }

    public void Configure(GameObject root)
    {
        poses = CreatureBonePose.Capture(root, bone => true);
    }

    private void Update()
    {
        if (Time.timeScale <= 0f) return;
        float time = Time.time;
        foreach (var pose in poses)
        {
            if (pose.transform == null) continue;
            Quaternion offset;
            if (chasing)
            {
                float stride = Mathf.Sin(time * StrideRate + pose.phase);
                switch (pose.part)
                {
                    // Legs swing ±30°, arms ±20° against them, like a heavy sprinter.
                    case CreatureBonePose.BodyPart.Leg: offset = Quaternion.AngleAxis(30f * stride, Vector3.right); break;
                    case CreatureBonePose.BodyPart.Arm: offset = Quaternion.AngleAxis(-20f * stride, Vector3.right); break;
                    // The torso leans 6° into the run and twists ±4° with each stride.
                    case CreatureBonePose.BodyPart.Spine: offset = Quaternion.Euler(6f, 4f * Mathf.Sin(time * StrideRate), 0f); break;
                    // The head nods at twice the stride rate, once per footfall.
                    case CreatureBonePose.BodyPart.Head: offset = Quaternion.AngleAxis(5f * Mathf.Sin(time * StrideRate * 2f), Vector3.right); break;
                    case CreatureBonePose.BodyPart.Tail: offset = Quaternion.AngleAxis(12f * stride, Vector3.up); break;
                    default: offset = Quaternion.AngleAxis(3f * stride, Vector3.right); break;
                }
            }
            else
            {
                // Idle: legs stay planted so the feet alignment stays stable; the body breathes.
                float breath = Mathf.Sin(time * 1.2f + pose.phase);
                switch (pose.part)
                {
                    case CreatureBonePose.BodyPart.Leg: offset = Quaternion.identity; break;
                    case CreatureBonePose.BodyPart.Spine: offset = Quaternion.AngleAxis(1.5f * breath, Vector3.right); break;
                    // A slow look around at 0.4 rad/s.
                    case CreatureBonePose.BodyPart.Head: offset = Quaternion.AngleAxis(6f * Mathf.Sin(time * 0.4f + pose.phase), Vector3.up); break;
                    default: offset = Quaternion.AngleAxis(1f * breath, Vector3.right); break;
                }
            }
            // Rebuilt from the rest pose every frame, so nothing accumulates.
            pose.Apply(offset);
        }
    }
}
