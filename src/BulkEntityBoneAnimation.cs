using System.Collections.Generic;
using UnityEngine;

// Gives the heavy Moho/Eve bulk entity a pounding run and a slow breathing idle
// on top of the stride bob, roll and pitch that UpdateBulkEntity puts on the root.
public class BulkEntityBoneAnimation : MonoBehaviour
{
    private enum Part { Leg, Arm, Spine, Head, Tail, Other }

    private sealed class BonePose
    {
        public Transform transform;
        public Vector3 basePosition;
        public Quaternion baseRotation;
        public Vector3 baseScale;
        public Part part;
        public float phase;
    }

    // Matches the 12 rad/s stride UpdateBulkEntity uses for the root bob.
    private const float StrideRate = 12f;
    private readonly List<BonePose> poses = new List<BonePose>();
    private bool chasing;

    public void SetChasing(bool value) { chasing = value; }

    public void Configure(GameObject root)
    {
        poses.Clear();
        if (root == null) return;
        foreach (Transform bone in root.GetComponentsInChildren<Transform>(true))
        {
            // The root is skipped: the tracker moves, rotates and scales it every frame.
            if (bone == root.transform) continue;
            string name = bone.name.ToLowerInvariant();
            var pose = new BonePose();
            pose.transform = bone;
            pose.basePosition = bone.localPosition;
            pose.baseRotation = bone.localRotation;
            pose.baseScale = bone.localScale;
            pose.part = Classify(name);
            // Limbs alternate left/right by half a stride; everything else gets a random phase so
            // the filler motion does not pulse in unison.
            pose.phase = pose.part == Part.Leg || pose.part == Part.Arm
                ? (IsRight(name) ? Mathf.PI : 0f)
                : Random.Range(0f, Mathf.PI * 2f);
            poses.Add(pose);
        }
    }

    private static Part Classify(string name)
    {
        if (name.Contains("head") || name.Contains("neck")) return Part.Head;
        if (name.Contains("tail")) return Part.Tail;
        if (name.Contains("leg") || name.Contains("thigh") || name.Contains("calf") || name.Contains("shin") || name.Contains("foot")) return Part.Leg;
        // "armature" is the usual name of the skeleton's root object, not an arm.
        if ((name.Contains("arm") && !name.Contains("armature")) || name.Contains("shoulder") || name.Contains("hand")) return Part.Arm;
        if (name.Contains("spine") || name.Contains("chest") || name.Contains("torso")) return Part.Spine;
        return Part.Other;
    }

    private static bool IsRight(string name)
    {
        return name.Contains("right") || name.EndsWith("_r") || name.EndsWith(".r") || name.StartsWith("r_");
    }

    private void Update()
    {
        if (Time.timeScale <= 0f) return;
        float time = Time.time;
        foreach (var pose in poses)
        {
            if (pose.transform == null) continue;
            // Rebuilt from the rest pose every frame, so nothing accumulates.
            pose.transform.localPosition = pose.basePosition;
            pose.transform.localScale = pose.baseScale;
            Quaternion offset;
            if (chasing)
            {
                float stride = Mathf.Sin(time * StrideRate + pose.phase);
                switch (pose.part)
                {
                    // Legs swing ±30°, arms ±20° against them, like a heavy sprinter.
                    case Part.Leg: offset = Quaternion.AngleAxis(30f * stride, Vector3.right); break;
                    case Part.Arm: offset = Quaternion.AngleAxis(-20f * stride, Vector3.right); break;
                    // The torso leans 6° into the run and twists ±4° with each stride.
                    case Part.Spine: offset = Quaternion.Euler(6f, 4f * Mathf.Sin(time * StrideRate), 0f); break;
                    // The head nods at twice the stride rate, once per footfall.
                    case Part.Head: offset = Quaternion.AngleAxis(5f * Mathf.Sin(time * StrideRate * 2f), Vector3.right); break;
                    case Part.Tail: offset = Quaternion.AngleAxis(12f * stride, Vector3.up); break;
                    default: offset = Quaternion.AngleAxis(3f * stride, Vector3.right); break;
                }
            }
            else
            {
                // Idle: legs stay planted so the feet alignment stays stable; the body breathes.
                float breath = Mathf.Sin(time * 1.2f + pose.phase);
                switch (pose.part)
                {
                    case Part.Leg: offset = Quaternion.identity; break;
                    case Part.Spine: offset = Quaternion.AngleAxis(1.5f * breath, Vector3.right); break;
                    // A slow look around at 0.4 rad/s.
                    case Part.Head: offset = Quaternion.AngleAxis(6f * Mathf.Sin(time * 0.4f + pose.phase), Vector3.up); break;
                    default: offset = Quaternion.AngleAxis(1f * breath, Vector3.right); break;
                }
            }
            pose.transform.localRotation = pose.baseRotation * offset;
        }
    }
}
