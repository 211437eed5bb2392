using System.Collections.Generic;
using UnityEngine;

// Whole-body motion for the Rake: a hunched, jerky stalking sway while it chases
// unseen, and dead stillness otherwise ("frozen while watched").
// It touches only the root's direct children; RakeBoneAnimation owns every deeper
// transform, so the two components never write the same transform.
public class RakeEntityAnimation : MonoBehaviour
{
    private sealed class BodyPose
    {
        public Transform transform;
        public Vector3 basePosition;
        public Quaternion baseRotation;
        public Vector3 baseScale;
    }

    // Same gait rate as the root bob in UpdateRakeEntity.
    private const float GaitRate = 11f;
    // Time is sampled in 1/10 s steps, so the body snaps between poses like stop-motion.
    private const float StepsPerSecond = 10f;
    private readonly List<BodyPose> poses = new List<BodyPose>();
    private bool chasing;
    private float phase;

    public void SetChasing(bool value) { chasing = value; }

    public void Configure(GameObject root)
    {
        poses.Clear();
        if (root == null) return;
        // One shared phase: the direct children are the body and must move as one piece.
        phase = Random.Range(0f, Mathf.PI * 2f);
        foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
        {
            // The root itself is placed by the tracker; deeper transforms belong to RakeBoneAnimation.
            if (child == root.transform || child.parent != root.transform) continue;
            var pose = new BodyPose();
            pose.transform = child;
            pose.basePosition = child.localPosition;
            pose.baseRotation = child.localRotation;
            pose.baseScale = child.localScale;
            poses.Add(pose);
        }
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
            pose.transform.localPosition = pose.basePosition;
            pose.transform.localScale = pose.baseScale;
            pose.transform.localRotation = chasing ? pose.baseRotation * sway : pose.baseRotation;
        }
    }
}
