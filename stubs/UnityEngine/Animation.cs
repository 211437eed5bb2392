// Stand-in for UnityEngine's legacy Animation: named clip states whose time advances with the frame loop, plus an Animator marker.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public sealed class AnimationClip : Object
    {
        /// <summary>
        /// Here a clip's length can be set. In Unity, AnimationClip.length is read-only and comes
        /// from the clip's keyframes.
        /// </summary>
        public float length { get; set; }
        public WrapMode wrapMode { get; set; }
    }

    public sealed class AnimationState
    {
        public string name { get; internal set; }
        public AnimationClip clip { get; internal set; }
        public WrapMode wrapMode { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public float weight { get; set; } = 1f;
        public bool enabled { get; set; }
        public float length => clip != null ? clip.length : 0f;
        public float normalizedTime { get => length > 0f ? time / length : 0f; set => time = value * length; }
    }

    public class Animation : Behaviour, IEnumerable
    {
        static readonly List<Animation> all = new List<Animation>();
        List<AnimationState> states = new List<AnimationState>();
        public AnimationClip clip { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool playAutomatically { get; set; } = true;
        public Animation() { all.Add(this); }

        public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
        public int GetClipCount() => states.Count;
        public void AddClip(AnimationClip clip, string newName)
        {
            states.RemoveAll(s => s.name == newName);
            states.Add(new AnimationState { name = newName, clip = clip, wrapMode = clip.wrapMode });
            if (this.clip == null) this.clip = clip;
        }
        public bool isPlaying => states.Any(s => s.enabled);
        public bool IsPlaying(string name) { var s = this[name]; return s != null && s.enabled; }
        public bool Play() => clip != null && Play(states.FirstOrDefault(s => s.clip == clip)?.name);
        public bool Play(string animation)
        {
            var st = animation == null ? null : this[animation];
            if (st == null) { Debug.LogWarning("The animation state " + animation + " could not be played because it couldn't be found!"); return false; }
            foreach (var s in states) if (s != st) { s.enabled = false; s.time = 0f; }
            if (!st.enabled) st.time = 0f;
            st.enabled = true;
            return true;
        }
        // The fade is not modelled: the new state plays at once.
        public void CrossFade(string animation, float fadeLength = 0.3f) => Play(animation);
        public void Stop() { foreach (var s in states) { s.enabled = false; s.time = 0f; } }
        public void Stop(string name) { var s = this[name]; if (s != null) { s.enabled = false; s.time = 0f; } }
        public IEnumerator GetEnumerator() => states.ToArray().GetEnumerator();
        internal override void OnAwake() { if (playAutomatically && clip != null) Play(); }
        internal override void OnCloned()
        {
            states = states.Select(s => new AnimationState { name = s.name, clip = s.clip, wrapMode = s.wrapMode, time = s.time, speed = s.speed, weight = s.weight, enabled = s.enabled }).ToList();
            all.Add(this);
        }

        // Called once per frame with the scaled frame time; Once/Default states stop at their end, Loop/PingPong/ClampForever keep playing.
        internal static void Advance(float dt)
        {
            all.RemoveAll(a => a.destroyed);
            foreach (var a in all.ToArray())
            {
                if (!a.isActiveAndEnabled) continue;
                foreach (var s in a.states)
                {
                    if (!s.enabled) continue;
                    // Only the state's clock moves here: no curve is sampled onto any transform
                    // and weight is never used. Unity's Animation poses the bones from the playing
                    // clips every frame.
                    s.time += dt * s.speed;
                    var mode = s.wrapMode == WrapMode.Default ? a.wrapMode : s.wrapMode;
                    bool finished = s.speed >= 0f ? s.time >= s.length : s.time <= 0f;
                    if (finished && (mode == WrapMode.Default || mode == WrapMode.Once)) { s.enabled = false; s.time = 0f; }
                }
            }
        }
        internal static void Reset() => all.Clear();
    }

    public class Animator : Behaviour
    {
        public bool applyRootMotion { get; set; }
    }
}
