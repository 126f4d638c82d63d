/*
 * Produces the avatar's sound: two looping voices follow the rig every frame, and a set of
 * one-shot cues is triggered from outside. Init builds every voice as a child AudioSource with its
 * own low-pass filter and synthesizes default clips. It then starts the sound bank load, and any
 * recording that arrives replaces the matching default. Init leaves the component disabled. Begin
 * turns on Update, which reads speed, grounding and thrust from the rig and eases the loops'
 * volume, pitch and filter cutoff toward targets. End silences everything again. Most cue clips
 * are built lazily into static fields, so all instances share one copy.
 */
using UnityEngine;

namespace HorizonCar
{
    /// <summary>
    /// Procedural sound set for the avatar.  Both loops are synthesized at runtime
    /// (no assets needed):
    ///   * servo  — actuator hum with a faint whine, pitch/volume follow speed
    ///   * jet    — filtered hiss that swells while hovering / bursting
    /// Footsteps and landing thumps use short synth clips attached at the ankles.
    /// Loaded recordings from the sound bank replace the synth clips when present.
    /// </summary>
    public class ZakuIIIAudio : MonoBehaviour
    {
        /// <summary>
        /// Sample rate for every synthesized clip. A clip's sample count is SR times its duration,
        /// so 0.28 s gives about 12,348 mono samples.
        /// </summary>
        private const int SR = 44100;

        /// <summary>
        /// Read on every Update. While it is null, Update only counts down the step cooldowns.
        /// </summary>
        private ZakuIIIRig _rig;
        /// <summary>
        /// _servo and _jet loop, and Update writes their volume each frame. The rest play
        /// one-shots. Stomp has its own pair because their pitch is fixed once in Init rather than
        /// set on each play.
        /// </summary>
        private AudioSource _servo, _jet, _oneShot, _boom, _ignite, _gun, _stomp, _stompHiss;
        /// <summary>
        /// Live on the ankle bones and stay null until AttachFeet. Footstep returns early and Land
        /// skips a foot while its source is missing.
        /// </summary>
        private AudioSource _footL, _footR;
        /// <summary>
        /// Filters on the two loop voices. Their cutoff is rewritten every Update, so the values
        /// passed in Init only last until the first frame.
        /// </summary>
        private AudioLowPassFilter _servoLp, _jetLp;

        // one-shot clips: synthesized defaults, replaced by sound bank recordings
        private AudioClip _stepClip, _landClip, _spoolClip, _hissClip;
        /// <summary>
        /// Smoothed loop volumes that Update moves toward their targets at a fixed rate. End does
        /// not reset them.
        /// </summary>
        private float _servoLevel, _jetLevel;
        /// <summary>
        /// Per-foot debounce in seconds. A step sets 0.14, Update subtracts frame time, and the
        /// value may go negative. A foot sounds only when its value is at or below zero.
        /// </summary>
        private float _stepCdL, _stepCdR;
        /// <summary>
        /// Thrust state seen on the previous Update. It starts false, so a rig already thrusting on
        /// the first frame fires the ignition cue once.
        /// </summary>
        private bool _prevThrust;

        // which voices run on a loaded recording (and so need gain compensation)
        private bool _realServo, _realJet, _realHiss;

        private static AudioClip _synthBoom;
        /// <summary>
        /// Number of booms in the current burst. Boom resets it after a gap longer than 0.35 s and
        /// uses it to scale volume.
        /// </summary>
        private int _boomBurst;
        private static AudioClip _synthPunch;
        private static AudioClip _synthKick;
        private static AudioClip _synthGun;

        /// <summary>
        /// Must run before Begin, because Begin uses the loop voices without null checks. Until
        /// Begin is called, OnBankClip only assigns clips and never starts the loops.
        /// </summary>
        public void Init(ZakuIIIRig rig)
        {
            _rig = rig;

            // Initial cutoffs of 900 Hz for servo and 2400 Hz for jet. Update overwrites both each
            // frame.
            _servo = NewVoice("ZAK_V_servo", MakeServoClip(), 900f, out _servoLp);
            _jet = NewVoice("ZAK_V_jet", MakeJetClip(), 2400f, out _jetLp);

            // one-shot voices for shots, booms, ignition and the gun
            AudioLowPassFilter dummy;
            // A 20 kHz cutoff is near the top of the audible range, so these filters barely colour
            // the sound, and their filter reference is thrown away. NewVoice leaves volume at 0,
            // and PlayOneShot scales by the source volume. Without the volume of 1 set below,
            // every one-shot would be silent.
            _oneShot = NewVoice("ZAK_V_shot", null, 20000f, out dummy);
            _oneShot.loop = false;
            _oneShot.volume = 1f;
            _boom = NewVoice("ZAK_V_boom", null, 20000f, out dummy);
            _boom.loop = false;
            _boom.volume = 1f;
            _ignite = NewVoice("ZAK_V_ignite", null, 20000f, out dummy);
            _ignite.loop = false;
            _ignite.volume = 1f;
            _gun = NewVoice("ZAK_V_gun", null, 20000f, out dummy);
            _gun.loop = false;
            _gun.volume = 1f;
            _stomp = NewVoice("ZAK_V_stomp", null, 20000f, out dummy);
            _stomp.loop = false;
            _stomp.volume = 1f;
            // StompImpact never changes this pitch. At 0.62 the landing clip plays lower and about
            // 1.6 times longer.
            _stomp.pitch = 0.62f;
            _stompHiss = NewVoice("ZAK_V_stomp_hiss", null, 20000f, out dummy);
            _stompHiss.loop = false;
            _stompHiss.volume = 1f;
            // Half pitch plays the hiss one octave lower and twice as long, so the 0.22 s synth
            // hiss lasts 0.44 s.
            _stompHiss.pitch = 0.5f;

            // Defaults are built before the bank load starts, so every cue has a clip even if no
            // recording ever arrives. Both step clips come from one generator, switched by the
            // heavy flag.
            _stepClip = MakeStepClip(false);
            _landClip = MakeStepClip(true);
            _spoolClip = MakeSpoolClip();
            _hissClip = MakeHissClip();

            // swap in real recordings as they finish loading
            GundamSoundBank.BeginLoad(ModdingForDummies.Utilities.rootPath,
                CarManager.Instance);
            GundamSoundBank.ClipLoaded += OnBankClip;
            ApplyBankClips();   // catch up on clips that loaded before subscribing

            // Keeps Update off until Begin. Init has already started neither loop.
            enabled = false;
        }

        void OnDestroy()
        {
            // ClipLoaded is accessed through the type, so it is a static event that holds a
            // reference to this instance. Unsubscribing stops callbacks into a destroyed component
            // and its destroyed voices.
            GundamSoundBank.ClipLoaded -= OnBankClip;
        }


        /// <summary>
        /// Asks the bank for each of the six keys OnBankClip understands. A null result leaves the
        /// synth default in place. Boom, punch, kick, gun, swing, hit and swap have no bank key and
        /// are always synthesized.
        /// </summary>
        private void ApplyBankClips()
        {
            OnBankClip("servo", GundamSoundBank.Get("servo"));
            OnBankClip("jet", GundamSoundBank.Get("jet"));
            OnBankClip("step", GundamSoundBank.Get("step"));
            OnBankClip("land", GundamSoundBank.Get("land"));
            OnBankClip("ignite", GundamSoundBank.Get("ignite"));
            OnBankClip("hiss", GundamSoundBank.Get("hiss"));
        }

        /// <summary>
        /// Routes a clip by key. Null clips and unknown keys are ignored, and delivering the same
        /// key again simply reassigns it.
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
                    // Switches Update to the narrower pitch curve meant for recordings: 0.8 to 1.2
                    // instead of 0.55 to 2.65.
                    _realServo = true;
                    _servo.clip = clip;
                    // If the component is already running and the loop is not playing, it starts
                    // right away, so a recording that arrives after Begin is heard without another
                    // Begin.
                    if (enabled && !_servo.isPlaying) _servo.Play();
                    break;
                case "jet":
                    _realJet = true;
                    _jet.clip = clip;
                    if (enabled && !_jet.isPlaying) _jet.Play();
                    break;
                case "step": _stepClip = clip; break;
                case "land": _landClip = clip; break;
                // The ignite recording replaces the spool clip used by CueIgnition and by the
                // thrust-start cue in Update.
                case "ignite": _spoolClip = clip; break;
                case "hiss":
                    // Raises CueVent's hiss volume from 0.35 to 0.5. The vent in Update and the
                    // hiss layer in StompImpact keep their fixed volumes.
                    _realHiss = true;
                    _hissClip = clip;
                    break;
            }
        }


        /// <summary>
        /// Creates a child object under this transform that holds a looping 2D AudioSource at
        /// volume 0 and pitch 1. A low-pass filter sits on the same object, so it filters only that
        /// source. Callers that want a one-shot voice turn loop off and set volume themselves.
        /// </summary>
        private AudioSource NewVoice(string name, AudioClip clip, float cutoff, out AudioLowPassFilter lp)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.spatialBlend = 0f;      // 2D, attached to the avatar / camera
            src.dopplerLevel = 0f;
            src.playOnAwake = false;
            src.volume = 0f;
            src.pitch = 1f;
            lp = go.AddComponent<AudioLowPassFilter>();
            lp.cutoffFrequency = cutoff;
            lp.lowpassResonanceQ = 1f;
            return src;
        }

        public void Begin()
        {
            // Only enables Update and starts any stopped loop. Volume then rises from whatever
            // _servoLevel and _jetLevel hold, eased by Update.
            enabled = true;
            if (!_servo.isPlaying) _servo.Play();
            if (!_jet.isPlaying) _jet.Play();
        }

        public void End()
        {
            // The loops are silenced, not stopped. A later Begin finds them still playing, and
            // Update raises their volume again. The boom voice and the foot sources are left to
            // finish. The null checks let End run safely before Init.
            enabled = false;
            if (_servo != null) _servo.volume = 0f;
            if (_jet != null) _jet.volume = 0f;
            if (_ignite != null) _ignite.Stop();
            if (_gun != null) _gun.Stop();
            if (_oneShot != null) _oneShot.Stop();
            if (_stomp != null) _stomp.Stop();
            if (_stompHiss != null) _stompHiss.Stop();
        }

        /// <summary>Attach 3D footstep / landing sources to the ankle bones so the
        /// thump comes from where the feet actually are.</summary>
        public void AttachFeet(Transform leftAnkle, Transform rightAnkle)
        {
            // Can be called before or after Begin. Until it runs, Footstep and Land produce
            // nothing.
            _footL = MakeFoot(leftAnkle);
            _footR = MakeFoot(rightAnkle);
        }

        private AudioSource MakeFoot(Transform ankle)
        {
            // The source is added straight onto the ankle object, so it moves with the bone.
            // Footstep and Land reassign the clip on each play, so the step clip set here is only
            // a default.
            AudioSource src = ankle.gameObject.AddComponent<AudioSource>();
            src.clip = _stepClip;
            src.loop = false;
            src.spatialBlend = 1f;          // 3D
            // Full volume within 2.5 times the profile scale K, then attenuation out to 60 units.
            src.minDistance = 2.5f * ZakuProfile.K;
            src.maxDistance = 60f;
            src.playOnAwake = false;
            src.volume = 1f;
            return src;
        }

        public void Footstep(bool left, float strength)
        {
            // Volume examples: strength 0 gives 0.55, 0.5 gives 0.775, and 1 or more clamps to 1.
            // Pitch is drawn from 0.92 to 1.06 on each step. The cooldown is per foot, so a left
            // and a right step can still sound together.
            AudioSource src = left ? _footL : _footR;
            if (src == null)
            {
                return;
            }
            // debounce — two ankles can both dip close together
            if (left)
            {
                if (_stepCdL > 0f) return;
                // The cooldown only counts down in Update. While the component is disabled, a foot
                // that just stepped stays blocked until Update runs again.
                _stepCdL = 0.14f;
            }
            else
            {
                if (_stepCdR > 0f) return;
                _stepCdR = 0.14f;
            }

            src.clip = _stepClip;
            src.volume = Mathf.Clamp01(0.55f + strength * 0.45f);
            src.pitch = Random.Range(0.92f, 1.06f);
            src.Play();
        }

        /// <summary>
        /// Plays both feet with no cooldown check, and neither foot's cooldown is set. Volume is
        /// 0.65 at strength 0 and 1.0 at strength 1. Each foot draws its own pitch from 0.82 to
        /// 0.94, so the two thumps are slightly detuned.
        /// </summary>
        public void Land(float strength)
        {
            if (_footL != null)
            {
                _footL.clip = _landClip;
                _footL.volume = Mathf.Clamp01(0.65f + strength * 0.35f);
                _footL.pitch = Random.Range(0.82f, 0.94f);
                _footL.Play();
            }

            if (_footR != null)
            {
                _footR.clip = _landClip;
                _footR.volume = Mathf.Clamp01(0.65f + strength * 0.35f);
                _footR.pitch = Random.Range(0.82f, 0.94f);
                _footR.Play();
            }
        }

        /// <summary>
        /// Stopping before swapping the clip cuts a cue that is still playing and restarts it from
        /// the start instead of layering it. A null source or clip does nothing.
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

        /// <summary>Thruster spooling up.</summary>
        public void CueIgnition()
        {
            // Same call Update makes when thrust starts. An outside call near a thrust change
            // restarts the spool instead of doubling it.
            PlayRestart(_ignite, _spoolClip, 0.5f, 1f);
        }

        /// <summary>Vent hiss when the thrusters cut out.</summary>
        public void CueVent()
        {
            if (_oneShot != null && _hissClip != null)
            {
                // PlayOneShot layers over other sounds already on _oneShot instead of cutting
                // them.
                _oneShot.PlayOneShot(_hissClip, _realHiss ? 0.5f : 0.35f);
            }
        }

        // consecutive booms in a quick burst get progressively quieter
        private float _boomLastT = -10f;

        /// <summary>Explosion at the given distance; fades out towards 70m.</summary>
        public void Boom(float dist)
        {
            // Burst scale is 1/(1+0.7(k-1)) for the k-th boom: 1, 0.59, 0.42, 0.33. Example: the
            // first boom at 35 m gets (1 - 0.5) × 0.55 = 0.275, and a second one inside 0.35 s
            // gets about 0.162. Booms at or below 0.02 are dropped, which for a first boom means
            // beyond about 67.5 m.
            if (_boom == null)
            {
                return;
            }
            if (_synthBoom == null)
            {
                _synthBoom = MakeBoomClip();
            }

            float now = Time.time;
            // The gap is measured from the previous call, including one later dropped for low
            // volume, because _boomLastT is updated before the volume check. Booms arriving under
            // 0.35 s apart keep raising the count.
            if (now - _boomLastT > 0.35f)
            {
                _boomBurst = 0;
            }
            _boomLastT = now;
            _boomBurst++;
            float burstScale = 1f / (1f + 0.7f * (_boomBurst - 1));

            // A negative distance clamps to full distance factor 1.
            float vol = Mathf.Clamp01(1f - dist / 70f) * 0.55f * burstScale;
            if (vol <= 0.02f)
            {
                return;
            }
            _boom.pitch = UnityEngine.Random.Range(0.88f, 1.06f);
            _boom.PlayOneShot(_synthBoom, vol);
            _boom.pitch = 1f;
        }

        /// <summary>Punch impact.</summary>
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
            // Punch, kick, swing, hit, swap and vent all go through _oneShot. Each one sets
            // its own pitch and then restores 1. Stomp uses its own fixed-pitch voices.
            _oneShot.pitch = UnityEngine.Random.Range(0.93f, 1.07f);
            _oneShot.PlayOneShot(_synthPunch, 0.6f);
            _oneShot.pitch = 1f;
        }

        // punch thud — low thump + tonal knock + noise burst, percussive 280ms
        private static UnityEngine.AudioClip MakePunchClip()
        {
            const float dur = 0.28f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            // A fixed seed makes the noise the same every time this clip is built.
            System.Random rng = new System.Random(9091);
            float lp = 0f;

            for (int i = 0; i < n; i++)
            {
                float t = (float)i / SR;

                // thud — fast-decaying 74Hz sine
                float thud = UnityEngine.Mathf.Sin(2f * UnityEngine.Mathf.PI * 74f * t)
                    * UnityEngine.Mathf.Exp(-t * 15f);

                // knock — quick-decay sine pair
                float ping = UnityEngine.Mathf.Sin(2f * UnityEngine.Mathf.PI * 168f * t)
                             * UnityEngine.Mathf.Exp(-t * 19f) * 0.55f
                             + UnityEngine.Mathf.Sin(2f * UnityEngine.Mathf.PI * 247f * t)
                             * UnityEngine.Mathf.Exp(-t * 24f) * 0.30f;

                // A Lerp toward white noise is a one-pole low-pass. A factor of 0.07 at 44.1 kHz
                // puts the corner near 500 Hz. The exp(-30t) on the noise term leaves about 5%
                // after 0.1 s.
                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                lp = UnityEngine.Mathf.Lerp(lp, white, 0.07f);

                // By the end of the clip the thud has decayed to exp(-4.2), about 1.5% of its
                // start.
                s[i] = thud * 0.95f + ping
                     + lp * UnityEngine.Mathf.Exp(-t * 30f) * 1.6f;
            }

            // The tiny starting peak avoids division by zero on a silent buffer. The gain then
            // maps the loudest sample to 0.62, and the clamp keeps every sample inside -1 to 1.
            float peak = 0.000001f;
            for (int i = 0; i < n; i++)
            {
                peak = UnityEngine.Mathf.Max(peak, UnityEngine.Mathf.Abs(s[i]));
            }
            float g = 0.62f / peak;
            for (int i = 0; i < n; i++)
            {
                s[i] = UnityEngine.Mathf.Clamp(s[i] * g, -1f, 1f);
            }

            // Mono, not streamed, at SR, with n samples written from the start.
            UnityEngine.AudioClip clip = UnityEngine.AudioClip.Create("ZAK_punch", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        /// <summary>Heavy kick impact.</summary>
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
            // The kick's pitch range reaches lower than the punch's (0.9 instead of 0.93), and its
            // volume is slightly higher.
            _oneShot.pitch = UnityEngine.Random.Range(0.9f, 1.04f);
            _oneShot.PlayOneShot(_synthKick, 0.62f);
            _oneShot.pitch = 1f;
        }

        // heavy kick thud — deepened punch (lower, longer low sine) for kicks
        private static UnityEngine.AudioClip MakeKickClip()
        {
            const float dur = 0.32f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            // Its own fixed seed, so the kick's noise differs from the punch's but repeats across
            // builds.
            System.Random rng = new System.Random(3377);
            float lp = 0f;

            for (int i = 0; i < n; i++)
            {
                float t = (float)i / SR;

                // heavier thud — lower, slower decay than punch
                float thud = UnityEngine.Mathf.Sin(2f * UnityEngine.Mathf.PI * 56f * t)
                    * UnityEngine.Mathf.Exp(-t * 13f);

                // lower knock overtones
                float ping = UnityEngine.Mathf.Sin(2f * UnityEngine.Mathf.PI * 142f * t)
                             * UnityEngine.Mathf.Exp(-t * 17f) * 0.50f
                             + UnityEngine.Mathf.Sin(2f * UnityEngine.Mathf.PI * 214f * t)
                             * UnityEngine.Mathf.Exp(-t * 22f) * 0.26f;

                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                // Factor 0.06 puts this low-pass corner near 430 Hz, a little darker than the
                // punch noise.
                lp = UnityEngine.Mathf.Lerp(lp, white, 0.06f);

                s[i] = thud * 1.05f + ping
                     + lp * UnityEngine.Mathf.Exp(-t * 28f) * 1.4f;
            }

            float peak = 0.000001f;
            for (int i = 0; i < n; i++)
            {
                peak = UnityEngine.Mathf.Max(peak, UnityEngine.Mathf.Abs(s[i]));
            }
            // Kick peaks at 0.64, just above the punch's 0.62.
            float g = 0.64f / peak;
            for (int i = 0; i < n; i++)
            {
                s[i] = UnityEngine.Mathf.Clamp(s[i] * g, -1f, 1f);
            }

            UnityEngine.AudioClip clip = UnityEngine.AudioClip.Create("ZAK_kick", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        /// <summary>Stomp impact — the heavy landing thud pitched down, layered with a low hiss.</summary>
        public void StompImpact()
        {
            if (_oneShot == null)
            {
                return;
            }

            // The landing clip goes to _stomp, pitched at 0.62, at full volume, with the hiss on
            // _stompHiss at half pitch and 0.35. Either may be a recording if the bank supplied
            // one.
            if (_landClip != null)
            {
                _stomp.PlayOneShot(_landClip, 1.0f);
            }
            if (_hissClip != null)
            {
                _stompHiss.PlayOneShot(_hissClip, 0.35f);
            }
        }

        // --- gun (synthesized) -------------------------------------------------
        public void GunShot()
        {
            // The game's sound is tried first, but the synthesized shot plays whatever the result,
            // so the two layer when the game sound works. _gun's pitch is not reset because only
            // this method uses it.
            PlayVanillaGun();
            if (_synthGun == null)
            {
                _synthGun = MakeGunClip();
            }
            _gun.pitch = UnityEngine.Random.Range(0.95f, 1.06f);
            _gun.PlayOneShot(_synthGun, 1.0f);
        }

        // the game's own gun sounds, tried in turn; a key that fails is skipped for good
        private static readonly string[] VanillaGunRefs = new string[]
        {
            "TABG Attacks/Mg-42",
            "TABG Attacks/M2 Browning",
            "TABG Attacks/MAC-10",
            "TABG Attacks/Minigun"
        };

        // Cached SoundPlayer; after a miss the lookup is retried every 2s.
        private static SoundPlayer _vanillaSound;
        /// <summary>
        /// Unscaled time before which the SoundPlayer lookup is not retried. It starts at 0, so the
        /// first call searches at once.
        /// </summary>
        private static float _vanillaRetryT;
        /// <summary>
        /// Static, so all instances share it. Once it reaches 4, the array length, PlayVanillaGun
        /// returns false on every call and only the synth shot plays.
        /// </summary>
        private static int _gunRefIdx;

        /// <summary>Plays the current game gun sound through the SoundPlayer.
        /// A key that returns no handle or throws is skipped, and the next key
        /// is used on the next shot.</summary>
        private bool PlayVanillaGun()
        {
            // Example: if the first two keys each return no handle on successive shots, the index
            // goes 0, 1, 2, and the third shot uses the third key.
            SoundPlayer player = VanillaSoundPlayer();
            if (player == null || _gunRefIdx >= VanillaGunRefs.Length)
            {
                return false;
            }

            try
            {
                // Plays at this object's position, at volume 1, with a pitch from 0.96 to 1.05. A
                // null return counts as a missing key.
                if (player.PlaySoundEffect(VanillaGunRefs[_gunRefIdx], 1f,
                                           transform.position,
                                           SoundEffectVariations.MaterialType.Dirt_Tires, null,
                                           UnityEngine.Random.Range(0.96f, 1.05f)) == null)
                {
                    // no handle — move on to the next key
                    CarLog.Warn("[Zaku3] vanilla gun ref missing: " + VanillaGunRefs[_gunRefIdx]);
                    _gunRefIdx++;
                    return false;
                }
                return true;
            }
            catch (System.Exception e)
            {
                CarLog.Warn("[Zaku3] vanilla gun sound failed: " + e.Message);
                _gunRefIdx++;
                return false;
            }
        }

        // Finds a live SoundPlayer and caches it; on a miss the cache stays null
        // and the next lookup waits 2s.
        private static SoundPlayer VanillaSoundPlayer()
        {
            // SoundPlayer is a Unity object, because FindObjectOfType requires one. Unity's ==
            // treats a destroyed object as null, so a destroyed cached player falls through to a
            // new lookup.
            if (_vanillaSound != null)
            {
                return _vanillaSound;
            }
            // Unscaled time, so pause or slow motion does not stretch the 2 s wait.
            if (UnityEngine.Time.unscaledTime < _vanillaRetryT)
            {
                return null;
            }
            // The next retry time is set before searching, so a search that throws also waits 2 s
            // before the next attempt.
            _vanillaRetryT = UnityEngine.Time.unscaledTime + 2f;

            try
            {
                _vanillaSound = UnityEngine.Object.FindObjectOfType<SoundPlayer>();
            }
            catch (System.Exception)
            {
                _vanillaSound = null;
            }

            if (_vanillaSound == null)
            {
                CarLog.Warn("[Zaku3] SoundPlayer service not found, synth gun stays");
            }
            return _vanillaSound;
        }

        // Synthesized gunshot: noise crack, low thud, noise body and a short knock.
        private static AudioClip MakeGunClip()
        {
            const float dur = 0.26f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            System.Random rng = new System.Random(6107);
            float lp = 0f, hp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / SR;

                // crack: white minus its fast 1-pole low-pass, quick decay
                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                // Factor 0.22 puts this low-pass corner near 1.7 kHz. White minus lp keeps what
                // lies above that, which is the crack.
                lp = UnityEngine.Mathf.Lerp(lp, white, 0.22f);
                // Factor 0.05 gives a much slower low-pass, with a corner near 360 Hz, used as the
                // body.
                hp = UnityEngine.Mathf.Lerp(hp, white, 0.05f);
                float crack = (white - lp) * UnityEngine.Mathf.Exp(-t * 24f) * 2.8f;

                // impact thud: 105Hz decaying sine
                float thud = UnityEngine.Mathf.Sin(2f * UnityEngine.Mathf.PI * 105f * t)
                             * UnityEngine.Mathf.Exp(-t * 13f) * 1.35f;

                // body: slow low-passed noise with a longer tail
                float hiss = hp * UnityEngine.Mathf.Exp(-t * 9f) * 1.7f;

                // short 340Hz knock
                float knock = UnityEngine.Mathf.Sin(2f * UnityEngine.Mathf.PI * 340f * t)
                              * UnityEngine.Mathf.Exp(-t * 60f) * 0.32f;

                s[i] = crack + thud + hiss + knock;
            }

            float peak = 0.000001f;
            for (int i = 0; i < n; i++)
            {
                peak = UnityEngine.Mathf.Max(peak, UnityEngine.Mathf.Abs(s[i]));
            }
            // The gun normalizes to 0.95, the loudest peak of the synthesized clips.
            float g = 0.95f / peak;
            for (int i = 0; i < n; i++)
            {
                s[i] = UnityEngine.Mathf.Clamp(s[i] * g, -1f, 1f);
            }

            UnityEngine.AudioClip clip = UnityEngine.AudioClip.Create("ZAK_gun", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        // --- sword swing + weapon draw (synthesized) --------------------------
        private static AudioClip _synthSwing, _synthAxeHit, _synthSwap;

        /// <summary>One SFX per swing — band-limited noise swoosh, 420ms.</summary>
        public void AxeSwing()
        {
            if (_oneShot == null)
            {
                return;
            }
            if (_synthSwing == null)
            {
                _synthSwing = MakeSwingClip();
            }
            _oneShot.pitch = UnityEngine.Random.Range(0.94f, 1.04f);
            _oneShot.PlayOneShot(_synthSwing, 0.55f);
            _oneShot.pitch = 1f;
        }

        // swing swoosh — band-passed white noise under a sin² swell envelope
        private static UnityEngine.AudioClip MakeSwingClip()
        {
            const float dur = 0.42f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            System.Random rng = new System.Random(8115);
            float lp = 0f, hp = 0f;

            for (int i = 0; i < n; i++)
            {
                float t = (float)i / SR;
                float tn = t / dur;

                // symmetric swell peaking halfway through the swing
                float bell = UnityEngine.Mathf.Sin(tn * UnityEngine.Mathf.PI);
                // Squaring narrows the swell. At a quarter of the way through, sin gives 0.71 and
                // the square gives 0.5.
                bell *= bell;

                // band-pass noise — fast low-pass minus slow low-pass, both opening up
                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                // The fast low-pass opens from 0.3 to 0.65 across the swing and the slow one from
                // 0.05 to 0.15. Their difference passes the band between them, which moves upward
                // as the swing goes on.
                lp = UnityEngine.Mathf.Lerp(lp, white, 0.3f + 0.35f * tn);
                hp = UnityEngine.Mathf.Lerp(hp, white, 0.05f + 0.1f * tn);

                s[i] = (lp - hp) * bell * 1.5f;
            }

            float peak = 0.000001f;
            for (int i = 0; i < n; i++)
            {
                peak = UnityEngine.Mathf.Max(peak, UnityEngine.Mathf.Abs(s[i]));
            }
            // The swing normalizes to 0.5, so it sits below the hit sounds.
            float g = 0.5f / peak;
            for (int i = 0; i < n; i++)
            {
                s[i] = UnityEngine.Mathf.Clamp(s[i] * g, -1f, 1f);
            }

            UnityEngine.AudioClip clip = UnityEngine.AudioClip.Create("ZAK_axe_swing", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        /// <summary>Sword hit impact.</summary>
        public void AxeHit()
        {
            if (_oneShot == null)
            {
                return;
            }
            if (_synthAxeHit == null)
            {
                _synthAxeHit = MakeAxeHitClip();
            }
            _oneShot.pitch = UnityEngine.Random.Range(0.9f, 1.02f);
            _oneShot.PlayOneShot(_synthAxeHit, 0.75f);
            _oneShot.pitch = 1f;
        }

        // axe hit thud — low sine thud + two higher partials + noise burst
        private static UnityEngine.AudioClip MakeAxeHitClip()
        {
            const float dur = 0.36f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            System.Random rng = new System.Random(1974);
            float lp = 0f;

            for (int i = 0; i < n; i++)
            {
                float t = (float)i / SR;

                // low sine thud at 68Hz
                float thud = UnityEngine.Mathf.Sin(2f * UnityEngine.Mathf.PI * 68f * t)
                             * UnityEngine.Mathf.Exp(-t * 12f);

                // higher partials at 520Hz and 880Hz
                float ring = UnityEngine.Mathf.Sin(2f * UnityEngine.Mathf.PI * 520f * t)
                             * UnityEngine.Mathf.Exp(-t * 9f) * 0.28f
                             + UnityEngine.Mathf.Sin(2f * UnityEngine.Mathf.PI * 880f * t)
                             * UnityEngine.Mathf.Exp(-t * 13f) * 0.14f;

                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                // Factor 0.1 puts this noise's low-pass corner near 740 Hz. The exp(-26t) gate
                // makes the noise a short burst.
                lp = UnityEngine.Mathf.Lerp(lp, white, 0.1f);

                // The 520 Hz partial decays at 9 per second, slower than the thud at 12, so the
                // ring outlasts the thump.
                s[i] = thud * 0.95f + ring + lp * UnityEngine.Mathf.Exp(-t * 26f) * 1.2f;
            }

            float peak = 0.000001f;
            for (int i = 0; i < n; i++)
            {
                peak = UnityEngine.Mathf.Max(peak, UnityEngine.Mathf.Abs(s[i]));
            }
            // The hit normalizes to 0.7 and plays at 0.75, louder than the swing.
            float g = 0.7f / peak;
            for (int i = 0; i < n; i++)
            {
                s[i] = UnityEngine.Mathf.Clamp(s[i] * g, -1f, 1f);
            }

            UnityEngine.AudioClip clip = UnityEngine.AudioClip.Create("ZAK_axe_hit", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        /// <summary>Weapon equip transition SFX — whoosh + closing ping.</summary>
        public void WeaponSwap()
        {
            if (_oneShot == null)
            {
                return;
            }
            if (_synthSwap == null)
            {
                _synthSwap = MakeSwapClip();
            }
            _oneShot.pitch = UnityEngine.Random.Range(0.96f, 1.04f);
            _oneShot.PlayOneShot(_synthSwap, 0.55f);
            _oneShot.pitch = 1f;
        }

        // weapon swap — rising tone swell + filtered noise + ping at the end
        private static UnityEngine.AudioClip MakeSwapClip()
        {
            const float dur = 0.45f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            System.Random rng = new System.Random(5231);
            float lp = 0f;

            for (int i = 0; i < n; i++)
            {
                float t = (float)i / SR;
                float tn = t / dur;

                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                lp = UnityEngine.Mathf.Lerp(lp, white, 0.5f);

                // modest swell — 180→500Hz sweep under a sine envelope
                float freq = 180f + 320f * tn;
                // The sweep is 0.16 × sin(...), and both it and the noise below are shaped by the
                // same sin envelope, which returns to 0 at the end of the clip.
                float sweep = UnityEngine.Mathf.Sin(2f * UnityEngine.Mathf.PI * freq * t) * 0.16f
                              * UnityEngine.Mathf.Sin(tn * UnityEngine.Mathf.PI);

                // ping tail — last 90ms, decaying 210Hz sine
                float ping = 0f;
                if (t > 0.36f)
                {
                    float pt = t - 0.36f;
                    ping = UnityEngine.Mathf.Sin(2f * UnityEngine.Mathf.PI * 210f * pt)
                           * UnityEngine.Mathf.Exp(-pt * 30f) * 0.9f;
                }

                // At 0.36 s (tn = 0.8) that envelope is already down to 0.59. The ping is added
                // without it, so the ping carries the tail.
                s[i] = sweep * 0.5f
                       + lp * 0.1f * UnityEngine.Mathf.Sin(tn * UnityEngine.Mathf.PI);
                // ping overlaid on top separately
                s[i] += ping;
            }

            float peak = 0.000001f;
            for (int i = 0; i < n; i++)
            {
                peak = UnityEngine.Mathf.Max(peak, UnityEngine.Mathf.Abs(s[i]));
            }
            // The swap normalizes to 0.55, the same as its playback volume.
            float g = 0.55f / peak;
            for (int i = 0; i < n; i++)
            {
                s[i] = UnityEngine.Mathf.Clamp(s[i] * g, -1f, 1f);
            }

            UnityEngine.AudioClip clip = UnityEngine.AudioClip.Create("ZAK_weapon_swap", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        // --- synthetic explosion boom ------------------------------------------
        private static UnityEngine.AudioClip MakeBoomClip()
        {
            const float dur = 0.5f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            System.Random rng = new System.Random(4242);
            float lp = 0f, hp = 0f;
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / SR;

                // body: pitch drops 64 -> 40Hz in 220ms, steady decay
                float freq = UnityEngine.Mathf.Lerp(64f, 40f, UnityEngine.Mathf.Clamp01(t / 0.22f));
                // Adding phase per sample keeps the sine continuous while the frequency glides
                // from 64 to 40 Hz.
                phase += freq * 2f * UnityEngine.Mathf.PI / SR;
                float body = UnityEngine.Mathf.Sin(phase) * UnityEngine.Mathf.Exp(-t * 8.5f);

                // rumble: twice low-passed noise, decays by ~100ms
                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                lp = UnityEngine.Mathf.Lerp(lp, white, 0.1f);
                // A second smoothing of lp makes two cascaded low-passes, so the rumble is darker
                // than a single pole would give.
                hp = UnityEngine.Mathf.Lerp(hp, lp, 0.16f);
                float crack = hp * UnityEngine.Mathf.Exp(-t * 11f) * 2.4f;

                // The body decays as exp(-8.5t), about 1.4% by the 0.5 s end.
                s[i] = (body * 0.95f + crack) * 0.85f;
            }

            float peak = 0.000001f;
            for (int i = 0; i < n; i++)
            {
                peak = UnityEngine.Mathf.Max(peak, UnityEngine.Mathf.Abs(s[i]));
            }
            // Boom normalizes to 0.9. Boom then scales it further by distance and burst position.
            float g = 0.9f / peak;
            for (int i = 0; i < n; i++)
            {
                s[i] = UnityEngine.Mathf.Clamp(s[i] * g, -1f, 1f);
            }

            UnityEngine.AudioClip clip = UnityEngine.AudioClip.Create("ZAK_boom", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        private void Update()
        {
            // Cooldowns count down before the rig check, so step debounce works even with no rig.
            _stepCdL -= Time.deltaTime;
            _stepCdR -= Time.deltaTime;

            if (_rig == null)
            {
                return;
            }

            // Example: at half of RunSpeed, speed01 is 0.5. Reversing counts the same because of
            // the Abs.
            float speed01 = Mathf.Clamp01(Mathf.Abs(_rig.CurrentSpeed) / ZakuProfile.RunSpeed);
            // Servo target: grounded and moving faster than 0.15 gives 0.06 + 0.18 × speed01, a
            // range of 0.06 to 0.24. Otherwise it is 0.03 while the rig is driven or auto-driven,
            // and 0 if not.
            bool alive = _rig.Driving || _rig.AutoDriving;

            // servo loop — loud when walking/running, faint hum otherwise
            float servoTarget = (_rig.Grounded && Mathf.Abs(_rig.CurrentSpeed) > 0.15f)
                ? 0.06f + speed01 * 0.18f
                : (alive ? 0.03f : 0f);
            // Synth servo pitch runs from 0.55 at rest to 2.65 at run speed, plus 0.45 while
            // thrusting; half speed gives 1.6. A recording gets the gentler 0.8 to 1.2 range plus
            // 0.15.
            float servoPitch = _realServo
                ? 0.8f + speed01 * 0.4f + (_rig.Thrusting ? 0.15f : 0f)
                : 0.55f + speed01 * 2.1f + (_rig.Thrusting ? 0.45f : 0f);

            // jet loop — ambient hover only, a gentle lift; the burst is the ignition cue
            float jetTarget = 0f;
            if (alive)
            {
                if (_rig.Thrusting)
                {
                    // Climbing at JumpVel or faster gives 1, and falling clamps to 0, so the
                    // thrusting jet target ranges from 0.38 to 0.56.
                    float climbHold = Mathf.Clamp01(_rig.VerticalSpeed / ZakuProfile.JumpVel);
                    jetTarget = 0.38f + climbHold * 0.18f;
                }
                else if (!_rig.Grounded)
                {
                    // Airborne without thrust gives a 0.14 hover level. Grounded without thrust,
                    // or not alive, leaves 0.
                    jetTarget = 0.14f;
                }
            }

            // burst start/stop cues
            if (_prevThrust != _rig.Thrusting)
            {
                if (_rig.Thrusting)
                {
                    // Same cue as CueIgnition, fired on the frame thrust turns on.
                    PlayRestart(_ignite, _spoolClip, 0.5f, 1f);
                }
                else
                {
                    // Cutting the spool keeps the ignition from running past the burst. The vent
                    // hiss here always plays at 0.4, whether it is a recording or not.
                    if (_ignite != null && _ignite.isPlaying) _ignite.Stop();
                    if (_oneShot != null && _hissClip != null)
                    {
                        _oneShot.PlayOneShot(_hissClip, 0.4f);
                    }
                }
            }
            // This holds the last frame's state, so each thrust change fires exactly one start or
            // stop cue. That happens whether or not the rig counts as alive.
            _prevThrust = _rig.Thrusting;

            // At 3.5 per second, the servo moves from 0 to its 0.24 maximum in about 0.07 s.
            _servoLevel = Mathf.MoveTowards(_servoLevel, servoTarget, Time.deltaTime * 3.5f);
            // The jet rises at 7 per second and falls at 2.5. From 0.56 it takes about 0.08 s to
            // rise and 0.22 s to fade.
            _jetLevel = Mathf.MoveTowards(_jetLevel, jetTarget, Time.deltaTime * (jetTarget > _jetLevel ? 7f : 2.5f));

            // loops drop in pitch with slow motion
            float timePitch = Mathf.Clamp(Time.timeScale, 0.05f, 1f);
            // A time scale of 0.5 halves both loop pitches. The clamp keeps at least 0.05 even
            // when time is stopped, and never raises pitch above normal when time runs fast.
            _servo.pitch = servoPitch * timePitch;
            _servo.volume = _servoLevel;
            // The servo cutoff runs from 520 Hz at rest to 3200 Hz at run speed; half speed gives
            // 1860 Hz.
            _servoLp.cutoffFrequency = Mathf.Lerp(520f, 3200f, speed01);

            // Jet pitch is 1.3 while thrusting and 0.85 otherwise. A recording is scaled by 0.82,
            // giving about 1.07 and 0.70.
            _jet.pitch = (_rig.Thrusting ? 1.3f : 0.85f) * (_realJet ? 0.82f : 1f) * timePitch;
            _jet.volume = _jetLevel;
            // The cutoff opens with level. At 0.38 the factor is 0.532, giving about 4900 Hz. The
            // 0.56 maximum target gives about 6570 Hz, and the full 8000 Hz would need a level of
            // 0.714 or more.
            _jetLp.cutoffFrequency = Mathf.Lerp(1400f, 8000f, Mathf.Clamp01(_jetLevel * 1.4f));
        }

        // --- synthesis --------------------------------------------------------

        /// <summary>1s seamless loop: 48/96/144Hz hum + faint 720Hz whine + hiss.</summary>
        private static AudioClip MakeServoClip()
        {
            const int sampleRate = SR;
            // One second of samples. 48, 96, 144 and 720 Hz each complete whole cycles in that
            // time, so the tonal parts end where they began and the loop point does not click.
            int n = sampleRate;   // 1 second
            float[] data = new float[n];
            System.Random rng = new System.Random(1234);
            double p1 = 0, p2 = 0, p3 = 0;
            double f1 = 48d, f2 = 96d, f3 = 144d;
            float lastNoise = 0f;

            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                // Phase is counted in cycles: each sample adds f/SR, so after n samples p1 reaches
                // 48.
                p1 += f1 / sampleRate;
                p2 += f2 / sampleRate;
                p3 += f3 / sampleRate;

                float hum = Mathf.Sin((float)(p1 * Mathf.PI * 2d)) * 0.62f
                          + Mathf.Sin((float)(p2 * Mathf.PI * 2d)) * 0.28f
                          + Mathf.Sin((float)(p3 * Mathf.PI * 2d)) * 0.10f;

                // faint actuator whine
                float whine = Mathf.Sin((float)(2d * Mathf.PI * 720d * t)) * 0.028f;

                // low-passed hiss
                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                // Factor 0.04 puts this hiss's low-pass corner near 290 Hz.
                lastNoise = Mathf.Lerp(lastNoise, white, 0.04f);

                // Hum weights sum to 1, so the sample stays within (1 + 0.028 + 0.09) × 0.48,
                // about 0.54, with no normalization pass.
                data[i] = (hum + whine + lastNoise * 0.09f) * 0.48f;
            }

            AudioClip clip = AudioClip.Create("ZAK_servo", n, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>1s seamless loop: band-limited noise + low sine rumble + faint tone.</summary>
        private static AudioClip MakeJetClip()
        {
            const int sampleRate = SR;
            int n = sampleRate;
            float[] data = new float[n];
            System.Random rng = new System.Random(5678);
            float lp = 0f;
            float burstLp = 0f;

            for (int i = 0; i < n; i++)
            {
                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                // fast low-pass => hiss component
                lp = Mathf.Lerp(lp, white, 0.45f);
                // very slow low-pass, subtracted to keep the hiss band-limited
                burstLp = Mathf.Lerp(burstLp, white, 0.04f);

                // 38 Hz and 1240 Hz are whole numbers of cycles per second, so, like the servo,
                // the tones loop cleanly.
                float rumble = Mathf.Sin((float)(2d * Mathf.PI * 38d * i / sampleRate)) * 0.42f;
                // faint upper-mid tone
                float high = Mathf.Sin((float)(2d * Mathf.PI * 1240d * i / sampleRate)) * 0.055f;
                float v = (lp - burstLp) * 1.9f + rumble + high;
                // Clamping before the 0.52 scale caps every sample at ±0.52.
                data[i] = Mathf.Clamp(v, -1f, 1f) * 0.52f;
            }

            AudioClip clip = AudioClip.Create("ZAK_jet", n, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static AudioClip MakeSpoolClip()
        {
            // rising whoosh, 420ms: noise swell + upward sine sweep
            const float dur = 0.42f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            System.Random rng = new System.Random(2468);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / SR;
                float tn = t / dur;
                float env = Mathf.Sin(tn * Mathf.PI);  // swell: 0 -> 1 -> 0
                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                // A factor of 0.12 at the start is a dark hiss, and 0.67 at the end is close to
                // raw noise.
                float cut = 0.12f + 0.55f * tn;        // lowpass opens as it spools up
                lp = Mathf.Lerp(lp, white, cut);
                float sweep = Mathf.Sin(2f * Mathf.PI * (90f + 220f * tn) * t) * 0.12f;
                // The envelope multiplies both the noise and the sweep, so the clip starts and
                // ends at 0.
                s[i] = (lp * 1.4f + sweep) * env * 0.8f;
            }
            AudioClip clip = AudioClip.Create("ZAK_spool", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        private static AudioClip MakeHissClip()
        {
            // 220ms fast-decay low-passed hiss
            const float dur = 0.22f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            System.Random rng = new System.Random(9753);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / SR;
                // By the 0.22 s end the envelope is exp(-3.08), about 4.6%.
                float env = Mathf.Exp(-t * 14f);
                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                // Factor 0.6 filters only lightly, with a corner near 6.4 kHz, so the hiss stays
                // bright.
                lp = Mathf.Lerp(lp, white, 0.6f);
                s[i] = lp * env * 0.9f;
            }
            AudioClip clip = AudioClip.Create("ZAK_hiss", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }

        private static AudioClip MakeStepClip(bool heavy)
        {
            // one-shot thump: sine that drops in pitch + filtered noise burst.
            float dur = heavy ? 0.7f : 0.3f;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            // Unlike the other generators, this one has no fixed seed. The step and land clips are
            // each built once in Init.
            System.Random rng = new System.Random();
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / SR;
                float env = Mathf.Exp(-t * (heavy ? 7.5f : 18f));

                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                lp = Mathf.Lerp(lp, white, 0.3f);

                // The pitch glides from hi toward lo at exp(-9t). A light step falls from 80 to 38
                // Hz, a heavy one from 92 to 26 Hz. Example: a heavy landing at 0.1 s is at 26 +
                // 66 × 0.41, about 53 Hz.
                float hi = heavy ? 92f : 80f;
                float lo = heavy ? 26f : 38f;
                float tc = Mathf.Exp(-t * 9f);
                float freq = lo + (hi - lo) * tc;
                float oscTone = Mathf.Sin(2f * Mathf.PI * freq * t);
                // Partials at 2.7 and 5.1 times the base are not whole multiples. The fixed phase
                // offsets keep them from all starting at zero with the base.
                float overtone = Mathf.Sin(2f * Mathf.PI * (freq * 2.7f) * t + 0.4f) * 0.24f
                               + Mathf.Sin(2f * Mathf.PI * (freq * 5.1f) * t + 1.1f) * 0.10f;

                // There is no peak normalization: level comes from the weights and the final
                // scale, and a light step is held to 0.68 of a heavy one.
                s[i] = (oscTone * 0.72f + lp * 0.55f + overtone) * env * (heavy ? 1f : 0.68f);
            }
            // The heavy flag also picks the clip name, so the step and land clips stay distinct.
            AudioClip clip = AudioClip.Create(heavy ? "ZAK_land" : "ZAK_step", n, 1, SR, false);
            clip.SetData(s, 0);
            return clip;
        }
    }
}
