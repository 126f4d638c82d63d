/*
 * Drives the sound of the rig that `Init` receives, from looping servo and jet voices plus
 * one-shot voices for impacts, steps and weapons. `Init` builds every voice as a child object,
 * synthesises fallback clips, starts the sound bank load and subscribes to `ClipLoaded`, so a clip
 * from the bank can replace a synth clip at any time through `OnBankClip`. `Begin` and `End`
 * switch the component on and off, and while it is enabled `Update` reads the rig's speed, ground
 * and thrust state each frame to ease loop volume, pitch and filter cutoff and to fire the spool
 * and hiss on thrust edges. Outside callers trigger the event methods, and those that need foot
 * sources only play after `AttachFeet` has run. Most impact clips are static, built lazily on
 * first use and shared by every instance.
 */
using System;
using System.IO;
using ModdingForDummies;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace HorizonCar
{
    // Procedural sound rig. One 3D source per leg patched onto the ankles,
    // non-spatial sources for the other voices. Clips are synthesised at
    // runtime from sine and noise unless the sound bank supplies one.
    public class ZakuAudio : MonoBehaviour
    {
        /// <summary>
        /// Source of speed, grounded, thrust and driving state; null until Init, and while it is
        /// null Update only counts down the step cooldowns.
        /// </summary>
        private ZakuRig _rig;

        /// <summary>
        /// Servo and jet loop continuously; the remaining voices are used for one-shots or
        /// restarted bursts.
        /// </summary>
        private AudioSource _servo;
        private AudioSource _jet;
        private AudioSource _oneShot;
        private AudioSource _boom;
        private AudioSource _ignite;
        private AudioSource _gun;
        private AudioSource _stomp;
        private AudioSource _stompHiss;
        /// <summary>
        /// Foot sources sit on the ankle objects rather than on children of this object, and stay
        /// null until AttachFeet.
        /// </summary>
        private AudioSource _footL;
        private AudioSource _footR;

        /// <summary>
        /// Paired with the two loops; Update rewrites their cutoff every frame, so the values set
        /// in Init only last until the first frame.
        /// </summary>
        private AudioLowPassFilter _servoLp;
        private AudioLowPassFilter _jetLp;

        // Clips from the bank, or our synth when the key is absent.
        private AudioClip _stepClip;
        private AudioClip _landClip;
        private AudioClip _spoolClip;
        private AudioClip _hissClip;

        /// <summary>
        /// Current eased loop volumes, moved toward a per-frame target in Update rather than set
        /// directly.
        /// </summary>
        private float _servoLevel;
        private float _jetLevel;
        /// <summary>
        /// Seconds left before each foot may sound again; Update keeps subtracting, so they run
        /// negative when idle.
        /// </summary>
        private float _stepCdL;
        private float _stepCdR;
        /// <summary>
        /// Last frame's Thrusting value, compared with the current one to detect when thrust starts
        /// or stops.
        /// </summary>
        private bool _prevThrust;

        // False until the bank hands us a real clip. Real servo and jet loops
        // get a narrower pitch curve than the synth, a real hiss plays louder.
        private bool _realServo;
        private bool _realJet;
        private bool _realHiss;
        /// <summary>
        /// Static, so every instance shares one boom clip, built on the first Boom call.
        /// </summary>
        static AudioClip _synthBoom;
        /// <summary>
        /// Sample rate for every synthesised clip, so a clip of dur seconds holds SR * dur samples,
        /// e.g. 0.28 s gives 12348.
        /// </summary>
        private const int SR = 44100;

        public void Init(ZakuRig rig)
        {
            _rig = rig;

            _servo = NewVoice("ZAK_V_servo", MakeServoClip(), 900f, out _servoLp);
            _jet = NewVoice("ZAK_V_jet", MakeJetClip(), 2400f, out _jetLp);

            // The filter of each one-shot voice is discarded after creation and left at 20000 Hz;
            // loop and volume are overridden because NewVoice creates looping, silent sources.
            AudioLowPassFilter lp;
            _oneShot = NewVoice("ZAK_V_shot", null, 20000f, out lp);
            _oneShot.loop = false;
            _oneShot.volume = 1f;

            _boom = NewVoice("ZAK_V_boom", null, 20000f, out lp);
            _boom.loop = false;
            _boom.volume = 1f;

            _ignite = NewVoice("ZAK_V_ignite", null, 20000f, out lp);
            _ignite.loop = false;
            _ignite.volume = 1f;

            _gun = NewVoice("ZAK_V_gun", null, 20000f, out lp);
            _gun.loop = false;
            _gun.volume = 1f;

            _stomp = NewVoice("ZAK_V_stomp", null, 20000f, out lp);
            _stomp.loop = false;
            _stomp.volume = 1f;
            // Both stomp voices keep these fixed pitches for their lifetime; nothing else in this
            // class sets their pitch.
            _stomp.pitch = 0.62f;

            _stompHiss = NewVoice("ZAK_V_stomp_hiss", null, 20000f, out lp);
            _stompHiss.loop = false;
            _stompHiss.volume = 1f;
            _stompHiss.pitch = 0.5f;

            // Synth clips are built before any bank clip is applied, so ApplyBankClips and later
            // ClipLoaded events overwrite them.
            _stepClip = MakeStepClip(false);
            _landClip = MakeStepClip(true);
            _spoolClip = MakeSpoolClip();
            _hissClip = MakeHissClip();

            // Clips that arrive later are handed over through ClipLoaded.
            // OnDestroy cuts the subscription, so a finished load cannot
            // reach a dead rig.
            GundamSoundBank.BeginLoad(Utilities.rootPath, CarManager.Instance);
            GundamSoundBank.ClipLoaded += OnBankClip;

            // Clips the bank already holds raise no event, so apply them now.
            ApplyBankClips();
            // Disabled so Update does not run and the loops stay unstarted until Begin; loops
            // swapped in by the bank before then are not started either.
            enabled = false;
        }

        /// <summary>
        /// Unsubscribes from the static event so the bank no longer calls into a destroyed
        /// component.
        /// </summary>
        void OnDestroy()
        {
            GundamSoundBank.ClipLoaded -= OnBankClip;
        }

        // Keys are the same set the synth clips are named after.
        void ApplyBankClips()
        {
            // Each lookup goes through OnBankClip, which ignores null, so a key that has not
            // loaded yet keeps its synth clip; the key "ignite" replaces the spool clip.
            OnBankClip("servo", GundamSoundBank.Get("servo"));
            OnBankClip("jet", GundamSoundBank.Get("jet"));
            OnBankClip("step", GundamSoundBank.Get("step"));
            OnBankClip("land", GundamSoundBank.Get("land"));
            OnBankClip("ignite", GundamSoundBank.Get("ignite"));
            OnBankClip("hiss", GundamSoundBank.Get("hiss"));
        }

        /// <summary>
        /// Creates a child object holding a 2D source with no doppler, looping, silent and stopped,
        /// plus a low-pass filter at the given cutoff that is handed back through lp.
        /// </summary>
        AudioSource NewVoice(string name, AudioClip clip, float cutoff, out AudioLowPassFilter lp)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(base.transform, false);

            AudioSource s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = true;
            s.spatialBlend = 0f;
            s.dopplerLevel = 0f;
            s.playOnAwake = false;
            s.volume = 0f;
            s.pitch = 1f;

            lp = go.AddComponent<AudioLowPassFilter>();
            lp.cutoffFrequency = cutoff;
            lp.lowpassResonanceQ = 1f;

            return s;
        }

        /// <summary>
        /// Starts the loops at whatever volume they hold; Update then drives their volume from the
        /// eased levels. Loops still playing from an earlier Begin continue where they are.
        /// </summary>
        public void Begin()
        {
            enabled = true;
            if (!_servo.isPlaying) _servo.Play();
            if (!_jet.isPlaying) _jet.Play();
        }

        /// <summary>
        /// Mutes the loops without stopping them and stops the burst voices; the boom and foot
        /// sources are left to finish. The eased levels keep their values, so the next Begin
        /// resumes from those levels on its first Update.
        /// </summary>
        public void End()
        {
            enabled = false;
            if (_servo != null) _servo.volume = 0f;
            if (_jet != null) _jet.volume = 0f;
            if (_ignite != null) _ignite.Stop();
            if (_gun != null) _gun.Stop();
            if (_oneShot != null) _oneShot.Stop();
            if (_stomp != null) _stomp.Stop();
            if (_stompHiss != null) _stompHiss.Stop();
        }

        /// <summary>
        /// Adds sources directly to the ankle objects, so the step sounds follow each foot in 3D.
        /// </summary>
        public void AttachFeet(Transform leftAnkle, Transform rightAnkle)
        {
            _footL = MakeFoot(leftAnkle);
            _footR = MakeFoot(rightAnkle);
        }

        /// <summary>
        /// Fully spatial, with the near distance scaled by ZakuProfile.K and a fixed far distance
        /// of 60. The clip set here is replaced on every Footstep or Land anyway.
        /// </summary>
        AudioSource MakeFoot(Transform ankle)
        {
            AudioSource s = ankle.gameObject.AddComponent<AudioSource>();
            s.clip = _stepClip;
            s.loop = false;
            s.spatialBlend = 1f;
            s.minDistance = 2.5f * ZakuProfile.K;
            s.maxDistance = 60f;
            s.playOnAwake = false;
            s.volume = 1f;
            return s;
        }

        /// <summary>
        /// Plays a step on one foot. Volume maps strength linearly from 0.55 to 1: strength 0 gives
        /// 0.55, 0.5 gives 0.775, and 1 or more clamps to 1.
        /// </summary>
        public void Footstep(bool left, float strength)
        {
            AudioSource src = left ? _footL : _footR;
            if (src == null) return;

            // Each foot holds its own short window so a double trigger plays once.
            if (left)
            {
                // The 0.14 s window is set only when a step actually plays; a second call within
                // it returns without sound.
                if (_stepCdL > 0f) return;
                _stepCdL = 0.14f;
            }
            else
            {
                if (_stepCdR > 0f) return;
                _stepCdR = 0.14f;
            }

            // The clip is reassigned each time because Land swaps the same source to the land
            // clip.
            src.clip = _stepClip;
            src.volume = Mathf.Clamp01(0.55f + strength * 0.45f);
            src.pitch = UnityEngine.Random.Range(0.92f, 1.06f);
            src.Play();
        }

        /// <summary>
        /// Plays the land clip on both feet at once with no cooldown, louder and pitched lower than
        /// a step. Play restarts each source, cutting off any step still sounding, and a missing
        /// foot is skipped.
        /// </summary>
        public void Land(float strength)
        {
            if (_footL != null)
            {
                _footL.clip = _landClip;
                _footL.volume = Mathf.Clamp01(0.65f + strength * 0.35f);
                _footL.pitch = UnityEngine.Random.Range(0.82f, 0.94f);
                _footL.Play();
            }
            if (_footR != null)
            {
                _footR.clip = _landClip;
                _footR.volume = Mathf.Clamp01(0.65f + strength * 0.35f);
                _footR.pitch = UnityEngine.Random.Range(0.82f, 0.94f);
                _footR.Play();
            }
        }

        // Stop before swapping so the burst starts over cleanly.
        static void PlayRestart(AudioSource src, AudioClip clip, float vol, float pitch)
        {
            // Does nothing when the voice or the clip is missing.
            if (src == null || clip == null) return;
            src.Stop();
            src.clip = clip;
            src.volume = vol;
            src.pitch = pitch;
            src.Play();
        }

        public void CueIgnition()
        {
            // Same burst that Update plays when thrust starts.
            PlayRestart(_ignite, _spoolClip, 0.5f, 1f);
        }

        public void CueVent()
        {
            // A bank hiss plays at 0.5 here and the synth hiss at 0.35; the vent that Update plays
            // when thrust stops uses a fixed 0.4 either way.
            if (_oneShot != null && _hissClip != null)
                _oneShot.PlayOneShot(_hissClip, _realHiss ? 0.5f : 0.35f);
        }

        /// <summary>
        /// Count of booms in the current burst and the time of the last one; starting at -10 makes
        /// the first call always begin a new burst.
        /// </summary>
        int _boomBurst;
        float _boomLastT = -10f;

        public void Boom(float dist)
        {
            if (_boom == null) return;

            if (_synthBoom == null)
                _synthBoom = MakeBoomClip();

            // Booms in quick succession get quieter so a chain does not stack
            // toward clipping. A gap starts it over.
            float now = Time.time;
            // A gap of more than 0.35 s starts a new burst, and since the time is refreshed on
            // every call, a chain with every gap of 0.35 s or less keeps counting up.
            if (now - _boomLastT > 0.35f) _boomBurst = 0;
            _boomLastT = now;
            _boomBurst++;
            // First boom 1.0, second 1/1.7 ≈ 0.59, third 1/2.4 ≈ 0.42, and so on.
            float shave = 1f / (1f + 0.7f * (_boomBurst - 1));

            // Linear falloff reaching zero at 70 units; the first boom at distance 35 gets 0.5 *
            // 0.55 = 0.275. Beyond about 67.5 even the first boom is at 0.02 or less and is
            // skipped, though it still counts toward the burst.
            float vol = Mathf.Clamp01(1f - dist / 70f) * 0.55f * shave;
            if (vol <= 0.02f) return;

            _boom.pitch = UnityEngine.Random.Range(0.88f, 1.06f);
            _boom.PlayOneShot(_synthBoom, vol);
            _boom.pitch = 1f;
        }

        /// <summary>
        /// Lazily built and static, so every instance shares them. The SoundPlayer lookup is
        /// cached, and _vanillaRetryT holds the earliest unscaled time of the next search.
        /// </summary>
        static AudioClip _synthPunch;
        static AudioClip _synthKick;
        static AudioClip _synthGun;
        static SoundPlayer _vanillaSound;
        static float _vanillaRetryT;

        public void PunchImpact()
        {
            if (_oneShot == null) return;

            if (_synthPunch == null)
                _synthPunch = MakePunchClip();

            _oneShot.pitch = UnityEngine.Random.Range(0.93f, 1.07f);
            _oneShot.PlayOneShot(_synthPunch, 0.6f);
            _oneShot.pitch = 1f;
        }

        /// <summary>
        /// Builds a 0.28 s mono hit from a decaying 74 Hz body, two faster-decaying overtones at
        /// 168 and 247 Hz and a short burst of smoothed noise. The fixed seed makes every build
        /// identical.
        /// </summary>
        static AudioClip MakePunchClip()
        {
            float dur = 0.28f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            System.Random rnd = new System.Random(9091);

            float noiseLp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;

                float bodyF = 74f;
                float body = Mathf.Sin(2f * Mathf.PI * bodyF * t) * Mathf.Exp(-t * 15f);

                float crack = Mathf.Sin(2f * Mathf.PI * 168f * t) * Mathf.Exp(-t * 19f) * 0.55f +
                              Mathf.Sin(2f * Mathf.PI * 247f * t) * Mathf.Exp(-t * 24f) * 0.3f;

                float nz = (float)(rnd.NextDouble() * 2.0 - 1.0);
                // Lerp toward fresh noise with a small factor is a one-pole low-pass, which leaves
                // a dull thump rather than white hiss.
                noiseLp = Mathf.Lerp(noiseLp, nz, 0.07f);

                s[i] = body * 0.95f + crack + noiseLp * Mathf.Exp(-t * 30f) * 1.6f;
            }

            // The tiny starting peak keeps the division finite on a silent buffer; the largest
            // sample is then scaled to 0.62 and the clamp bounds the result.
            float peak = 1e-6f;
            for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(s[i]));
            float norm = 0.62f / peak;
            for (int i = 0; i < n; i++) s[i] = Mathf.Clamp(s[i] * norm, -1f, 1f);

            // One channel, not streamed, so SetData can fill it in one call.
            AudioClip clip = AudioClip.Create("ZAK_punch", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        public void KickImpact()
        {
            if (_oneShot == null) return;

            if (_synthKick == null)
                _synthKick = MakeKickClip();

            _oneShot.pitch = UnityEngine.Random.Range(0.9f, 1.04f);
            _oneShot.PlayOneShot(_synthKick, 0.62f);
            _oneShot.pitch = 1f;
        }

        /// <summary>
        /// Same recipe as the punch but lower and longer: a 56 Hz body, overtones at 142 and 214
        /// Hz, 0.32 s, and a peak normalised to 0.64.
        /// </summary>
        static AudioClip MakeKickClip()
        {
            float dur = 0.32f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            System.Random rnd = new System.Random(3377);

            float noiseLp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;

                float bodyF = 56f;
                float body = Mathf.Sin(2f * Mathf.PI * bodyF * t) * Mathf.Exp(-t * 13f);

                float crack = Mathf.Sin(2f * Mathf.PI * 142f * t) * Mathf.Exp(-t * 17f) * 0.5f +
                              Mathf.Sin(2f * Mathf.PI * 214f * t) * Mathf.Exp(-t * 22f) * 0.26f;

                float nz = (float)(rnd.NextDouble() * 2.0 - 1.0);
                noiseLp = Mathf.Lerp(noiseLp, nz, 0.06f);

                s[i] = body * 1.05f + crack + noiseLp * Mathf.Exp(-t * 28f) * 1.4f;
            }

            float peak = 1e-6f;
            for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(s[i]));
            float norm = 0.64f / peak;
            for (int i = 0; i < n; i++) s[i] = Mathf.Clamp(s[i] * norm, -1f, 1f);

            AudioClip clip = AudioClip.Create("ZAK_kick", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        /// <summary>
        /// Plays the current land clip (from the bank or the synth) and the hiss on the two stomp
        /// voices at fixed levels, with no cooldown. The guard tests _oneShot, which Init creates
        /// in the same pass as the stomp voices.
        /// </summary>
        public void StompImpact()
        {
            if (_oneShot == null) return;

            if (_landClip != null)
            {
                // The land clip is pitched down to 0.62 for a heavier stomp, on a voice of its own
                // because a source's pitch applies to all its playing one-shots.
                _stomp.PlayOneShot(_landClip, 1f);
            }

            // Hull groaning under the weight, same vent clip at reduced level
            if (_hissClip != null)
            {
                // The level stays at 0.35 whether or not the hiss came from the bank.
                _stompHiss.PlayOneShot(_hissClip, 0.35f);
            }
        }

        /// <summary>
        /// Asset references passed to the game's SoundPlayer, tried in this order.
        /// </summary>
        static readonly string[] VanillaGunRefs =
        {
            "TABG Attacks/Mg-42",
            "TABG Attacks/M2 Browning",
            "TABG Attacks/MAC-10",
            "TABG Attacks/Minigun",
        };

        /// <summary>
        /// Static index of the reference in use; it moves past each reference that fails, and once
        /// past the end the game sound is skipped for every instance.
        /// </summary>
        static int _gunRefIdx;

        /// <summary>
        /// The synth shot always plays, whatever PlayVanillaGun returns.
        /// </summary>
        public void GunShot()
        {
            // The game's own gun sound when it resolves, layered with the
            // procedural shot.
            PlayVanillaGun();

            if (_synthGun == null)
                _synthGun = MakeGunClip();

            _gun.pitch = UnityEngine.Random.Range(0.95f, 1.06f);
            _gun.PlayOneShot(_synthGun, 1f);
        }

        /// <summary>
        /// Returns true only when SoundPlayer hands back a source. A null source or an exception
        /// advances to the next reference, but that reference is first tried on the next shot, not
        /// in this call.
        /// </summary>
        bool PlayVanillaGun()
        {
            SoundPlayer sp = VanillaSoundPlayer();
            if (sp == null || _gunRefIdx >= VanillaGunRefs.Length) return false;

            try
            {
                // Full level, pitch varies like the other impacts. A ref that
                // fails is skipped from then on.
                AudioSource src = sp.PlaySoundEffect(
                    VanillaGunRefs[_gunRefIdx], 1f, transform.position, default,
                    null, UnityEngine.Random.Range(0.96f, 1.05f));
                if (src != null) return true;

                CarLog.Warn("[Zaku] vanilla gun ref missing: " + VanillaGunRefs[_gunRefIdx]);
                _gunRefIdx++;
                return false;
            }
            catch (Exception ex)
            {
                CarLog.Warn("[Zaku] vanilla gun sound failed: " + ex.Message);
                _gunRefIdx++;
                return false;
            }
        }

        /// <summary>
        /// Returns the cached player when there is one. A destroyed Unity object compares equal to
        /// null, so after a scene change the search runs again.
        /// </summary>
        static SoundPlayer VanillaSoundPlayer()
        {
            if (_vanillaSound != null) return _vanillaSound;
            // _vanillaRetryT starts at 0, so the first call searches at once. Unscaled time keeps
            // the two-second spacing independent of slow motion or pause.
            if (Time.unscaledTime < _vanillaRetryT) return null;

            // Not present in every scene, so the lookup retries every two seconds.
            _vanillaRetryT = Time.unscaledTime + 2f;
            // FindObjectOfType scans the loaded scene, so the throttle also bounds how often this
            // costly search and the warning below can run.
            try { _vanillaSound = Object.FindObjectOfType<SoundPlayer>(); }
            catch (Exception) { _vanillaSound = null; }
            if (_vanillaSound == null)
                CarLog.Warn("[Zaku] SoundPlayer service not found, synth gun stays");
            return _vanillaSound;
        }

        /// <summary>
        /// Builds a 0.26 s shot from four layers: high-passed noise for the crack, a 105 Hz body,
        /// slowly filtered noise for the tail and a 340 Hz click that dies within about 0.05 s. The
        /// peak is normalised to 0.95.
        /// </summary>
        static AudioClip MakeGunClip()
        {
            float dur = 0.26f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            System.Random rnd = new System.Random(6107);

            float hpLp1 = 0f, hpLp2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float nz = (float)(rnd.NextDouble() * 2.0 - 1.0);

                hpLp1 = Mathf.Lerp(hpLp1, nz, 0.22f);
                hpLp2 = Mathf.Lerp(hpLp2, nz, 0.05f);
                // Noise minus its own fast low-pass leaves only the high part of the noise.
                float crack = (nz - hpLp1) * Mathf.Exp(-t * 24f) * 2.8f;

                float bodyF = 105f;
                float body = Mathf.Sin(2f * Mathf.PI * bodyF * t) * Mathf.Exp(-t * 13f) * 1.35f;

                float tail = (hpLp2) * Mathf.Exp(-t * 9f) * 1.7f;

                float click = Mathf.Sin(2f * Mathf.PI * 340f * t) * Mathf.Exp(-t * 60f) * 0.32f;

                s[i] = crack + body + tail + click;
            }

            float peak = 1e-6f;
            for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(s[i]));
            float norm = 0.95f / peak;
            for (int i = 0; i < n; i++) s[i] = Mathf.Clamp(s[i] * norm, -1f, 1f);

            AudioClip clip = AudioClip.Create("ZAK_gun", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        static AudioClip _synthSwing, _synthAxeHit, _synthSwap;

        public void AxeSwing()
        {
            if (_oneShot == null) return;
            if (_synthSwing == null) _synthSwing = MakeSwingClip();
            _oneShot.pitch = UnityEngine.Random.Range(0.94f, 1.04f);
            _oneShot.PlayOneShot(_synthSwing, 0.55f);
            _oneShot.pitch = 1f;
        }

        /// <summary>
        /// Builds a 0.42 s whoosh from noise shaped by a sin² envelope that peaks halfway through,
        /// at 0.21 s.
        /// </summary>
        static AudioClip MakeSwingClip()
        {
            float dur = 0.42f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            System.Random rnd = new System.Random(8115);
            float lp = 0f, hp = 0f;
            for (int i = 0; i < n; i++)
            {
                // u runs from 0 to just under 1 across the clip and steers both the envelope and
                // the filter factors.
                float u = i / (float)SR / dur;
                // Whoosh: noise rising in band over the first part, envelope bell shaped so it lands under the hit
                float env = Mathf.Sin(u * Mathf.PI);
                env *= env;
                float nz = (float)(rnd.NextDouble() * 2.0 - 1.0);
                // The factors rise from 0.3 to 0.65 and from 0.05 to 0.15, and the difference of
                // the two low-passes is a band that climbs in pitch as u grows.
                lp = Mathf.Lerp(lp, nz, 0.3f + 0.35f * u);
                hp = Mathf.Lerp(hp, nz, 0.05f + 0.10f * u);
                s[i] = (lp - hp) * env * 1.5f;
            }
            float peak = 1e-6f;
            for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(s[i]));
            float norm = 0.5f / peak;
            for (int i = 0; i < n; i++) s[i] = Mathf.Clamp(s[i] * norm, -1f, 1f);
            AudioClip clip = AudioClip.Create("ZAK_axe_swing", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        public void AxeHit()
        {
            if (_oneShot == null) return;
            if (_synthAxeHit == null) _synthAxeHit = MakeAxeHitClip();
            _oneShot.pitch = UnityEngine.Random.Range(0.90f, 1.02f);
            _oneShot.PlayOneShot(_synthAxeHit, 0.75f);
            _oneShot.pitch = 1f;
        }

        /// <summary>
        /// Builds a 0.36 s strike from a 68 Hz body, metallic rings at 520 and 880 Hz that decay
        /// slower than the punch overtones, and a short noise burst, normalised to 0.7.
        /// </summary>
        static AudioClip MakeAxeHitClip()
        {
            float dur = 0.36f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            System.Random rnd = new System.Random(1974);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float bodyF = 68f;
                float body = Mathf.Sin(2f * Mathf.PI * bodyF * t) * Mathf.Exp(-t * 12f);
                float crack = Mathf.Sin(2f * Mathf.PI * 520f * t) * Mathf.Exp(-t * 9f) * 0.28f +
                              Mathf.Sin(2f * Mathf.PI * 880f * t) * Mathf.Exp(-t * 13f) * 0.14f;
                float nz = (float)(rnd.NextDouble() * 2.0 - 1.0);
                lp = Mathf.Lerp(lp, nz, 0.1f);
                s[i] = (body * 0.95f + crack + lp * Mathf.Exp(-t * 26f) * 1.2f);
            }
            float peak = 1e-6f;
            for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(s[i]));
            float norm = 0.7f / peak;
            for (int i = 0; i < n; i++) s[i] = Mathf.Clamp(s[i] * norm, -1f, 1f);
            AudioClip clip = AudioClip.Create("ZAK_axe_hit", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        public void WeaponSwap()
        {
            if (_oneShot == null) return;
            if (_synthSwap == null) _synthSwap = MakeSwapClip();
            _oneShot.pitch = UnityEngine.Random.Range(0.96f, 1.04f);
            _oneShot.PlayOneShot(_synthSwap, 0.55f);
            _oneShot.pitch = 1f;
        }

        /// <summary>
        /// Builds a 0.45 s cue: a sweeping tone and faint noise, both windowed by sin(uπ) so they
        /// are silent at the ends, then a decaying 210 Hz ping.
        /// </summary>
        static AudioClip MakeSwapClip()
        {
            float dur = 0.45f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            System.Random rnd = new System.Random(5231);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float u = t / dur;
                float nz = (float)(rnd.NextDouble() * 2.0 - 1.0);
                lp = Mathf.Lerp(lp, nz, 0.5f);
                // Rising tone, then a ping - sci-fi weapon readiness
                float tone = Mathf.Sin(2f * Mathf.PI * (180f + 320f * u) * t) * 0.16f * Mathf.Sin(u * Mathf.PI);
                // The ping starts 0.09 s before the clip ends, and by the last sample e^(-30 *
                // 0.09) ≈ 0.07 remains.
                float ping = (t > 0.36f) ? Mathf.Sin(2f * Mathf.PI * 210f * (t - 0.36f)) * Mathf.Exp(-(t - 0.36f) * 30f) * 0.9f : 0f;
                s[i] = tone * 0.5f + lp * 0.1f * Mathf.Sin(u * Mathf.PI) + ping;
            }
            float peak = 1e-6f;
            for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(s[i]));
            float norm = 0.55f / peak;
            for (int i = 0; i < n; i++) s[i] = Mathf.Clamp(s[i] * norm, -1f, 1f);
            AudioClip clip = AudioClip.Create("ZAK_weapon_swap", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        /// <summary>
        /// Builds a 0.5 s boom: a thud gliding from 64 Hz to 40 Hz over the first 0.22 s and then
        /// holding, plus noise low-passed twice for rumble, normalised to 0.9.
        /// </summary>
        static AudioClip MakeBoomClip()
        {
            float dur = 0.5f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            System.Random rnd = new System.Random(4242);
            float body = 0f, tail = 0f, ph = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float f = Mathf.Lerp(64f, 40f, Mathf.Clamp01(t / 0.22f));
                // The phase is accumulated instead of computed as f * t, so the glide has no
                // jumps; at 64 Hz each sample adds 64 * 2π / 44100 ≈ 0.0091 rad.
                ph += f * Mathf.PI * 2f / SR;
                float thud = Mathf.Sin(ph) * Mathf.Exp(-t * 8.5f);
                float nz = (float)(rnd.NextDouble() * 2.0 - 1.0);
                body = Mathf.Lerp(body, nz, 0.1f);
                tail = Mathf.Lerp(tail, body, 0.16f);
                s[i] = (thud * 0.95f + tail * Mathf.Exp(-t * 11f) * 2.4f) * 0.85f;
            }
            float peak = 1e-6f;
            for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(s[i]));
            float norm = 0.9f / peak;
            for (int i = 0; i < n; i++) s[i] = Mathf.Clamp(s[i] * norm, -1f, 1f);

            AudioClip clip = AudioClip.Create("ZAK_boom", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        void Update()
        {
            // The cooldowns count down before the rig check, but only while the component is
            // enabled, so they pause between End and Begin.
            _stepCdL -= Time.deltaTime;
            _stepCdR -= Time.deltaTime;
            if (_rig == null) return;

            // Absolute speed as a fraction of run speed, so reversing counts the same; half run
            // speed gives 0.5.
            float spd01 = Mathf.Clamp01(Mathf.Abs(_rig.CurrentSpeed) / ZakuProfile.RunSpeed);
            bool alive = _rig.Driving || _rig.AutoDriving;

            // Grounded and moving faster than 0.15 gives 0.06 to 0.24, e.g. 0.15 at spd01 0.5.
            // Otherwise the target is an idle 0.03 while driven, or 0.
            float servoTarget = (_rig.Grounded && Mathf.Abs(_rig.CurrentSpeed) > 0.15f)
                ? 0.06f + spd01 * 0.18f
                : (alive ? 0.03f : 0f);

            // Real servo loops get a narrower pitch curve than the synth.
            float servoPitch = _realServo
                ? 0.8f + spd01 * 0.4f + (_rig.Thrusting ? 0.15f : 0f)
                : 0.55f + spd01 * 2.1f + (_rig.Thrusting ? 0.45f : 0f);

            // Thrust gives 0.38 plus up to 0.18 as vertical speed approaches JumpVel, with falling
            // adding nothing because of the clamp. Airborne without thrust gives 0.14, and all
            // other cases give 0.
            float jetTarget = 0f;
            if (alive)
            {
                if (_rig.Thrusting)
                    jetTarget = 0.38f + Mathf.Clamp01(_rig.VerticalSpeed / ZakuProfile.JumpVel) * 0.18f;
                else if (!_rig.Grounded)
                    jetTarget = 0.14f;
            }

            // Spool burst and vent hiss once per edge
            if (_prevThrust != _rig.Thrusting)
            {
                // Edges are handled even when the rig is not driven. Thrust start restarts the
                // spool burst, and thrust stop cuts it and plays the vent hiss.
                if (_rig.Thrusting)
                {
                    PlayRestart(_ignite, _spoolClip, 0.5f, 1f);
                }
                else
                {
                    if (_ignite != null && _ignite.isPlaying) _ignite.Stop();
                    if (_oneShot != null && _hissClip != null) _oneShot.PlayOneShot(_hissClip, 0.4f);
                }
            }
            _prevThrust = _rig.Thrusting;

            // Ease levels so speed changes and thrust edges do not snap
            _servoLevel = Mathf.MoveTowards(_servoLevel, servoTarget, Time.deltaTime * 3.5f);
            // The jet rises at 7 per second and falls at 2.5, so 0 to 0.38 takes about 0.05 s and
            // the fall back takes about 0.15 s. The servo moves at 3.5 per second in both
            // directions.
            _jetLevel = Mathf.MoveTowards(_jetLevel, jetTarget, Time.deltaTime * (jetTarget > _jetLevel ? 7f : 2.5f));

            // Pitch follows slow motion down to a floor of 0.05, which also applies when timeScale
            // is 0, and never goes above normal pitch.
            float ts = Mathf.Clamp(Time.timeScale, 0.05f, 1f);

            _servo.pitch = servoPitch * ts;
            _servo.volume = _servoLevel;
            // The servo filter opens from 520 Hz at a standstill to 3200 Hz at run speed.
            _servoLp.cutoffFrequency = Mathf.Lerp(520f, 3200f, spd01);

            // Thrust raises the jet from 0.85 to 1.3, and a bank jet is scaled by 0.82, e.g. 1.066
            // while thrusting.
            _jet.pitch = (_rig.Thrusting ? 1.3f : 0.85f) * (_realJet ? 0.82f : 1f) * ts;
            _jet.volume = _jetLevel;
            // The filter fully opens only at a level of 1/1.4 ≈ 0.71, above the highest target of
            // 0.56, so full thrust peaks near 1400 + 6600 * 0.784 ≈ 6574 Hz.
            _jetLp.cutoffFrequency = Mathf.Lerp(1400f, 8000f, Mathf.Clamp01(_jetLevel * 1.4f));
        }

        // Low rumble of three harmonics with a faint gear whine and noise hum
        static AudioClip MakeServoClip()
        {
            // Exactly one second of samples. Every sine layer has a whole number of hertz, so it
            // ends in phase with its start and the loop point is smooth apart from the noise hum.
            int n = SR;
            float[] s = new float[n];
            System.Random rnd = new System.Random(1234);
            // Phases are kept in cycles as doubles and converted to radians per sample.
            double d0 = 0, d1 = 0, d2 = 0;
            double b0 = 48, b1 = 96, b2 = 144;
            float hum = 0f;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                d0 += b0 / SR; d1 += b1 / SR; d2 += b2 / SR;
                float v = Mathf.Sin((float)(d0 * Mathf.PI * 2.0)) * 0.62f
                        + Mathf.Sin((float)(d1 * Mathf.PI * 2.0)) * 0.28f
                        + Mathf.Sin((float)(d2 * Mathf.PI * 2.0)) * 0.10f;
                v += Mathf.Sin((float)(2.0 * Mathf.PI * 720.0 * t)) * 0.028f; // faint gear whine
                float nz = (float)(rnd.NextDouble() * 2.0 - 1.0);
                hum = Mathf.Lerp(hum, nz, 0.04f);
                v += hum * 0.09f;
                s[i] = v * 0.48f;
            }
            AudioClip clip = AudioClip.Create("ZAK_servo", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        // Bandpassed noise roar over a low tone, faint high tone for exhaust sizzle
        static AudioClip MakeJetClip()
        {
            // One second long, with whole-hertz tones at 38 and 1240 Hz. The band is the
            // difference between a fast (0.45) and a slow (0.04) low-pass of the same noise.
            int n = SR;
            float[] s = new float[n];
            System.Random rnd = new System.Random(5678);
            float lp1 = 0f, lp2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float nz = (float)(rnd.NextDouble() * 2.0 - 1.0);
                lp1 = Mathf.Lerp(lp1, nz, 0.45f);
                lp2 = Mathf.Lerp(lp2, nz, 0.04f);
                float band = (lp1 - lp2) * 1.9f;
                float tone = Mathf.Sin((float)(2.0 * Mathf.PI * 38.0 * i / (double)SR)) * 0.42f;
                float shelf = Mathf.Sin((float)(2.0 * Mathf.PI * 1240.0 * i / (double)SR)) * 0.055f;
                s[i] = Mathf.Clamp(band + tone + shelf, -1f, 1f) * 0.52f;
            }
            AudioClip clip = AudioClip.Create("ZAK_jet", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        // 420 ms turbine winding up: filtered noise that blooms in level,
        // with a rising sine under it
        static AudioClip MakeSpoolClip()
        {
            // Not normalised, so its level comes straight from the mix and the 0.8 factor.
            float dur = 0.42f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            System.Random rnd = new System.Random(2468);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float u = t / dur;
                // Bell envelope so the tail is silent
                float swell = Mathf.Sin(u * Mathf.PI);
                float nz = (float)(rnd.NextDouble() * 2.0 - 1.0);
                // The filter factor climbs from 0.12 to 0.67, so the noise brightens as the burst
                // grows.
                float cutoff = 0.12f + 0.55f * u;
                lp = Mathf.Lerp(lp, nz, cutoff);
                float rise = Mathf.Sin(2f * Mathf.PI * (90f + 220f * u) * t) * 0.12f;
                s[i] = (lp * 1.4f + rise) * swell * 0.8f;
            }
            AudioClip clip = AudioClip.Create("ZAK_spool", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        // Short decaying fizz, plays once per vent as the jets cut
        static AudioClip MakeHissClip()
        {
            // Not normalised; e^(-14t) leaves about 0.046 of the start level at the final sample.
            float dur = 0.22f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            System.Random rnd = new System.Random(9753);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float decay = Mathf.Exp(-t * 14f);
                float nz = (float)(rnd.NextDouble() * 2.0 - 1.0);
                lp = Mathf.Lerp(lp, nz, 0.6f);
                s[i] = lp * decay * 0.9f;
            }
            AudioClip clip = AudioClip.Create("ZAK_hiss", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        /// <summary>
        /// Uses an unseeded Random, so unlike the other clips each Init gets a slightly different
        /// step. Heavy gives 0.7 s with slow decay (7.5), light gives 0.3 s with fast decay (18).
        /// </summary>
        static AudioClip MakeStepClip(bool heavy)
        {
            float dur = heavy ? 0.7f : 0.3f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            System.Random rnd = new System.Random();

            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float env = Mathf.Exp(-t * (heavy ? 7.5f : 18f));

                float nz = (float)(rnd.NextDouble() * 2.0 - 1.0);
                lp = Mathf.Lerp(lp, nz, 0.30f);

                // Pitch drop like a real strike: thud slides from 92 Hz down to 26 Hz
                float f0 = heavy ? 92f : 80f;
                // The light step slides from 80 Hz to 38 Hz instead.
                float f1 = heavy ? 26f : 38f;
                // u = e^(-9t), so at t = 0.1 the heavy thud is at 26 + 66 * 0.41 ≈ 53 Hz.
                float u = Mathf.Exp(-t * 9f);
                float freq = f1 + (f0 - f1) * u;
                float thud = Mathf.Sin(2f * Mathf.PI * freq * t);
                float over = Mathf.Sin(2f * Mathf.PI * (freq * 2.7f) * t + 0.4f) * 0.24f
                           + Mathf.Sin(2f * Mathf.PI * (freq * 5.1f) * t + 1.1f) * 0.10f;

                // The light step is scaled to 0.68 of the heavy mix.
                s[i] = ((thud * 0.72f + lp * 0.55f + over) * env) * (heavy ? 1f : 0.68f);
            }

            AudioClip clip = AudioClip.Create(heavy ? "ZAK_land" : "ZAK_step", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        // A bank clip replaces the procedural clip of the same key. A loop
        // swapped in while the rig runs is started right away.
        void OnBankClip(string key, AudioClip clip)
        {
            // Null clips are ignored and unknown keys match no case, so neither changes any state.
            if (clip == null) return;

            switch (key)
            {
                case "servo":
                    // The flag switches Update to the narrower servo pitch curve. The loop is
                    // started here only while enabled; otherwise Begin starts it.
                    _realServo = true;
                    _servo.clip = clip;
                    if (enabled && !_servo.isPlaying) _servo.Play();
                    break;
                case "jet":
                    // The flag scales the jet pitch by 0.82 in Update.
                    _realJet = true;
                    _jet.clip = clip;
                    if (enabled && !_jet.isPlaying) _jet.Play();
                    break;
                // These are stored only; Footstep, Land, StompImpact and PlayRestart read the
                // fields each time they play.
                case "step": _stepClip = clip; break;
                case "land": _landClip = clip; break;
                case "ignite": _spoolClip = clip; break;
                case "hiss":
                    // The flag only changes the CueVent level.
                    _realHiss = true;
                    _hissClip = clip;
                    break;
            }
        }
    }
}
