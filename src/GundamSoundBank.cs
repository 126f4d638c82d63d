using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace HorizonCar
{
    //Loads the sound effects from disk once, normalizes them, and makes looping clips seamless.
    //A missing file is skipped so the call sites can fall back to synthesized sounds.
    public static class GundamSoundBank
    {
        private static bool _started;
        public static event Action<string, AudioClip> ClipLoaded;
        /// <summary>
        /// Each row holds a key, a file name and an optional "loop" that turns on the crossfade.
        /// </summary>
        private static readonly string[][] Table = new string[][]
        {
            new[]{ "servo", "gnd_servo.mp3", "loop" },
            new[]{ "jet", "gnd_jet.mp3", "loop" },
            new[]{ "step", "gnd_step.mp3" },
            new[]{ "land", "gnd_land.mp3" },
            new[]{ "ignite", "gnd_ignite.mp3" },
            new[]{ "hiss", "gnd_hiss.mp3" },
            new[]{ "shot", "gnd_shot.mp3" },
        };
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>(StringComparer.Ordinal);

        public static AudioClip Get(string key)
        {
            // Null until the clip has loaded, and always null for missing or unusable files.
            return Clips.TryGetValue(key, out var c) ? c : null;
        }

        public static void BeginLoad(string dir, MonoBehaviour host)
        {
            // Runs once per process, and later calls are ignored even with another folder. A null
            // host or an empty folder returns before the flag is set, so a later call can still
            // start loading.
            if (_started || host == null || string.IsNullOrEmpty(dir)) return;
            _started = true;
            // The loads run on the host's coroutine. If the host is disabled or destroyed they
            // stop and are not restarted.
            host.StartCoroutine(LoadAll(dir));
        }

        private static IEnumerator LoadAll(string dir)
        {
            for (int i = 0; i < Table.Length; ++i)
            {
                string key = Table[i][0];
                string path = Path.Combine(dir, Table[i][1]);
                bool loop = Table[i].Length > 2 && Table[i][2] == "loop";
                if (!File.Exists(path))
                {
                    CarLog.Warn("[Gundam] sound missing, synth fallback: " + path);
                    continue;
                }
                // Files load one after another, not in parallel.
                yield return LoadOne(path, key, loop);
            }
            CarLog.Log("[Gundam] sound bank done, loaded " + Clips.Count + "/" + Table.Length);
        }

        /// <summary>Loads one clip from an absolute file:/// URI, decodes it fully, normalizes it and registers it.</summary>
        private static IEnumerator LoadOne(string path, string key, bool loop)
        {
            // Expects an absolute path. Backslashes become forward slashes for the URI.
            string uri = "file:///" + path.Replace('\\', '/');
            var req = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.MPEG);
            // GetData and SetData below need the samples fully decoded in memory.
            if (req.downloadHandler is DownloadHandlerAudioClip h) h.streamAudio = false; //whole file up front, no streaming
            req.SendWebRequest();
            while (!req.isDone) yield return null;
            bool fail = false;
            try { fail = req.isNetworkError || req.isHttpError; }
            catch { fail = true; }
            AudioClip clip = null;
            if (!fail)
            {
                try { clip = DownloadHandlerAudioClip.GetContent(req); }
                catch (Exception e) { CarLog.Error("[Gundam] sound decode failed " + key + ": " + e.Message); }
            }
            req.Dispose();
            // Clips under 0.05 s count as failed: they are not stored and no event is raised.
            if (clip == null || clip.length < 0.05f)
            {
                CarLog.Error("[Gundam] sound unusable: " + key + " (" + path + ")");
                yield break;
            }
            clip.name = "GND_file_" + key;

            // Normalizing first keeps the crossfade within 0.9, because it only mixes two samples
            // already in range.
            NormalizePeak(clip, 0.9f);
            if (loop) clip = SeamlessLoop(clip, 0.12f);
            Clips[key] = clip;
            CarLog.Log("[Gundam] sound loaded: " + key + " " + clip.length.ToString("0.00") + "s");
            // Subscribers get each clip as it arrives. A throwing handler is logged and loading
            // goes on.
            try { ClipLoaded?.Invoke(key, clip); } catch (Exception e) { CarLog.Error("[Gundam] ClipLoaded handler: " + e.Message); }
        }

        /// <summary>Scale the whole clip so its peak sample is targetPeak.</summary>
        private static void NormalizePeak(AudioClip clip, float targetPeak)
        {
            try
            {
                int s = clip.samples, ch = clip.channels;
                var data = new float[s * ch];
                if (!clip.GetData(data, 0)) return;
                float peak = 0f;
                for (int i = 0; i < data.Length; ++i) { float a = Mathf.Abs(data[i]); if (a > peak) peak = a; }
                // Near-silent clips are left alone rather than boosted by a huge factor.
                if (peak <= 0.0001f) return;
                // Example: a peak of 0.45 gives k = 2. A full-scale peak of 1.0 gives 0.9, so loud
                // clips are turned down too.
                float k = targetPeak / peak;
                for (int i = 0; i < data.Length; ++i) data[i] *= k;
                clip.SetData(data, 0);
            }
            catch (Exception e) { CarLog.Warn("[Gundam] normalize failed: " + e.Message); }
        }

        /// <summary>Crossfade the clip's tail into its head so the loop point has no click.</summary>
        private static AudioClip SeamlessLoop(AudioClip clip, float fadeSec)
        {
            try
            {
                int total = clip.samples, ch = clip.channels;
                // Frames to blend, capped at a quarter of the clip. At 44100 Hz, 0.12 s gives
                // 5292.
                int n = Mathf.Min(Mathf.RoundToInt(fadeSec * clip.frequency), total / 4);
                if (n < 64) return clip;
                var data = new float[total * ch];
                if (!clip.GetData(data, 0)) return clip;
                for (int i = 0; i < n; ++i)
                {
                    float t = (float)i / n;
                    for (int c = 0; c < ch; ++c)
                    {
                        int headIdx = i * ch + c;
                        int tailIdx = (total - n + i) * ch + c;
                        // Samples are interleaved by channel. The last n frames move linearly from
                        // their own value toward the matching first n frames, which the loop then
                        // leaves out: the blended tail ends on frame n-1 and wraps to frame n.
                        data[tailIdx] = data[tailIdx] * (1f - t) + data[headIdx] * t;
                    }
                }
                var body = new float[(total - n) * ch];
                Array.Copy(data, n * ch, body, 0, body.Length);
                AudioClip cut = AudioClip.Create(clip.name, total - n, ch, clip.frequency, false);
                cut.SetData(body, 0);
                return cut;
            }
            catch (Exception e) { CarLog.Warn("[Gundam] seamless loop failed: " + e.Message); }
            return clip;
        }
    }


}
