using System.Collections.Generic;
using UnityEngine;

// Walks the Laythe land creature procedurally, since its imported clips are not used:
// a slow meandering amble while roaming and a fast, low, tail-whipping run while chasing.
public class LaytheCreatureBoneAnimation : MonoBehaviour
{
    private List<CreatureBonePose> poses = new List<CreatureBonePose>();
    private bool chasing;
    private bool roaming;

    public void SetState(bool chasing, bool roaming)
    {
        this.chasing = chasing;
        this.roaming = roaming;
    }

    public void Configure(GameObject root)
    {
        poses = CreatureBonePose.Capture(root, bone => true);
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
            float wave = Mathf.Sin(time * rate + pose.phase);
            Quaternion offset;
            switch (pose.part)
            {
                case CreatureBonePose.BodyPart.Leg: offset = Quaternion.AngleAxis(limbSwing * wave, Vector3.right); break;
                // Arms swing against the legs at 0.8 of their amplitude.
                case CreatureBonePose.BodyPart.Arm: offset = Quaternion.AngleAxis(-0.8f * limbSwing * wave, Vector3.right); break;
                // Chasing drops the body 8° into a lunge; roaming rolls it ±3° side to side.
                case CreatureBonePose.BodyPart.Spine:
                    offset = chasing ? Quaternion.Euler(8f + 4f * Mathf.Sin(time * rate * 2f), 0f, 0f)
                                     : Quaternion.AngleAxis(3f * wave, Vector3.forward);
                    break;
                // Chasing keeps the head fixed on the target with a small jolt; roaming scans ±10°.
                case CreatureBonePose.BodyPart.Head:
                    offset = chasing ? Quaternion.AngleAxis(3f * Mathf.Sin(time * rate * 2f), Vector3.right)
                                     : Quaternion.AngleAxis(10f * Mathf.Sin(time * 0.5f + pose.phase), Vector3.up);
                    break;
                case CreatureBonePose.BodyPart.Tail: offset = Quaternion.AngleAxis((chasing ? 15f : 8f) * wave, Vector3.up); break;
                default: offset = Quaternion.AngleAxis(filler * wave, Vector3.right); break;
            }
            // Rebuilt from the rest pose every frame, so nothing accumulates.
            pose.Apply(offset);
        }
    }
}
