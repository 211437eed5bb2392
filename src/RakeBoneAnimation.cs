using System.Collections.Generic;
using UnityEngine;

// Limb motion for the Rake: long, jerky reaching strides and head twitches while it
// chases unseen, and exactly the rest pose otherwise ("frozen while watched").
// It touches only transforms below the root's direct children; RakeEntityAnimation
// owns the direct children, so the two components never write the same transform.
public class RakeBoneAnimation : MonoBehaviour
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

    // Same gait rate as the root bob in UpdateRakeEntity.
    private const float GaitRate = 11f;
    // Time is sampled in 1/10 s steps, in step with RakeEntityAnimation's body snaps.
    private const float StepsPerSecond = 10f;
    private readonly List<BonePose> poses = new List<BonePose>();
    private bool chasing;
    private Quaternion headTwitch = Quaternion.identity;
    private float nextTwitchAt;

    public void SetChasing(bool value) { chasing = value; }

    public void Configure(GameObject root)
    {
        poses.Clear();
        if (root == null) return;
        foreach (Transform bone in root.GetComponentsInChildren<Transform>(true))
        {
            if (bone == root.transform || bone.parent == root.transform) continue;
            string name = bone.name.ToLowerInvariant();
            var pose = new BonePose();
            pose.transform = bone;
            pose.basePosition = bone.localPosition;
            pose.baseRotation = bone.localRotation;
            pose.baseScale = bone.localScale;
            pose.part = Classify(name);
            // Right limbs move half a stride after the left; other bones get a random phase.
            bool limb = pose.part == Part.Leg || pose.part == Part.Arm;
            pose.phase = limb ? (IsRight(name) ? Mathf.PI : 0f) : Random.Range(0f, Mathf.PI * 2f);
            poses.Add(pose);
        }
    }

    private static Part Classify(string name)
    {
        if (name.Contains("head") || name.Contains("neck") || name.Contains("jaw")) return Part.Head;
        if (name.Contains("tail")) return Part.Tail;
        if (name.Contains("leg") || name.Contains("thigh") || name.Contains("calf") || name.Contains("shin") || name.Contains("foot")) return Part.Leg;
        // "armature" is the skeleton's root object, not an arm.
        if ((name.Contains("arm") && !name.Contains("armature")) || name.Contains("shoulder") || name.Contains("hand") || name.Contains("claw")) return Part.Arm;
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
            pose.transform.localPosition = pose.basePosition;
            pose.transform.localScale = pose.baseScale;
            if (!chasing) { pose.transform.localRotation = pose.baseRotation; continue; }
            float wave = Mathf.Sin(stepped * GaitRate + pose.phase);
            Quaternion offset;
            switch (pose.part)
            {
                // Long strides, and arms reaching forward against them.
                case Part.Leg: offset = Quaternion.AngleAxis(30f * wave, Vector3.right); break;
                case Part.Arm: offset = Quaternion.AngleAxis(-35f * wave, Vector3.right); break;
                case Part.Spine: offset = Quaternion.AngleAxis(5f * Mathf.Sin(stepped * GaitRate * 2f), Vector3.right); break;
                case Part.Head: offset = headTwitch; break;
                case Part.Tail: offset = Quaternion.AngleAxis(10f * wave, Vector3.up); break;
                default: offset = Quaternion.AngleAxis(3f * wave, Vector3.right); break;
            }
            pose.transform.localRotation = pose.baseRotation * offset;
        }
    }
}
