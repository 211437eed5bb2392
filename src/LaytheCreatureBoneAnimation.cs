using System.Collections.Generic;
using UnityEngine;

// Walks the Laythe land creature procedurally, since its imported clips are not used:
// a slow meandering amble while roaming and a fast, low, tail-whipping run while chasing.
public class LaytheCreatureBoneAnimation : MonoBehaviour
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

    private readonly List<BonePose> poses = new List<BonePose>();
    private bool chasing;
    private bool roaming;

    public void SetState(bool chasing, bool roaming)
    {
        this.chasing = chasing;
        this.roaming = roaming;
    }

    public void Configure(GameObject root)
    {
        poses.Clear();
        if (root == null) return;
        foreach (Transform bone in root.GetComponentsInChildren<Transform>(true))
        {
            // The tracker places and turns the root itself every frame, so it is left alone.
            if (bone == root.transform) continue;
            string name = bone.name.ToLowerInvariant();
            var pose = new BonePose();
            pose.transform = bone;
            pose.basePosition = bone.localPosition;
            pose.baseRotation = bone.localRotation;
            pose.baseScale = bone.localScale;
            pose.part = Classify(name);
            // Right limbs run half a cycle behind the left ones; other bones get a random phase.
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
        // Gait rates match the tracker's phase rates: 9 rad/s chasing, 2.2 rad/s roaming.
        // With neither state set it only breathes.
        float rate = chasing ? 9f : (roaming ? 2.2f : 1.5f);
        float limbSwing = chasing ? 28f : (roaming ? 12f : 0f);
        float filler = chasing ? 4f : (roaming ? 2f : 1f);
        foreach (var pose in poses)
        {
            if (pose.transform == null) continue;
            // Rebuilt from the rest pose every frame, so nothing accumulates.
            pose.transform.localPosition = pose.basePosition;
            pose.transform.localScale = pose.baseScale;
            float wave = Mathf.Sin(time * rate + pose.phase);
            Quaternion offset;
            switch (pose.part)
            {
                case Part.Leg: offset = Quaternion.AngleAxis(limbSwing * wave, Vector3.right); break;
                // Arms swing against the legs at 0.8 of their amplitude.
                case Part.Arm: offset = Quaternion.AngleAxis(-0.8f * limbSwing * wave, Vector3.right); break;
                // Chasing drops the body 8° into a lunge; roaming rolls it ±3° side to side.
                case Part.Spine:
                    offset = chasing ? Quaternion.Euler(8f + 4f * Mathf.Sin(time * rate * 2f), 0f, 0f)
                                     : Quaternion.AngleAxis(3f * wave, Vector3.forward);
                    break;
                // Chasing keeps the head fixed on the target with a small jolt; roaming scans ±10°.
                case Part.Head:
                    offset = chasing ? Quaternion.AngleAxis(3f * Mathf.Sin(time * rate * 2f), Vector3.right)
                                     : Quaternion.AngleAxis(10f * Mathf.Sin(time * 0.5f + pose.phase), Vector3.up);
                    break;
                case Part.Tail: offset = Quaternion.AngleAxis((chasing ? 15f : 8f) * wave, Vector3.up); break;
                default: offset = Quaternion.AngleAxis(filler * wave, Vector3.right); break;
            }
            pose.transform.localRotation = pose.baseRotation * offset;
        }
    }
}
