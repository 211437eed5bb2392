/*
 * Animates a humanoid rig procedurally from its bone list, with no clips. Configure snapshots each
 * bone's rest pose, gives it a random axis, phase and rate, and picks a fixed outward offset from
 * its name. Each frame, Update rebuilds the local position and rotation from that snapshot.
 * SetChasing overrides SetRoaming, and together they set speed, swing size and positional jitter.
 */
using System.Collections.Generic;
using UnityEngine;

// Gives the humanoid Ground Entity segmented mechanical motion without relying
// on any animation clips.
public class GroundEntityGlitchAnimation : MonoBehaviour
{
    private readonly List<BonePose> poses = new List<BonePose>();
    private bool chasing;
    private bool roaming;

    private sealed class BonePose
    {
        public Transform transform;
        public Quaternion baseRotation;
        public Vector3 baseScale;
        public Vector3 basePosition;
        public Vector3 positionOffset;
        public Vector3 rotationAxis;
        public float phase;
        public float rate;
    }

    public void SetChasing(bool value) { chasing = value; }
    public void SetRoaming(bool value) { roaming = value; }

    /// <summary>
    /// Each call appends; a bone passed twice gets two entries, and the later one sets its final
    /// pose each frame.
    /// </summary>
    public void Configure(List<Transform> bones)
    {
        foreach (var bone in bones)
        {
            var pose = new BonePose();
            pose.transform = bone;
            pose.baseRotation = bone.localRotation;
            pose.baseScale = bone.localScale;
            pose.basePosition = bone.localPosition;
            pose.rotationAxis = Random.onUnitSphere;
            pose.phase = Random.Range(0f, Mathf.PI * 2f);
            pose.rate = Random.Range(2.0f, 5.0f);
            string boneName = bone.name.ToLowerInvariant();
            // Direction away from the parent, used to push limbs outward; a bone sitting at its
            // parent's origin uses +X. Example: a shoulder at (0, 0.4, 0) gets an offset of (0,
            // 0.65, 0).
            Vector3 position = pose.basePosition.sqrMagnitude > 0.0001f ? pose.basePosition.normalized : Vector3.right;
            // The first matching substring wins, and bones matching none keep a zero offset.
            if (boneName.Contains("head"))
                pose.positionOffset = new Vector3(0f, 1.35f, 0f);
            else if (boneName.Contains("shoulder") || boneName.Contains("clavicle"))
                pose.positionOffset = position * 0.65f;
            else if (boneName.Contains("upperarm") || boneName.Contains("upper_arm") || boneName.Contains("forearm") ||
                     boneName.Contains("lowerarm") || boneName.Contains("lower_arm") || boneName.Contains("bottom_arm"))
                pose.positionOffset = position * 0.65f;
            else if (boneName.Contains("thigh") || boneName.Contains("upperleg") || boneName.Contains("upper_leg") || boneName.Contains("calf") || boneName.Contains("lowerleg") || boneName.Contains("lower_leg"))
                pose.positionOffset = position * 0.65f;
            else if (boneName.Contains("hand") || boneName.Contains("foot") || boneName.Contains("toe"))
                pose.positionOffset = position * 0.45f;
            else if (boneName.Contains("spine") || boneName.Contains("neck"))
                pose.positionOffset = new Vector3(0f, 0.18f, 0f);
            bone.localScale = pose.baseScale;
            poses.Add(pose);
        }
    }

    private void Update()
    {
        if (Time.timeScale <= 0f) return;
        float time = Time.time;
        foreach (var pose in poses)
        {
            if (pose.transform == null) continue;
            // Chasing gives 4.5x speed, 5x swing and 0.12-unit jitter; roaming gives 1.35x, 1.8x
            // and 0.015.
            float glitch = chasing ? 4.5f : (roaming ? 1.35f : 1f);
            float magnitude = chasing ? 5f : (roaming ? 1.8f : 1f);
            Vector3 positionGlitch = chasing ? Random.insideUnitSphere * 0.12f : (roaming ? Random.insideUnitSphere * 0.015f : Vector3.zero);
            // The position is rebuilt from the rest pose every frame, so the random jitter never
            // accumulates.
            pose.transform.localPosition = pose.basePosition + pose.positionOffset + positionGlitch;
            // Two sines of 14 and 8 degrees, the second at 0.37 of the rate, peak near 22 degrees,
            // or about 110 when chasing.
            float angle = (Mathf.Sin(time * pose.rate * glitch + pose.phase) * 14f +
                           Mathf.Sin(time * (pose.rate * 0.37f) * glitch + pose.phase * 2f) * 8f) * magnitude;
            pose.transform.localRotation = pose.baseRotation *
                Quaternion.AngleAxis(angle, pose.rotationAxis);
        }
    }
}
