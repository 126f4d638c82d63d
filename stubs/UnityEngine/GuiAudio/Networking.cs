// Stand-in for UnityEngine.Networking's web requests (engine not available here): only file:// URIs, read from
// disk when the request is sent (done at once); audio handlers decode MPEG with NLayer (other types give no clip).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    /// <summary>
    /// SendWebRequest reads the file and runs the download handler before it returns, so isDone is
    /// already true and the returned operation has already finished. A request in Unity completes
    /// later, over frames.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        internal UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // A second send here returns a new finished operation with the first result, whereas
            // Unity throws an InvalidOperationException for a request that was already sent.
            if (!isDone)
            {
                string path = LocalPath(url);
                if (path == null || !File.Exists(path))
                {
                    result = Result.ConnectionError;
                    error = "Cannot connect to destination host";
                }
                else
                {
                    try
                    {
                        downloadHandler?.Receive(File.ReadAllBytes(path), path);
                        result = Result.Success;
                    }
                    catch (IOException e)
                    {
                        result = Result.ConnectionError;
                        error = "Cannot connect to destination host: " + e.Message;
                    }
                }
                isDone = true;
            }
            return new UnityWebRequestAsyncOperation(this);
        }

        // "file:///" + an absolute path gives one slash too many on Unix; a relative path is tried as given.
        static string LocalPath(string url)
        {
            if (url == null || !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return null;
            string p = Uri.UnescapeDataString(url.Substring(5));
            while (p.StartsWith("//")) p = p.Substring(1);
            if (p.Length > 2 && p[0] == '/' && p[2] == ':') p = p.Substring(1);
            if (!File.Exists(p) && p.StartsWith("/") && File.Exists(p.Substring(1))) p = p.Substring(1);
            return p;
        }

        public void Dispose() { downloadHandler?.Dispose(); }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; Finish(); }

        public UnityWebRequest webRequest { get; private set; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
        }
    }

    public abstract class DownloadHandler : IDisposable
    {
        internal abstract void Receive(byte[] bytes, string path);

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType _type;

        public DownloadHandlerAudioClip(string url, AudioType audioType) { _type = audioType; }

        /// <summary>
        /// Here streamAudio is only stored and the clip is always decoded in full, whereas Unity
        /// can stream the clip when this is set.
        /// </summary>
        public bool streamAudio { get; set; }
        public AudioClip audioClip { get; private set; }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            var h = www.downloadHandler as DownloadHandlerAudioClip;
            if (h == null) throw new InvalidOperationException("The request's download handler is not a DownloadHandlerAudioClip");
            return h.audioClip;
        }

        internal override void Receive(byte[] bytes, string path)
        {
            try
            {
                string name = Path.GetFileNameWithoutExtension(path);
                if (_type == AudioType.MPEG) audioClip = DecodeMpeg(bytes, name);
            }
            catch (Exception e)
            {
                Debug.LogError("Error: Cannot create FMOD::Sound instance for clip \"" + path + "\" (" + e.Message + ")");
                audioClip = null;
            }
        }

        static AudioClip DecodeMpeg(byte[] bytes, string name)
        {
            using (var mpeg = new NLayer.MpegFile(new MemoryStream(bytes)))
            {
                var all = new List<float>();
                var buf = new float[8192];
                int n;
                while ((n = mpeg.ReadSamples(buf, 0, buf.Length)) > 0)
                    for (int i = 0; i < n; i++) all.Add(buf[i]);
                return Build(all.ToArray(), mpeg.Channels, mpeg.SampleRate, name);
            }
        }

        static AudioClip Build(float[] data, int channels, int rate, string name)
        {
            if (channels <= 0 || rate <= 0 || data.Length < channels) return null;
            var clip = AudioClip.Create(name, data.Length / channels, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
