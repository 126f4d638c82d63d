/*
 * Plays the rig's sounds. Init builds child audio voices and synthesized fallback clips, then
 * takes clips from GundamSoundBank, now and as they load, in place of the synthesized ones. The
 * component stays disabled until Begin, so Update only runs between Begin and End. Each frame it
 * reads the rig's speed, ground and thrust state and eases the looping servo and jet volumes
 * toward targets. Other code fires one-shot cues such as Footstep, Land, Boom, PunchImpact,
 * KickImpact and StompImpact. AttachFeet must run before Footstep or Land, which do nothing while
 * the ankle sources are null.
 */
using System;
using UnityEngine;

namespace HorizonCar
{
    public class GundamAudio : MonoBehaviour
    {
        private GundamRig _rig;
        /// <summary>
        /// _servo and _jet are looping 2D voices; the other voices built in Init are set to
        /// non-looping, and _footL/_footR are 3D sources on the ankles.
        /// </summary>
        private AudioSource _servo, _jet, _oneShot, _boom, _ignite, _footL, _footR;
        private AudioSource _stompLand, _stompHiss;
        private AudioLowPassFilter _servoLp, _jetLp;
        private AudioClip _stepClip, _landClip, _spoolClip, _hissClip;
        /// <summary>
        /// _boomLastT starts at -10 so the first Boom is always more than 0.35 s after it and
        /// starts a new burst; the step cooldowns count down in Update.
        /// </summary>
        private float _servoLevel, _jetLevel, _stepCdL, _stepCdR, _boomLastT = -10f;
        private bool _prevThrust;
        /// <summary>
        /// Set once a sound-bank clip replaces the synthesized one; Update uses them to change
        /// pitch, and CueVent uses _realHiss to choose its volume.
        /// </summary>
        private bool _realServo, _realJet, _realHiss;
        private int _boomBurst;
        /// <summary>
        /// Sample rate of every synthesized clip, so n = SR * dur samples; for example 0.5 s gives
        /// 22050.
        /// </summary>
        private const int SR = 44100;

        public void Init(GundamRig rig)
        {
            _rig = rig;
            // Servo and jet start as silent loops; their cutoffs here are replaced every frame in
            // Update.
            _servo = NewVoice("GND_V_servo", MakeServoClip(), 900f, out _servoLp);
            _jet = NewVoice("GND_V_jet", MakeJetClip(), 2400f, out _jetLp);
            AudioLowPassFilter fxLp;
            // The filter reference for the one-shot voices is discarded, and the 20000 Hz cutoff
            // sits near the top of the audible range.
            _oneShot = NewVoice("GND_V_shot", null, 20000f, out fxLp);
            _oneShot.loop = false;
            _oneShot.volume = 1f;
            _boom = NewVoice("GND_V_boom", null, 20000f, out fxLp);
            _boom.loop = false;
            _boom.volume = 1f;
            _ignite = NewVoice("GND_V_ignite", null, 20000f, out fxLp);
            _ignite.loop = false;
            _ignite.volume = 1f;
            _stompLand = NewVoice("GND_V_stompLand", null, 20000f, out fxLp);
            _stompLand.loop = false;
            _stompLand.volume = 1f;
            // Stomp voices keep a lowered pitch (0.62 and 0.5) that nothing in this code resets,
            // so stomps always sound deeper than the same clips on the feet.
            _stompLand.pitch = 0.62f;
            _stompHiss = NewVoice("GND_V_stompHiss", null, 20000f, out fxLp);
            _stompHiss.loop = false;
            _stompHiss.volume = 1f;
            _stompHiss.pitch = 0.5f;
            // Synthesized defaults must exist before ApplyBankClips, which only overwrites them
            // when the bank returns a non-null clip.
            _stepClip = MakeStepClip(false);
            _landClip = MakeStepClip(true);
            _spoolClip = MakeSpoolClip();
            _hissClip = MakeHissClip();
            // Pack sounds replace these where present.
            GundamSoundBank.BeginLoad(ModdingForDummies.Utilities.rootPath, CarManager.Instance);
            GundamSoundBank.ClipLoaded += (Action<string, AudioClip>)OnBankClip;
            ApplyBankClips();
            // Keeps Update from running until Begin.
            enabled = false;
        }

        private void OnDestroy()
        {
            // The event is reached through the type rather than an instance, so without this the
            // handler would keep running after the component is destroyed.
            GundamSoundBank.ClipLoaded -= (Action<string, AudioClip>)OnBankClip;
        }

        private void ApplyBankClips()
        {
            // The bank key "ignite" fills _spoolClip, the clip the ignition cue plays.
            OnBankClip("servo", GundamSoundBank.Get("servo"));
            OnBankClip("jet", GundamSoundBank.Get("jet"));
            OnBankClip("step", GundamSoundBank.Get("step"));
            OnBankClip("land", GundamSoundBank.Get("land"));
            OnBankClip("ignite", GundamSoundBank.Get("ignite"));
            OnBankClip("hiss", GundamSoundBank.Get("hiss"));
        }

        // A real clip arrived: swap it onto the matching voice.
        private void OnBankClip(string key, AudioClip clip)
        {
            // A null clip means the bank has none for this key, so the synthesized clip stays.
            if (clip == null)
                return;
            if (key == "servo")
            {
                _realServo = true;
                _servo.clip = clip;
                // Only starts the loop while active; if disabled, Begin starts it later.
                if (enabled && !_servo.isPlaying)
                    _servo.Play();
            }
            else if (key == "jet")
            {
                _realJet = true;
                _jet.clip = clip;
                if (enabled && !_jet.isPlaying)
                    _jet.Play();
            }
            else if (key == "step")
                _stepClip = clip;
            else if (key == "land")
                _landClip = clip;
            else if (key == "ignite")
                _spoolClip = clip;
            else if (key == "hiss")
            {
                _realHiss = true;
                _hissClip = clip;
            }
        }

        /// <summary>
        /// Makes a child object with a 2D, doppler-free, silent looping source and its own low-pass
        /// filter; callers switch loop and volume for one-shot voices.
        /// </summary>
        private AudioSource NewVoice(string name, AudioClip clip, float cutoff, out AudioLowPassFilter lp)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.spatialBlend = 0f;
            src.dopplerLevel = 0f;
            src.playOnAwake = false;
            src.volume = 0f;
            src.pitch = 1f;
            lp = go.AddComponent<AudioLowPassFilter>();
            lp.cutoffFrequency = cutoff;
            lp.lowpassResonanceQ = 1f;
            return src;
        }

        /// <summary>
        /// Starts the loops at their current volume; Update then ramps volume toward the targets.
        /// </summary>
        public void Begin()
        {
            enabled = true;
            if (!_servo.isPlaying) _servo.Play();
            if (!_jet.isPlaying) _jet.Play();
        }

        public void End()
        {
            // Servo and jet are muted rather than stopped, so Begin can resume them.
            enabled = false;
            if (_servo != null)
                _servo.volume = 0f;
            if (_jet != null)
                _jet.volume = 0f;
            if (_ignite != null)
                _ignite.Stop();
            if (_oneShot != null)
                _oneShot.Stop();
            if (_stompLand != null)
                _stompLand.Stop();
            if (_stompHiss != null)
                _stompHiss.Stop();
        }

        /// <summary>
        /// Adds the sources directly to the ankle objects, so steps are positioned at each foot.
        /// </summary>
        public void AttachFeet(Transform leftAnkle, Transform rightAnkle)
        {
            _footL = MakeFoot(leftAnkle);
            _footR = MakeFoot(rightAnkle);
        }

        private AudioSource MakeFoot(Transform ankle)
        {
            AudioSource src = ankle.gameObject.AddComponent<AudioSource>();
            src.clip = _stepClip;
            src.loop = false;
            src.spatialBlend = 1f;
            // Full volume is kept out to 2.5 units scaled by GundamProfile.K before distance
            // attenuation starts.
            src.minDistance = 2.5f * GundamProfile.K;
            src.maxDistance = 60f;
            src.playOnAwake = false;
            src.volume = 1f;
            return src;
        }

        /// <summary>
        /// Each foot has a 0.14 s cooldown, and calls during it are dropped. Volume is 0.55 at
        /// strength 0 and 1.0 at strength 1, clamped above that; pitch varies between 0.92 and
        /// 1.06.
        /// </summary>
        public void Footstep(bool left, float strength)
        {
            AudioSource src = left ? _footL : _footR;
            if (src == null)
                return;
            if (left)
            {
                if (_stepCdL > 0f)
                    return;
                _stepCdL = 0.14f;
            }
            else
            {
                if (_stepCdR > 0f)
                    return;
                _stepCdR = 0.14f;
            }
            src.clip = _stepClip;
            src.volume = Mathf.Clamp01(0.55f + strength * 0.45f);
            src.pitch = UnityEngine.Random.Range(0.92f, 1.06f);
            src.Play();
        }

        /// <summary>
        /// Both feet play the land clip at once with no cooldown; strength 0 gives 0.65 volume and
        /// 1 gives 1.0, and pitch is lower (0.82 to 0.94) than footsteps.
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

        /// <summary>
        /// Stops first so the clip restarts from its beginning even if it was already playing.
        /// </summary>
        private static void PlayRestart(AudioSource src, AudioClip clip, float vol, float pitch)
        {
            if (src == null || clip == null)
                return;
            src.Stop();
            src.clip = clip;
            src.volume = vol;
            src.pitch = pitch;
            src.Play();
        }

        // Public one-shot cues.
        public void CueIgnition()
        {
            PlayRestart(_ignite, _spoolClip, 0.5f, 1f);
        }

        /// <summary>
        /// A loaded hiss plays at 0.5 and the synthesized one at 0.35.
        /// </summary>
        public void CueVent()
        {
            if (_oneShot != null && _hissClip != null)
                _oneShot.PlayOneShot(_hissClip, _realHiss ? 0.5f : 0.35f);
        }

        // External blast: _boom only (never the same source).
        private static AudioClip _synthBoom;
        /// <summary>
        /// Volume falls linearly to zero at 70 units and drops for repeats within 0.35 s. At dist
        /// 35 the first blast gets 0.5*0.55 = 0.275, the second 0.275/1.7 ≈ 0.162, and the third
        /// 0.275/2.4 ≈ 0.115. Anything at or below 0.02 is skipped, so a first blast is silent from
        /// about 67.5 units.
        /// </summary>
        public void Boom(float dist)
        {
            if (_boom == null)
                return;
            if (_synthBoom == null)
                _synthBoom = MakeBoomClip();
            float now = Time.time;
            if (now - _boomLastT > 0.35f)
                _boomBurst = 0;
            _boomLastT = now;
            _boomBurst++;
            float dens = 1f / (1f + 0.7f * (_boomBurst - 1));
            float vol = Mathf.Clamp01(1f - dist / 70f) * 0.55f * dens;
            if (vol <= 0.02f)
                return;
            // Random pitch per blast, then the voice is set back to 1.
            _boom.pitch = UnityEngine.Random.Range(0.88f, 1.06f);
            _boom.PlayOneShot(_synthBoom, vol);
            _boom.pitch = 1f;
        }

        // Punch moment: a sharp SYNTHESIZED impact (separate clip from the boom).
        private static AudioClip _synthPunch;
        /// <summary>
        /// Shares _oneShot with the kick and vent cues, but PlayOneShot lets them overlap.
        /// </summary>
        public void PunchImpact()
        {
            if (_oneShot == null)
                return;
            if (_synthPunch == null)
                _synthPunch = MakePunchClip();
            _oneShot.pitch = UnityEngine.Random.Range(0.93f, 1.07f);
            _oneShot.PlayOneShot(_synthPunch, 0.6f);
            _oneShot.pitch = 1f;
        }

        // Kick moment: a SYNTHESIZED clang with its own pitch/decay so the two attacks don't sound alike.
        private static AudioClip _synthKick;
        public void KickImpact()
        {
            if (_oneShot == null)
                return;
            if (_synthKick == null)
                _synthKick = MakeKickClip();
            _oneShot.pitch = UnityEngine.Random.Range(0.9f, 1.04f);
            _oneShot.PlayOneShot(_synthKick, 0.62f);
            _oneShot.pitch = 1f;
        }

        /// <summary>
        /// Plays on the two stomp voices, with their lowered pitches from Init.
        /// </summary>
        public void StompImpact()
        {
            if (_oneShot == null)
                return;
            if (_landClip != null)
            {
                _stompLand.PlayOneShot(_landClip, 1f);
            }
            if (_hissClip != null)
            {
                _stompHiss.PlayOneShot(_hissClip, 0.35f);
            }
        }

        /// <summary>
        /// The tone sweeps from 64 to 40 Hz over the first 0.22 s with exponential decay, mixed
        /// with smoothed noise. The result is then normalized to a 0.9 peak. The fixed seed makes
        /// the clip identical on every run.
        /// </summary>
        private static AudioClip MakeBoomClip()
        {
            const float dur = 0.5f;
            int n = (int)(SR * dur);
            float[] d = new float[n];
            var rnd = new System.Random(4242);
            float raw = 0f, lp = 0f, phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float f = Mathf.Lerp(64f, 40f, Mathf.Clamp01(t / 0.22f));
                // Accumulating phase keeps the wave continuous while the frequency changes.
                phase += f * Mathf.PI * 2f / SR;
                float sub = Mathf.Sin(phase) * Mathf.Exp(-t * 8.5f);
                float noise = (float)(rnd.NextDouble() * 2 - 1);
                // Two chained Lerp steps act as one-pole low-pass filters, turning the white noise
                // into a low rumble.
                raw = Mathf.Lerp(raw, noise, 0.1f);
                lp = Mathf.Lerp(lp, raw, 0.16f);
                d[i] = (sub * 0.95f + lp * Mathf.Exp(-t * 11f) * 2.4f) * 0.85f;
            }
            // Starting the peak at 1e-6 keeps the division finite for an all-zero buffer.
            float pk = 1e-6f;
            for (int i = 0; i < n; i++) pk = Mathf.Max(pk, Mathf.Abs(d[i]));
            float amp = 0.9f / pk;
            for (int i = 0; i < n; i++) d[i] = Mathf.Clamp(d[i] * amp, -1f, 1f);
            var clip = AudioClip.Create("GND_boom", n, 1, SR, false);
            clip.SetData(d, 0);
            return clip;
        }

        /// <summary>
        /// A 74 Hz tone with 168 and 247 Hz partials plus a short filtered-noise tick, normalized
        /// to a 0.62 peak over 0.28 s.
        /// </summary>
        private static AudioClip MakePunchClip()
        {
            const float dur = 0.28f;
            int n = (int)(SR * dur);
            float[] d = new float[n];
            var rnd = new System.Random(9091);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float tone = Mathf.Sin(2f * Mathf.PI * 74f * t) * Mathf.Exp(-t * 15f);
                float hi = (Mathf.Sin(2f * Mathf.PI * 168f * t) * Mathf.Exp(-t * 19f) * 0.55f
                          + Mathf.Sin(2f * Mathf.PI * 247f * t) * Mathf.Exp(-t * 24f) * 0.3f);
                float white = (float)(rnd.NextDouble() * 2 - 1);
                lp = Mathf.Lerp(lp, white, 0.07f);
                float tick = lp * Mathf.Exp(-t * 30f) * 1.6f;
                d[i] = tone * 0.95f + hi + tick;
            }
            float pk = 1e-6f;
            for (int i = 0; i < n; i++) pk = Mathf.Max(pk, Mathf.Abs(d[i]));
            float amp = 0.62f / pk;
            for (int i = 0; i < n; i++) d[i] = Mathf.Clamp(d[i] * amp, -1f, 1f);
            var clip = AudioClip.Create("GND_punch", n, 1, SR, false);
            clip.SetData(d, 0);
            return clip;
        }

        /// <summary>
        /// Lower (56 Hz) and slower-decaying than the punch, with a 0.64 peak over 0.32 s.
        /// </summary>
        private static AudioClip MakeKickClip()
        {
            const float dur = 0.32f;
            int n = (int)(SR * dur);
            float[] d = new float[n];
            var rnd = new System.Random(3377);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float tone = Mathf.Sin(2f * Mathf.PI * 56f * t) * Mathf.Exp(-t * 13f);
                float hi = (Mathf.Sin(2f * Mathf.PI * 142f * t) * Mathf.Exp(-t * 17f) * 0.5f
                          + Mathf.Sin(2f * Mathf.PI * 214f * t) * Mathf.Exp(-t * 22f) * 0.26f);
                float white = (float)(rnd.NextDouble() * 2 - 1);
                lp = Mathf.Lerp(lp, white, 0.06f);
                float tick = lp * Mathf.Exp(-t * 28f) * 1.4f;
                d[i] = tone * 1.05f + hi + tick;
            }
            float pk = 1e-6f;
            for (int i = 0; i < n; i++) pk = Mathf.Max(pk, Mathf.Abs(d[i]));
            float amp = 0.64f / pk;
            for (int i = 0; i < n; i++) d[i] = Mathf.Clamp(d[i] * amp, -1f, 1f);
            var clip = AudioClip.Create("GND_kick", n, 1, SR, false);
            clip.SetData(d, 0);
            return clip;
        }

        private void Update()
        {
            // Cooldowns keep decreasing below zero; Footstep only checks whether they are above 0.
            _stepCdL -= Time.deltaTime;
            _stepCdR -= Time.deltaTime;
            if (_rig == null)
                return;
            // speed01 is speed relative to run speed, for example half of RunSpeed gives 0.5.
            float speed01 = Mathf.Clamp01(Mathf.Abs(_rig.CurrentSpeed) / GundamProfile.RunSpeed);
            bool walking = _rig.Driving || _rig.AutoDriving;
            // Servo: movement hum, present whenever walking or running on the ground.
            float t1 = _rig.Grounded && Mathf.Abs(_rig.CurrentSpeed) > 0.15f
                ? 0.06f + speed01 * 0.18f
                : (walking ? 0.03f : 0f);
            // The real servo track is brighter/busier — ease the pitch swing for it (tame ear-piercing highs).
            float t2 = _realServo
                ? 0.8f + speed01 * 0.4f + (_rig.Thrusting ? 0.15f : 0f)
                : 0.55f + speed01 * 2.1f + (_rig.Thrusting ? 0.45f : 0f);
            // Jet.
            float t3 = 0f;
            // The jet sounds only while driven. When thrusting it is 0.38, plus up to 0.18 as
            // vertical speed nears JumpVel. When airborne without thrust it falls to 0.14.
            if (walking)
            {
                if (_rig.Thrusting)
                    t3 = 0.38f + Mathf.Clamp01(_rig.VerticalSpeed / GundamProfile.JumpVel) * 0.18f;
                else if (!_rig.Grounded)
                    t3 = 0.14f;
            }

            // Acts only on thrust changes: starting restarts the spool clip, and stopping cuts it
            // and plays a 0.4 hiss.
            if (_prevThrust != _rig.Thrusting)
            {
                if (_rig.Thrusting)
                    PlayRestart(_ignite, _spoolClip, 0.5f, 1f);
                else
                {
                    if (_ignite != null && _ignite.isPlaying)
                        _ignite.Stop();
                    if (_oneShot != null && _hissClip != null)
                        _oneShot.PlayOneShot(_hissClip, 0.4f);
                }
            }
            _prevThrust = _rig.Thrusting;
            // Servo volume moves 3.5 per second, so 0 to 0.24 takes about 0.07 s.
            _servoLevel = Mathf.MoveTowards(_servoLevel, t1, Time.deltaTime * 3.5f);
            // The jet rises at 7 per second and falls at 2.5, so a 0.56 level fades out in about
            // 0.22 s.
            _jetLevel = Mathf.MoveTowards(_jetLevel, t3, Time.deltaTime * (t3 > _jetLevel ? 7f : 2.5f));
            // Slow motion lowers loop pitch; the 0.05 floor keeps pitch above zero, and time
            // scales above 1 don't raise it.
            float ts = Mathf.Clamp(Time.timeScale, 0.05f, 1f);
            _servo.pitch = t2 * ts;
            _servo.volume = _servoLevel;
            // The servo's filter opens from 520 Hz at rest to 3200 Hz at run speed.
            _servoLp.cutoffFrequency = Mathf.Lerp(520f, 3200f, speed01);
            _jet.pitch = (_rig.Thrusting ? 1.3f : 0.85f) * (_realJet ? 0.82f : 1f) * ts;
            _jet.volume = _jetLevel;
            // The jet's cutoff reaches 8000 Hz once its level is about 0.714 or higher.
            _jetLp.cutoffFrequency = Mathf.Lerp(1400f, 8000f, Mathf.Clamp01(_jetLevel * 1.4f));
        }

        // -------------------------------------------------- synthesis --

        private static AudioClip MakeServoClip()
        {
            // Builds a one-second loop. The 48, 96 and 144 Hz partials complete whole cycles in
            // that second, so they meet the loop point in phase.
            int n = SR;
            float[] d = new float[n];
            var rnd = new System.Random(1234);
            double p1 = 0, p2 = 0, p3 = 0;
            const double f1 = 48, f2 = f1 * 2, f3 = f1 * 3;
            float filt = 0f;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                p1 += f1 / SR;
                p2 += f2 / SR;
                p3 += f3 / SR;
                float s = Mathf.Sin((float)(p1 * Mathf.PI * 2)) * 0.62f
                          + Mathf.Sin((float)(p2 * Mathf.PI * 2)) * 0.28f
                          + Mathf.Sin((float)(p3 * Mathf.PI * 2)) * 0.1f;
                s += Mathf.Sin((float)(4523.8935470581055 * t)) * 0.028f;
                float hiss = (float)(rnd.NextDouble() * 2 - 1);
                // Heavily smoothed noise adds a low hiss under the tones.
                filt = Mathf.Lerp(filt, hiss, 0.04f);
                s += filt * 0.09f;
                d[i] = s * 0.48f;
            }
            var clip = AudioClip.Create("GND_servo", n, 1, SR, false);
            clip.SetData(d, 0);
            return clip;
        }

        private static AudioClip MakeJetClip()
        {
            // Builds a one-second loop of noise shaped by the difference of a fast and a slow
            // smoother, plus two sine terms, clamped to ±1 and scaled to 0.52.
            int n = SR;
            float[] d = new float[n];
            var rnd = new System.Random(5678);
            float hp = 0f, lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float white = (float)(rnd.NextDouble() * 2 - 1);
                hp = Mathf.Lerp(hp, white, 0.45f);
                lp = Mathf.Lerp(lp, white, 0.04f);
                float body = Mathf.Sin((float)(238.76104831695557 * i / SR)) * 0.42f;
                float whine = Mathf.Sin((float)(7791.149997711182 * i / SR)) * 0.055f;
                float s = (hp - lp) * 1.9f + body + whine;
                d[i] = Mathf.Clamp(s, -1f, 1f) * 0.52f;
            }
            var clip = AudioClip.Create("GND_jet", n, 1, SR, false);
            clip.SetData(d, 0);
            return clip;
        }

        /// <summary>
        /// Builds a 0.42 s burst with a half-sine envelope. Its noise filter opens from 0.12 to
        /// 0.67 and its whine's frequency factor rises from 90 to 310 over the clip.
        /// </summary>
        private static AudioClip MakeSpoolClip()
        {
            const float dur = 0.42f;
            int n = (int)(SR * dur);
            float[] d = new float[n];
            var rnd = new System.Random(2468);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float u = t / dur;
                float env = Mathf.Sin(u * Mathf.PI);
                float white = (float)(rnd.NextDouble() * 2 - 1);
                float cut = 0.12f + u * 0.55f;
                lp = Mathf.Lerp(lp, white, cut);
                float whine = Mathf.Sin(2f * Mathf.PI * (90f + 220f * u) * t) * 0.12f;
                d[i] = (lp * 1.4f + whine) * env * 0.8f;
            }
            var clip = AudioClip.Create("GND_spool", n, 1, SR, false);
            clip.SetData(d, 0);
            return clip;
        }

        /// <summary>
        /// A 0.22 s burst of lightly smoothed noise with fast exponential decay.
        /// </summary>
        private static AudioClip MakeHissClip()
        {
            const float dur = 0.22f;
            int n = (int)(SR * dur);
            float[] d = new float[n];
            var rnd = new System.Random(9753);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float env = Mathf.Exp(-t * 14f);
                float white = (float)(rnd.NextDouble() * 2 - 1);
                lp = Mathf.Lerp(lp, white, 0.6f);
                d[i] = lp * env * 0.9f;
            }
            var clip = AudioClip.Create("GND_hiss", n, 1, SR, false);
            clip.SetData(d, 0);
            return clip;
        }

        /// <summary>
        /// Heavy gives the 0.7 s land clip, gliding from 92 toward 26 Hz with slow decay; light
        /// gives the 0.3 s step, from 80 toward 38 Hz, scaled by 0.68.
        /// </summary>
        private static AudioClip MakeStepClip(bool heavy)
        {
            float dur = heavy ? 0.7f : 0.3f;
            int n = (int)(SR * dur);
            float[] d = new float[n];
            // Unseeded, so each call produces different noise.
            var rnd = new System.Random();
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float env = heavy
                    ? Mathf.Exp(-t * 7.5f)
                    : Mathf.Exp(-t * 18f);
                float white = (float)(rnd.NextDouble() * 2 - 1);
                lp = Mathf.Lerp(lp, white, 0.3f);
                float f0 = heavy ? 92f : 80f;
                float f1 = heavy ? 26f : 38f;
                float fe = Mathf.Exp(-t * 9f);
                // f starts at f0 and settles toward f1; for a light step at t = 0.1 s, f ≈ 38 +
                // 42*0.41 ≈ 55 Hz.
                float f = f1 + (f0 - f1) * fe;
                float s = Mathf.Sin(2f * Mathf.PI * f * t);
                float harm = Mathf.Sin(2f * Mathf.PI * (f * 2.7f) * t + 0.4f) * 0.24f
                     + Mathf.Sin(2f * Mathf.PI * (f * 5.1f) * t + 1.1f) * 0.1f;
                d[i] = (s * 0.72f + lp * 0.55f + harm) * env * (heavy ? 1f : 0.68f);
            }
            var clip = AudioClip.Create(heavy ? "GND_land" : "GND_step", n, 1, SR, false);
            clip.SetData(d, 0);
            return clip;
        }
    }
}
