/*
 * Produces all of the suit's sound from one component: looping 2D voices for the servo hum, jet
 * wash and a sustained beam, several one-shot voices, and two 3D footstep sources attached to the
 * ankles. Init builds the voices and procedural clips, then subscribes to the sound bank so
 * recorded clips overwrite the synth ones by key. Begin enables the component so that each frame
 * Update sets volume, pitch and filter cutoff from the rig's speed, grounding and thrust state.
 * End disables it and silences the voices. The public cue and impact methods play one-shots, and
 * many of them build their synth clip once into a static field shared by every instance.
 */
using System;
using UnityEngine;

namespace HorizonCar
{
    // Audio for the suit. Every voice is synthesized here, so the suit still makes sounds when the
    // sound bank has nothing to offer; recorded clips from the bank replace the synth ones as they load.
    public class StrikeFreedomAudio : MonoBehaviour
    {
        /// <summary>
        /// Sample rate for every synth clip.
        /// </summary>
        private const int SR = 44100;

        /// <summary>
        /// Supplies the speed, grounding and thrust flags that Update reads; with it null, Update
        /// still runs the laser ramp and step cooldowns but skips the servo and jet.
        /// </summary>
        private StrikeFreedomRig _rig;
        /// <summary>
        /// Looping 2D voices; their volumes start at 0 and Update sets them every frame while the
        /// component is enabled.
        /// </summary>
        private AudioSource _servo;
        private AudioSource _jet;
        private AudioSource _laser;
        /// <summary>
        /// One-shot voices. Most cues go through _oneShot with PlayOneShot, so overlapping cues mix
        /// instead of cutting each other off; _boom, _ignite, _stomp and _stompHiss are separate so
        /// their own pitch settings and Stop calls leave the shared voice alone.
        /// </summary>
        private AudioSource _oneShot;
        private AudioSource _boom;
        private AudioSource _ignite;
        private AudioSource _stomp;
        private AudioSource _stompHiss;
        /// <summary>
        /// Ankle-mounted 3D sources created by AttachFeet; they are null until then, and Footstep
        /// and Land skip a missing one.
        /// </summary>
        private AudioSource _footL;
        private AudioSource _footR;
        /// <summary>
        /// Per-voice low-pass filters whose cutoffs Update moves with speed and jet level.
        /// </summary>
        private AudioLowPassFilter _servoLp;
        private AudioLowPassFilter _jetLp;
        /// <summary>
        /// These clips start out synthesized, and OnBankClip replaces them when the bank supplies a
        /// recording; _shotClip stays null until the bank provides one, which makes CueShot fall
        /// back to the synth layers.
        /// </summary>
        private AudioClip _stepClip;
        private AudioClip _landClip;
        private AudioClip _spoolClip;
        private AudioClip _hissClip;
        private AudioClip _shotClip;
        /// <summary>
        /// Smoothed levels: Update moves each one toward its target at a fixed rate per second
        /// instead of jumping, so the voices fade in and out.
        /// </summary>
        private float _servoLevel;
        private float _jetLevel;
        private float _laserLevel;
        /// <summary>
        /// _laserWant holds the state requested through SetLaserBeam; _laserLevel is the volume
        /// ramping toward 0.4 or 0.
        /// </summary>
        private bool _laserWant;
        /// <summary>
        /// Per-foot cooldowns in seconds. Footstep sets one to 0.14 and Update counts it down, so a
        /// second step on the same foot within 0.14 s is dropped while the other foot is
        /// unaffected.
        /// </summary>
        private float _stepCdL, _stepCdR;
        /// <summary>
        /// Last frame's thrust flag; Update compares against it so the ignition and vent cues fire
        /// once per change instead of every frame.
        /// </summary>
        private bool _prevThrust;
        /// <summary>
        /// Each is set once a recorded clip arrives for that voice. Update uses _realServo and
        /// _realJet to pick a different pitch mapping, and CueVent uses _realHiss to pick its
        /// volume.
        /// </summary>
        private bool _realServo;
        private bool _realJet;
        private bool _realHiss;

        /// <summary>
        /// Must run before Begin, because Begin and Update use the voices and filters created here.
        /// The voices are built before the bank subscription because OnBankClip writes to _servo
        /// and _jet.
        /// </summary>
        public void Init(StrikeFreedomRig rig)
        {
            _rig = rig;

            // The servo and jet cutoffs are starting values that Update rewrites every frame; the
            // laser filter is discarded and stays at 9000 Hz.
            _servo = NewVoice("GND_V_servo", MakeServoClip(), 900f, out _servoLp);
            _jet = NewVoice("GND_V_jet", MakeJetClip(), 2400f, out _jetLp);
            _laser = NewVoice("GND_V_laser", MakeLaserLoopClip(), 9000f, out _);

            // One-shot voices get a 20000 Hz cutoff, near the top of hearing, so their filter
            // barely colors them.
            _oneShot = NewVoice("GND_V_shot", null, 20000f, out _);
            _oneShot.loop = false;
            _oneShot.volume = 1f;

            _boom = NewVoice("GND_V_boom", null, 20000f, out _);
            _boom.loop = false;
            _boom.volume = 1f;

            _ignite = NewVoice("GND_V_ignite", null, 20000f, out _);
            _ignite.loop = false;
            _ignite.volume = 1f;

            // The stomp voice is fixed at pitch 0.62 and nothing else in the class changes it, so
            // every landing clip played through it sounds lower and longer.
            _stomp = NewVoice("GND_V_stomp", null, 20000f, out _);
            _stomp.loop = false;
            _stomp.volume = 1f;
            _stomp.pitch = 0.62f;

            _stompHiss = NewVoice("GND_V_stompHiss", null, 20000f, out _);
            _stompHiss.loop = false;
            _stompHiss.volume = 1f;
            _stompHiss.pitch = 0.5f;

            // The step and land clips use an unseeded random generator, so their noise layer is
            // not fixed the way it is in the seeded clips.
            _stepClip = MakeStepClip(false);
            _landClip = MakeStepClip(true);
            _spoolClip = MakeSpoolClip();
            _hissClip = MakeHissClip();

            // The sound bank's own recordings take priority. We kick that load off now and swap
            // clips in as each one lands.
            GundamSoundBank.BeginLoad(ModdingForDummies.Utilities.rootPath, CarManager.Instance);
            // Subscribing before ApplyBankClips means a clip that finishes loading is caught
            // either by the event or by the Get pass. Catching it both ways does no harm, because
            // OnBankClip only reassigns the clip and plays a voice that isn't already playing.
            GundamSoundBank.ClipLoaded += OnBankClip;
            // Pulls in any clips the bank can already return, since those may have loaded before
            // this subscription.
            ApplyBankClips();
            // continuous voices stay silent until the suit is switched on
            enabled = false;
        }

        /// <summary>
        /// Unsubscribes from the static event so a destroyed component stops receiving bank
        /// callbacks that would touch its sources.
        /// </summary>
        private void OnDestroy()
        {
            GundamSoundBank.ClipLoaded -= OnBankClip;
        }

        /// <summary>
        /// Routes each key through the same handler as the event; a Get that returns null leaves
        /// the synth clip in place.
        /// </summary>
        private void ApplyBankClips()
        {
            OnBankClip("servo", GundamSoundBank.Get("servo"));
            OnBankClip("jet", GundamSoundBank.Get("jet"));
            OnBankClip("step", GundamSoundBank.Get("step"));
            OnBankClip("land", GundamSoundBank.Get("land"));
            OnBankClip("ignite", GundamSoundBank.Get("ignite"));
            OnBankClip("hiss", GundamSoundBank.Get("hiss"));
            OnBankClip("shot", GundamSoundBank.Get("shot"));
        }

        /// <summary>
        /// Null clips are ignored, and keys not listed fall through without effect. The servo and
        /// jet are replayed only while the component is enabled, so a clip that arrives before
        /// Begin stays silent until Begin plays it.
        /// </summary>
        private void OnBankClip(string key, AudioClip clip)
        {
            if (clip == null)
            {
                return;
            }
            switch (key)
            {
                case "servo":
                    _realServo = true;
                    _servo.clip = clip;
                    if (enabled && !_servo.isPlaying)
                    {
                        _servo.Play();
                    }
                    break;
                case "jet":
                    _realJet = true;
                    _jet.clip = clip;
                    if (enabled && !_jet.isPlaying)
                    {
                        _jet.Play();
                    }
                    break;
                case "step":
                    _stepClip = clip; // applies to the next footfall
                    break;
                case "land":
                    _landClip = clip;
                    break;
                // The bank's ignite recording replaces the spool clip, which CueIgnition and the
                // thrust-on edge in Update both play.
                case "ignite":
                    _spoolClip = clip;
                    break;
                case "hiss":
                    _realHiss = true;
                    _hissClip = clip;
                    break;
                // Once this is set, CueShot plays it instead of the synth thump and beam layers.
                case "shot":
                    _shotClip = clip;
                    break;
            }
        }

        /// <summary>
        /// Every voice is a child object with its own AudioSource and low-pass filter. It is 2D,
        /// has no Doppler, loops and is silent by default, and callers override loop and volume for
        /// one-shots. The filter is returned through lp so Update can steer it.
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

        // Called when the armor actually gets switched on: the servo bed and the jet wash start.
        public void Begin()
        {
            // Requires Init first. Starting the loops at volume 0 is fine, because Update sets the
            // real level on the next frame.
            enabled = true;
            if (!_servo.isPlaying)
            {
                _servo.Play();
            }
            if (!_jet.isPlaying)
            {
                _jet.Play();
            }
        }

        // Called when the armor is let go: everything stops.
        public void End()
        {
            // The null checks let End run even if Init never did. The servo and jet keep looping
            // at volume 0 rather than stopping, so Begin's isPlaying checks find them running; the
            // laser is stopped and its level reset so it starts from silence next time.
            enabled = false;
            if (_servo != null)
            {
                _servo.volume = 0f;
            }
            if (_jet != null)
            {
                _jet.volume = 0f;
            }
            if (_ignite != null)
            {
                _ignite.Stop();
            }
            if (_oneShot != null)
            {
                _oneShot.Stop();
            }
            if (_stomp != null)
            {
                _stomp.Stop();
            }
            if (_stompHiss != null)
            {
                _stompHiss.Stop();
            }
            _laserWant = false;
            _laserLevel = 0f;
            if (_laser != null)
            {
                _laser.volume = 0f;
                _laser.Stop();
            }
        }

        // The two ground voices ride the ankles as 3D sources, so they fall off with range
        // and the steps come from where the foot actually is.
        public void AttachFeet(Transform leftAnkle, Transform rightAnkle)
        {
            _footL = MakeFoot(leftAnkle);
            _footR = MakeFoot(rightAnkle);
        }

        /// <summary>
        /// Within minDistance, which is scaled by StrikeFreedomProfile.K, the step plays at full
        /// volume; beyond that it fades out toward the fixed 60-unit maxDistance.
        /// </summary>
        private AudioSource MakeFoot(Transform ankle)
        {
            AudioSource src = ankle.gameObject.AddComponent<AudioSource>();
            src.clip = _stepClip;
            src.loop = false;
            src.spatialBlend = 1f;
            src.minDistance = 2.5f * StrikeFreedomProfile.K;
            src.maxDistance = 60f;
            src.playOnAwake = false;
            src.volume = 1f;
            return src;
        }

        /// <summary>
        /// The clip is reassigned on every call because Land may have left the landing clip on this
        /// source, and a bank step clip that arrived since then takes effect here. Example:
        /// strength 0.5 gives volume 0.55 + 0.225 = 0.775, and strength 1 or more clamps to 1.
        /// </summary>
        public void Footstep(bool left, float strength)
        {
            AudioSource src = left ? _footL : _footR;
            if (src == null)
            {
                return;
            }
            // A foot still in its cooldown drops the call rather than queueing it.
            if (left)
            {
                if (_stepCdL > 0f)
                {
                    return;
                }
                _stepCdL = 0.14f;
            }
            else
            {
                if (_stepCdR > 0f)
                {
                    return;
                }
                _stepCdR = 0.14f;
            }
            src.clip = _stepClip;
            src.volume = Mathf.Clamp01(0.55f + strength * 0.45f);
            src.pitch = UnityEngine.Random.Range(0.92f, 1.06f);
            src.Play();
        }

        /// <summary>
        /// Fires both feet at once with the landing clip; it ignores the footstep cooldowns and
        /// does not set them. Volume is 0.65 + 0.35 × strength, so 0 gives 0.65 and 1 gives 1, with
        /// a lower pitch range than a step. The landing clip stays on the sources until the next
        /// Footstep swaps it back.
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
        /// Stops first, so a repeated cue restarts the clip from the beginning instead of being
        /// ignored. A null source or clip makes it do nothing.
        /// </summary>
        private static void PlayRestart(AudioSource src, AudioClip clip, float vol, float pitch)
        {
            if (src == null || clip == null)
            {
                return;
            }
            src.Stop();
            src.clip = clip;
            src.volume = vol;
            src.pitch = pitch;
            src.Play();
        }

        // Boost ignition triggered from outside the thrust state change.
        public void CueIgnition()
        {
            // Uses the same voice and settings as the thrust-on edge in Update, so either one
            // restarts the other's sound instead of layering over it.
            PlayRestart(_ignite, _spoolClip, 0.5f, 1f);
        }

        /// <summary>
        /// Layers the hiss on the shared voice: a bank recording plays at 0.5 and the synth hiss at
        /// 0.35.
        /// </summary>
        public void CueVent()
        {
            if (_oneShot != null && _hissClip != null)
            {
                _oneShot.PlayOneShot(_hissClip, _realHiss ? 0.5f : 0.35f);
            }
        }

        /// <summary>
        /// Shared by every instance and built on the first Boom. _boomLastT starts at -10, so the
        /// first boom always begins a fresh burst.
        /// </summary>
        private static AudioClip _synthBoom;
        private float _boomLastT = -10f;
        private int _boomBurst;

        // Overlapping booms in quick succession get progressively quieter, and a little pitch
        // scatter keeps them from stacking phase-locked.
        public void Boom(float dist)
        {
            if (_boom == null)
            {
                return;
            }
            if (_synthBoom == null)
            {
                _synthBoom = MakeBoomClip();
            }
            float now = Time.time;
            if (now - _boomLastT > 0.35f)
            {
                _boomBurst = 0;
            }
            _boomLastT = now;
            _boomBurst++;
            float burstScale = 1f / (1f + 0.7f * (_boomBurst - 1));
            float vol = Mathf.Clamp01(1f - dist / 70f) * 0.55f * burstScale;
            if (vol <= 0.02f)
            {
                return;
            }
            _boom.pitch = UnityEngine.Random.Range(0.88f, 1.06f);
            _boom.PlayOneShot(_synthBoom, vol);
            _boom.pitch = 1f;
        }

        private static AudioClip _synthPunch;
        private static AudioClip _synthKick;

        // Body blows: a low body with two decaying partials and a short noise burst on top.
        public void PunchImpact()
        {
            if (_oneShot == null)
            {
                return;
            }
            if (_synthPunch == null)
            {
                _synthPunch = MakePunchClip();
            }
            _oneShot.pitch = UnityEngine.Random.Range(0.93f, 1.07f);
            _oneShot.PlayOneShot(_synthPunch, 0.6f);
            _oneShot.pitch = 1f;
        }

        /// <summary>
        /// 0.28 s is 12348 samples. The 74 Hz body decays by e^-15t to about 0.015 of its start at
        /// the end of the clip. The noise goes through a one-pole low-pass (Lerp by 0.07) and fades
        /// faster, at e^-30t.
        /// </summary>
        private static AudioClip MakePunchClip()
        {
            const float durS = 0.28f;
            int n = (int)(SR * durS);
            float[] d = new float[n];
            System.Random rnd = new System.Random(9091);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float body = Mathf.Sin(2f * Mathf.PI * 74f * t) * Mathf.Exp(-t * 15f);
                float partials = Mathf.Sin(2f * Mathf.PI * 168f * t) * Mathf.Exp(-t * 19f) * 0.55f
                    + Mathf.Sin(2f * Mathf.PI * 247f * t) * Mathf.Exp(-t * 24f) * 0.3f;
                float raw = (float)(rnd.NextDouble() * 2.0 - 1.0);
                lp = Mathf.Lerp(lp, raw, 0.07f);
                d[i] = body * 0.95f + partials + lp * Mathf.Exp(-t * 30f) * 1.6f;
            }
            // This inlines the same peak normalization as Normalize: with a raw peak of 1.6 the
            // gain would be 0.62 / 1.6 ≈ 0.39.
            float m1 = 1e-6f;
            for (int i = 0; i < n; i++)
            {
                m1 = Mathf.Max(m1, Mathf.Abs(d[i]));
            }
            float g1 = 0.62f / m1;
            for (int i = 0; i < n; i++)
            {
                d[i] = Mathf.Clamp(d[i] * g1, -1f, 1f);
            }
            AudioClip c = AudioClip.Create("GND_punch", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// Same pattern as PunchImpact, with a lower pitch range of 0.9 to 1.04 and volume 0.62.
        /// </summary>
        public void KickImpact()
        {
            if (_oneShot == null)
            {
                return;
            }
            if (_synthKick == null)
            {
                _synthKick = MakeKickClip();
            }
            _oneShot.pitch = UnityEngine.Random.Range(0.9f, 1.04f);
            _oneShot.PlayOneShot(_synthKick, 0.62f);
            _oneShot.pitch = 1f;
        }

        /// <summary>
        /// 0.32 s is 14112 samples, peak-normalized to 0.64 like the punch.
        /// </summary>
        private static AudioClip MakeKickClip()
        {
            const float durS = 0.32f;
            int n = (int)(SR * durS);
            float[] d = new float[n];
            System.Random rnd = new System.Random(3377);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                // a deeper, slower body than the punch, with the same partial-and-noise layout
                float body = Mathf.Sin(2f * Mathf.PI * 56f * t) * Mathf.Exp(-t * 13f);
                float partials = Mathf.Sin(2f * Mathf.PI * 142f * t) * Mathf.Exp(-t * 17f) * 0.5f
                    + Mathf.Sin(2f * Mathf.PI * 214f * t) * Mathf.Exp(-t * 22f) * 0.26f;
                float rawN = (float)(rnd.NextDouble() * 2.0 - 1.0);
                lp = Mathf.Lerp(lp, rawN, 0.06f);
                d[i] = body * 1.05f + partials + lp * Mathf.Exp(-t * 28f) * 1.4f;
            }
            float m1 = 1e-6f;
            for (int i = 0; i < n; i++)
            {
                m1 = Mathf.Max(m1, Mathf.Abs(d[i]));
            }
            float g1 = 0.64f / m1;
            for (int i = 0; i < n; i++)
            {
                d[i] = Mathf.Clamp(d[i] * g1, -1f, 1f);
            }
            AudioClip c = AudioClip.Create("GND_kick", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// Plays on two dedicated voices, _stomp at pitch 0.62 and _stompHiss at pitch 0.5, so the
        /// synth 0.22 s hiss stretches to about 0.44 s. After Init, _landClip and _hissClip are
        /// always set, because the bank only ever replaces them with non-null clips.
        /// </summary>
        public void StompImpact()
        {
            // The landing clip pitched down, with a vent hiss on top.
            if (_oneShot == null)
            {
                return;
            }
            bool realOn = _landClip != null;
            if (realOn)
            {
                _stomp.PlayOneShot(_landClip, 1f);
            }
            if (_hissClip != null)
            {
                _stompHiss.PlayOneShot(_hissClip, 0.35f);
            }
        }

        private static AudioClip _synthBeam;

        // Beam rifle discharge.
        public void CueBeam()
        {
            if (_oneShot == null)
            {
                return;
            }
            if (_synthBeam == null)
            {
                _synthBeam = MakeBeamClip();
            }
            _oneShot.pitch = UnityEngine.Random.Range(0.96f, 1.05f);
            _oneShot.PlayOneShot(_synthBeam, 0.5f);
            _oneShot.pitch = 1f;
        }

        // The sustained beam bed; its level rides up and down in Update.
        public void SetLaserBeam(bool on)
        {
            // Only records the request. Update ramps _laserLevel toward 0.4 at 6 per second (about
            // 0.07 s) or toward 0 at 9 per second (about 0.045 s), and starts or stops the loop.
            // While the component is disabled, the request has no audible effect until Begin.
            _laserWant = on;
        }

        /// <summary>
        /// One second long, so 320, 640, 960, 322 and 644 Hz each complete a whole number of cycles
        /// and the tones meet at the same phase at the loop seam. Phases are counted in cycles and
        /// multiplied by 2π only when read. The 320 and 322 Hz tones beat twice per second, and the
        /// result is peak-normalized to 0.72.
        /// </summary>
        private static AudioClip MakeLaserLoopClip()
        {
            int n = SR;
            float[] d = new float[n];
            System.Random rnd = new System.Random(4242);
            double p1 = 0, p2 = 0, p3 = 0;
            double st1 = 0, st2 = 0;
            float lp = 0f;
            const double f0 = 320.0, f1 = 322.0;
            for (int i = 0; i < n; i++)
            {
                p1 += f0 / SR; p2 += (2.0 * f0) / SR; p3 += (3.0 * f0) / SR;
                st1 += f1 / SR; st2 += (2.0 * f1) / SR;
                // three harmonics plus a slightly detuned pair that beats against them
                float ph = Mathf.Sin((float)(p1 * Mathf.PI * 2.0)) * 0.5f
                         + Mathf.Sin((float)(p2 * Mathf.PI * 2.0)) * 0.13f
                         + Mathf.Sin((float)(p3 * Mathf.PI * 2.0)) * 0.05f
                         + Mathf.Sin((float)(st1 * Mathf.PI * 2.0)) * 0.17f
                         + Mathf.Sin((float)(st2 * Mathf.PI * 2.0)) * 0.05f;
                float raw = (float)(rnd.NextDouble() * 2.0 - 1.0);
                lp = Mathf.Lerp(lp, raw, 0.055f);
                d[i] = ph * 0.62f + lp * 0.09f;
            }
            Normalize(d, 0.72f);
            AudioClip c = AudioClip.Create("GND_laser_loop", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        private static AudioClip _synthCharge;

        /// <summary>
        /// Sets pitch to 1 before playing so the charge never inherits another cue's pitch; the
        /// volume is low, at 0.26.
        /// </summary>
        public void CueLaserCharge()
        {
            if (_oneShot == null)
            {
                return;
            }
            if (_synthCharge == null)
            {
                _synthCharge = MakeChargeClip();
            }
            _oneShot.pitch = 1f;
            _oneShot.PlayOneShot(_synthCharge, 0.26f);
        }

        private static AudioClip _synthDeploy;
        private static AudioClip _synthFunnelShot;

        // Funnel release; outbound plays at full pitch, the return lower and quieter
        public void CueFunnelDeploy(bool outbound)
        {
            if (_oneShot == null)
            {
                return;
            }
            if (_synthDeploy == null)
            {
                _synthDeploy = MakeDeployClip();
            }
            _oneShot.pitch = outbound ? 1f : 0.74f;
            _oneShot.PlayOneShot(_synthDeploy, outbound ? 0.66f : 0.5f);
            _oneShot.pitch = 1f;
        }

        /// <summary>
        /// 0.26 s is 11466 samples. u runs from 0 to 1 over the first 0.22 s and the frequency
        /// follows u², so at t = 0.11 s, u = 0.5 and f = 150 + 280 × 0.25 = 220 Hz, reaching 430 Hz
        /// at 0.22 s. The second harmonic and the noise fade in with u. The envelope rises over
        /// 0.055 s and falls from 0.19 s to 0 at 0.26 s, the end of the clip.
        /// </summary>
        private static AudioClip MakeChargeClip()
        {
            const float durS = 0.26f;
            int n = (int)(SR * durS);
            float[] d = new float[n];
            double p = 0, p2 = 0;
            float smooth = 0f;
            System.Random rnd = new System.Random(8362);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float u = Mathf.Clamp01(t / 0.22f);
                float f = Mathf.Lerp(150f, 430f, u * u);
                // Phase is accumulated per sample instead of being computed as f × t, so the sweep
                // stays continuous as f changes.
                p += f * Mathf.PI * 2.0 / SR;
                p2 += (f * 2.0) * Mathf.PI * 2.0 / SR;
                float tone = Mathf.Sin((float)p) * 0.62f + Mathf.Sin((float)p2) * 0.13f * u;
                float raw = (float)(rnd.NextDouble() * 2.0 - 1.0);
                smooth = Mathf.Lerp(smooth, raw, 0.09f);
                float env = Mathf.Min(1f, t / 0.055f) * (1f - Mathf.Clamp01((t - 0.19f) / 0.07f));
                d[i] = (tone + smooth * 0.22f * u) * env;
            }
            Normalize(d, 0.45f);
            AudioClip c = AudioClip.Create("GND_charge", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// 0.72 s is 31752 samples. a is low-passed noise, and b smooths what is left (raw − a),
        /// giving a brighter band for the air layer. arc is a half-sine that peaks at 0.22 s and
        /// reaches 0 at 0.44 s, where the clamp holds it, so the air layer covers only the first
        /// 0.44 s.
        /// </summary>
        private static AudioClip MakeDeployClip()
        {
            const float durS = 0.72f;
            int n = (int)(SR * durS);
            float[] d = new float[n];
            System.Random rnd = new System.Random(7331);
            float a = 0f, b = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float raw = (float)(rnd.NextDouble() * 2.0 - 1.0);
                a = Mathf.Lerp(a, raw, 0.1f);
                b = Mathf.Lerp(b, raw - a, 0.3f);
                float arc = Mathf.Sin(Mathf.Clamp01(t / 0.44f) * Mathf.PI);
                float air = b * 0.62f * arc * Mathf.Exp(-t * 1.5f);
                float burst = 0f;
                // Eight 50 ms bursts start every 45 ms from 0.05 s, so neighbors overlap by 5 ms;
                // the last one starts at 0.05 + 7 × 0.045 = 0.365 s and ends at 0.415 s.
                for (int k = 0; k < 8; k++)
                {
                    float dt = t - (0.05f + k * 0.045f);
                    if (dt >= 0f && dt < 0.05f)
                    {
                        burst += (Mathf.Sin(dt * 1750f * Mathf.PI * 2f) * 0.6f
                            + Mathf.Sin(dt * 900f * Mathf.PI * 2f) * 0.34f)
                            * Mathf.Exp(-dt * 85f);
                    }
                }
                d[i] = air + burst * 0.42f;
            }
            Normalize(d, 0.52f);
            AudioClip c = AudioClip.Create("GND_deploy", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// Narrow pitch scatter of 0.98 to 1.03, at volume 0.72.
        /// </summary>
        public void CueFunnelShot()
        {
            if (_oneShot == null)
            {
                return;
            }
            if (_synthFunnelShot == null)
            {
                _synthFunnelShot = MakeFunnelShotClip();
            }
            _oneShot.pitch = UnityEngine.Random.Range(0.98f, 1.03f);
            _oneShot.PlayOneShot(_synthFunnelShot, 0.72f);
            _oneShot.pitch = 1f;
        }

        /// <summary>
        /// 0.52 s is 22932 samples. The tone glides from 300 to 130 Hz over 0.34 s, then holds
        /// while it decays at e^-6.5t. Eight 2100 Hz clicks start every 22 ms from 0 and last 30 ms
        /// each, so they overlap and finish by 7 × 0.022 + 0.03 = 0.184 s. The last factor fades
        /// everything in over the first 12 ms.
        /// </summary>
        private static AudioClip MakeFunnelShotClip()
        {
            const float durS = 0.52f;
            int n = (int)(SR * durS);
            float[] d = new float[n];
            System.Random rnd = new System.Random(9199);
            double p = 0;
            float smooth = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float f = Mathf.Lerp(300f, 130f, Mathf.Clamp01(t / 0.34f));
                p += f * Mathf.PI * 2.0 / SR;
                float tone = Mathf.Sin((float)p) * Mathf.Exp(-t * 6.5f);
                float raw = (float)(rnd.NextDouble() * 2.0 - 1.0);
                smooth = Mathf.Lerp(smooth, raw, 0.18f);
                tone += smooth * 0.30f * Mathf.Exp(-t * 11f);
                float burst = 0f;
                for (int k = 0; k < 8; k++)
                {
                    float dt = t - k * 0.022f;
                    if (dt >= 0f && dt < 0.03f)
                    {
                        burst += Mathf.Sin(dt * 2100f * Mathf.PI * 2f) * Mathf.Exp(-dt * 130f) * 0.30f;
                    }
                }
                d[i] = (tone + burst) * Mathf.Min(1f, t / 0.012f);
            }
            Normalize(d, 0.62f);
            AudioClip c = AudioClip.Create("GND_funnel_shot", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// A bank shot recording replaces the synth sound entirely. Without one, the synth thump
        /// (0.85) and beam (0.5) play together on the shared voice at the same scattered pitch, and
        /// each clip is built on first use.
        /// </summary>
        public void CueShot()
        {
            if (_oneShot == null)
            {
                return;
            }
            if (_shotClip != null)
            {
                _oneShot.pitch = UnityEngine.Random.Range(0.97f, 1.04f);
                _oneShot.PlayOneShot(_shotClip, 0.65f);
                _oneShot.pitch = 1f;
                return;
            }
            if (_synthBeam == null)
            {
                _synthBeam = MakeBeamClip();
            }
            if (_synthThump == null)
            {
                _synthThump = MakeThumpClip();
            }
            _oneShot.pitch = UnityEngine.Random.Range(0.95f, 1.06f);
            _oneShot.PlayOneShot(_synthThump, 0.85f);
            _oneShot.PlayOneShot(_synthBeam, 0.5f);
            _oneShot.pitch = 1f;
        }

        /// <summary>
        /// Volume 0.45, with almost no pitch scatter (0.99 to 1.03).
        /// </summary>
        public void CueHit()
        {
            if (_oneShot == null)
            {
                return;
            }
            if (_synthHit == null)
            {
                _synthHit = MakeHitClip();
            }
            _oneShot.pitch = UnityEngine.Random.Range(0.99f, 1.03f);
            _oneShot.PlayOneShot(_synthHit, 0.45f);
            _oneShot.pitch = 1f;
        }

        private static AudioClip _synthThump;
        private static AudioClip _synthHit;

        /// <summary>
        /// 0.17 s is 7497 samples. The body glides from 118 to 62 Hz over 0.12 s. The noise crack
        /// decays at e^-34t, more than twice as fast as the overall e^-15t envelope, so it only
        /// colors the attack.
        /// </summary>
        private static AudioClip MakeThumpClip()
        {
            const float durS = 0.17f;
            int n = (int)(SR * durS);
            float[] d = new float[n];
            System.Random rnd = new System.Random(2711);
            double p = 0;
            float smooth = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                // A low muzzle body with a noise burst on top.
                float f = Mathf.Lerp(118f, 62f, Mathf.Clamp01(t / 0.12f));
                p += f * Mathf.PI * 2.0 / SR;
                float body = Mathf.Sin((float)p);
                float raw = (float)(rnd.NextDouble() * 2.0 - 1.0);
                smooth = Mathf.Lerp(smooth, raw, 0.12f);
                float crack = smooth * Mathf.Exp(-t * 34f) * 1.5f;
                float env = Mathf.Exp(-t * 15f);
                d[i] = (body * 0.85f + crack) * env;
            }
            Normalize(d, 0.78f);
            AudioClip c = AudioClip.Create("GND_thump", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// 0.09 s is 3969 samples, and no random source is used, so the clip is identical every
        /// time. Two tones at 2400 and 3600 Hz decay at e^-42t. wash is a non-oscillating offset of
        /// 0.5 that is nearly gone after 3 ms (e^-2.7 ≈ 0.07), adding a click at the start.
        /// </summary>
        private static AudioClip MakeHitClip()
        {
            const float durS = 0.09f;
            int n = (int)(SR * durS);
            float[] d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float a = Mathf.Sin(t * 2400f * Mathf.PI * 2f);
                float b = Mathf.Sin(t * 3600f * Mathf.PI * 2f) * 0.55f;
                float wash = Mathf.Exp(-t * 900f) * 0.5f;
                d[i] = (a + b) * Mathf.Exp(-t * 42f) + wash;
            }
            Normalize(d, 0.6f);
            AudioClip c = AudioClip.Create("GND_hit", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// Scales the buffer so its largest absolute sample equals target, then clamps to ±1. The
        /// 1e-6 floor keeps an all-zero buffer from dividing by zero; such a buffer stays zero.
        /// Example: a peak of 0.9 with target 0.6 gives gain 0.667.
        /// </summary>
        private static void Normalize(float[] data, float target)
        {
            float m = 1e-6f;
            for (int i = 0; i < data.Length; i++)
            {
                m = Mathf.Max(m, Mathf.Abs(data[i]));
            }
            float g = target / m;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = Mathf.Clamp(data[i] * g, -1f, 1f);
            }
        }

        /// <summary>
        /// 0.24 s is 10584 samples. syn reaches 1 at 0.085 s, ending the 2200 to 400 Hz sweep. edge
        /// adds a square wave following the tone's sign at 0.18, decaying at e^-26t, and buzz is
        /// lightly smoothed noise fading at e^-55t. The envelope decays at rate 6 during the sweep
        /// and 9 after it, and the result is peak-normalized to 0.72 inline.
        /// </summary>
        private static AudioClip MakeBeamClip()
        {
            const float durS = 0.24f;
            int n = (int)(SR * durS);
            float[] d = new float[n];
            System.Random rnd = new System.Random(6161);
            double p = 0;
            float smooth = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                // a falling sweep with a quickly fading square edge and a noise buzz on the attack
                float syn = Mathf.Clamp01(t / 0.085f);
                {
                    float f = Mathf.Lerp(2200f, 400f, syn);
                    p += f * Mathf.PI * 2.0 / SR;
                    float tone = Mathf.Sin((float)p);
                    float edge = (tone >= 0f ? 1f : -1f) * 0.18f * Mathf.Exp(-t * 26f);
                    float noise = (float)(rnd.NextDouble() * 2.0 - 1.0);
                    smooth = Mathf.Lerp(smooth, noise, 0.55f);
                    float buzz = smooth * Mathf.Exp(-t * 55f) * 0.55f;
                    float env = Mathf.Exp(-t * (syn < 1f ? 6f : 9f));
                    d[i] = (tone * 0.8f + edge + buzz) * env;
                }
            }
            float m2 = 1e-6f;
            for (int i2 = 0; i2 < n; i2++)
            {
                m2 = Mathf.Max(m2, Mathf.Abs(d[i2]));
            }
            float g2 = 0.72f / m2;
            for (int i3 = 0; i3 < n; i3++)
            {
                d[i3] = Mathf.Clamp(d[i3] * g2, -1f, 1f);
            }
            AudioClip c = AudioClip.Create("GND_beam", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// 0.5 s is 22050 samples. The core glides from 64 to 40 Hz over 0.22 s and decays at
        /// e^-8.5t. The wash is noise passed through two one-pole low-passes in series (0.1, then
        /// 0.16), which darkens it more than one stage would. The peak is set to 0.9, before Boom
        /// applies its own volume scaling.
        /// </summary>
        private static AudioClip MakeBoomClip()
        {
            const float durS = 0.5f;
            int n = (int)(SR * durS);
            float[] d = new float[n];
            System.Random rnd = new System.Random(4242);
            float s1 = 0f, s2 = 0f;
            float p = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float f = Mathf.Lerp(64f, 40f, Mathf.Clamp01(t / 0.22f));
                p += f * Mathf.PI * 2f / SR;
                float core = Mathf.Sin(p) * Mathf.Exp(-t * 8.5f);
                float raw = (float)(rnd.NextDouble() * 2.0 - 1.0);
                s1 = Mathf.Lerp(s1, raw, 0.1f);
                s2 = Mathf.Lerp(s2, s1, 0.16f);
                float wash = s2 * Mathf.Exp(-t * 11f) * 2.4f;
                d[i] = (core * 0.95f + wash) * 0.85f;
            }
            float m = 1e-6f;
            for (int i = 0; i < n; i++)
            {
                m = Mathf.Max(m, Mathf.Abs(d[i]));
            }
            float g = 0.9f / m;
            for (int i = 0; i < n; i++)
            {
                d[i] = Mathf.Clamp(d[i] * g, -1f, 1f);
            }
            AudioClip c = AudioClip.Create("GND_boom", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// Runs only while the component is enabled, which is between Begin and End. Each frame it
        /// counts down the step cooldowns, ramps the laser, turns rig state into target levels and
        /// pitches, and fires ignition or vent cues when thrust changes.
        /// </summary>
        private void Update()
        {
            _stepCdL -= Time.deltaTime;
            _stepCdR -= Time.deltaTime;
            _laserLevel = Mathf.MoveTowards(_laserLevel, _laserWant ? 0.4f : 0f, Time.deltaTime * (_laserWant ? 6f : 9f));
            if (_laser != null)
            {
                _laser.volume = _laserLevel;
                // The laser follows the time scale too, but with a floor of 0.2 rather than 0.05.
                _laser.pitch = Mathf.Clamp(Time.timeScale, 0.2f, 1f);
                // A level under 0.0005 counts as silent, so the voice is stopped rather than left
                // looping inaudibly.
                if (_laserLevel > 0.0005f)
                {
                    if (!_laser.isPlaying)
                    {
                        _laser.Play();
                    }
                }
                else if (_laser.isPlaying)
                {
                    _laser.Stop();
                }
            }
            if (_rig == null)
            {
                return;
            }
            // speed runs from 0 to 1 relative to run speed; the sign of CurrentSpeed is dropped,
            // so moving backwards counts the same.
            float speed = Mathf.Clamp01(Mathf.Abs(_rig.CurrentSpeed) / StrikeFreedomProfile.RunSpeed);
            bool moving = _rig.Driving || _rig.AutoDriving;
            // On the ground and faster than 0.15, the servo target is 0.06 + 0.18 × speed: 0.15 at
            // half speed and 0.24 at run speed. Otherwise it is 0.03 while driven and 0 when idle.
            float servoWant = _rig.Grounded && Mathf.Abs(_rig.CurrentSpeed) > 0.15f ? 0.06f + speed * 0.18f : (moving ? 0.03f : 0f);
            // A recorded servo clip gets a narrow pitch range, 0.8 to 1.2 plus 0.15 when
            // thrusting; the synth loop is stretched much further, 0.55 to 2.65 plus 0.45.
            float servoPitch = _realServo
                ? 0.8f + speed * 0.4f + (_rig.Thrusting ? 0.15f : 0f)
                : 0.55f + speed * 2.1f + (_rig.Thrusting ? 0.45f : 0f);

            // The jet target is 0 on the ground without thrust and 0.14 when airborne and driven.
            // While thrusting it is 0.38 plus up to 0.18 as vertical speed approaches JumpVel, so
            // at most 0.56. It stays 0 whenever the rig is neither driven nor auto-driven.
            float jetWant = 0f;
            if (moving)
            {
                if (_rig.Thrusting)
                {
                    jetWant = 0.38f + Mathf.Clamp01(_rig.VerticalSpeed / StrikeFreedomProfile.JumpVel) * 0.18f;
                }
                else if (!_rig.Grounded)
                {
                    jetWant = 0.14f;
                }
            }

            // On thrust start the spool clip restarts on the ignite voice; on thrust end it is cut
            // off and a vent hiss plays at 0.4.
            if (_prevThrust != _rig.Thrusting)
            {
                if (_rig.Thrusting)
                {
                    PlayRestart(_ignite, _spoolClip, 0.5f, 1f);
                }
                else
                {
                    if (_ignite != null && _ignite.isPlaying)
                    {
                        _ignite.Stop();
                    }
                    if (_oneShot != null && _hissClip != null)
                    {
                        _oneShot.PlayOneShot(_hissClip, 0.4f);
                    }
                }
            }
            _prevThrust = _rig.Thrusting;

            // The servo moves at 3.5 per second both ways, so going from 0 to 0.24 takes about
            // 0.07 s. The jet rises at 7 per second and falls at 2.5, so it reaches 0.38 in about
            // 0.05 s but takes about 0.15 s to die away.
            _servoLevel = Mathf.MoveTowards(_servoLevel, servoWant, Time.deltaTime * 3.5f);
            _jetLevel = Mathf.MoveTowards(_jetLevel, jetWant, Time.deltaTime * (jetWant > _jetLevel ? 7f : 2.5f));

            // Slow motion: the servo bed and jet wash follow the timescale, floored so they never
            // drop to silence.
            float timeScale = Mathf.Clamp(Time.timeScale, 0.05f, 1f);
            _servo.pitch = servoPitch * timeScale;
            _servo.volume = _servoLevel;
            // The servo filter opens from 520 Hz at rest to 3200 Hz at run speed.
            _servoLp.cutoffFrequency = Mathf.Lerp(520f, 3200f, speed);
            // Jet pitch is 1.3 while thrusting and 0.85 otherwise, and a recorded jet is lowered
            // further by 0.82; for example, thrusting with a bank clip at time scale 1 gives 1.3 ×
            // 0.82 ≈ 1.07.
            _jet.pitch = (_rig.Thrusting ? 1.3f : 0.85f) * (_realJet ? 0.82f : 1f) * timeScale;
            _jet.volume = _jetLevel;
            // Cutoff follows the jet level: at 0.38 it is 1400 + 6600 × 0.532 ≈ 4910 Hz, and at
            // the largest target, 0.56, it is about 6570 Hz.
            _jetLp.cutoffFrequency = Mathf.Lerp(1400f, 8000f, Mathf.Clamp01(_jetLevel * 1.4f));
        }

        /// <summary>
        /// One second of 48, 96 and 144 Hz harmonics plus a faint 720 Hz whine, all whole cycle
        /// counts so the tones meet at the loop seam, over a slowly low-passed noise bed. It is not
        /// normalized: the terms sum to at most (0.62 + 0.28 + 0.10 + 0.028 + 0.09) × 0.48 ≈ 0.54,
        /// which stays within ±1.
        /// </summary>
        private static AudioClip MakeServoClip()
        {
            int n = SR;
            float[] d = new float[n];
            System.Random rnd = new System.Random(1234);
            double p1 = 0, p2 = 0, p3 = 0;
            double f1 = 48.0, f2 = 96.0, f3 = 144.0;
            float smooth = 0f;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                p1 += f1 / SR;
                p2 += f2 / SR;
                p3 += f3 / SR;
                float tone = Mathf.Sin((float)(p1 * Mathf.PI * 2.0)) * 0.62f
                           + Mathf.Sin((float)(p2 * Mathf.PI * 2.0)) * 0.28f
                           + Mathf.Sin((float)(p3 * Mathf.PI * 2.0)) * 0.10f;
                tone += Mathf.Sin((float)(Mathf.PI * 2.0 * 720.0 * t)) * 0.028f;
                float raw = (float)(rnd.NextDouble() * 2.0 - 1.0);
                smooth = Mathf.Lerp(smooth, raw, 0.04f);
                tone += smooth * 0.09f;
                d[i] = tone * 0.48f;
            }
            AudioClip c = AudioClip.Create("GND_servo", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// One-second loop. smooth (Lerp 0.45) minus lap (Lerp 0.04) keeps the noise that lies
        /// between a fast and a slow low-pass, a band-limited rush. The 38 Hz swell and the quiet
        /// 1240 Hz tone complete whole cycles in the second. The noise difference times 1.9 can
        /// exceed 1, so the sum is clamped to ±1 before scaling by 0.52.
        /// </summary>
        private static AudioClip MakeJetClip()
        {
            int n = SR;
            float[] d = new float[n];
            System.Random rnd = new System.Random(5678);
            float smooth = 0f;
            float lap = 0f;
            for (int i = 0; i < n; i++)
            {
                float raw = (float)(rnd.NextDouble() * 2.0 - 1.0);
                smooth = Mathf.Lerp(smooth, raw, 0.45f);
                lap = Mathf.Lerp(lap, raw, 0.04f);
                float swell = Mathf.Sin((float)(Mathf.PI * 2.0 * 38.0 * i / SR)) * 0.42f;
                float grit = Mathf.Sin((float)(Mathf.PI * 2.0 * 1240.0 * i / SR)) * 0.055f;
                float v = (smooth - lap) * 1.9f + swell + grit;
                d[i] = Mathf.Clamp(v, -1f, 1f) * 0.52f;
            }
            AudioClip c = AudioClip.Create("GND_jet", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// 0.42 s is 18522 samples under a half-sine envelope. The noise filter coefficient climbs
        /// from 0.12 to 0.67 across the clip, so the rush gets brighter, and a quiet sine with
        /// frequency term 90 + 220u rises underneath.
        /// </summary>
        private static AudioClip MakeSpoolClip()
        {
            const float durS = 0.42f;
            int n = (int)(SR * durS);
            float[] d = new float[n];
            System.Random rnd = new System.Random(2468);
            float smooth = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float u = t / durS;
                float env = Mathf.Sin(u * Mathf.PI);
                float raw = (float)(rnd.NextDouble() * 2.0 - 1.0);
                float k = 0.12f + 0.55f * u;
                smooth = Mathf.Lerp(smooth, raw, k);
                float tone = Mathf.Sin(2f * Mathf.PI * (90f + 220f * u) * t) * 0.12f;
                d[i] = (smooth * 1.4f + tone) * env * 0.8f;
            }
            AudioClip c = AudioClip.Create("GND_spool", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// 0.22 s of bright noise (Lerp 0.6) under e^-14t, which has fallen to about 0.05 by the
        /// end.
        /// </summary>
        private static AudioClip MakeHissClip()
        {
            const float durS = 0.22f;
            int n = (int)(SR * durS);
            float[] d = new float[n];
            System.Random rnd = new System.Random(9753);
            float smooth = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float env = Mathf.Exp(-t * 14f);
                float raw = (float)(rnd.NextDouble() * 2.0 - 1.0);
                smooth = Mathf.Lerp(smooth, raw, 0.6f);
                d[i] = smooth * env * 0.9f;
            }
            AudioClip c = AudioClip.Create("GND_hiss", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        private static AudioClip MakeStepClip(bool heavy)
        {
            // A pitch-dropping body with two inharmonic partials and a gravel noise layer;
            // the heavy variant is the landing: longer, lower and slower to decay.
            float durS = heavy ? 0.7f : 0.3f;
            // 0.3 s gives 13230 samples for a step, and 0.7 s gives 30870 for a landing.
            int n = (int)(SR * durS);
            float[] d = new float[n];
            System.Random rnd = new System.Random();
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float env = Mathf.Exp(-t * (heavy ? 7.5f : 18f));
                float raw = (float)(rnd.NextDouble() * 2.0 - 1.0);
                lp = Mathf.Lerp(lp, raw, 0.3f);
                float fStart = heavy ? 92f : 80f;
                float fEnd = heavy ? 26f : 38f;
                // The frequency glides from fStart toward fEnd as e^-9t shrinks: a step starts at
                // 80 Hz and after 0.1 s is at 38 + 42 × 0.41 ≈ 55 Hz.
                float drop = Mathf.Exp(-t * 9f);
                float f = fEnd + (fStart - fEnd) * drop;
                float body = Mathf.Sin(2f * Mathf.PI * f * t);
                float partials = Mathf.Sin(2f * Mathf.PI * (f * 2.7f) * t + 0.4f) * 0.24f
                    + Mathf.Sin(2f * Mathf.PI * (f * 5.1f) * t + 1.1f) * 0.1f;
                // The light step is scaled to 0.68 of the landing, and neither clip is normalized.
                d[i] = (body * 0.72f + lp * 0.55f + partials) * env * (heavy ? 1f : 0.68f);
            }
            AudioClip c = AudioClip.Create(heavy ? "GND_land" : "GND_step", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// Built on first use and shared across instances, like the other synth caches.
        /// </summary>
        private static AudioClip _synthSaberOn;
        private static AudioClip _synthSaberOff;
        private static AudioClip _synthSaberSwing;
        private static AudioClip _synthSaberHit;

        // Blade ignition and retraction.
        public void CueSaberSwitch(bool ignite)
        {
            // Ignition and retraction use separate cached clips. Retraction plays quieter, 0.48
            // against 0.62, and neither one gets pitch scatter.
            if (_oneShot == null)
            {
                return;
            }
            if (ignite)
            {
                if (_synthSaberOn == null)
                {
                    _synthSaberOn = MakeSaberSwitchClip(true);
                }
                _oneShot.pitch = 1f;
                _oneShot.PlayOneShot(_synthSaberOn, 0.62f);
                return;
            }
            if (_synthSaberOff == null)
            {
                _synthSaberOff = MakeSaberSwitchClip(false);
            }
            _oneShot.pitch = 1f;
            _oneShot.PlayOneShot(_synthSaberOff, 0.48f);
        }

        // A blade swing: a noise swoop over a low rising tone.
        public void CueSaberSwing()
        {
            // Plays at volume 0.58 with pitch scattered between 0.94 and 1.06.
            if (_oneShot == null)
            {
                return;
            }
            if (_synthSaberSwing == null)
            {
                _synthSaberSwing = MakeSaberSwingClip();
            }
            _oneShot.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
            _oneShot.PlayOneShot(_synthSaberSwing, 0.58f);
            _oneShot.pitch = 1f;
        }

        // Blade striking a target.
        public void CueSaberHit()
        {
            // Plays at volume 0.62 with pitch scattered between 0.96 and 1.04.
            if (_oneShot == null)
            {
                return;
            }
            if (_synthSaberHit == null)
            {
                _synthSaberHit = MakeSaberHitClip();
            }
            _oneShot.pitch = UnityEngine.Random.Range(0.96f, 1.04f);
            _oneShot.PlayOneShot(_synthSaberHit, 0.62f);
            _oneShot.pitch = 1f;
        }

        /// <summary>
        /// 0.5 s is 22050 samples. The sweep lasts 0.38 s with frequency 170 + 810 × k², so
        /// ignition rises to 980 Hz and retraction falls from it; at k = 0.5, f is about 372 Hz.
        /// The noise is the high-passed part, raw − smooth, scaled by k, and snap is a burst at the
        /// start that dies within a few milliseconds. The envelope rises over 20 ms and fades from
        /// 0.34 s to 0 at 0.5 s; retraction scales its tone and noise by 0.85, but not its snap.
        /// </summary>
        private static AudioClip MakeSaberSwitchClip(bool ignite)
        {
            const float durS = 0.5f;
            int n = (int)(SR * durS);
            float[] d = new float[n];
            System.Random rnd = new System.Random(ignite ? 5150 : 6130);
            double ph = 0;
            float smooth = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float syn = Mathf.Clamp01(t / 0.38f);
                // k is the blade's length at t: the emitter lengthening one way, retracting the other
                float k = ignite ? syn : (1f - syn);
                {
                    float f = Mathf.Lerp(170f, 980f, k * k);
                    ph += f * Mathf.PI * 2.0 / SR;
                    float tone = Mathf.Sin((float)ph) * 0.66f + Mathf.Sin((float)ph * 2f) * 0.16f * k;
                    float raw = (float)(rnd.NextDouble() * 2.0 - 1.0);
                    smooth = Mathf.Lerp(smooth, raw, 0.35f);
                    float noise = (raw - smooth) * k * 0.5f;
                    float snap = smooth * Mathf.Exp(-t * 120f) * 1.8f;
                    float env = Mathf.Min(1f, t / 0.02f) * (1f - Mathf.Clamp01((t - 0.34f) / 0.16f));
                    d[i] = (tone + noise) * env * (ignite ? 1f : 0.85f) + snap;
                }
            }
            Normalize(d, 0.6f);
            AudioClip c = AudioClip.Create(ignite ? "GND_saber_on" : "GND_saber_off", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// 0.44 s is 19404 samples. lp − lp2 is the noise between a variable low-pass and a slow
        /// one, and as density rises the band widens. envTot = sin(u^0.7 × π) peaks before the
        /// middle, at u ≈ 0.37 or about 0.16 s, so the swing swells faster than it fades.
        /// </summary>
        private static AudioClip MakeSaberSwingClip()
        {
            const float durS = 0.44f;
            int n = (int)(SR * durS);
            float[] d = new float[n];
            System.Random rnd = new System.Random(7723);
            float lp = 0f, lp2 = 0f;
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                float u = (i / (float)SR) / durS;
                // Noise that brightens toward the middle of the swing
                float density = 0.3f + 0.55f * Mathf.Sin(u * Mathf.PI);
                float raw = (float)(rnd.NextDouble() * 2.0 - 1.0);
                lp = Mathf.Lerp(lp, raw, density);
                lp2 = Mathf.Lerp(lp2, raw, 0.035f);
                // a low rising sine under the noise
                float f = 60f + 40f * u;
                phase += f * Mathf.PI * 2.0 / SR;
                float body = Mathf.Sin((float)phase) * 0.28f;
                float envTot = Mathf.Sin(Mathf.Pow(u, 0.7f) * Mathf.PI);
                d[i] = ((lp - lp2) * 1.7f + body) * envTot;
            }
            Normalize(d, 0.66f);
            AudioClip c = AudioClip.Create("GND_saber_swing", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// 0.55 s is 24255 samples. crack sweeps from 2600 to 520 Hz in 0.1 s and decays at e^-20t.
        /// chuff is high-passed noise that is almost gone by 30 ms (e^-2.7 ≈ 0.07). A 62 Hz body at
        /// e^-12t carries the tail beside a faint 1750 Hz tone decaying at e^-7t, and the result is
        /// peak-normalized to 0.7.
        /// </summary>
        private static AudioClip MakeSaberHitClip()
        {
            const float durS = 0.55f;
            int n = (int)(SR * durS);
            float[] d = new float[n];
            System.Random rnd = new System.Random(3388);
            double ph = 0;
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                float f = Mathf.Lerp(2600f, 520f, Mathf.Clamp01(t / 0.1f));
                ph += f * Mathf.PI * 2.0 / SR;
                float crack = Mathf.Sin((float)ph) * Mathf.Exp(-t * 20f);
                float raw = (float)(rnd.NextDouble() * 2.0 - 1.0);
                lp = Mathf.Lerp(lp, raw, 0.5f);
                float chuff = (raw - lp) * Mathf.Exp(-t * 90f) * 0.9f;
                float body = Mathf.Sin(2f * Mathf.PI * 62f * t) * Mathf.Exp(-t * 12f) * 0.85f;
                float sub = Mathf.Sin(2f * Mathf.PI * 1750f * t) * Mathf.Exp(-t * 7f) * 0.18f;
                d[i] = crack * 0.5f + chuff + body + sub;
            }
            Normalize(d, 0.7f);
            AudioClip c = AudioClip.Create("GND_saber_hit", n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }
    }
}
