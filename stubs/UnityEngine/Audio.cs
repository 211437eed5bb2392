// Stand-in for UnityEngine's audio: AudioClip (length read from WAV/MP3 headers) and AudioSource (play position advanced by the frame loop).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public int channels { get; private set; }
        public AudioDataLoadState loadState { get; private set; }
        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, length = frequency > 0 ? (float)lengthSamples / frequency : 0f, loadState = AudioDataLoadState.Loaded };

        // Null for missing data; an empty file gives a Failed clip; otherwise Loaded with the length from the file's own header (0 if unknown).
        internal static AudioClip FromBytes(byte[] data)
        {
            if (data == null) return null;
            var clip = new AudioClip { loadState = data.Length == 0 ? AudioDataLoadState.Failed : AudioDataLoadState.Loaded };
            if (data.Length > 0 && !clip.ReadWav(data)) clip.ReadMpeg(data);
            return clip;
        }

        bool ReadWav(byte[] d)
        {
            if (d.Length < 12 || Tag(d, 0) != "RIFF" || Tag(d, 8) != "WAVE") return false;
            int byteRate = 0, block = 0;
            for (int p = 12; p + 8 <= d.Length;)
            {
                string id = Tag(d, p);
                long size = BitConverter.ToUInt32(d, p + 4);
                if (id == "fmt " && p + 24 <= d.Length)
                {
                    channels = BitConverter.ToUInt16(d, p + 10);
                    frequency = BitConverter.ToInt32(d, p + 12);
                    byteRate = BitConverter.ToInt32(d, p + 16);
                    block = BitConverter.ToUInt16(d, p + 20);
                }
                else if (id == "data")
                {
                    size = Math.Min(size, d.Length - (p + 8));
                    if (byteRate > 0) length = (float)((double)size / byteRate);
                    if (block > 0) samples = (int)(size / block);
                    return true;
                }
                p += 8 + (int)size + (int)(size & 1);
            }
            return true;
        }
        static string Tag(byte[] d, int p) => p + 4 <= d.Length ? System.Text.Encoding.ASCII.GetString(d, p, 4) : "";

        static readonly int[] rateV1 = { 44100, 48000, 32000 };
        static readonly int[,] kbps = {
            { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },   // MPEG1 layer I
            { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },      // MPEG1 layer II
            { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },       // MPEG1 layer III
            { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },      // MPEG2/2.5 layer I
            { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 } };         // MPEG2/2.5 layers II, III

        // Counts MPEG audio frames by their headers (after any ID3v2 tag) and sums their samples.
        void ReadMpeg(byte[] d)
        {
            int p = 0;
            if (d.Length >= 10 && d[0] == 'I' && d[1] == 'D' && d[2] == '3')
                p = 10 + (d[6] << 21 | d[7] << 14 | d[8] << 7 | d[9]) + ((d[5] & 0x10) != 0 ? 10 : 0);
            long total = 0; int rate = 0;
            while (p + 4 <= d.Length)
            {
                int len = FrameLength(d, p, out int sr, out int spf, out int ch);
                if (len <= 0 || p + len > d.Length) { p++; continue; }
                if (rate == 0) { rate = sr; channels = ch; }
                total += spf; p += len;
            }
            if (rate == 0) return;
            frequency = rate; samples = (int)total; length = (float)((double)total / rate);
        }
        static int FrameLength(byte[] d, int p, out int rate, out int spf, out int ch)
        {
            rate = spf = ch = 0;
            if (d[p] != 0xFF || (d[p + 1] & 0xE0) != 0xE0) return 0;
            int ver = (d[p + 1] >> 3) & 3, layer = (d[p + 1] >> 1) & 3, bi = d[p + 2] >> 4, si = (d[p + 2] >> 2) & 3, pad = (d[p + 2] >> 1) & 1;
            if (ver == 1 || layer == 0 || bi == 0 || bi == 15 || si == 3) return 0;
            bool v1 = ver == 3;
            rate = rateV1[si] / (v1 ? 1 : ver == 2 ? 2 : 4);
            int row = v1 ? 3 - layer : layer == 3 ? 3 : 4;
            int bitrate = kbps[row, bi] * 1000;
            ch = (d[p + 3] >> 6) == 3 ? 1 : 2;
            if (layer == 3) { spf = 384; return (12 * bitrate / rate + pad) * 4; }
            spf = layer == 1 && !v1 ? 576 : 1152;
            return (spf / 8) * bitrate / rate + pad;
        }
    }

    public class AudioSource : Behaviour
    {
        static readonly List<AudioSource> playing = new List<AudioSource>();
        float vol = 1f;
        bool isPlayingNow, paused;
        public AudioClip clip;
        public float volume { get => vol; set => vol = Mathf.Clamp01(value); }
        public float pitch = 1f;
        public bool loop, mute;
        public bool playOnAwake = true;
        /// <summary>
        /// The spatial blend, rolloff and distance fields only hold values here and never change
        /// what plays, unlike Unity, where a source with a spatialBlend above 0 grows quieter with
        /// its distance from the listener.
        /// </summary>
        public float spatialBlend;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public float minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public float time { get; set; }
        public bool isPlaying => isPlayingNow && !paused;

        public void Play()
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (clip == null) return;
            time = 0f; isPlayingNow = true; paused = false;
            if (!playing.Contains(this)) playing.Add(this);
        }
        public void Pause() { if (isPlayingNow) paused = true; }
        public void UnPause() { if (isPlayingNow) paused = false; }
        public void Stop() { isPlayingNow = paused = false; time = 0f; playing.Remove(this); }

        internal override void OnAwake() { if (playOnAwake && clip != null) Play(); }
        internal override void OnDestroying() => Stop();
        internal override void OnCloned() { isPlayingNow = paused = false; time = 0f; }

        // Called once per frame with the unscaled frame time.
        internal static void Advance(float seconds)
        {
            foreach (var s in playing.ToArray())
            {
                if (IsNull(s) || !s.isActiveAndEnabled || s.clip == null) { s.Stop(); continue; }
                if (s.paused) continue;
                float len = s.clip.length;
                // The play position advances by the frame time alone and pitch is never read,
                // unlike Unity, where a source plays at pitch times real speed, so a pitch of 2
                // finishes a clip in half its length.
                s.time += seconds;
                if (s.time < len) continue;
                if (!s.loop) s.Stop();
                else s.time = len > 0f ? s.time % len : 0f;
            }
        }
        internal static void Reset() => playing.Clear();
    }
}
