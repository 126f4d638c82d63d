/*
 * Poses the mech's parts by hand every frame from its motion state. Animate turns ground contact,
 * smoothed speed, the flight and spin blends and the melee and weapon timers into torso angles,
 * per-foot targets, a hip height and head and arm directions, then writes world poses onto the
 * part transforms. SolveLeg bends each leg between the pelvis and its foot target. Per-side foot
 * memory lives in _footState, a struct array that is copied out, changed and stored back. Ground
 * heights come from short downward probes, walking touchdowns call OnFootStrike for sound, dust,
 * damage and shake, and PlacementPose reuses Animate with a standing state forced in.
 */
using Landfall.TABS;
using UnityEngine;

namespace HorizonCar
{
    public partial class ZakuIIIRig
    {
        /// <summary>
        /// Restarts the gait by zeroing the step phase and clearing each foot's swing flag, start
        /// blend and stomp cooldown. FootState is a struct, so each entry is copied, edited and
        /// written back; editing only the copy would change nothing. The air-local offsets and the
        /// smoothed pitch are left as they are.
        /// </summary>
        private void ResetFeet()
        {
            _phase = 0f;
            for (int s = 0; s < 2; s++)
            {
                FootState fs = _footState[s];
                fs.Swinging = false;
                fs.HasBlend = false;
                fs.StompCd = 0f;
                _footState[s] = fs;
            }
        }

        // Idle stance before the battle starts: the rig is posed as standing
        // still on the ground without touching its motion state.
        private void PlacementPose(float dt)
        {
            // Unscaled frame time is clamped to 0.008..0.05 s. A hitch or a paused game therefore
            // advances the smoothing by at most 0.05 s, and a very fast frame by at least 0.008 s.
            dt = Mathf.Clamp(dt, 0.008f, 0.05f);
            // Ground height is probed again only every 0.25 s, from 2·K above the body down 8·K.
            // When the probe misses, the previous _groundY stays in use.
            _placeGroundT -= dt;
            if (_placeGroundT <= 0f)
            {
                _placeGroundT = 0.25f;
                float k = ZakuIIIProfile.K;
                GroundInfo g;
                if (TryGroundFrom(_rb.position + Vector3.up * (2f * k), 8f * k, out g))
                {
                    _groundY = g.Point.y;
                }
            }
            // One-shot setup on the first placement frame. Hip height jumps to the idle value and
            // the smoothed speed and gait reset, so the pose starts from a clean stand rather than
            // from whatever came before.
            if (!_placementPoseStarted)
            {
                _placementPoseStarted = true;
                _hipHSmooth = _hIdle;
                _speedNSmooth = 0f;
                _phase = 0f;
                ResetFeet();
            }
            // Grounded, no thrust and zero speed are forced only for this Animate call, so it
            // takes the idle standing branches. The three values are then restored, so Simulate
            // later reads its own motion state unchanged. The eased blends inside Animate still
            // move toward the standing pose.
            bool wasGrounded = _grounded;
            bool wasThrust = _thrustOn;
            float wasSpeed = _speed;
            _grounded = true;
            _thrustOn = false;
            _speed = 0f;
            Animate(dt, 0f, 0f, 0f, _rb.transform.forward);
            _grounded = wasGrounded;
            _thrustOn = wasThrust;
            _speed = wasSpeed;
        }

        /// <summary>
        /// speedN is the normalized speed from Simulate, steer runs −1..1 and fwd is the flat
        /// heading. The steps must run in this order. Torso frames come first. Feet come next,
        /// because the air branch and the hip solve need torsoFwd. Then hip height is found from
        /// the planted feet, the pelvis transform is set and the legs are hung from it. The arms
        /// come last, because their shoulders are read back from the pelvis transform set earlier
        /// in this call.
        /// </summary>
        private void Animate(float dt, float speedN, float throttle, float steer, Vector3 fwd)
        {
            // Walking needs ground contact and a speed above 0.2. Otherwise the smoothed speed's
            // target is 0 even when speedN is not.
            bool walking = Mathf.Abs(_speed) > 0.2f && _grounded;
            float k = ZakuIIIProfile.K;
            float targetN = walking ? Mathf.Clamp01(speedN) : 0f;
            // The smoothed speed rises at 0.9 per second and falls at 1.6. Going from a stop to
            // the full run blend takes about 1.1 s, and coming back takes about 0.6 s.
            _speedNSmooth = Mathf.MoveTowards(_speedNSmooth, targetN, dt * (targetN > _speedNSmooth ? 0.9f : 1.6f));
            float n = _speedNSmooth;

            // Stride length and step rate follow the ground speed.
            float stride;
            float stepRate;
            // Below 0.01 the gait counts as stopped. Otherwise one phase cycle covers two strides,
            // so the rate is ground speed over twice the stride. After the rate is clamped, the
            // stride is widened if needed so that stride × 2 × rate still equals the ground speed
            // and the planted foot does not slide. Example: speed 6 with stride 1 asks for rate 3;
            // if the clamp caps it at 2, the stride grows to 6/(2·2) = 1.5.
            if (n > 0.01f)
            {
                stride = Mathf.Lerp(ZakuIIIProfile.StrideWalk, ZakuIIIProfile.StrideRun, n);
                float groundSpeed = Mathf.Abs(_speed) / k;
                stepRate = groundSpeed / (2f * stride);
                stepRate = Mathf.Clamp(stepRate, ZakuIIIProfile.StepFreqMin, ZakuIIIProfile.StepFreqRun);
                stride = Mathf.Max(stride, groundSpeed / (2f * stepRate));
            }
            else
            {
                // A rate of 0 freezes the phase and sends both feet to the standing branch below.
                stride = ZakuIIIProfile.StrideWalk;
                stepRate = 0f;
            }
            bool stepping = stepRate > 0f;
            if (stepping)
            {
                // The phase advances 2π per cycle, so each foot, half a cycle apart from the
                // other, steps once per cycle.
                _phase += 2f * Mathf.PI * stepRate * dt;
            }
            // The phase is wrapped only after about 100 cycles. Everything reads it through sine
            // and cosine, so the occasional modulo changes no pose; it only stops the float from
            // growing large enough to lose precision.
            if (_phase > 2f * Mathf.PI * 100f)
            {
                _phase %= 2f * Mathf.PI;
            }

            // air is a hard 0/1 switch that picks branches for this frame, while _air01 and
            // _flight01 are eased blends used for angles and offsets. airTarget is 1 in flight
            // mode or when thrusting off the ground, 0.35 when simply falling and 0 on the ground,
            // and is reached at 3.2 per second. The flight blend moves at 2.6 per second, so it
            // takes about 0.4 s end to end.
            float air = _grounded ? 0f : 1f;
            float airTarget = _flightMode ? 1f : (_thrustOn && !_grounded ? 1f : (!_grounded ? 0.35f : 0f));
            _air01 = Mathf.MoveTowards(_air01, airTarget, dt * 3.2f);
            _flight01 = Mathf.MoveTowards(_flight01, _flightMode ? 1f : 0f, dt * 2.6f);
            // There are two speed measures. spdN compares speed with the flight cruise speed and
            // drives the flight poses. The smoothed one compares speed with the run speed and
            // drives the jump and fall poses.
            float spdN = Mathf.Clamp01(Mathf.Abs(_speed) / ZakuIIIProfile.FlightCruiseSpeed);
            _airSpeedSmooth = Mathf.MoveTowards(_airSpeedSmooth,
                Mathf.Clamp01(Mathf.Abs(_speed) / ZakuIIIProfile.RunSpeed), dt * 3f);
            // Idle breathing, a 0.012·K vertical sine, applies only while not stepping. While
            // walking, the hip height solve supplies the vertical motion instead.
            float bob = stepping ? 0f : 0.012f * Mathf.Sin(Time.time * 1.7f) * k;
            // While walking, the side sway follows sin(_phase), scaled by SwayAmp and the speed
            // blend. Standing gives a small slow sway, and the air gives none.
            float hipSway = _grounded
                ? (stepping ? ZakuIIIProfile.SwayAmp * n * Mathf.Sin(_phase) : 0.01f * Mathf.Sin(Time.time * 0.9f))
                : 0f;

            Quaternion heading = Quaternion.Euler(0f, _yaw, 0f);
            // Walking lean runs from 2.5° at the slowest gait to 9° at the full blend. Air pitch
            // adds up to 24° when jumping or falling at run speed, plus 3..31° in flight depending
            // on cruise speed; full flight at cruise adds 31°.
            float forwardLean = stepping ? Mathf.Lerp(2.5f, 9f, n) : 0f;
            float airPitch = _air01 * (12f + 12f * _airSpeedSmooth) + _flight01 * (3f + 28f * spdN);
            // The body pitches hard forward while the barrel roll runs.
            float spinTarget = _spinT >= 0f ? 1f : 0f;
            // The spin lean eases in at 6 per second and out at 3.5. While it is non-zero, pitch
            // is pulled toward at least 52..74° depending on speed. The Max keeps a larger pitch
            // that is already there, and the Lerp by the lean blend keeps the change gradual.
            _spinLean01 = Mathf.MoveTowards(_spinLean01, spinTarget, dt * (spinTarget > 0.5f ? 6f : 3.5f));
            if (_spinLean01 > 0.001f)
            {
                airPitch = Mathf.Lerp(airPitch, Mathf.Max(airPitch, Mathf.Lerp(52f, 74f, spdN)), _spinLean01);
            }
            // Roll applies only in the air: a steering tilt plus a slow rock. Bank is −steer·(16 +
            // 6·spdN) degrees scaled by the flight blend and is chased at 70°/s. _bankLag trails
            // it at 26°/s, and the gap between the two swings the hanging feet sideways during a
            // turn.
            float roll = _air01 * (steer * 5f + 1.6f * Mathf.Sin(Time.time * 1.7f));
            _bankSmooth = Mathf.MoveTowards(_bankSmooth, -steer * (16f + 6f * spdN) * _flight01, dt * 70f);
            _bankLag = Mathf.MoveTowards(_bankLag, _bankSmooth, dt * 26f);

            // Melee and weapon offsets collect here and are added to the torso after the springs,
            // so strikes keep their sharp timing instead of being smoothed.
            float punchYaw = 0f, punchPitch = 0f, bodyDrop = 0f;
            for (int ip = 0; ip < 2; ip++)
            {
                // Each punch timer runs 0..1. The wind-up builds over 0..0.3, the strike drives in
                // over 0.3..0.45, an impact pulse (a sine hump that fades 35%) spans 0.46..0.62,
                // and recovery runs 0.64..1. OutSign mirrors the twist for each arm, and two
                // overlapping punches add together. At pt = 0.5 the strike is 1, the wind-up 0 and
                // the impact about 0.65, giving a twist of −29.5°·OutSign and a pitch of about
                // +13.6°.
                float pt = _punchT[ip];
                if (pt < 0f)
                {
                    continue;
                }
                // The torso winds up, drives into the hit and settles back.
                float strike = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((pt - 0.3f) / 0.15f));
                float recover = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((pt - 0.64f) / 0.36f));
                float windUp = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(pt / 0.3f)) * (1f - strike);
                float drive = strike * (1f - recover);
                float impactT = Mathf.Clamp01((pt - 0.46f) / 0.16f);
                float impact = pt > 0.46f ? Mathf.Sin(impactT * Mathf.PI) * (1f - 0.35f * impactT) : 0f;
                punchYaw += _arm[ip].OutSign * (14f * windUp - 25f * drive - 7f * impact);
                punchPitch += 11f * drive - 4f * windUp + 4f * impact;
                bodyDrop += 0.06f * k * impact;
            }

            // Stomping leans the body forward over the planted heel before it comes down.
            if (_stompT >= 0f)
            {
                // The stomp has three phases on its 0..1 timer. Prep over 0..0.38 leans the body
                // back up to 3°. The drive over 0.4..0.56 pitches it forward up to 10° and drops
                // it up to 0.20·K. The settle over 0.58..1 takes that back. The drive ends where
                // Simulate calls StompImpact, at 0.56.
                float prep = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_stompT / 0.38f));
                float drive = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_stompT - 0.4f) / 0.16f));
                float settle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_stompT - 0.58f) / 0.42f));
                float dipS = drive * (1f - settle);
                punchPitch += 10f * dipS - 3f * prep * (1f - drive);
                bodyDrop += 0.20f * k * dipS;
            }
            // In the kick, prep over 0..0.22 leans the body back 8°. The fire over 0.22..0.42
            // pitches it forward, dips it and twists it −9°. The hang over 0.56..1 returns it.
            // KickImpact fires at 0.42, the end of the fire ramp.
            if (_kickT >= 0f)
            {
                float prep = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_kickT / 0.22f));
                float fire = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_kickT - 0.22f) / 0.2f));
                float hang = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_kickT - 0.56f) / 0.44f));
                float dip = fire * (1f - hang);
                punchPitch += -8f * prep + 5f * dip;
                punchYaw += -9f * fire * (1f - hang);
                bodyDrop += 0.05f * k * dip;
            }

            // The axe chop runs on its own 0..1 timer. It winds up until 0.3, then slashes across
            // the body over 0.3..0.5 on a 1.55 power curve so the swing accelerates. A downward
            // finish follows over 0.5..0.64 and a settle over 0.64..1. The weapon arm's OutSign
            // mirrors the twist, and AxeImpact runs at 0.5.
            if (_axeT >= 0f)
            {
                float wind = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_axeT / 0.30f));
                float cross = Mathf.Pow(Mathf.Clamp01((_axeT - 0.30f) / 0.20f), 1.55f);
                float vert = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_axeT - 0.50f) / 0.14f));
                float settle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_axeT - 0.64f) / 0.36f));
                float slash = cross * (1f - settle);
                punchYaw += _arm[_wSide].OutSign * (16f * wind - 30f * slash - 8f * vert * (1f - settle));
                punchPitch += -14f * wind + 24f * slash + 6f * vert * (1f - settle);
                bodyDrop += 0.04f * k * wind + 0.14f * k * slash;
            }

            // Recoil tips the body back while the rifle fires.
            punchPitch -= 0.30f * _recoil;

            // Lean, twist and roll each follow their target through a critically damped spring at
            // 3, 2.8 and 3.2 Hz, so direction changes settle without overshoot. Walking adds a
            // gait twist of 2.4·n° and a roll of 2.6·n° in step with sin(_phase). Flight steering
            // adds up to 5° of twist.
            float torsoBank = _flight01 * steer * 5f;
            Spring(ref _torsLean, ref _torsLeanV, forwardLean + airPitch, dt, 3f);
            Spring(ref _torsTwist, ref _torsTwistV, (stepping ? 2.4f * n * Mathf.Sin(_phase) : 0f) + torsoBank, dt, 2.8f);
            Spring(ref _torsRoll, ref _torsRollV, (_grounded ? steer * n * 2.6f : steer * 2.5f) + roll + _bankSmooth
                          + (stepping ? 2.6f * n * Mathf.Sin(_phase) : 0f), dt, 3.2f);
            // The spring outputs plus the direct strike offsets; roll has no strike term.
            float tpitch = _torsLean + punchPitch;
            float ttwist = _torsTwist + punchYaw;
            float troll = _torsRoll;
            // torsoFwd carries the full pitch and is what the pelvis gets, while torsoFlat drops
            // the pitch. torsoWorld, the frame the legs hang from in the air, slides from one to
            // the other with the flight blend. In full flight the legs therefore hang level under
            // a pitched body.
            Quaternion torsoFwd = heading * Quaternion.Euler(tpitch, ttwist, troll);
            Quaternion torsoFlat = heading * Quaternion.Euler(0f, ttwist, troll);
            // The barrel roll turns both frames about the heading's forward axis, so the pelvis
            // and the hanging legs roll together.
            if (_spinAngle != 0f)
            {
                Quaternion sa = Quaternion.AngleAxis(_spinAngle, heading * Vector3.forward);
                torsoFwd = sa * torsoFwd;
                torsoFlat = sa * torsoFlat;
            }
            float flightT = Mathf.Clamp01(_flight01);
            Quaternion torsoWorld = Quaternion.Slerp(torsoFwd, torsoFlat, flightT);
            // These are two forms of the torso relative to the heading. torsoRot premultiplies the
            // foot attitude in SolveLeg, and torsoLocal·right becomes the knee hinge axis while
            // airborne.
            Quaternion torsoRot = torsoWorld * Quaternion.Inverse(heading);
            Quaternion torsoLocal = Quaternion.Inverse(heading) * torsoWorld;

            Vector3 rightW = heading * Vector3.right;
            // Only the horizontal position is used. Every foot target takes its height from a
            // ground probe or, in the air, from the hip.
            Vector3 pos = new Vector3(_rb.position.x, 0f, _rb.position.z);
            // Peak swing lift, lerped from the walk value to the run value and raised up to 35%
            // more at full speed.
            float swingMaxY = Mathf.Lerp(ZakuIIIProfile.FootLiftWalk, ZakuIIIProfile.FootLiftRun, n) * (1f + n * 0.35f);
            Vector3[] tLeg = new Vector3[2];
            float[] tFootPitch = new float[2];
            Vector3[] plantXZ = new Vector3[2];
            bool[] onGround = new bool[2];
            float[] onGroundY = new float[2];
            // For each foot the first matching branch sets the target, in this order: stomp leg,
            // kick leg, airborne, standing, walking. Only the stomp, standing and walking-stance
            // branches mark a foot as planted for the hip solve.
            for (int s = 0; s < 2; s++)
            {
                FootState fs = _footState[s];
                // Each foot's stomp cooldown ticks here every frame. On the ground the air-local
                // offset is dropped, so the next airborne frame seeds it afresh from wherever the
                // foot is then.
                fs.StompCd -= dt;
                if (_grounded)
                {
                    fs.HasAirLocal = false;
                }

                Vector3 tgt;
                float footPitch = 0f;
                float sideOff = _leg[s].Splay;
                bool planted = false;

                if (_grounded && _stompT >= 0f && s == _stompLeg)
                {
                    float prep = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_stompT / 0.38f));
                    float drive = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_stompT - 0.4f) / 0.16f));
                    float settle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_stompT - 0.58f) / 0.42f));
                    // The stomp foot slides forward 0.9·K during prep and 2.2·K during the drive,
                    // then goes 85% of the way back during the settle. Its height is ground plus
                    // sole plus a lift of up to 1.6·K that the drive removes, so the heel comes
                    // down as the drive ends.
                    Vector3 basePos = pos + rightW * sideOff;
                    Vector3 target = Vector3.Lerp(basePos, basePos + fwd.normalized * (0.9f * k), prep);
                    target = Vector3.Lerp(target, basePos + fwd.normalized * (2.2f * k), drive);
                    target = Vector3.Lerp(target, basePos, settle * 0.85f);
                    float ground = FootGroundY(target, fwd, s, _groundY);
                    Vector3 maneuver = new Vector3(target.x, ground + _leg[s].Sole + 1.6f * k * prep * (1f - drive), target.z);
                    // StartStomp seeds Blend with the foot's position. For the first 0.18 of the
                    // timer the target eases from there, so the foot does not jump from its gait
                    // pose. The flag clears once the blend is complete.
                    if (fs.HasBlend)
                    {
                        float bb = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_stompT / 0.18f));
                        maneuver = Vector3.Lerp(fs.Blend, maneuver, bb);
                        if (bb >= 1f) fs.HasBlend = false;
                    }
                    tgt = maneuver;
                    footPitch = Mathf.Lerp(9f, 0f, drive);
                    fs.Swinging = false;
                    // Past 0.55 of the drive the foot counts as planted, so the hip solve uses it
                    // while it is down.
                    if (drive > 0.55f)
                    {
                        planted = true;
                        plantXZ[s] = target;
                        onGroundY[s] = maneuver.y;
                    }
                }
                else if (_grounded && _kickT >= 0f && s == _kickLeg)
                {
                    // In the kick the foot cocks 0.55·K forward during prep, shoots out to 2.3·K
                    // during the fire and comes 90% of the way back in the hang. The lift reaches
                    // 1.35·K at the end of prep and 1.05·K at full fire. This foot is never marked
                    // planted, so only the other leg holds the hip up.
                    float prep = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_kickT / 0.22f));
                    float fire = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_kickT - 0.22f) / 0.2f));
                    float hang = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_kickT - 0.56f) / 0.44f));
                    Vector3 basePos = pos + rightW * sideOff;
                    Vector3 dir = fwd.normalized;
                    Vector3 target = Vector3.Lerp(basePos, basePos + dir * (0.55f * k), prep);
                    target = Vector3.Lerp(target, basePos + dir * (2.3f * k), fire);
                    target = Vector3.Lerp(target, basePos, hang * 0.9f);
                    float ground = FootGroundY(target, fwd, s, _groundY);
                    float lift = (1.35f * prep * (1f - fire) + 1.05f * fire) * (1f - hang);
                    Vector3 maneuver = new Vector3(target.x, ground + _leg[s].Sole + lift, target.z);
                    if (fs.HasBlend)
                    {
                        float bb = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_kickT / 0.2f));
                        maneuver = Vector3.Lerp(fs.Blend, maneuver, bb);
                        if (bb >= 1f) fs.HasBlend = false;
                    }
                    tgt = maneuver;
                    // The foot pitches toe-up to −8° while cocking and reaches 18° at full fire.
                    // The hang reduces the pitch by up to 70%.
                    footPitch = Mathf.Lerp(-8f * prep * (1f - fire), 18f * fire, fire) * (1f - hang * 0.7f);
                    fs.Swinging = false;
                }
                else if (air > 0.1f)
                {
                    // Airborne: each foot hangs below its hip in torso space and
                    // trails with speed and bank.
                    float flutter = Mathf.Sin(Time.time * 2.3f + s * 2.7f);
                    // The hip this foot hangs from is built like the pelvis position below, but
                    // without bodyDrop.
                    Vector3 attach = _rb.position + heading * new Vector3(hipSway * k, _hipHSmooth + bob, 0f) + torsoFwd * _hipOff[s];
                    // The hanging foot's offset is built in torso space. It moves sideways by the
                    // air splay on the splay's side, up to 40% wider in flight. It trails back
                    // with air time and speed plus a small flutter, and drops below the hip.
                    float side = Mathf.Sign(_leg[s].Splay) * _airSplayB * (1f + 0.4f * _flight01);
                    float trail = (_air01 * (0.3f + 0.34f * _airSpeedSmooth + 0.06f * flutter)
                                  + _flight01 * (0.08f + 0.24f * spdN)) * k;
                    float drop = _airDropB * (1f - 0.22f * _air01) + 0.03f * _air01 * flutter * k;
                    // Banking pushes both feet toward one side, more while the lag is still
                    // catching up; the gap is capped at ±16°. In flight, steering trails the two
                    // feet differently by side.
                    float bankDelta = Mathf.Clamp(_bankSmooth - _bankLag, -16f, 16f);
                    float steerIn = Mathf.Clamp(steer * 1.5f, -1f, 1f);
                    float sideSign = Mathf.Sign(_leg[s].Splay);
                    side += -(_bankLag * 0.02f + bankDelta * 0.034f) * k;
                    trail += -steerIn * sideSign * (0.1f + 0.16f * spdN) * _flight01 * k;
                    float reach = _legReach - 0.006f * k;
                    // The drop is cut so that the side, trail and drop offsets fit inside the
                    // reach. Example: reach 2, side 0.5 and trail 0.6 allow a drop of at most √(4
                    // − 0.25 − 0.36) ≈ 1.84. The 0.04 floor keeps the square root at 0.2 or more.
                    drop = Mathf.Min(drop, Mathf.Sqrt(Mathf.Max(0.04f, reach * reach - side * side - trail * trail)));
                    Vector3 want = new Vector3(side, -drop, -trail);
                    // On the first airborne frame the foot's current position is captured in torso
                    // space. The leg then eases from its ground pose into the hang instead of
                    // snapping.
                    if (!fs.HasAirLocal)
                    {
                        fs.AirLocal = Quaternion.Inverse(torsoWorld) * (_foot[s].position - attach);
                        fs.HasAirLocal = true;
                    }
                    // The offset eases toward the wanted one at 8 per second, rising to 44 at full
                    // spin lean so the feet keep up with the roll.
                    fs.AirLocal = Vector3.Lerp(fs.AirLocal, want,
                        Mathf.Clamp01(dt * (8f + 36f * _spinLean01)));
                    // The offset goes back to world space through torsoWorld, so the hanging feet
                    // follow the body's roll and spin.
                    tgt = attach + torsoWorld * fs.AirLocal;
                    footPitch = Mathf.Lerp(fs.PitchSmooth, 4f + 12f * _air01 + 5f * _flight01,
                                           Mathf.Clamp01(dt * 8f));
                    fs.Swinging = false;
                }
                else if (!stepping)
                {
                    // Standing: hold the spread stance.
                    float standSway = 0.01f * Mathf.Sin(Time.time * 1.7f + s) * k;
                    // The standing foot sits straight out at the splay offset, on the probed
                    // ground plus the sole plus a tiny sway.
                    Vector3 standBase = pos + rightW * sideOff;
                    Vector3 standWorld = new Vector3(standBase.x,
                        FootGroundY(standBase, fwd, s, _groundY) + _leg[s].Sole + standSway, standBase.z);
                    // The first standing frame seeds Blend from the foot's current world position.
                    // After that the blend eases to the stance target at 8 per second, so stopping
                    // mid-step settles rather than snaps.
                    if (!fs.HasBlend)
                    {
                        fs.Blend = _foot[s].position;
                        fs.HasBlend = true;
                    }
                    fs.Blend = Vector3.Lerp(fs.Blend, standWorld, Mathf.Clamp01(dt * 8f));
                    tgt = fs.Blend;
                    footPitch = Mathf.Lerp(fs.PitchSmooth, 0f, Mathf.Clamp01(dt * 8f));
                    fs.Swinging = false;
                    planted = true;
                    plantXZ[s] = standBase;
                    onGroundY[s] = standWorld.y;
                }
                else
                {
                    // Walking: both feet cycle in opposite phase; a foot swings
                    // while sin(phase) is below the threshold and is planted otherwise.
                    float stepPhase = _phase + (s == 1 ? Mathf.PI : 0f);
                    // The step phase is wrapped to 0..2π so the swing-window test and the swing
                    // progress below both see a single cycle.
                    stepPhase %= 2f * Mathf.PI;
                    if (stepPhase < 0f) stepPhase += 2f * Mathf.PI;
                    // A foot swings while sin(phase) is below swingUntil. At the slowest gait
                    // swingUntil is −0.35, which gives a swing of about 39% of the cycle; at full
                    // speed it is 0, which gives 50%.
                    float swingUntil = Mathf.Lerp(-0.35f, 0f, n);
                    bool swinging = Mathf.Sin(stepPhase) < swingUntil;
                    float footX;
                    float lift = 0f;
                    if (!swinging)
                    {
                        // During stance the foot slides from +amp·stride at touchdown to
                        // −amp·stride at lift-off, where amp = √(1 − swingUntil²); it moves back
                        // under a body that moves forward. Peel runs from 0 at touchdown to 1 at
                        // lift-off and rolls the foot from −7° (heel down) to 14° (toe down).
                        footX = stride * Mathf.Cos(stepPhase);
                        float peel = Mathf.InverseLerp(Mathf.Sqrt(1f - swingUntil * swingUntil),
                                                       -Mathf.Sqrt(1f - swingUntil * swingUntil), Mathf.Cos(stepPhase));
                        peel = Mathf.Clamp01(peel);
                        footPitch = Mathf.SmoothStep(-7f, 14f, peel);
                    }
                    else
                    {
                        // The swing window runs from π − asin(swingUntil) to 2π +
                        // asin(swingUntil), and swingT is the progress through it. The foot
                        // travels forward from −amp·stride to +amp·stride on a smoothstep and
                        // lifts on a half sine that peaks mid-swing at swingMaxY. It pitches from
                        // 12° to −7°, ready for the heel to land.
                        float sp = Mathf.PI - Mathf.Asin(swingUntil);
                        float ep = 2f * Mathf.PI + Mathf.Asin(swingUntil);
                        float amp = Mathf.Sqrt(1f - swingUntil * swingUntil);
                        float swingT = Mathf.Clamp01((stepPhase - sp) / (ep - sp));
                        float st = Mathf.SmoothStep(0f, 1f, swingT);
                        footX = Mathf.Lerp(-amp * stride, amp * stride, st);
                        lift = Mathf.Sin(swingT * Mathf.PI) * swingMaxY;
                        footPitch = Mathf.Lerp(12f, -7f, Mathf.SmoothStep(0f, 1f, swingT));
                    }
                    // The foot's world position lies along the heading at footX and sideways at
                    // the splay; footX and the lift are multiplied by K here.
                    Vector3 footXZ = pos + fwd.normalized * (footX * k) + rightW * sideOff;
                    float ground = FootGroundY(footXZ, fwd, s, _groundY);
                    tgt = new Vector3(footXZ.x, ground + _leg[s].Sole + lift * k, footXZ.z);
                    if (!swinging)
                    {
                        // Lift the ankle so the toe or heel stays on the ground
                        // while the foot rolls.
                        float sloped = footPitch * Mathf.Deg2Rad;
                        // While the foot rolls, the ankle is raised so the toe (positive pitch) or
                        // the heel (negative pitch) stays on the ground. Example: 14° with ToeFwd
                        // 0.5 raises it by 0.5·sin 14° ≈ 0.12.
                        float slopeDp = footPitch > 0f
                            ? _leg[s].ToeFwd * Mathf.Sin(sloped)
                            : _leg[s].HeelBack * Mathf.Sin(-sloped);
                        tgt.y += slopeDp;
                        planted = true;
                        plantXZ[s] = footXZ;
                        onGroundY[s] = tgt.y;
                    }
                    // A touchdown is a change from swinging last frame to planted now, so
                    // OnFootStrike runs once per step. Other branches clear Swinging, so coming
                    // out of a stomp, kick or jump does not count as a step.
                    if (fs.Swinging && !swinging)
                    {
                        OnFootStrike(s, n);
                    }
                    fs.Swinging = swinging;
                    // The standing blend is cleared so that stopping later re-seeds it from this
                    // walked position.
                    fs.HasBlend = false;
                }
                // The final pitch is kept so the air and standing branches can ease from it next
                // frame.
                fs.PitchSmooth = footPitch;
                _footState[s] = fs;
                tLeg[s] = tgt;
                tFootPitch[s] = footPitch;
                onGround[s] = planted;
            }

            // Hip height: fixed poses in the air and at rest; while walking the
            // highest height the planted legs can still reach.
            float hipTarget;
            // In the air and at rest the hip uses the fixed heights computed in BuildSkeleton.
            if (air > 0.1f)
            {
                hipTarget = _hAir;
            }
            else if (!stepping)
            {
                hipTarget = _hIdle;
            }
            else
            {
                // While walking, each planted foot gives the hip height at which a leg of slightly
                // reduced reach just meets it: the foot's height plus √(reach² − horizontal
                // distance²), minus the hip offset's height, all relative to the body origin.
                // Example: a foot level with the origin, hip offset height 0, reach 2 and
                // horizontal distance 0.6 give 1.91. The larger of the two results wins.
                float reach = _legReach - 0.012f * k;
                Vector3 hipBase = _rb.position + heading * new Vector3(hipSway * k, 0f, 0f);
                hipTarget = float.MinValue;
                int count = 0;
                for (int s = 0; s < 2; s++)
                {
                    if (!onGround[s])
                    {
                        continue;
                    }
                    Vector3 offs = torsoFwd * _hipOff[s];
                    float dx = hipBase.x + offs.x - plantXZ[s].x;
                    float dz = hipBase.z + offs.z - plantXZ[s].z;
                    float planar = Mathf.Sqrt(Mathf.Max(0f, dx * dx + dz * dz));
                    float h = onGroundY[s] - _rb.position.y - offs.y + Mathf.Sqrt(Mathf.Max(0.04f, reach * reach - planar * planar));
                    if (h > hipTarget)
                    {
                        hipTarget = h;
                    }
                    count++;
                }
                // With no planted foot this frame, such as both feet mid-swing, the current height
                // is kept.
                if (count == 0)
                {
                    hipTarget = _hipHSmooth;
                }
                // The target is kept between 0.35·K below the run height and 0.45·K above the idle
                // height.
                hipTarget = Mathf.Clamp(hipTarget, _hRun - 0.35f * k, _hIdle + 0.45f * k);
            }
            // The hip height eases toward the target at 20 per second, about a third of the gap
            // per frame at 60 fps.
            _hipHSmooth = Mathf.Lerp(_hipHSmooth, hipTarget, Mathf.Clamp01(dt * 20f));

            Vector3 pelvisPos = _rb.position + heading * new Vector3(hipSway * k, _hipHSmooth + bob - bodyDrop, 0f);
            // The pelvis transform is set here, before the arms, because the shoulder positions
            // are read back from it.
            _pelvis.SetPositionAndRotation(pelvisPos, torsoFwd);
            if (_head != null)
            {
                float headYaw = 0f;
                float headPitch = 0f;
                for (int ih = 0; ih < 2; ih++)
                {
                    float pth = _punchT[ih];
                    if (pth >= 0f)
                    {
                        // During a punch the head turns toward the punching side, ramping in over
                        // 0.2..0.4 and fading over the last 0.22, and nods 3.2° down at impact.
                        // The driver's head aim from Update is added as pitch.
                        float hl = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((pth - 0.2f) / 0.2f))
                                   * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - pth) / 0.22f));
                        headYaw += _arm[ih].OutSign * 9f * hl;
                        float hr = Mathf.Clamp01((pth - 0.46f) / 0.16f);
                        if (pth > 0.46f) headPitch -= Mathf.Sin(hr * Mathf.PI) * 3.2f;
                    }
                }
                _head.localPosition = _neckOff;
                _head.localRotation = Quaternion.Euler(headPitch + _headAim, headYaw, 0f);
            }

            // On the ground the knee hinge is root X and the feet get no extra attitude. In the
            // air both the hinge and the foot follow the torso, so the legs swing with it.
            for (int s = 0; s < 2; s++)
            {
                Vector3 hip = pelvisPos + torsoFwd * _hipOff[s];
                bool inAir = air > 0.1f;
                SolveLeg(s, tLeg[s], hip, tFootPitch[s],
                         inAir ? (torsoLocal * Vector3.right) : Vector3.right,
                         inAir ? torsoRot : Quaternion.identity);
            }

            // Arms: swing with the gait, hang back in the air, then punches and
            // the weapon arm override the pose.
            float swingAmp = Mathf.Lerp(14f, 34f, n);
            // Arm swing grows from 14° to 34° with the gait blend. The elbow bends 28..52° while
            // walking and 18° standing; in the air it bends 36° less up to 15° from the air and
            // flight blends.
            float elbowBend = stepping ? Mathf.Lerp(28f, 52f, n) : 18f;
            if (!_grounded)
            {
                elbowBend = 36f - 8f * _air01 - 7f * _flight01;
            }
            for (int s = 0; s < 2; s++)
            {
                ArmData a = _arm[s];
                // An arm with positive OutSign runs half a cycle off the gait phase.
                float ph = _phase + (a.OutSign > 0f ? Mathf.PI : 0f);
                float upperPitch;
                if (!_grounded)
                {
                    float flutter = 2.4f * Mathf.Sin(Time.time * 2.6f + s * 2.4f);
                    // In the air the arms rise with air time and speed plus a flutter. Standing,
                    // they drift slowly by 2.2°.
                    upperPitch = _air01 * (24f + 14f * _airSpeedSmooth + flutter) + _flight01 * (9f + 9f * spdN);
                }
                else if (stepping)
                {
                    upperPitch = swingAmp * n * Mathf.Sin(ph);
                }
                else
                {
                    upperPitch = 2.2f * Mathf.Sin(Time.time * 1.3f + s);
                }
                // The forearm lag is a fixed 0.22 s delay turned into phase at the current step
                // rate, floored at the minimum rate, so the forearm trails the upper arm.
                float lagRad = stepping ? 0.22f * (2f * Mathf.PI * Mathf.Max(stepRate, ZakuIIIProfile.StepFreqMin)) : 0f;
                float foreSwing = stepping ? swingAmp * 0.55f * n * Mathf.Sin(ph - lagRad) : 0f;
                float forePitch = upperPitch + foreSwing - elbowBend * (stepping ? 1f : 0.9f);
                Quaternion splayQ = Quaternion.AngleAxis(a.OutSign * (7f + 11f * _air01 + 5f * _flight01), Vector3.forward);
                // Both directions start from straight down in torso space, pitched about X and
                // splayed outward about Z. torsoFwd turns them to world space when the bones are
                // placed.
                Vector3 upperDir = splayQ * Quaternion.AngleAxis(upperPitch, Vector3.right) * Vector3.down;
                Vector3 foreDir = splayQ * Quaternion.AngleAxis(forePitch, Vector3.right) * Vector3.down;

                if (_punchT[s] >= 0f)
                {
                    float pt = _punchT[s];
                    // The punch pose is blended over the gait pose by reachW, which fades in over
                    // the first 0.1 and out over the last 0.16. Extension follows a 1.7 power
                    // curve, so the fist snaps out late. Hooks and straights use different
                    // shoulder, elbow and outward angles. The aim dip lowers the upper arm by up
                    // to 42° at full extension.
                    float reachW = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(pt / 0.1f))
                                   * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - pt) / 0.16f));
                    float strike = Mathf.Pow(Mathf.Clamp01((pt - 0.3f) / 0.15f), 1.7f);
                    float recover = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((pt - 0.64f) / 0.36f));
                    float ext = strike * (1f - recover);
                    float upP, foreP, outA;
                    if (_punchHook[s])
                    {
                        upP = Mathf.Lerp(-4f, -58f, ext);
                        foreP = Mathf.Lerp(-148f, -126f, ext);
                        outA = a.OutSign * Mathf.Lerp(10f, 1f, ext);
                    }
                    else
                    {
                        upP = Mathf.Lerp(7f, -85f, ext);
                        foreP = Mathf.Lerp(-150f, -88f, ext);
                        outA = a.OutSign * Mathf.Lerp(9f, -6f, ext);
                    }
                    upP += _punchAimDip[s] * ext;
                    Quaternion outQ = Quaternion.AngleAxis(outA, Vector3.forward);
                    upperDir = Vector3.Slerp(upperDir, outQ * Quaternion.AngleAxis(upP, Vector3.right) * Vector3.down, reachW);
                    foreDir = Vector3.Slerp(foreDir, outQ * Quaternion.AngleAxis(foreP, Vector3.right) * Vector3.down, reachW);
                }

                // The weapon arm is assigned, not blended, so it ignores the gait and punch poses.
                if (s == _wSide)
                {
                    Vector3 aimLocal = Quaternion.Inverse(torsoFwd) * _aimDir;
                    float outA = a.OutSign * 4f;
                    float upP, foreP;
                    if (_gunOn)
                    {
                        // Aim pitch comes from the aim direction in torso space: straight down
                        // reads 0° and straight ahead −90°. It is clamped to −160..15° and chased
                        // at 240°/s. The raise blend moves the arm from the lowered pose (3°, −9°)
                        // to the aim pitch minus recoil.
                        float aimPitch = aimLocal.sqrMagnitude > 1e-6f
                            ? -Mathf.Atan2(aimLocal.z, -aimLocal.y) * Mathf.Rad2Deg
                            : -90f;
                        aimPitch = Mathf.Clamp(aimPitch, -160f, 15f);
                        _gunPitchSmooth = Mathf.MoveTowards(_gunPitchSmooth, aimPitch, dt * 240f);
                        float raise = Mathf.SmoothStep(0f, 1f, _gunRaise);
                        upP = Mathf.Lerp(3f, _gunPitchSmooth - _recoil, raise);
                        foreP = Mathf.Lerp(-9f, _gunPitchSmooth - _recoil * 0.85f, raise);
                        outA = a.OutSign * Mathf.Lerp(12f, 4f, raise);
                    }
                    else
                    {
                        // Overhead chop: raise, cross down, follow through, return.
                        float wind = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_axeT / 0.3f));
                        float cross = Mathf.Pow(Mathf.Clamp01((_axeT - 0.3f) / 0.2f), 1.55f);
                        float vert = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_axeT - 0.5f) / 0.14f));
                        float settle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_axeT - 0.64f) / 0.36f));
                        // The chop poses are chained by lerps. Each phase blends from the pose the
                        // previous phase left, ending back at the rest pose of 6°, −14° and 4°
                        // outward.
                        upP = 6f;
                        foreP = -14f;
                        upP = Mathf.Lerp(upP, 148f, wind);
                        foreP = Mathf.Lerp(foreP, -136f, wind);
                        outA = Mathf.Lerp(outA, a.OutSign * 26f, wind);
                        upP = Mathf.Lerp(upP, -118f, cross);
                        foreP = Mathf.Lerp(foreP, -8f, cross);
                        outA = Mathf.Lerp(outA, a.OutSign * -18f, cross);
                        upP = Mathf.Lerp(upP, -94f, vert);
                        foreP = Mathf.Lerp(foreP, -44f, vert);
                        outA = Mathf.Lerp(outA, a.OutSign * -4f, vert);
                        upP = Mathf.Lerp(upP, 6f, settle);
                        foreP = Mathf.Lerp(foreP, -14f, settle);
                        outA = Mathf.Lerp(outA, a.OutSign * 4f, settle);
                    }
                    Quaternion outQ = Quaternion.AngleAxis(outA, Vector3.forward);
                    upperDir = outQ * Quaternion.AngleAxis(upP, Vector3.right) * Vector3.down;
                    foreDir = outQ * Quaternion.AngleAxis(foreP, Vector3.right) * Vector3.down;
                    // During a weapon swap the arm dips toward a lowered pose. The dip follows a
                    // sine hump that peaks at 85% halfway through, where UpdateWeapon flips the
                    // visible weapon.
                    if (_switchT >= 0f)
                    {
                        float swap = Mathf.Sin(Mathf.Clamp01(_switchT) * Mathf.PI);
                        upperDir = Vector3.Slerp(upperDir, outQ * Quaternion.AngleAxis(30f, Vector3.right) * Vector3.down, swap * 0.85f);
                        foreDir = Vector3.Slerp(foreDir, outQ * Quaternion.AngleAxis(-26f, Vector3.right) * Vector3.down, swap * 0.85f);
                    }
                }

                // Forward kinematics runs from the shoulder using the arm lengths from
                // BuildSkeleton; missing part transforms are skipped.
                Vector3 shoulder = _pelvis.TransformPoint(_shoulderOff[s]);
                Vector3 elbow = shoulder + torsoFwd * upperDir * a.LU;
                Vector3 wrist = elbow + torsoFwd * foreDir * a.LF;
                if (_upper[s] != null)
                {
                    _upper[s].SetPositionAndRotation(shoulder, MapBone(a.UpperBindQ, upperDir, torsoFwd));
                }
                if (_fore[s] != null)
                {
                    _fore[s].SetPositionAndRotation(elbow, MapBone(a.ForeBindQ, foreDir, torsoFwd));
                }
                if (_hand[s] != null)
                {
                    Quaternion handRot = _fore[s] != null ? _fore[s].rotation : torsoFwd;
                    // During a chop the hand twists up to 24° about the torso's up axis between
                    // 0.34 and 0.6, and untwists over the last 0.28.
                    if (s == _wSide && !_gunOn && _axeT >= 0f)
                    {
                        float twist = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_axeT - 0.34f) / 0.26f))
                                      * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - _axeT) / 0.28f));
                        handRot = Quaternion.AngleAxis(a.OutSign * 24f * twist, torsoFwd * Vector3.up) * handRot;
                    }
                    _hand[s].SetPositionAndRotation(wrist, handRot);
                    // While the axe is idle and visible, its local rotation is set so that its
                    // world rotation equals the root's turned −90° about up, whatever the hand is
                    // doing.
                    if (s == _wSide && _axeGo != null && _axeT < 0f && _switchT < 0f && _axeGo.gameObject.activeInHierarchy)
                    {
                        _axeGo.localRotation = Quaternion.Inverse(_hand[s].rotation) * _root.rotation
                                               * Quaternion.AngleAxis(-90f, Vector3.up);
                    }
                }
            }
        }

        /// <summary>
        /// The probe starts 3·K above the body's height at the given x/z and reaches 9·K down, so
        /// it finds ground up to 6·K below the body. A miss returns the fallback.
        /// </summary>
        private float GroundYAt(Vector3 xz, float fallback)
        {
            float k = ZakuIIIProfile.K;
            Vector3 origin = new Vector3(xz.x, _rb.position.y + 3f * k, xz.z);
            GroundInfo g;
            if (TryGroundFrom(origin, 9f * k, out g))
            {
                return g.Point.y;
            }
            return fallback;
        }

        /// <summary>
        /// True when a static surface lies within the maximum flight altitude plus 16·K below a
        /// point 2·K above the body.
        /// </summary>
        private bool DeckUnderMe()
        {
            float k = ZakuIIIProfile.K;
            Vector3 origin = _rb.position + Vector3.up * (2f * k);
            GroundInfo g;
            return TryDeckFrom(origin, ZakuIIIProfile.FlightMaxAlt + 16f * k, out g);
        }

        // Ground height under a foot: the highest of heel, middle and toe,
        // unless that step is too tall, then the middle sample.
        private float FootGroundY(Vector3 xz, Vector3 fwd, int s, float fallback)
        {
            // The fallbacks chain: a missed toe probe uses the middle height, and a missed heel
            // uses the higher of middle and toe, so the result is never below the middle sample.
            // The samples sit at 90% of the toe and heel lengths.
            float k = ZakuIIIProfile.K;
            float mid = GroundYAt(xz, fallback);
            // With no horizontal heading, the middle sample is used alone.
            Vector3 flat = new Vector3(fwd.x, 0f, fwd.z);
            if (flat.sqrMagnitude < 0.0001f)
            {
                return mid;
            }
            flat.Normalize();
            float toe = GroundYAt(xz + flat * (_leg[s].ToeFwd * 0.9f), mid);
            float heel = GroundYAt(xz - flat * (_leg[s].HeelBack * 0.9f), Mathf.Max(mid, toe));
            float top = Mathf.Max(mid, Mathf.Max(toe, heel));
            // A rise of more than 1.2·K above the middle, such as a wall edge under the toe, falls
            // back to the middle height.
            if (top - mid > 1.2f * k)
            {
                return mid;
            }
            return top;
        }

        // Two-bone IK in root space: the knee bends about the local X axis.
        private void SolveLeg(int s, Vector3 targetWorld, Vector3 hipWorld, float footPitchDeg,
            Vector3 hingeAxis, Quaternion footAttitude)
        {
            // All of the geometry is worked in root space, where the knee bends about local X.
            LegData leg = _leg[s];
            Vector3 localHip = _root.InverseTransformPoint(hipWorld);
            Vector3 localTarget = _root.InverseTransformPoint(targetWorld);
            Vector3 toTarget = localTarget - localHip;
            float dist = toTarget.magnitude;
            // The distance is clamped just inside what the two bones can span, so acos stays
            // defined and the leg never fully locks. A target out of reach gets a leg pointing
            // straight at it, while the foot is still placed at the target.
            float reach = Mathf.Clamp(dist, Mathf.Abs(leg.L1 - leg.L2) + 0.001f, leg.L1 + leg.L2 - 0.001f);
            Vector3 dirT = dist > 1e-5f ? toTarget / dist : Vector3.down;

            // The law of cosines gives the angle at the hip between the hip-to-target line and the
            // thigh. Example: L1 = L2 = 1 and distance 1.6 give (1 + 2.56 − 1)/3.2 = 0.8, about
            // 36.9°. The thigh is turned that far about local X from the target line.
            float cosThighAngle = Mathf.Clamp((leg.L1 * leg.L1 + reach * reach - leg.L2 * leg.L2)
                                                     / (2f * leg.L1 * reach), -1f, 1f);
            Vector3 thighDir = Quaternion.AngleAxis(-(Mathf.Acos(cosThighAngle) * Mathf.Rad2Deg), Vector3.right) * dirT;

            Vector3 kneeLocal = localHip + thighDir * leg.L1;
            // The shin aims from the knee straight at the target.
            Vector3 calfDir = (localTarget - kneeLocal).normalized;

            Vector3 kneeWorldPos = _root.TransformPoint(kneeLocal);
            Quaternion pelvisRot = _root.rotation;
            // The foot takes a toe-out yaw toward its splay side, then the root rotation, then the
            // pitch from Animate. The air attitude is applied on top.
            Quaternion footWorld = Quaternion.AngleAxis(Mathf.Sign(leg.Splay) * ZakuIIIProfile.ToeOut, Vector3.up)
                                   * pelvisRot
                                   * Quaternion.AngleAxis(footPitchDeg, Vector3.right);

            _thigh[s].SetPositionAndRotation(hipWorld, MapBone(leg.ThighBindQ, thighDir, pelvisRot, hingeAxis));
            _shin[s].SetPositionAndRotation(kneeWorldPos, MapBone(leg.CalfBindQ, calfDir, pelvisRot, hingeAxis));
            _foot[s].SetPositionAndRotation(targetWorld, footAttitude * footWorld);
        }

        private void OnFootStrike(int s, float speedN)
        {
            // Placement skips this, so only a driven or battle-armed rig makes steps heard and
            // felt.
            if (!Driving && !_battleArmed)
            {
                return;
            }
            float k = ZakuIIIProfile.K;
            bool left = s == 0;
            if (_audio != null)
            {
                _audio.Footstep(left, speedN);
            }
            Vector3 foot = _foot[s].position;
            // Every touchdown plays a footstep and throws 12..26 dust particles, more at speed.
            // Damage follows only at 0.45 or more of normalized speed and once this foot's 0.35 s
            // cooldown has run out. At full speed the box deals 160 and pushes by 10·K·0.7.
            EmitDust(new Vector3(foot.x, _groundY + 0.08f * k, foot.z), Mathf.Lerp(12f, 26f, speedN), (1f + speedN * 1.1f) * k);
            if (speedN < 0.45f || _footState[s].StompCd > 0f)
            {
                return;
            }
            FootState fs = _footState[s];
            fs.StompCd = 0.35f;
            _footState[s] = fs;
            StompBox(foot, new Vector3(1.0f, 0.45f, 1.25f) * k,
                     40f + speedN * 120f, (5f + speedN * 5f) * k * 0.7f);
            Shake(Mathf.Lerp(0.10f, 0.16f, speedN), Mathf.Lerp(0.12f, 0.28f, speedN));
        }

        // Damped spring toward target at the given frequency.
        private static void Spring(ref float value, ref float vel, float target, float dt, float hz)
        {
            // Zero or negative time changes nothing.
            if (dt <= 0f) return;
            // Cap the step so long frames stay damped.
            if (dt > 0.05f) dt = 0.05f;
            // Semi-implicit Euler: the velocity is updated from the spring force with a damping of
            // 2ω, which is critical damping, and the value then moves by the new velocity. At 3
            // Hz, ω ≈ 18.85.
            float w = 2f * Mathf.PI * hz;
            vel += (-(w * w) * (value - target) - 2f * w * vel) * dt;
            value += vel * dt;
        }
    }
}
