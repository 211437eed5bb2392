using System;
using System.Collections.Generic;
using UnityEngine;

// A transform's rest pose and the body part its name suggests, shared by the procedural creature
// animations (bulk, Laythe and Rake). Poses are rebuilt from this rest pose every frame.
public sealed class CreatureBonePose
{
    public enum BodyPart { Leg, Arm, Spine, Head, Tail, Other }

    public Transform transform;
    public Vector3 basePosition;
    public Quaternion baseRotation;
    public Vector3 baseScale;
    public BodyPart part;
    public float phase;

    /// <summary>
    /// Captures every transform under root that include accepts. The root is always left out: the
    /// tracker places, turns and scales it every frame.
    /// </summary>
    public static List<CreatureBonePose> Capture(GameObject root, Func<Transform, bool> include)
    {
        var poses = new List<CreatureBonePose>();
        if (root == null) return poses;
        foreach (Transform bone in root.GetComponentsInChildren<Transform>(true))
        {
            if (bone == root.transform || !include(bone)) continue;
            string name = bone.name.ToLowerInvariant();
            var pose = new CreatureBonePose();
            pose.transform = bone;
            pose.basePosition = bone.localPosition;
            pose.baseRotation = bone.localRotation;
            pose.baseScale = bone.localScale;
            pose.part = Classify(name);
            // Right limbs run half a cycle behind the left ones; every other bone gets a random
            // phase so the filler motion does not pulse in unison.
            bool limb = pose.part == BodyPart.Leg || pose.part == BodyPart.Arm;
            pose.phase = limb ? (IsRight(name) ? Mathf.PI : 0f) : UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            poses.Add(pose);
        }
        return poses;
    }

    private static BodyPart Classify(string name)
    {
        if (name.Contains("head") || name.Contains("neck") || name.Contains("jaw")) return BodyPart.Head;
        if (name.Contains("tail")) return BodyPart.Tail;
        if (name.Contains("leg") || name.Contains("thigh") || name.Contains("calf") || name.Contains("shin") || name.Contains("foot")) return BodyPart.Leg;
        // "armature" is the usual name of the skeleton's root object, not an arm.
        if ((name.Contains("arm") && !name.Contains("armature")) || name.Contains("shoulder") || name.Contains("hand") || name.Contains("claw")) return BodyPart.Arm;
        if (name.Contains("spine") || name.Contains("chest") || name.Contains("torso")) return BodyPart.Spine;
        return BodyPart.Other;
    }

    private static bool IsRight(string name)
    {
        return name.Contains("right") || name.EndsWith("_r") || name.EndsWith(".r") || name.StartsWith("r_");
    }

    /// <summary>Puts the transform back at its rest position and scale, turned by offset from its rest rotation.</summary>
    public void Apply(Quaternion offset)
    {
        transform.localPosition = basePosition;
        transform.localScale = baseScale;
        transform.localRotation = baseRotation * offset;
    }
}
