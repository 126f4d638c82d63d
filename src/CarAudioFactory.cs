/*
 * Supplies every clip the car code plays: engine loops for three vehicle types, a horn and a
 * crash. Each is synthesized on first request and cached in a static field. BeginLoad and
 * BeginLoadHorn start coroutines on a caller-supplied MonoBehaviour. These read MP3 files from the
 * plugin directory through UnityWebRequest, decode them uncompressed, raise their level with
 * NormalizePeak and store them. Once the decoded engine clip is stored, the Engine property
 * returns it and RealEngineReady fires so playing sources can swap. The recorded horn is exposed
 * only through HornRecording, so callers fall back to Horn while it is null. Each load starts at
 * most once, because its flag is never reset.
 */
using System;
using System.Collections;
using System.IO;
using DM;
using UnityEngine;
using UnityEngine.Networking;

namespace HorizonCar
{
    /// <summary>
    /// Car audio. The real engine track is loaded through UnityWebRequest,
    /// decoded to PCM and normalized. Until the clip arrives — or if real
    /// audio fails — the synthesized loops stay in place.
    /// </summary>
    public static class CarAudioFactory
    {
        /// <summary>
        /// All synthesized clips are mono at this rate, so every sample count below is seconds
        /// times 44100.
        /// </summary>
        const int SampleRate = 44100;
        const string RealFileName = "mclaren_engine.mp3";

        static AudioClip _engine;      // synthesized fallback
        static AudioClip _electric;    // synthesized Taycan
        static AudioClip _offroad;     // synthesized truck
        static AudioClip _crash;       // synthesized
        static AudioClip _realEngine;  // real decoded mp3

        // Truck horn: a real recorded clip, decoded uncompressed at load and
        // normalized like the engine track.
        const string HornFileName = "bus_horn.mp3";
        /// <summary>
        /// Stays null until LoadHornRoutine succeeds; nothing else assigns it.
        /// </summary>
        static AudioClip _horn;

        static AudioClip _synthHorn; // synthesized fallback

        /// <summary>Real track became available — switch sources over.</summary>
        public static event Action<AudioClip> RealEngineReady;

        /// <summary>
        /// Lets listeners that subscribe after RealEngineReady has fired see that the decoded clip
        /// is already in place.
        /// </summary>
        public static bool HasRealClip => _realEngine != null;

        /// <summary>Real engine loop if it has loaded, else synthesized.</summary>
        public static AudioClip Engine
        {
            get
            {
                // While the file is still loading, the synthesized loop is built and cached on
                // first access, and it stays cached after the real clip takes over.
                if (_realEngine != null) return _realEngine;
                if (_engine == null) _engine = BuildEngine();
                return _engine;
            }
        }

        public static AudioClip Electric
        {
            get { if (_electric == null) _electric = BuildElectric(); return _electric; }
        }

        public static AudioClip Offroad
        {
            get { if (_offroad == null) _offroad = BuildOffroad(); return _offroad; }
        }

        /// <summary>
        /// Set before the file check, so a missing file or a failed start is not retried by later
        /// calls.
        /// </summary>
        static bool _loadStarted;
        static bool _hornLoadStarted;

        /// <summary>Kick off the real-track load. Call once after Activate().</summary>
        public static void BeginLoad(string pluginDir, MonoBehaviour host)
        {
            // A host is needed because a static class cannot run coroutines; the load only
            // proceeds while that MonoBehaviour keeps running its coroutines.
            if (_loadStarted || host == null) return;
            _loadStarted = true;
            // Wrapped so a bad path or a failed coroutine start is logged instead of thrown into
            // the caller.
            try
            {
                // A null plugin directory becomes an empty string, so the bare file name is then
                // resolved against the current working directory.
                string path = Path.Combine(pluginDir ?? "", RealFileName);
                if (!File.Exists(path))
                {
                    CarLog.Warn("Real engine sound not found, using synth: " + path);
                    return;
                }
                host.StartCoroutine(LoadRoutine(path));
            }
            catch (Exception e)
            {
                CarLog.Error("BeginLoad engine clip failed: " + e);
            }
        }

        /// <summary>Kick off the truck horn clip load. Call once after engine load.</summary>
        public static void BeginLoadHorn(string pluginDir, string fileName, MonoBehaviour host)
        {
            // An empty file name returns before the flag is set, so a later call that passes a
            // name can still start the load.
            if (_hornLoadStarted || host == null || string.IsNullOrEmpty(fileName)) return;
            _hornLoadStarted = true;
            try
            {
                string path = Path.Combine(pluginDir ?? "", fileName);
                if (!File.Exists(path))
                {
                    CarLog.Warn("Horn sound not found, using synth: " + path);
                    return;
                }
                host.StartCoroutine(LoadHornRoutine(path));
            }
            catch (Exception e)
            {
                CarLog.Error("BeginLoad horn failed: " + e);
            }
        }

        static IEnumerator LoadHornRoutine(string path)
        {
            string url = "file:///" + path.Replace('\\', '/');
            UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(
                url, AudioType.MPEG);
            var h = req.downloadHandler as DownloadHandlerAudioClip;
            if (h != null) h.streamAudio = false; // uncompressed -> GetData works

            // The request is polled once per frame; the coroutine resumes on the first frame after
            // isDone turns true.
            req.SendWebRequest();
            while (!req.isDone) yield return null;
            bool err = false;
            // Reading the error flags is guarded, so any exception from them counts as a failed
            // download.
            try { err = req.isNetworkError || req.isHttpError; }
            catch { err = true; }
            if (err)
            {
                CarLog.Error("Horn clip download failed: " + req.error);
                // Every exit path disposes the request, and the clip is read out before disposal.
                req.Dispose();
                yield break;
            }
            AudioClip clip = null;
            try { clip = DownloadHandlerAudioClip.GetContent(req); }
            catch (Exception e) { CarLog.Error("Horn GetContent failed: " + e); }
            req.Dispose();

            // A null clip covers both a GetContent exception and a decode that produced nothing;
            // HornRecording then keeps returning null.
            if (clip == null) { CarLog.Error("Horn clip decoded to null"); yield break; }

            clip.name = "HZD_TruckHorn";
            // Normalized before being stored in _horn, so HornRecording never exposes the clip at
            // its raw level.
            NormalizePeak(clip, 0.95f);
            _horn = clip;
            CarLog.Log("Truck horn clip loaded: " + clip.length.ToString("0.00") + "s");
        }

        /// <summary>Loaded recording, or null if it failed (caller falls back).</summary>
        public static AudioClip HornRecording => _horn;

        /// <summary>Synthesized fallback horn.</summary>
        public static AudioClip Horn
        {
            // Built once on first access and cached, whether or not the recording loaded.
            get { if (_synthHorn == null) _synthHorn = BuildHorn(); return _synthHorn; }
        }

        /// <summary>
        /// Same download-and-decode steps as LoadHornRoutine, applied to the engine file; on
        /// success it also raises RealEngineReady.
        /// </summary>
        static IEnumerator LoadRoutine(string path)
        {
            string url = "file:///" + path.Replace('\\', '/');

            // UnityWebRequestMultimedia picks the Unity audio importer from the
            // real MP3 bytes.
            UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(
                url, AudioType.MPEG);
            // mp3 decoded to raw PCM - big but reliable.
            var h = req.downloadHandler as DownloadHandlerAudioClip;
            if (h != null) h.streamAudio = false;

            req.SendWebRequest();
            while (!req.isDone) yield return null;
            bool err = false;
            try { err = req.isNetworkError || req.isHttpError; }
            catch { err = true; }
            if (err)
            {
                CarLog.Error("Engine clip download failed: " + req.error);
                req.Dispose();
                yield break;
            }
            AudioClip clip = null;
            try { clip = DownloadHandlerAudioClip.GetContent(req); }
            catch (Exception e) { CarLog.Error("GetContent failed: " + e); }
            req.Dispose();

            if (clip == null) { CarLog.Error("Engine clip decoded to null (bad MP3?)"); yield break; }

            clip.name = "HZD_RealEngine";
            // boost to full before the engine code sees it
            NormalizePeak(clip, 0.97f);
            // Stored before the event fires, so handlers that read Engine already get the decoded
            // clip.
            _realEngine = clip;
            CarLog.Log("Real engine clip loaded: " + clip.length.ToString("0.0") + "s");

            // Handler exceptions are caught and logged so a throwing subscriber cannot abort the
            // coroutine after the clip is stored.
            try { if (RealEngineReady != null) RealEngineReady(clip); }
            catch (Exception e) { CarLog.Error("RealEngineReady handler: " + e); }
        }

        /// <summary>Scale all samples so the real peak hits targetPeak.</summary>
        static void NormalizePeak(AudioClip clip, float targetPeak)
        {
            // Finds the largest absolute sample and scales everything toward targetPeak; it only
            // boosts and never attenuates.
            try
            {
                // GetData fills interleaved frames, so a stereo clip needs twice as many floats as
                // samples.
                int total = clip.samples * clip.channels;
                float[] data = new float[total];
                if (!clip.GetData(data, 0)) { CarLog.Warn("GetData failed, using raw clip level"); return; }
                // Starting at 0.0001 keeps a silent clip from dividing by zero; such a clip simply
                // gets the capped gain of 8.
                float peak = 0.0001f;
                for (int i = 0; i < data.Length; i++)
                {
                    float a = Mathf.Abs(data[i]);
                    if (a > peak) peak = a;
                }
                // The boost is capped at 8x. A peak of 0.05 with target 0.97 would want 19.4 but
                // gets 8; a peak of 0.5 gets 1.94.
                float gain = Mathf.Min(targetPeak / peak, 8f);
                // A clip whose peak is already at the target, within about 0.1 percent, or above
                // it is left untouched.
                if (gain <= 1.001f) return; // already hot enough
                for (int i = 0; i < data.Length; i++)
                    data[i] = Mathf.Clamp(data[i] * gain, -1f, 1f);
                clip.SetData(data, 0);
                CarLog.Log("Engine clip normalized: peak " + peak.ToString("F3") + " gain x" + gain.ToString("F2"));
            }
            catch (Exception e) { CarLog.Warn("Normalize skipped: " + e.Message); }
        }

        /// <summary>
        /// Built lazily on first access and cached like the other synthesized clips.
        /// </summary>
        public static AudioClip Crash
        {
            get { if (_crash == null) _crash = BuildCrash(); return _crash; }
        }

        /// <summary>
        /// Xorshift generator that yields a fixed, repeatable noise sequence per seed, so each
        /// synthesized clip comes out the same every time it is built.
        /// </summary>
        struct Rng
        {
            ulong s;
            public Rng(ulong seed) { s = seed; }
            public float Next()
            {
                s ^= s << 13; s ^= s >> 7; s ^= s << 17;
                // The top 53 bits are scaled by 2^-53 into [0,1), then mapped to [-1,1).
                return (float)((s >> 11) * (1.0 / 9007199254740992.0)) * 2f - 1f;
            }
        }

        /// <summary>
        /// Builds a 4-second mono loop of 176400 samples: six harmonics of one fundamental shaped
        /// by a once-per-cycle pulse, plus filtered noise, soft-clipped with tanh and rescaled to a
        /// 0.82 peak.
        /// </summary>
        static AudioClip BuildEngine()
        {
            int n = SampleRate * 4;
            // 220 cycles over 4 s puts the fundamental at 55 Hz.
            int cyclesPerClip = 220;         // whole cycles per clip -> seamless loop
            float[] buf = new float[n];
            Rng r = new Rng(0x6001750u);
            double noiseLp = 0;

            // norm sums the same weights used in the loop below, so the divided tone never exceeds
            // 1 in magnitude. Even harmonics weigh 1.12 and odd ones 0.7 before the 1/k^1.55
            // falloff; k = 2 gives 1.12 / 2.93, about 0.38.
            double norm = 0;
            for (int k = 1; k <= 6; k++)
                norm += (k % 2 == 0 ? 1.12 : 0.7) / Math.Pow(k, 1.55);

            for (int i = 0; i < n; i++)
            {
                // Phase runs from 0 to 1 within each cycle; at i = 400 it is 400*220/176400, about
                // 0.499.
                double phase = ((double)i * cyclesPerClip / n) % 1.0;

                double tone = 0;
                for (int k = 1; k <= 6; k++)
                {
                    double amp = (k % 2 == 0 ? 1.12 : 0.7) / Math.Pow(k, 1.55);
                    tone += Math.Sin(2.0 * Math.PI * k * phase) * amp;
                }
                tone /= norm;

                // power pulsation: once per revolution, subtle
                double pulse = 0.86 + 0.14 * Math.Sin(2.0 * Math.PI * phase);
                // sub-throb at the same rate for body
                double thump = Math.Sin(Math.PI * phase) * 0.22;

                double nse = r.Next();
                // One-pole low-pass: each step moves 3 percent of the way toward the new noise
                // value, leaving only a soft rumble.
                noiseLp += (nse - noiseLp) * 0.03;

                // Phase never leaves [0,1), so the thump term is a non-negative half-sine each
                // cycle that lifts the sum rather than centring it; tanh then compresses the
                // peaks.
                double v = tone * pulse * 0.92 + thump + noiseLp * 0.015;
                v = Math.Tanh(v * 0.7);
                buf[i] = (float)v;
            }

            float peak = 0.0001f;
            for (int i = 0; i < n; i++) peak = Math.Max(peak, Math.Abs(buf[i]));
            // The 0.0001 floor avoids a zero divide, and after this scaling the loudest sample is
            // exactly 0.82.
            float gain = 0.82f / peak;
            for (int i = 0; i < n; i++) buf[i] *= gain;

            // The final false creates a non-streamed clip whose data comes entirely from the
            // SetData call.
            AudioClip clip = AudioClip.Create("HZD_EngineLoop", n, 1, SampleRate, false);
            clip.SetData(buf, 0);
            return clip;
        }

        /// <summary>
        /// Same loop construction as BuildEngine at 180 Hz (720 cycles over 4 s): six fixed
        /// harmonic ratios, a slight flutter and no pulse term, rescaled to a 0.80 peak.
        /// </summary>
        static AudioClip BuildElectric()
        {
            // Taycan: no combustion throb. Harmonic whine + smooth hum, zero pulse.
            int n = SampleRate * 4;
            int cyclesPerClip = 720;         // higher pitched whine
            float[] buf = new float[n];
            Rng r = new Rng(0x7A7CA4u);
            double noiseLp = 0;

            double[] harm = { 1.0, 2.0, 3.0, 4.5, 6.0, 9.0 };
            double[] amps = { 1.0, 0.52, 0.30, 0.16, 0.10, 0.045 };
            double norm = 0;
            // The amps sum to 2.125, and dividing by that bounds the tone to magnitude 1.
            for (int k = 0; k < harm.Length; k++) norm += amps[k];

            for (int i = 0; i < n; i++)
            {
                double phase = ((double)i * cyclesPerClip / n) % 1.0;

                double tone = 0;
                for (int k = 0; k < harm.Length; k++)
                {
                    double hp = (phase * harm[k]) % 1.0;
                    tone += Math.Sin(2.0 * Math.PI * hp) * amps[k];
                }
                tone /= norm;

                // smooth half-order hum, no firing pulse
                double hum = Math.Sin(2.0 * Math.PI * ((phase * 0.5) % 1.0)) * 0.28;
                // The hum argument phase*0.5 spans only 0 to 0.5, so it is a non-negative
                // half-sine each cycle. Flutter swings the gain between 0.965 and 1.035, twelve
                // times per cycle.
                double flutter = 1.0 + 0.035 * Math.Sin(2.0 * Math.PI * ((phase * 12.0) % 1.0));

                double nse = r.Next();
                noiseLp += (nse - noiseLp) * 0.05;

                double v = tone * flutter * 0.62 + hum + noiseLp * 0.012;
                v = Math.Tanh(v * 0.8);
                buf[i] = (float)v;
            }

            float peak = 0.0001f;
            for (int i = 0; i < n; i++) peak = Math.Max(peak, Math.Abs(buf[i]));
            float gain = 0.80f / peak;
            for (int i = 0; i < n; i++) buf[i] *= gain;

            AudioClip clip = AudioClip.Create("HZD_ElectricLoop", n, 1, SampleRate, false);
            clip.SetData(buf, 0);
            return clip;
        }

        static AudioClip BuildOffroad()
        {
            // Heavy diesel truck: slower RPM, deeper low end,
            // strong once-per-rev thump + throaty subtone, less whine.
            int n = SampleRate * 4;
            // 168 cycles over 4 s gives a 42 Hz fundamental, the lowest of the three loops.
            int cyclesPerClip = 168;         // whole cycles per clip -> seamless loop
            float[] buf = new float[n];
            Rng r = new Rng(0xFF402Du);
            double noiseLp = 0;

            // Nine harmonics, with even ones weighted 1.25 and odd ones 0.55 over a gentler
            // 1/k^1.3 falloff; the sum again bounds the tone to 1.
            double norm = 0;
            for (int k = 1; k <= 9; k++)
                norm += (k % 2 == 0 ? 1.25 : 0.55) / Math.Pow(k, 1.30); // fatter low harmonics

            for (int i = 0; i < n; i++)
            {
                double phase = ((double)i * cyclesPerClip / n) % 1.0;

                double tone = 0;
                for (int k = 1; k <= 9; k++)
                {
                    double amp = (k % 2 == 0 ? 1.25 : 0.55) / Math.Pow(k, 1.30);
                    tone += Math.Sin(2.0 * Math.PI * k * phase) * amp;
                }
                tone /= norm;

                // combustion thump: once per revolution
                double thump = 0.66 + 0.34 * Math.Sin(2.0 * Math.PI * phase);
                // extra throb at half-order for weight/body
                double sub = 0.92 + 0.08 * Math.Sin(2.0 * Math.PI * ((phase * 0.5) % 1.0));
                // low-end body, no high whine
                double body = Math.Sin(Math.PI * phase) * 0.38;

                double nse = r.Next();
                noiseLp += (nse - noiseLp) * 0.02;

                // thump ranges from 0.32 to 1.0 and sub from 0.92 to 1.0, so the tonal part can
                // dip to roughly 0.3 of full each cycle; body adds a non-negative half-sine of up
                // to 0.38.
                double v = tone * thump * sub * 0.96 + body + noiseLp * 0.02;
                v = Math.Tanh(v * 0.9);
                buf[i] = (float)v;
            }

            float peak = 0.0001f;
            for (int i = 0; i < n; i++) peak = Math.Max(peak, Math.Abs(buf[i]));
            // The final peak is 0.85, the loudest of the three engine loops.
            float gain = 0.85f / peak;
            for (int i = 0; i < n; i++) buf[i] *= gain;

            AudioClip clip = AudioClip.Create("HZD_OffroadLoop", n, 1, SampleRate, false);
            clip.SetData(buf, 0);
            return clip;
        }

        /// <summary>
        /// Builds a 0.75 s one-shot rather than a loop: three tones with two overtones each, an
        /// attack and release envelope, and a decaying hiss, rescaled to a 0.95 peak.
        /// </summary>
        static AudioClip BuildHorn()
        {
            // truck air horn: three detuned tones + airy noise, ~0.75s
            int n = SampleRate * 3 / 4;      // 33075 samples
            float[] buf = new float[n];
            Rng r = new Rng(0x40A0u);
            double noiseLp = 0;

            double[] tones = { 311.0, 392.0, 466.0 };   // truck horn chord
            double[] amps = { 1.0, 0.72, 0.45 };

            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SampleRate;

                // envelope: quick attack, hold, soft tail
                double env = Math.Min(1.0, t / 0.022);
                // The attack reaches full level after 22 ms, about 970 samples. From 0.59 s the
                // level falls linearly to 0 at 0.75 s, the clip's end.
                if (t > 0.59) env *= Math.Max(0, (0.75 - t) / 0.16);
                // Leaves levels at or above 0.75 unchanged but pulls quieter parts down further:
                // 0.5 becomes 0.375 and 0.1 becomes 0.035.
                env *= Math.Min(1.0, env + 0.25);

                double tone = 0;
                for (int k = 0; k < tones.Length; k++)
                {
                    // tiny pitch drop over horn life for that air-horn bloom
                    double f = tones[k] * (1.0 - 0.012 * t);
                    // The scaled frequency sinks by 1.2 percent per second, so the 466 Hz tone's
                    // value is about 461.8 Hz by the end.
                    double ph = 2.0 * Math.PI * f * t;
                    double partial = Math.Sin(ph) + 0.34 * Math.Sin(2 * ph) + 0.16 * Math.Sin(3 * ph);
                    tone += partial * amps[k];
                }
                tone *= 0.36;

                // breath noise, stronger at the start (air hiss)
                double nse = r.Next();
                noiseLp += (nse - noiseLp) * 0.35;
                // The hiss fades by exp(-18t) and is down to about 17 percent at 0.1 s.
                double hiss = noiseLp * 0.05 * Math.Exp(-t * 18.0);

                double v = tone + hiss;
                v *= env * 1.1;
                // tanh after the 1.1 boost keeps every sample inside (-1,1) before the peak
                // rescale.
                v = Math.Tanh(v);
                buf[i] = (float)v;
            }

            float peak = 0.0001f;
            for (int i = 0; i < n; i++) peak = Math.Max(peak, Math.Abs(buf[i]));
            float gain = 0.95f / peak;
            for (int i = 0; i < n; i++) buf[i] *= gain;

            AudioClip clip = AudioClip.Create("HZD_TruckHornSynth", n, 1, SampleRate, false);
            clip.SetData(buf, 0);
            return clip;
        }

        /// <summary>
        /// Builds a 0.6 s one-shot of 26460 samples from filtered noise and a 62 Hz thud, both
        /// decaying; unlike the other clips it is not rescaled after tanh.
        /// </summary>
        static AudioClip BuildCrash()
        {
            int n = (int)(SampleRate * 0.6);
            float[] buf = new float[n];
            Rng r = new Rng(0xC055u);
            double noiseLp = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SampleRate;
                // By 0.6 s exp(-6.5t) has fallen to about 2 percent, so the clip ends nearly
                // silent.
                double env = Math.Exp(-t * 6.5);
                double nse = r.Next();
                noiseLp += (nse - noiseLp) * 0.22;   // crude lowpass of noise
                // The thud carries its own exp(-11t) decay and is also multiplied by env, so it
                // fades as exp(-17.5t).
                double body = Math.Sin(2 * Math.PI * 62 * t) * Math.Exp(-t * 11);
                double v = (noiseLp * 0.8 + body * 0.9) * env;
                buf[i] = (float)Math.Tanh(v);
            }
            AudioClip clip = AudioClip.Create("HZD_Crash", n, 1, SampleRate, false);
            clip.SetData(buf, 0);
            return clip;
        }
    }
}
