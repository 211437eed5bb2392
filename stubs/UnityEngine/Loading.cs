// Stand-in for UnityEngine's WWW and UnityEngine.Networking web requests, reading local file:// URLs at once and logging each file read.
using System;
using System.IO;

namespace UnityEngine
{
    internal static class LocalFile
    {
        // Reads a file:// URL (any number of slashes, %-escapes allowed); logs "Loaded file: …" or "Missing file: …".
        internal static byte[] Read(string url, out string error)
        {
            error = null;
            // Anything but a file: URL fails at once with this error and no request is made,
            // unlike Unity, which also fetches http and https URLs.
            if (url == null || !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) { error = "Cannot resolve destination host"; return null; }
            string rest = Uri.UnescapeDataString(url.Substring(5)).TrimStart('/', '\\');
            string path = rest.Length > 1 && rest[1] == ':' ? rest : "/" + rest;
            string full;
            try { full = Path.GetFullPath(path); } catch (Exception) { full = path; }
            if (!File.Exists(full)) { Engine.Log.Add("Missing file: " + full); error = "Cannot open file: " + full; return null; }
            Engine.Log.Add("Loaded file: " + full);
            return File.ReadAllBytes(full);
        }
    }

    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly byte[] data;
        AudioClip clip;
        public string url { get; }
        public string error { get; }
        public bool isDone => true;
        public float progress => 1f;
        public byte[] bytes => data ?? new byte[0];
        public string text => System.Text.Encoding.UTF8.GetString(bytes);
        public override bool keepWaiting => !isDone;
        /// <summary>
        /// The whole file is read in the constructor, so isDone is true at once, unlike Unity,
        /// where the download runs in the background.
        /// </summary>
        public WWW(string url) { this.url = url; data = LocalFile.Read(url, out var e); error = e; }
        // A new texture on each read, or null when the data is not a PNG.
        public Texture2D texture => Texture2D.FromPng(data);
        public AudioClip GetAudioClip(bool threeD) => GetAudioClip(threeD, false);
        public AudioClip GetAudioClip(bool threeD, bool stream) => GetAudioClip(threeD, stream, AudioType.UNKNOWN);
        public AudioClip GetAudioClip(bool threeD, bool stream, AudioType audioType) => Object.IsNull(clip) ? clip = AudioClip.FromBytes(data) : clip;
        public void Dispose() { }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        byte[] data;
        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone { get; private set; }
        public bool isNetworkError { get; private set; }
        /// <summary>
        /// Always false here, since no HTTP status is ever produced; in Unity it is true for 4xx
        /// and 5xx responses.
        /// </summary>
        public bool isHttpError => false;
        public string error { get; private set; }
        public long responseCode => isDone && !isNetworkError ? 200 : 0;
        public UnityWebRequest(string url) { this.url = url; }
        /// <summary>
        /// Reads the file before returning, so the returned operation is already done; in Unity the
        /// request completes over later frames.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            data = LocalFile.Read(url, out var e);
            error = e; isNetworkError = e != null; isDone = true;
            if (downloadHandler != null) downloadHandler.data = data;
            return new UnityWebRequestAsyncOperation(this);
        }
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; isDone = true; }
    }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
        public bool isDone => data != null;
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        AudioClip clip;
        /// <summary>
        /// The url and audioType are ignored; the clip is built only from the bytes passed in by
        /// SendWebRequest.
        /// </summary>
        public DownloadHandlerAudioClip(string url, AudioType audioType) { }
        public AudioClip audioClip => Object.IsNull(clip) ? clip = AudioClip.FromBytes(data) : clip;
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D tex;
        public DownloadHandlerTexture() { }
        public DownloadHandlerTexture(bool readable) { }
        public Texture2D texture => Object.IsNull(tex) ? tex = Texture2D.FromPng(data) : tex;
        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerTexture(!nonReadable) };
    }
}
