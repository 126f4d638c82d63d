/*
 * Drives one vehicle's engine loop, horn and crash sounds from its rig state. Init adds engine and
 * crash AudioSources, a horn source only when the profile names a horn file, and a low-pass
 * filter, then leaves the component disabled. Begin enables it and starts the loop; End only
 * requests a fade, after which Update stops the loop and disables itself. Each frame Update builds
 * a rev target from speed fraction and throttle, smooths it into _rpm01, and maps that onto pitch,
 * volume and filter cutoff using per-type ranges. Combustion vehicles listen for
 * CarAudioFactory.RealEngineReady and switch to the recorded clip and its pitch range when it
 * fires.
 */
using UnityEngine;

namespace HorizonCar
{
    // Vehicle engine loop with revs-driven pitch, a horn loop and a crash bang.
    //
    // The AudioSource references the shared runtime clips from CarAudioFactory.Engine /
    // CarAudioFactory.Crash.
    public class CarEngineAudio : MonoBehaviour
    {
        /// <summary>
        /// Update lerps between idle and redline by _rpm01, so a synthesized engine at _rpm01 0.5
        /// plays at 0.9 + 0.5 * 1.6 = 1.7 before time scaling.
        /// </summary>
        private const float SynthIdlePitch = 0.9f;
        private const float SynthRedlinePitch = 2.5f;
        private const float RealIdlePitch = 0.94f;
        private const float RealRedlinePitch = 1.3f;

        private CarRig _rig;
        private CarProfile _profile;
        private AudioSource _eng;
        private AudioSource _crash;
        private AudioSource _horn;
        private AudioLowPassFilter _lp;
        /// <summary>
        /// Smoothed 0..1 rev fraction; Update moves it toward the frame's rev target and derives
        /// pitch, cutoff and combustion volume from it.
        /// </summary>
        private float _rpm01;
        private float _volume;
        /// <summary>
        /// Set by End; Update stops the loop and disables the component once _volume has faded
        /// below 0.01.
        /// </summary>
        private bool _stopRequested;
        private float _lastCrash;
        private bool _real;
        private bool _electric;
        private bool _offroad;
        private bool _hornHeld;
        /// <summary>
        /// Time.time until which an AI honk keeps the horn on; Honk only ever pushes it later.
        /// </summary>
        private float _hornUntil;
        private float _aiBlend;   // 1 = autonomous (3D-spatial), 0 = player (2D)

        private const float EvIdlePitch = 0.42f;
        private const float EvRedlinePitch = 3.4f;
        private const float OffroadIdlePitch = 0.78f;
        private const float OffroadRedlinePitch = 2.05f;

        public void Init(CarRig rig, CarProfile profile)
        {
            _rig = rig;
            _profile = profile;
            _electric = profile != null && profile.Electric;
            _offroad = profile != null && profile.Offroad;
            // True here only when a recorded clip already exists; otherwise OnRealClipReady can
            // set it later.
            _real = !_electric && !_offroad && CarAudioFactory.HasRealClip;

            _eng = gameObject.AddComponent<AudioSource>();
            _eng.clip = _electric
                ? CarAudioFactory.Electric
                : _offroad ? CarAudioFactory.Offroad : CarAudioFactory.Engine;
            _eng.loop = true;
            _eng.spatialBlend = 0f; // 2D
            _eng.dopplerLevel = 0f; // pitch tracks RPM only
            _eng.playOnAwake = false;
            _eng.volume = 0f;
            // IdlePitch reads _electric, _offroad and _real, so those must be assigned before this
            // line.
            _eng.pitch = IdlePitch();

            // Low-pass filter: revs drive the cutoff in Update.
            _lp = gameObject.AddComponent<AudioLowPassFilter>();
            // Starting cutoff only; Update overwrites it every frame from _rpm01.
            _lp.cutoffFrequency = _electric ? 3200f : _offroad ? 900f : 1300f;
            _lp.lowpassResonanceQ = 1.1f;

            _crash = gameObject.AddComponent<AudioSource>();
            _crash.clip = CarAudioFactory.Crash;
            _crash.loop = false;
            _crash.spatialBlend = 0f;
            _crash.playOnAwake = false;
            _crash.volume = 0.8f;

            // Vehicles with a horn file get one looping horn source.
            if (profile != null && profile.HornFile != null)
            {
                _horn = gameObject.AddComponent<AudioSource>();
                // Prefers the recording; UpdateHorn swaps to it if it only becomes available
                // later.
                _horn.clip = CarAudioFactory.HornRecording ?? CarAudioFactory.Horn;
                _horn.loop = true;
                _horn.spatialBlend = 0f;
                _horn.dopplerLevel = 0f;
                _horn.playOnAwake = false;
                _horn.volume = 0f;
            }

            // Combustion engines switch to the recorded clip once it is ready.
            if (!_electric && !_offroad)
            {
                // OnDestroy unsubscribes under the same condition, so both checks must stay
                // identical or the static event keeps a handler for a destroyed component.
                CarAudioFactory.RealEngineReady += OnRealClipReady;
            }

            // Keeps Update from running until Begin is called.
            enabled = false;
        }

        /// <summary>
        /// Electric and offroad take precedence over _real; combustion engines switch to the
        /// recorded range once _real is set.
        /// </summary>
        private float IdlePitch()
        {
            if (_electric) return EvIdlePitch;
            if (_offroad) return OffroadIdlePitch;
            if (!_real) return SynthIdlePitch;
            return RealIdlePitch;
        }

        private float RedlinePitch()
        {
            if (_electric) return EvRedlinePitch;
            if (_offroad) return OffroadRedlinePitch;
            return _real ? RealRedlinePitch : SynthRedlinePitch;
        }

        private void OnDestroy()
        {
            if (!_electric && !_offroad)
            {
                CarAudioFactory.RealEngineReady -= OnRealClipReady;
            }
        }

        private void OnRealClipReady(AudioClip clip)
        {
            if (_electric || _offroad || _eng == null || clip == null)
            {
                return;
            }
            // Restarts from the clip start only when the old loop was playing, so a silent engine
            // is not started by the swap.
            bool wasPlaying = _eng.isPlaying;
            _eng.clip = clip;
            _real = true;
            if (wasPlaying)
            {
                _eng.timeSamples = 0;
                _eng.Play();
            }
        }

        public void Begin()
        {
            _stopRequested = false;
            enabled = true;
            // Revs start low so the first frames ramp up from near idle.
            _rpm01 = _electric ? 0.12f : 0.08f;
            if (!_eng.isPlaying) _eng.Play();
        }

        public void End()
        {
            // Only flags the stop; the loop keeps playing while Update fades the volume out.
            _stopRequested = true;
            _hornHeld = false;
        }

        // Rider honk key: held while pressed.
        public void SetHorn(bool on)
        {
            if (on && !_hornHeld)
            {
                _hornHeld = true;
            }
            else if (!on)
            {
                _hornHeld = false;
            }
        }

        // AI honk: one-shot hold for the given seconds.
        public void Honk(float seconds)
        {
            if (_horn == null)
            {
                return;
            }
            // Keeps the later end time, so a short honk never cuts a longer one short; Honk(0) at
            // Time.time 10 holds until 10.15.
            _hornUntil = Mathf.Max(_hornUntil, Time.time + Mathf.Max(0.15f, seconds));
        }

        public void Crash(float impact)
        {
            // 0.25 s cooldown; _lastCrash is set below even when the impact is too weak to be
            // heard.
            if (_crash == null || Time.time - _lastCrash < 0.25f)
            {
                return;
            }
            _lastCrash = Time.time;
            // Linear gain: impact 5 or less is silent, 23 or more gives 0.9, and impact 14 gives
            // 0.5 * 0.9 = 0.45; the 0.05 threshold means only impacts above about 6 play.
            float gain = Mathf.Clamp01((impact - 5f) / 18f) * 0.9f;
            if (gain > 0.05f)
            {
                _crash.volume = gain;
                _crash.pitch = UnityEngine.Random.Range(0.85f, 1.15f);
                _crash.PlayOneShot(CarAudioFactory.Crash, gain);
            }
        }

        private void UpdateHorn()
        {
            if (_horn == null)
            {
                return;
            }
            // A horn recording that arrives after Init() replaces the current clip.
            AudioClip want = CarAudioFactory.HornRecording;
            if (want != null && _horn.clip != want)
            {
                // Counts as playing only above 0.02 volume, so a nearly faded horn is not
                // restarted by the clip swap.
                bool wasPlaying = _horn.volume > 0.02f && _horn.isPlaying;
                _horn.clip = want;
                if (wasPlaying)
                {
                    _horn.Play();
                }
            }
            bool target = _hornHeld || Time.time < _hornUntil;
            float wantVol = target ? (_profile != null ? _profile.HornVolume : 1f) : 0f;
            // Ramps at 8 per second, so 0 to 1 takes 0.125 s; the horn is stopped only after
            // falling below 0.01.
            _horn.volume = Mathf.MoveTowards(_horn.volume, wantVol, Time.deltaTime * 8f);
            if (target && !_horn.isPlaying)
            {
                _horn.Play();
            }
            if (!target && _horn.volume < 0.01f && _horn.isPlaying)
            {
                _horn.Stop();
            }
        }

        private void Update()
        {
            if (_eng == null)
            {
                return;
            }
            UpdateHorn();

            // Rev target: speed fraction + throttle.
            // Unmounted AI cars on autopilot rev too, scaled to their AI top speed.
            float rt, volumeTarget;
            // An AI car on autopilot that the player is not driving.
            bool aiLive = _rig != null && !_rig.Driving && _rig.AutoDriving;
            float top = _profile != null ? _profile.MaxForwardSpeed : 42f;
            if (aiLive)
            {
                // The scale is clamped to at least 1, so AI top speed never drops below the
                // profile maximum; 42 with scale 1.5 gives 63.
                top *= Mathf.Max(1f, _profile != null ? _profile.AiSpeedScale : 1f);
            }
            // Unmounted or rig-less cars sound 3D, the driven car 2D; source settings are
            // rewritten only when the target changes.
            float targetBlend = (_rig == null || !_rig.Driving) ? 1f : 0f;
            if (Mathf.Abs(_aiBlend - targetBlend) > 0.01f)
            {
                _aiBlend = targetBlend;
                _eng.spatialBlend = targetBlend;
                _eng.minDistance = 6f;
                _eng.maxDistance = 220f;
                if (_crash != null) _crash.spatialBlend = targetBlend;
                if (_horn != null) _horn.spatialBlend = targetBlend;
            }

            // Engine audible while driving or while on autopilot.
            if (!_stopRequested && _rig != null && (_rig.Driving || aiLive))
            {
                // Abs lets reverse speed count toward revs the same way as forward speed.
                float sp = Mathf.Clamp01(Mathf.Abs(_rig.CurrentSpeed) / top);
                float thr = Mathf.Max(0f, _rig.Throttle);
                if (_electric)
                {
                    // Example: sp 0.5 at full throttle gives 0.1 + 0.43 + 0.1 = 0.63.
                    rt = Mathf.Clamp01(0.1f + sp * 0.86f + thr * 0.1f);
                    volumeTarget = 0.04f + rt * 0.26f;
                }
                else
                {
                    // At full speed and full throttle this gives 0.98, or 0.94 for offroad.
                    rt = Mathf.Clamp01(0.06f + sp * (_offroad ? 0.62f : 0.7f)
                        + thr * (_offroad ? 0.26f : 0.22f));
                    // The volume target follows the smoothed _rpm01 rather than rt, so loudness lags
                    // behind pitch.
                    volumeTarget = _real
                        ? 0.55f + _rpm01 * 0.4f
                        : (_offroad ? 0.22f + _rpm01 * 0.26f : 0.18f + _rpm01 * 0.24f);
                }
            }
            else
            {
                // Idle revs with zero volume, so the loop fades out when nobody drives or End was
                // called.
                rt = _electric ? 0.06f : 0.05f;
                volumeTarget = 0f;
            }

            // Rise with throttle, fall faster so lifting off lands quickly.
            float rate = _electric ? 5f : _offroad ? 1.9f : 2.6f;
            float fall = _electric ? 3.2f : _offroad ? 1.0f : 1.4f;
            // Standard combustion rises at 2.6 and falls at 1.4 per second, so a full 0 to 1 swing
            // takes about 0.38 s up and 0.71 s down.
            _rpm01 = Mathf.MoveTowards(_rpm01, rt, Time.deltaTime * (rt > _rpm01 ? rate : fall));
            _volume = Mathf.MoveTowards(_volume, volumeTarget, Time.deltaTime * (volumeTarget > _volume ? 4f : 2.2f));

            // Keep engine pitch in step with slowed game time.
            float ts = Mathf.Clamp(Time.timeScale, 0.05f, 1f);
            // At timeScale 0.5 the pitch halves; the clamp keeps at least 5 percent when the game
            // is paused.
            _eng.pitch = Mathf.Lerp(IdlePitch(), RedlinePitch(), _rpm01) * ts;
            _eng.volume = _volume;

            // Higher revs open the low-pass cutoff.
            if (_lp != null)
            {
                if (_electric)
                {
                    // Electric cutoff opens from 2600 to 15000 Hz across the rev range.
                    _lp.cutoffFrequency = Mathf.Lerp(2600f, 15000f, _rpm01);
                }
                else if (_offroad)
                {
                    _lp.cutoffFrequency = Mathf.Lerp(620f, 2400f, _rpm01);
                }
                else
                {
                    // The recorded clip gets a brighter range than the synthesized one.
                    _lp.cutoffFrequency = _real
                        ? Mathf.Lerp(1500f, 6500f, _rpm01)
                        : Mathf.Lerp(900f, 4200f, _rpm01);
                }
            }

            // Stops only after the fade completes; disabling ends Update until Begin runs again.
            if (_stopRequested && _volume < 0.01f && _eng.isPlaying)
            {
                _eng.Stop();
                enabled = false;
            }
        }
    }
}
