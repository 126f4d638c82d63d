/*
 * Builds the rig's whole procedural pose for one frame from speed, grounded and flight flags,
 * steering, aim sources and action timers. It first smooths blend weights (run, air, flight, spin
 * lean, bank) and advances a gait phase. From those it computes a pelvis rotation, per-foot
 * targets, a hip height, and the head, arm, hand and wing transforms, in that order. The pelvis
 * rotation pelvisMainQ is reused by the leg solver, the arms, the hands and UpdateWeapon, so the
 * later steps depend on the earlier ones in the same call. Smoothed values, _phase, the spring
 * pairs and each FootState live in fields, so the result of each call depends on earlier calls and
 * on dt.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HorizonCar
{
    public partial class StrikeFreedomRig : MonoBehaviour
    {
        /// <summary>
        /// speedN is clamped to 0..1 before it becomes the run weight. fwd is normalized wherever
        /// feet are placed along it, so only its direction matters. steer feeds torso roll, bank
        /// and leg sweep.
        /// </summary>
        private void Animate(float dt, float speedN, float throttle, float steer, Vector3 fwd)
        {
            // Both a speed above 0.2 and ground contact are needed, so in the air the run weight
            // fades to zero even at high speed.
            bool moving = Mathf.Abs(_speed) > 0.2f && _grounded;
            float K = StrikeFreedomProfile.K;
            float targetMoveT = moving ? Mathf.Clamp01(speedN) : 0f;
            // The rise and fall rates differ: going from 0 to 1 takes about 1.1 s at 0.9 per
            // second, and dropping from 1 to 0 takes about 0.63 s at 1.6 per second.
            _speedNSmooth = Mathf.MoveTowards(_speedNSmooth, targetMoveT, dt * (targetMoveT > _speedNSmooth ? 0.9f : 1.6f));
            float runW = _speedNSmooth;

            float cadence;
            float freqKmh;
            if (runW > 0.01f)
            {
                // The stride length in profile units blends from the walk stride to the run stride
                // by the smoothed run weight.
                cadence = Mathf.Lerp(StrikeFreedomProfile.StrideWalk, StrikeFreedomProfile.StrideRun, runW);
                // Dividing by K removes the rig scale, so stride and frequency are compared in
                // unscaled profile units.
                float stepKmh = Mathf.Abs(_speed) / K;
                // One turn of _phase covers two steps, one per foot, hence the factor 2. For
                // example, 4 units/s with a stride of 1 gives 2 cycles per second.
                freqKmh = stepKmh / (2f * cadence);
                freqKmh = Mathf.Clamp(freqKmh, StrikeFreedomProfile.StepFreqMin, StrikeFreedomProfile.StepFreqRun);
                // When the frequency was capped at StepFreqRun, the stride grows to stepKmh / (2 *
                // StepFreqRun) so that stride times cadence still matches the speed and the
                // planted feet keep pace. When the frequency was raised to StepFreqMin, Max keeps
                // the profile stride.
                cadence = Mathf.Max(cadence, stepKmh / (2f * freqKmh));
            }
            else
            {
                // Below a 0.01 run weight the phase stops advancing, and stepping=false routes
                // feet, torso and arms to their idle branches.
                cadence = StrikeFreedomProfile.StrideWalk;
                freqKmh = 0f;
            }
            bool stepping = freqKmh > 0f;
            if (stepping) _phase += Mathf.PI * 2f * freqKmh * dt;
            // The phase is wrapped only after 100 full turns, which keeps float precision. A
            // modulo by 2π preserves sin and cos, so the wrap causes no visible jump.
            if (_phase > Mathf.PI * 200f) _phase %= (Mathf.PI * 2f);

            // airTarget reflects only the grounded flag. It picks the air leg branch, the air hip
            // height and the air knee axis.
            float airTarget = _grounded ? 0f : 1f;
            // 飛行態は地面判定から完全に独立させる
            float airStance;
            // Flight mode, or thrust while airborne, gives the full air stance. A plain fall gives
            // a partial 0.35 stance, so jumps look less spread than flight.
            if (_flightMode)
                airStance = 1f;
            else if (_thrustOn && !_grounded)
                airStance = 1f;
            else
                airStance = _grounded ? 0f : 0.35f;
            // _air01 crosses 0 to 1 in about 0.31 s, and _flight01 in about 0.38 s.
            _air01 = Mathf.MoveTowards(_air01, airStance, dt * 3.2f);
            _flight01 = Mathf.MoveTowards(_flight01, _flightMode ? 1f : 0f, dt * 2.6f);

            // flightKmh is speed as a fraction of the flight cruise speed, capped at 1. It scales
            // flight lean, leg orbit and bank.
            float flightKmh = Mathf.Clamp01(Mathf.Abs(_speed) / StrikeFreedomProfile.FlightCruiseSpeed);
            // This is the same kind of ratio against RunSpeed, smoothed at 3 per second. It drives
            // air lean, leg blade offset and arm swing in the air.
            _airSpeedSmooth = Mathf.MoveTowards(_airSpeedSmooth,
                Mathf.Clamp01(Mathf.Abs(_speed) / StrikeFreedomProfile.RunSpeed), dt * 3f);

            float targetSpeedLines = 0f;
            // Speed lines are only targeted while Driving and alive; otherwise they fade to zero
            // at 5 per second. A dash gives full strength.
            if (Driving && !_dead)
            {
                if (_dashOn) targetSpeedLines = 1f;
                else if (_flightMode && !_flightExit)
                    targetSpeedLines = Mathf.Clamp01((flightKmh - 1.02f) / 0.25f) * 0.45f;
            }
            _speedLine01 = Mathf.MoveTowards(_speedLine01, targetSpeedLines, dt * 5f);

            // While stepping, the pelvis dips by up to 0.16*K at full run. |cos| makes two dips
            // per phase turn, one per footfall. Standing still gives a small breathing bob of
            // ±0.012*K.
            float hipBob = stepping
                ? -0.16f * runW * K * Mathf.Abs(Mathf.Cos(_phase))
                : 0.012f * Mathf.Sin(Time.time * 1.7f) * K;
            // Sideways sway follows sin(phase), once per gait cycle. It becomes a slow idle drift
            // when standing and zero in the air.
            float pelvisX = _grounded
                ? (stepping ? StrikeFreedomProfile.SwayAmp * runW * Mathf.Sin(_phase) : 0.01f * Mathf.Sin(Time.time * 0.9f))
                : 0f;

            Quaternion yawQ = Quaternion.Euler(0f, _yaw, 0f);

            // Aim is cleared every frame, so it only exists while one of the two sources below
            // supplies it.
            _aimW = 0f;
            _aimBody = Vector3.zero;
            _hasAim = false;
            bool swingReseat = _swingT >= 0f && _swingKind == 4;
            // The camera's aim point takes priority. The lock-on target is used only when this
            // branch did not produce an aim.
            if (Driving && Camera.main != null)
            {
                // GTA式: 画面照準(マーカー)を厳密に狙う。射出はWeaponDirが画面レイから取るので
                // ここの角度はあくまで「仮想手の見た目の構え」。必ず中央レイ(AimPointWorld)だけに
                // 合わせ、リグ手首ローカルだの体空間展開だのには触れない。
                _aimPointW = AimPointWorld();
                Vector3 toAim = _aimPointW - _pelvis.position;
                // A near-zero offset is skipped so that a zero vector is never normalized.
                if (toAim.sqrMagnitude > 0.0001f)
                {
                    // Removing the yaw expresses the aim in the rig's facing frame, so x is
                    // left/right and z is forward, as used by the Atan2 below.
                    _aimBody = (Quaternion.Inverse(yawQ) * toAim).normalized;
                    _aimW = 1f;
                    _hasAim = true;
                }
            }
            if (!_hasAim && _lockTarget != null && !_lockTarget.Dead && _lockTarget.mainRig != null)
            {
                // Aim 1.4*K above the lock target's root transform.
                _aimPointW = _lockTarget.mainRig.position + Vector3.up * (1.4f * K);
                Rigidbody trb = _lockTarget.mainRig.GetComponent<Rigidbody>();
                // The velocity lead uses a Rigidbody on the target's root, or failing that one on
                // its parents.
                if (trb == null) trb = _lockTarget.mainRig.GetComponentInParent<Rigidbody>();
                if (trb != null)
                {
                    // The lead time grows with distance: distance/150 seconds, capped at 1.2 s.
                    // For example, a target 75 units away moving 10 units/s shifts the aim point
                    // by 5 units.
                    float d = Mathf.Clamp((_aimPointW - _pelvis.position).magnitude / 150f, 0f, 1.2f);
                    _aimPointW += trb.velocity * d;
                }
                Vector3 toAim = _aimPointW - _pelvis.position;
                if (toAim.sqrMagnitude > 0.0001f)
                {
                    _aimBody = (Quaternion.Inverse(yawQ) * toAim).normalized;
                    _aimW = 1f;
                    _hasAim = true;
                }
            }

            // The idle sway rhythm applies only when standing still, and it is multiplied down by
            // any remaining air or flight weight.
            float stomp = (_grounded && !stepping ? 1f : 0f) * Mathf.Clamp01(1f - _air01) * Mathf.Clamp01(1f - _flight01)
                          * Mathf.Sin(Time.time * 0.62f);
            float aimDir = 0f;
            // Each arm's raise weight, signed by its OutSign, adds to a torso counter-twist.
            for (int a = 0; a < 2; a++) aimDir += _arm[a].OutSign * _armAim[a];
            float aimRawDeg = _hasAim ? Mathf.Atan2(_aimBody.x, _aimBody.z) * Mathf.Rad2Deg : 0f;
            // Below 6° there is no body yaw. Otherwise the angle is clamped to ±60° and scaled by
            // 0.46, giving at most 27.6°. A 40° aim gives 18.4° of torso yaw, and the head takes
            // part of the remainder further down.
            float aimYawDeg = Mathf.Abs(aimRawDeg) > 6f ? Mathf.Clamp(aimRawDeg, -60f, 60f) * 0.46f : 0f;
            // On the ground the twist combines the stomp rhythm with a counter-twist toward raised
            // arms, which fades out as the run weight rises.
            float twistYaw = _grounded ? 1.6f * stomp - StrikeFreedomProfile.AimTwistDeg * aimDir * Mathf.Clamp01(1f - runW) : 0f;
            twistYaw += Mathf.Clamp(aimYawDeg, -28f, 28f);
            // Forward lean is 4° at a walk and up to 19° at full run. Standing uses about 5.6°
            // plus a slow breathing wobble.
            float onGroundPitch = stepping ? Mathf.Lerp(4f, 19f, runW)
                : 5.6f + 1.5f * Mathf.Sin(Time.time * 1.25f) + 0.9f * stomp;
            // Air lean reaches 24° at full air weight and speed. Flight adds 3° to 31° by flight
            // speed, and a dive adds up to 26° more.
            float airPitch = _air01 * (12f + 12f * _airSpeedSmooth)
                         + _flight01 * (3f + 28f * flightKmh);
            airPitch += _flight01 * _diveAim01 * 26f;
            // キック/パンチのスピン中は空中伸びをキャンセル（スピン姿勢を保つ）
            float spinLean = _spinT >= 0f ? 1f : 0f;
            // Spin lean comes in at 6 per second and leaves at 3.5 per second.
            _spinLean01 = Mathf.MoveTowards(_spinLean01, spinLean, dt * (spinLean > 0.5f ? 6f : 3.5f));
            if (_spinLean01 > 0.001f)
                airPitch = Mathf.Lerp(airPitch, Mathf.Max(airPitch, Mathf.Lerp(52f, 74f, flightKmh)), _spinLean01);
            // Strafe roll and its small sway apply only with air weight.
            float strafeRoll = _air01 * (steer * 5f + 1.6f * Mathf.Sin(Time.time * 1.7f));
            // フワフワ感なく、左右フォワードで体をぐっと傾ける（アグレッシブなバンク）
            _bankSmooth = Mathf.MoveTowards(_bankSmooth, -steer * (16f + 6f * flightKmh) * _flight01, dt * 70f);
            _bankLag = Mathf.MoveTowards(_bankLag, _bankSmooth, dt * 26f);

            // These values add attack motion on top of the springs. actRoll goes into the Euler x
            // (pitch) slot and actTilt into the yaw slot at targetPitch/targetYaw. burstRoll goes
            // to roll, and actPitch lowers the pelvis height.
            float actTilt = 0f, actRoll = 0f, actPitch = 0f, burstRoll = 0f;
            for (int a = 0; a < 2; a++)
            {
                float t = _punchT[a];
                if (t < 0f) continue;
                // A punch runs as follows over its 0..1 timer: guard up to 0.3, thrust from 0.3 to
                // 0.45, retract from 0.64 to the end, and a half-sine chest pulse from 0.46 to
                // 0.62.
                float h = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.3f) / 0.15f));
                float to = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.64f) / 0.36f));
                float guard = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.3f)) * (1f - h);
                float fore = h * (1f - to);
                float throb = Mathf.Clamp01((t - 0.46f) / 0.16f);
                float chest = t > 0.46f ? Mathf.Sin(throb * Mathf.PI) * (1f - 0.35f * throb) : 0f;
                actTilt += _arm[a].OutSign * (14f * guard - 25f * fore - 7f * chest);
                actRoll += 11f * fore - 4f * guard + 4f * chest;
                actPitch += 0.06f * K * chest;
            }
            if (_stompT >= 0f)
            {
                // A stomp runs as follows: wind up to 0.38, snap from 0.4 to 0.56, recover from
                // 0.58 to 1. burst peaks once the snap is complete and the recovery has not yet
                // started.
                float pre = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_stompT / 0.38f));
                float snap = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_stompT - 0.4f) / 0.16f));
                float back = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_stompT - 0.58f) / 0.42f));
                float burst = snap * (1f - back);
                actRoll += 10f * burst - 3f * pre * (1f - snap);
                actPitch += 0.2f * K * burst;
            }
            if (_kickT >= 0f)
            {
                // A kick runs as follows: wind up to 0.22, strike from 0.22 to 0.42, recover from
                // 0.56 to 1. The foot placement further down uses the same timing.
                float windup = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_kickT / 0.22f));
                float strike = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_kickT - 0.22f) / 0.2f));
                float back = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_kickT - 0.56f) / 0.44f));
                float snap = strike * (1f - back);
                actRoll += -8f * windup + 5f * snap;
                actTilt += -9f * strike * (1f - back);
                actPitch += 0.05f * K * snap;
            }
            // Swing kind 4 is left out here and handled as the aimed-arm reseat, so it adds no
            // torso motion. Kind 1 turns the torso to the opposite side.
            if (_swingT >= 0f && _swingKind != 4)
            {
                float pk = _swingT;
                float drive = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((pk - 0.3f) / 0.16f));
                float follow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((pk - 0.62f) / 0.38f));
                float impact = drive * (1f - follow);
                float prep = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(pk / 0.3f)) * (1f - drive);
                float side = _arm[1].OutSign * (_swingKind == 1 ? -1f : 1f);
                actTilt += side * (13f * prep - 26f * impact);
                actRoll += 10f * impact - 3f * prep;
                actPitch += 0.045f * K * impact;
            }
            for (int a = 0; a < 2; a++)
            {
                float t = _saberT[a];
                // A saber swing is ignored on an arm that is punching, so per arm the punch wins.
                // The same rule holds for the head and arm code below.
                if (t < 0f || _punchT[a] >= 0f) continue;
                // The power of 1.6 gives a slow start and a fast finish to the drive.
                float drive = Mathf.Pow(Mathf.Clamp01((t - 0.26f) / 0.2f), 1.6f);
                float guard = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.18f)) * (1f - drive);
                float follow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.6f) / 0.4f));
                float impact = drive * (1f - follow);
                float throb = Mathf.Clamp01((t - 0.46f) / 0.18f);
                float chest = t > 0.46f ? Mathf.Sin(throb * Mathf.PI) : 0f;
                float sway = Mathf.Clamp01((t - 0.44f) / 0.26f) * (1f - follow);
                float side = _arm[a].OutSign;
                actTilt += side * (24f * guard - 34f * impact - 7f * chest - 5f * sway);
                actRoll += 11f * impact - 3f * guard + 5f * chest + 3f * sway;
                burstRoll += side * (5f * guard - 15f * impact - 4f * chest - 6f * sway);
                actPitch += 0.09f * K * (impact + chest + 0.4f * sway);
            }
            float flightAim = _flight01 * steer * 5f;
            // Each torso axis has its own value/velocity pair passed through Spring, so pitch,
            // twist and roll lag their targets independently.
            Spring(ref _torsLean, ref _torsLeanV, onGroundPitch + airPitch, dt, 3f);
            Spring(ref _torsTwist, ref _torsTwistV, (stepping ? 4.2f * runW * Mathf.Sin(_phase) : 0f) + twistYaw + flightAim, dt, 2.8f);
            // The roll target sums steering lean (weaker on the ground and scaled by run), air
            // strafe, flight bank, the idle stomp and gait sway.
            Spring(ref _torsRoll, ref _torsRollV, (_grounded ? steer * runW * 2.6f : steer * 2.5f) + strafeRoll + _bankSmooth + 1.9f * stomp + (stepping ? 3.6f * runW * Mathf.Sin(_phase) : 0f), dt, 3.2f);
            float targetPitch = _torsLean + actRoll;
            float targetYaw = _torsTwist + actTilt;
            float targetRoll = _torsRoll + burstRoll;
            // pelvisMainQ carries the full lean. pelvisFlatQ is the same without pitch, so feet
            // and legs can follow a level frame.
            Quaternion pelvisMainQ = yawQ * Quaternion.Euler(targetPitch, targetYaw, targetRoll);
            Quaternion pelvisFlatQ = yawQ * Quaternion.Euler(0f, targetYaw, targetRoll);
            // A spin rotates both frames about the facing direction in world space, after yaw and
            // lean.
            if (_spinAngle != 0f)
            {
                Quaternion spin = Quaternion.AngleAxis(_spinAngle, yawQ * Vector3.forward);
                pelvisMainQ = spin * pelvisMainQ;
                pelvisFlatQ = spin * pelvisFlatQ;
            }
            float dashFlatW = Mathf.Clamp01(_flight01);
            // The blend weight is 1 - flight, so on the ground and in plain jumps pelvisQ is the
            // level frame, and in full flight it becomes the leaning frame. The pelvis transform
            // itself always uses pelvisMainQ.
            Quaternion pelvisQ = Quaternion.Slerp(pelvisMainQ, pelvisFlatQ, 1f - dashFlatW);

            // This is pelvisQ with the yaw removed. It supplies the knee axis for airborne legs.
            Quaternion dirQ = Quaternion.Inverse(yawQ) * pelvisQ;
            Vector3 pelvisRight = yawQ * Vector3.right;
            // Foot placement starts from the body's horizontal position. Vertical placement comes
            // from GroundYAt at each foot's point.
            Vector3 pelvisFlat = new Vector3(_rb.position.x, 0f, _rb.position.z);
            // The swing foot's lift grows from the walk value to the run value and gains up to 35%
            // extra at full run.
            float anchorLen = Mathf.Lerp(StrikeFreedomProfile.FootLiftWalk, StrikeFreedomProfile.FootLiftRun, runW) * (1f + runW * 0.35f);
            Vector3[] footTarget = new Vector3[2];
            float[] groundFootPitch = new float[2];
            Vector3[] groundPos = new Vector3[2];
            // Despite its name, this array stores doAnchor: true for a foot that is planted and
            // should limit the hip height.
            bool[] inSwing = new bool[2];
            float[] groundSwingY = new float[2];
            // Reset so that the airborne branch can record the largest leg drop of the two feet
            // this frame.
            _airDropNow = 0f;
            for (int i = 0; i < 2; i++)
            {
                // fs is written back into _footState at the end of this loop body, so its changes
                // persist to the next frame.
                FootState fs = _footState[i];
                fs.StompCd -= dt;
                // Clearing this on the ground makes the next take-off reseed the air offset from
                // where the foot really is.
                if (_grounded) fs.HasAirLocal = false;

                Vector3 target;
                float footPitch = 0f;
                float splay = _leg[i].Splay;
                bool doAnchor = false;

                // Branches are checked in order: stomp leg, kick leg, airborne, standing,
                // stepping. Each foot takes exactly one, and the other foot of a stomp or kick
                // falls through to the later branches.
                if (_grounded && _stompT >= 0f && i == _stompLeg)
                {
                    float windup = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_stompT / 0.38f));
                    float strike = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_stompT - 0.4f) / 0.16f));
                    float back = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_stompT - 0.58f) / 0.42f));
                    Vector3 rest = pelvisFlat + pelvisRight * splay;
                    // The foot moves 0.9*K forward during wind-up, then 2.2*K forward on the
                    // strike, then 85% of the way back to rest.
                    Vector3 ground = Vector3.Lerp(rest, rest + fwd.normalized * (0.9f * K), windup);
                    ground = Vector3.Lerp(ground, rest + fwd.normalized * (2.2f * K), strike);
                    ground = Vector3.Lerp(ground, rest, back * 0.85f);
                    float groundY = GroundYAt(ground, _groundY);
                    // The foot is lifted by up to 1.6*K, highest when wind-up is complete and the
                    // strike has not started. It drops to sole height as the strike lands.
                    Vector3 stompTarget = new Vector3(ground.x, groundY + _leg[i].Sole + 1.6f * K * windup * (1f - strike), ground.z);
                    // When the idle branch left a blended position, the stomp eases from it over
                    // the first 0.18 of its timer and then clears the flag. This avoids a pop at
                    // the start.
                    if (fs.HasBlend)
                    {
                        float hold = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_stompT / 0.18f));
                        stompTarget = Vector3.Lerp(fs.Blend, stompTarget, hold);
                        if (hold >= 1f) fs.HasBlend = false;
                    }
                    target = stompTarget;
                    footPitch = Mathf.Lerp(9f, 0f, strike);
                    fs.Swinging = false;
                    // Once past 55% of the strike, the stomping foot counts as planted for the hip
                    // height.
                    if (strike > 0.55f)
                    {
                        doAnchor = true;
                        groundPos[i] = ground;
                        groundSwingY[i] = stompTarget.y;
                    }
                }
                else if (_grounded && _kickT >= 0f && i == _kickLeg)
                {
                    float windup = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_kickT / 0.22f));
                    float strike = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_kickT - 0.22f) / 0.2f));
                    float back = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_kickT - 0.56f) / 0.44f));
                    Vector3 rest = pelvisFlat + pelvisRight * splay;
                    Vector3 fd = fwd.normalized;
                    // The kicking foot goes 0.55*K forward in wind-up, 2.3*K on the strike, then
                    // returns 90% of the way to rest.
                    Vector3 ground = Vector3.Lerp(rest, rest + fd * (0.55f * K), windup);
                    ground = Vector3.Lerp(ground, rest + fd * (2.3f * K), strike);
                    ground = Vector3.Lerp(ground, rest, back * 0.9f);
                    float groundY = GroundYAt(ground, _groundY);
                    // The lift peaks at 1.35 during wind-up, holds at 1.05 through the strike, and
                    // fades with recovery.
                    float lift = 1.35f * windup * (1f - strike) + 1.05f * strike;
                    Vector3 kickTarget = new Vector3(ground.x, groundY + _leg[i].Sole + lift * (1f - back), ground.z);
                    if (fs.HasBlend)
                    {
                        float hold = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_kickT / 0.2f));
                        kickTarget = Vector3.Lerp(fs.Blend, kickTarget, hold);
                        if (hold >= 1f) fs.HasBlend = false;
                    }
                    target = kickTarget;
                    // The toe drops up to 8° in wind-up, points up to 18° at the strike, and
                    // recovery removes up to 70% of the pitch.
                    footPitch = Mathf.Lerp(-8f * windup * (1f - strike), 18f * strike, strike) * (1f - back * 0.7f);
                    fs.Swinging = false;
                }
                else if (airTarget > 0.1f)
                {
                    // A per-foot phase offset of 2.7 rad keeps the dangling legs from moving in
                    // unison.
                    float airPhase = Mathf.Sin(Time.time * 2.3f + i * 2.7f);
                    // The hip rest point uses last frame's smoothed hip height, since this frame's
                    // height is computed after the feet.
                    Vector3 rest = _rb.position + yawQ * new Vector3(pelvisX * K, _hipHSmooth + hipBob, 0f) + pelvisMainQ * _hipOff[i];
                    float w = dashFlatW;
                    float orbitWave = Mathf.Sin(Time.time * 1.5f);
                    float flightOrbitX = _flight01 * (0.2f + 0.45f * flightKmh) * K;
                    float flightOrbitZ = _flight01 * (0.1f + 0.16f * flightKmh) * orbitWave * K;
                    // In the air, x spreads the foot sideways in the direction of the leg's Splay
                    // sign, and bladeX is later placed on negative z, so it pushes the foot
                    // backward.
                    float splayX = Mathf.Sign(_leg[i].Splay) * _airSplayB * (1f + 0.45f * w) + 0.02f * airPhase * K;
                    float bladeX = _air01 * (1f - w) * (0.3f + 0.34f * _airSpeedSmooth + 0.06f * airPhase) * K
                                   + flightOrbitX
                                   + flightOrbitZ;
                    float bankRollDeg = Mathf.Clamp(_bankSmooth - _bankLag, -16f, 16f);
                    float steerSplay = Mathf.Clamp(steer * 1.5f, -1f, 1f);
                    float sweptSign = Mathf.Sign(_leg[i].Splay);
                    // The bank difference and the lagged bank shift both feet sideways, and
                    // steering sweeps them backward by opposite amounts per side, scaled by
                    // flight.
                    splayX += -(_bankLag * 0.02f + bankRollDeg * 0.034f) * K;
                    bladeX += -steerSplay * sweptSign * (0.1f + 0.16f * flightKmh) * _flight01 * K;

                    float usableReach = _legReach - 0.006f * K;
                    // The vertical drop keeps the foot at the usable leg reach. For example, reach
                    // 1 with x = 0.3 and blade 0.4 gives sqrt(1 - 0.09 - 0.16) ≈ 0.87. The 0.04
                    // floor keeps the drop at 0.2 or more.
                    float baseDropTarget = Mathf.Sqrt(Mathf.Max(0.04f, usableReach * usableReach - splayX * splayX - bladeX * bladeX));
                    if (baseDropTarget > _airDropNow) _airDropNow = baseDropTarget;

                    Vector3 airLocalTarget = new Vector3(splayX, -baseDropTarget, -bladeX);
                    // On the first airborne frame the offset is seeded from the foot's current
                    // position relative to the rest point, so the foot does not snap.
                    if (!fs.HasAirLocal)
                    {
                        fs.AirLocal = Quaternion.Inverse(pelvisQ) * (_foot[i].position - rest);
                        fs.HasAirLocal = true;
                    }
                    // The foot eases toward its air target at about 14 per second, expressed in
                    // the pelvisQ frame.
                    fs.AirLocal = Vector3.Lerp(fs.AirLocal, airLocalTarget, Mathf.Clamp01(dt * 14f));
                    target = rest + pelvisQ * fs.AirLocal;
                    footPitch = Mathf.Lerp(fs.PitchSmooth, 6f + 14f * _air01 + 3f * _flight01 * orbitWave, Mathf.Clamp01(dt * 8f));
                    fs.Swinging = false;
                }
                else if (!stepping)
                {
                    // Standing feet settle under the hip at their Splay offset with a tiny wobble.
                    float wobble = 0.01f * Mathf.Sin(Time.time * 1.7f + i) * K;
                    Vector3 ground = pelvisFlat + pelvisRight * splay;
                    Vector3 groundSettle = new Vector3(ground.x, GroundYAt(ground, _groundY) + _leg[i].Sole + wobble, ground.z);
                    // Entering the idle branch seeds the blend from the current foot position.
                    // Later frames ease it to the ground point at 8 per second.
                    if (!fs.HasBlend)
                    {
                        fs.Blend = _foot[i].position;
                        fs.HasBlend = true;
                    }
                    fs.Blend = Vector3.Lerp(fs.Blend, groundSettle, Mathf.Clamp01(dt * 8f));
                    target = fs.Blend;
                    footPitch = Mathf.Lerp(fs.PitchSmooth, 0f, Mathf.Clamp01(dt * 8f));
                    fs.Swinging = false;
                    doAnchor = true;
                    groundPos[i] = ground;
                    groundSwingY[i] = groundSettle.y;
                }
                else
                {
                    // Foot 1 runs half a cycle behind foot 0, so the feet alternate.
                    float ph = _phase + (i == 1 ? Mathf.PI : 0f);
                    ph %= (Mathf.PI * 2f);
                    if (ph < 0f) ph += Mathf.PI * 2f;
                    float groundCut = Mathf.Lerp(-0.35f, 0f, runW);
                    // The foot is on the ground while sin(phase) ≥ groundCut. At a walk, groundCut
                    // is -0.35, so asin ≈ -0.357 and the swing spans about 2.43 of 6.28 rad,
                    // roughly 39% of the cycle. At full run, groundCut is 0 and each foot swings
                    // half the time.
                    bool isSwingPhase = Mathf.Sin(ph) < groundCut;

                    float forward;
                    float arc = 0f;
                    if (!isSwingPhase)
                    {
                        // During stance the foot moves from +0.94*cadence to -0.94*cadence
                        // relative to the pelvis (at walk), which cancels the body's forward
                        // motion.
                        forward = cadence * Mathf.Cos(ph);
                        float startX = Mathf.Sqrt(Mathf.Max(0f, 1f - groundCut * groundCut));
                        float endX = -startX;
                        // Stance progress runs 0 to 1 from touchdown to lift-off and rolls the
                        // foot from -7° to +14° pitch.
                        float horizT = Mathf.InverseLerp(startX, endX, Mathf.Cos(ph));
                        horizT = Mathf.Clamp01(horizT);
                        footPitch = Mathf.SmoothStep(-7f, 14f, horizT);
                    }
                    else
                    {
                        // The swing window runs from π - asin(groundCut) to 2π + asin(groundCut),
                        // which are exactly the phases where stance ends and begins again.
                        float u0 = Mathf.PI - Mathf.Asin(groundCut);
                        float u1 = Mathf.PI * 2f + Mathf.Asin(groundCut);
                        float phaseHalf = Mathf.Sqrt(Mathf.Max(0f, 1f - groundCut * groundCut));
                        float swingT = Mathf.Clamp01((ph - u0) / (u1 - u0));
                        float swingEase = Mathf.SmoothStep(0f, 1f, swingT);
                        // The swing carries the foot from the stance end point back to the stance
                        // start point, so the foot never jumps between phases.
                        forward = Mathf.Lerp(-phaseHalf * cadence, phaseHalf * cadence, swingEase);
                        // The lift follows a half sine with its peak at mid-swing, and is scaled
                        // by K at placement.
                        arc = Mathf.Sin(swingT * Mathf.PI) * anchorLen;
                        footPitch = Mathf.Lerp(12f, -7f, Mathf.SmoothStep(0f, 1f, swingT));
                    }

                    Vector3 horiz = pelvisFlat + fwd.normalized * (forward * K) + pelvisRight * splay;
                    float y = GroundYAt(horiz, _groundY);
                    target = new Vector3(horiz.x, y + _leg[i].Sole + arc * K, horiz.z);
                    if (!isSwingPhase)
                    {
                        float pitchRad = footPitch * Mathf.Deg2Rad;
                        // Pitching the foot raises the target by the toe or heel length times
                        // sin(pitch), so the rotated sole stays on the ground.
                        float toeHeight = footPitch > 0f ? _leg[i].ToeFwd * Mathf.Sin(pitchRad) : _leg[i].HeelBack * Mathf.Sin(-pitchRad);
                        target.y += toeHeight;
                        doAnchor = true;
                        groundPos[i] = horiz;
                        groundSwingY[i] = target.y;
                    }
                    // Each swing-to-stance transition calls OnFootStrike once for that foot.
                    if (fs.Swinging && !isSwingPhase)
                        OnFootStrike(i, runW);
                    fs.Swinging = isSwingPhase;
                    // Stepping clears the idle blend, so the next time the foot stands still it
                    // reseeds from its real position.
                    fs.HasBlend = false;
                }

                fs.PitchSmooth = footPitch;
                _footState[i] = fs;
                footTarget[i] = target;
                groundFootPitch[i] = footPitch;
                inSwing[i] = doAnchor;
            }

            float targetHip;
            if (airTarget > 0.1f)
            {
                // In the air the hip sits at the sole height plus the largest leg drop. _airDropB
                // is used when no drop was recorded this frame.
                targetHip = _soleB + (_airDropNow > 0.01f ? _airDropNow : _airDropB);
            }
            else if (!stepping)
            {
                targetHip = _hIdle;
            }
            else
            {
                // While stepping, the hip height comes from each planted foot. This is the height
                // at which a leg of slightly less than full reach would reach that foot.
                float reach = _legReach - 0.012f * K;
                Vector3 pelvisFlatTarget = _rb.position + yawQ * new Vector3(pelvisX * K, 0f, 0f);
                targetHip = float.MinValue;
                int groundedCount = 0;
                for (int i = 0; i < 2; i++)
                {
                    if (!inSwing[i]) continue;
                    Vector3 hipFeet = pelvisMainQ * _hipOff[i];
                    float horiz = Mathf.Sqrt(Mathf.Max(0f, (pelvisFlatTarget.x + hipFeet.x - groundPos[i].x) * (pelvisFlatTarget.x + hipFeet.x - groundPos[i].x)
                                            + (pelvisFlatTarget.z + hipFeet.z - groundPos[i].z) * (pelvisFlatTarget.z + hipFeet.z - groundPos[i].z)));
                    // The height is the foot's height minus the body and hip offset, plus the
                    // vertical leg side sqrt(reach² - horiz²). For example, reach 1 and a 0.6
                    // horizontal gap give 0.8.
                    float candidate = groundSwingY[i] - _rb.position.y - hipFeet.y + Mathf.Sqrt(Mathf.Max(0.04f, reach * reach - horiz * horiz));
                    // The largest of the planted-foot candidates is kept.
                    if (candidate > targetHip) targetHip = candidate;
                    groundedCount++;
                }
                // With no planted foot this frame, the hip holds its current height.
                if (groundedCount == 0) targetHip = _hipHSmooth;
                // The hip height is kept within 0.35*K below the run height and 0.45*K above the
                // idle height.
                targetHip = Mathf.Clamp(targetHip, _hRun - 0.35f * K, _hIdle + 0.45f * K);
            }
            // The hip chases its target at about 20 per second. Attack dips (actPitch) and the
            // gait bob are added after this smoothing.
            _hipHSmooth = Mathf.Lerp(_hipHSmooth, targetHip, Mathf.Clamp01(dt * 20f));
            Vector3 pelvis = _rb.position + yawQ * new Vector3(pelvisX * K, _hipHSmooth + hipBob
                                                               - actPitch, 0f);
            _pelvis.SetPositionAndRotation(pelvis, pelvisMainQ);

            if (_head != null)
            {
                float headYaw = 0f, headTilt = 0f;
                for (int a = 0; a < 2; a++)
                {
                    float tP = _punchT[a];
                    if (tP < 0f) continue;
                    float env = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((tP - 0.2f) / 0.2f)) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - tP) / 0.22f));
                    headYaw += _arm[a].OutSign * 9f * env;
                    float ht = Mathf.Clamp01((tP - 0.46f) / 0.16f);
                    if (tP > 0.46f) headTilt -= Mathf.Sin(ht * Mathf.PI) * 3.2f;
                }
                for (int a = 0; a < 2; a++)
                {
                    float tS = _saberT[a];
                    if (tS < 0f || _punchT[a] >= 0f) continue;
                    float env = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(tS / 0.22f)) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - tS) / 0.24f));
                    headYaw += _arm[a].OutSign * 7f * env;
                    float ht = Mathf.Clamp01((tS - 0.46f) / 0.18f);
                    if (tS > 0.46f) headTilt -= Mathf.Sin(ht * Mathf.PI) * 4.5f;
                }
                if (_hasAim)
                {
                    float yawPush = Mathf.Clamp(aimYawDeg, -28f, 28f);
                    // The head takes part of the aim angle the torso did not take. At 40°: 40 -
                    // 18.4 = 21.6, times 0.55 ≈ 11.9° of head yaw.
                    headYaw += Mathf.Clamp(aimRawDeg - yawPush, -34f, 34f) * 0.55f;
                }
                // The head position is reset to the neck offset each frame, so only its rotation
                // is animated.
                _head.localPosition = _neckOff;
                _head.localRotation = Quaternion.Euler(headTilt, headYaw, 0f);
            }

            for (int i = 0; i < 2; i++)
            {
                Vector3 foot = footTarget[i];
                Vector3 hip = pelvis + pelvisMainQ * _hipOff[i];
                bool airMode = airTarget > 0.1f;
                // Legs are solved after the pelvis is placed. Airborne legs use the pelvis's
                // tilted right axis as the knee axis, and grounded legs use world right.
                SolveLeg(i, foot, hip, groundFootPitch[i], airMode ? dirQ * Vector3.right : Vector3.right, airMode);
            }

            // ===== 腕のモーション（ウォーク相/ポーズ/照準で骨盤・胴と同期）=====
            float swingAmp = Mathf.Lerp(14f, 34f, runW);
            // wantOut is the forearm's forward bend: 28° to 52° when stepping, 26° standing, and
            // 36° in the air, reduced by air and flight weight.
            float wantOut = stepping ? Mathf.Lerp(28f, 52f, runW) : 26f;
            if (!_grounded) wantOut = 36f - 8f * _air01 - 7f * _flight01;
            for (int a = 0; a < 2; a++)
            {
                ArmData ad = _arm[a];
                // Arms with a positive OutSign are half a cycle offset, so they swing opposite to
                // each other.
                float P = _phase + (ad.OutSign > 0f ? Mathf.PI : 0f);
                float swingAngle;
                if (!_grounded)
                {
                    float handJitter = 2.4f * Mathf.Sin(Time.time * 2.6f + a * 2.4f);
                    swingAngle = _air01 * (24f + 14f * _airSpeedSmooth + handJitter)
                               + _flight01 * (9f + 9f * flightKmh);
                }
                else if (stepping)
                {
                    swingAngle = swingAmp * runW * Mathf.Sin(P);
                }
                else
                {
                    swingAngle = -7f + 2.6f * Mathf.Sin(Time.time * 1.5f + a);
                }
                // The forearm trails by the phase covered in 0.22 s. At 1.5 steps per second that
                // is 2π*1.5*0.22 ≈ 2.07 rad.
                float foreLag = stepping ? 0.22f * (2f * Mathf.PI * Mathf.Max(freqKmh, StrikeFreedomProfile.StepFreqMin)) : 0f;
                float foreSwing = stepping ? swingAmp * 0.55f * runW * Mathf.Sin(P - foreLag) : 0f;
                float forePitch = swingAngle + foreSwing - wantOut * (stepping ? 1f : 0.9f);

                // Each arm is rolled outward by 9°, plus up to 11° more in the air and 5° more in
                // flight.
                Quaternion swayRot = Quaternion.AngleAxis(ad.OutSign * (9f + 11f * _air01 + 5f * _flight01), Vector3.forward);
                Vector3 wantBody = swayRot * Quaternion.AngleAxis(swingAngle, Vector3.right) * Vector3.down;
                Vector3 wantFore = swayRot * Quaternion.AngleAxis(forePitch, Vector3.right) * Vector3.down;

                if (_punchT[a] >= 0f)
                {
                    float k = _punchT[a];
                    // The punch pose fades in over the first 0.1 of the timer and out over the
                    // last 0.16.
                    float enter = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(k / 0.1f)) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - k) / 0.16f));
                    float outK = Mathf.Pow(Mathf.Clamp01((k - 0.3f) / 0.15f), 1.7f);
                    float holdBack = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((k - 0.64f) / 0.36f));
                    float backK = outK * (1f - holdBack);
                    float punchUpper;
                    float punchFore;
                    float punchRoll;
                    // A hook keeps the upper arm lower and the elbow more bent than a straight
                    // punch. Both move from their chambered angles to the extended angles by
                    // backK.
                    if (_punchHook[a])
                    {
                        punchUpper = Mathf.Lerp(-4f, -58f, backK);
                        punchFore = Mathf.Lerp(-148f, -126f, backK);
                        punchRoll = ad.OutSign * Mathf.Lerp(10f, 1f, backK);
                    }
                    else
                    {
                        punchUpper = Mathf.Lerp(7f, -85f, backK);
                        punchFore = Mathf.Lerp(-150f, -88f, backK);
                        punchRoll = ad.OutSign * Mathf.Lerp(9f, -6f, backK);
                    }
                    // The aim dip is added in proportion to the extension, so the guard pose is
                    // unchanged.
                    punchUpper += _punchAimDip[a] * backK;
                    Quaternion punchSwayRot = Quaternion.AngleAxis(punchRoll, Vector3.forward);
                    wantBody = Vector3.Slerp(wantBody, punchSwayRot * Quaternion.AngleAxis(punchUpper, Vector3.right) * Vector3.down, enter);
                    wantFore = Vector3.Slerp(wantFore, punchSwayRot * Quaternion.AngleAxis(punchFore, Vector3.right) * Vector3.down, enter);
                }
                // Swing kinds other than 4 animate arm 1 only, and not while that arm is punching.
                if (_swingT >= 0f && a == 1 && _swingKind != 4 && _punchT[a] < 0f)
                {
                    float sk = _swingT;
                    float fireEnv = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(sk / 0.12f)) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - sk) / 0.18f));
                    float drive = Mathf.Pow(Mathf.Clamp01((sk - 0.3f) / 0.16f), 1.7f);
                    float follow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((sk - 0.62f) / 0.38f));
                    float snap = drive * (1f - follow);
                    wantBody = Vector3.Slerp(wantBody, Vector3.Slerp(WindU(_swingKind), StrikeU(_swingKind), snap), fireEnv);
                    wantFore = Vector3.Slerp(wantFore, Vector3.Slerp(WindF(_swingKind), StrikeF(_swingKind), snap), fireEnv);
                }

                // An arm is raised for the kind-4 swing on the gun hand, or while that arm's laser
                // or press flag is on.
                float wantAim = (swingReseat && a == _gunHand) || _laserOn[a] || _pressOn[a] ? 1f : 0f;
                // Going from lowered to fully raised takes GunRaiseTime seconds.
                _armAim[a] = Mathf.MoveTowards(_armAim[a], wantAim, dt / StrikeFreedomProfile.GunRaiseTime);
                float aimW = _armAim[a];
                Vector3 wantU = ad.UpperDir;
                Vector3 wantF = ad.ForeDir;
                if (aimW > 0f)
                {
                    // 構え腕だけ smoothstep で角度進行させ 0.17s に乗る速度で上げる
                    float aimST = Mathf.SmoothStep(0f, 1f, aimW);
                    if (_hasAim)
                    {
                        Vector3 shoulder = _pelvis.TransformPoint(_shoulderOff[a]);
                        // The aim direction in pelvis space is limited by ClampAimCone with 72.
                        // The target is then placed at least 1 unit from the pelvis along it.
                        Vector3 dirB = ClampAimCone(Quaternion.Inverse(pelvisMainQ) * (_aimPointW - _pelvis.position), 72f);
                        Vector3 target = _pelvis.position + pelvisMainQ * dirB * Mathf.Max(1f, (_aimPointW - _pelvis.position).magnitude);
                        Vector3 raw = target - shoulder;
                        Vector3 wantU2 = ad.UpperDir;
                        if (raw.sqrMagnitude > 0.0001f)
                        {
                            // The upper arm turns 70% of the way toward the target from the
                            // shoulder.
                            wantU2 = Vector3.Slerp(ad.UpperDir, (Quaternion.Inverse(pelvisMainQ) * raw).normalized, 0.7f).normalized;

                            Vector3 localMuz = _muzzleLocal[a].sqrMagnitude > 1e-6f ? _muzzleLocal[a].normalized : Vector3.forward;
                            float laser0 = _muzzleLocal[a].magnitude;
                            Vector3 upW = shoulder + pelvisMainQ * wantU2 * ad.LU;
                            Vector3 wantFsLoc = ad.ForeDir;
                            // Up to four passes rotate the forearm so that the line from the
                            // muzzle point toward the target lines up with the muzzle direction.
                            // Each pass uses the forearm's bind rotation and applies 80% of the
                            // correction. The loop stops early once the muzzle point reaches the
                            // target.
                            for (int k = 0; k < 4; k++)
                            {
                                Vector3 curMuz = MapBone(ad.ForeBindQ, wantFsLoc, Quaternion.identity) * localMuz;
                                Vector3 curW = upW + pelvisMainQ * wantFsLoc * ad.LF + pelvisMainQ * curMuz * laser0;
                                Vector3 rawF = Quaternion.Inverse(pelvisMainQ) * (target - curW);
                                if (rawF.sqrMagnitude < 1e-6f) break;
                                Quaternion step = Quaternion.FromToRotation(curMuz, rawF.normalized);
                                wantFsLoc = Vector3.Slerp(wantFsLoc, step * wantFsLoc, 0.8f).normalized;
                            }
                            // Both segments blend from rest to the aimed pose by the eased raise
                            // weight.
                            wantU = Vector3.Slerp(ad.UpperDir, wantU2, aimST).normalized;
                            wantF = Vector3.Slerp(ad.ForeDir, wantFsLoc, aimST).normalized;
                        }
                    }
                    else
                    {
                        // 照準なし: 既定の構え腕のみ設定角へ（IK を通さない）
                        Vector3 dir = _aimW > 0f ? _aimBody : Vector3.forward;
                        // Without an aim point, preset aim directions per arm are used, with the
                        // forearm turned 85% toward dir.
                        wantU = Vector3.Slerp(ad.UpperDir, SfAimU[a], aimST).normalized;
                        wantF = Vector3.Slerp(ad.ForeDir, Vector3.Slerp(SfAimF[a], dir, 0.85f), aimST).normalized;
                    }
                }
                // The tuck weight is 1 when standing and 0.95 at full run. Air and flight cut it
                // by up to 62%, and a raised arm forces it up to its raise weight. Punching arms
                // skip this blend so the punch pose is not pulled back.
                float tuckK = 1f - 0.05f * (stepping ? runW : 0f);
                tuckK *= 1f - 0.62f * Mathf.Clamp01(_air01 + _flight01);
                tuckK = Mathf.Max(tuckK, aimW);
                if (_punchT[a] < 0f) { wantBody = Vector3.Slerp(wantBody, wantU, tuckK).normalized; wantFore = Vector3.Slerp(wantFore, wantF, tuckK).normalized; }

                // 構えのまま刀を振る際は肘を後ろ上へ逃がし切先がチューブ内に残るよう強めに回す
                if (_swingT >= 0f && _swingKind == 4 && a == _gunHand)
                {
                    // During the kind-4 swing, the gun arm's elbow is pushed up and back along a
                    // half sine from 0.44 to 1, weighted at most 55%.
                    float swingCar = Mathf.Sin(Mathf.Clamp01((_swingT - 0.44f) / 0.56f) * Mathf.PI);
                    wantBody = Vector3.Slerp(wantBody, (wantBody + new Vector3(0f, 0.14f, -0.22f)).normalized, swingCar * 0.55f);
                    wantFore = Vector3.Slerp(wantFore, (wantFore + new Vector3(0f, 0.24f, -0.12f)).normalized, swingCar * 0.55f);
                }
                if (_saberT[a] >= 0f && _punchT[a] < 0f)
                {
                    float tSab = _saberT[a];
                    float env = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(tSab / 0.18f)) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - tSab) / 0.22f));
                    float drive = Mathf.Pow(Mathf.Clamp01((tSab - 0.26f) / 0.2f), 1.6f);
                    float follow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((tSab - 0.6f) / 0.4f));
                    float impact = drive * (1f - follow);
                    Vector3 wU = WindU(5);
                    Vector3 mU = MidU(5);
                    Vector3 sU = StrikeU(5);
                    Vector3 wF = WindF(5);
                    Vector3 mF = MidF(5);
                    Vector3 sF = StrikeF(5);
                    // Arm 0 uses the mirrored form of the same saber arc.
                    if (a == 0) { wU = Mirror(wU); mU = Mirror(mU); sU = Mirror(sU); wF = Mirror(wF); mF = Mirror(mF); sF = Mirror(sF); }
                    // Arc3 runs the limb through the wind, mid and strike directions as the impact
                    // weight rises, with the result faded in and out by the envelope.
                    wantBody = Vector3.Slerp(wantBody, Arc3(wU, mU, sU, impact), env);
                    wantFore = Vector3.Slerp(wantFore, Arc3(wF, mF, sF, impact), env);
                }

                Vector3 uDir = wantBody;
                Vector3 fDir = wantFore;
                Vector3 shoulderW = _pelvis.TransformPoint(_shoulderOff[a]);
                // The elbow and hand points are chained from the shoulder using each segment's
                // direction and length in the pelvis frame.
                Vector3 elbowW = shoulderW + pelvisMainQ * uDir * ad.LU;
                Vector3 tip = elbowW + pelvisMainQ * fDir * ad.LF;
                // 前腕は上腕と独立にSlerp済み。ここではU/Fを直交化せず、方向ベクトルだけを姿勢へ変換する
                if (_upper[a] != null) _upper[a].SetPositionAndRotation(shoulderW, MapBone(ad.UpperBindQ, uDir, pelvisMainQ));
                if (_fore[a] != null) _fore[a].SetPositionAndRotation(elbowW, MapBone(ad.ForeBindQ, fDir, pelvisMainQ));
                // 手: 基本は前腕の回転そのまま。
                // 照準には引かない
                if (_hand[a] != null)
                {
                    // The hand copies the forearm's rotation, or the pelvis rotation when there is
                    // no forearm bone.
                    Quaternion want = _fore[a] != null ? _fore[a].rotation : pelvisMainQ;
                    // 刀のひらめき: 出しかけてスッと寝かせて手の返しを見せる（パンチ中は触れない）
                    if (_saberT[a] >= 0f && _punchT[a] < 0f)
                    {
                        float ts = _saberT[a];
                        float snip = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(ts / 0.16f)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((ts - 0.22f) / 0.13f)));
                        float revert = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((ts - 0.225f) / 0.155f)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((ts - 0.58f) / 0.42f)));
                        // The saber flick first rolls the hand -30° about the pelvis right axis,
                        // then +30° from 0.225 onward before easing back. Both moves are skipped
                        // while punching.
                        want = Quaternion.AngleAxis(30f * revert - 30f * snip, pelvisMainQ * Vector3.right) * want;
                    }
                    _hand[a].SetPositionAndRotation(tip, want);
                }
            }

            // Called after the arm and hand transforms are set, so it reads this frame's final
            // pose.
            UpdateWeapon(pelvisMainQ);

            float wfTarget = Mathf.Clamp01(Mathf.Max(_air01, _flight01));
            // Wings open with whichever of air or flight weight is larger, at 3.4 per second.
            _wingSpread = Mathf.MoveTowards(_wingSpread, wfTarget, dt * 3.4f);
            float wSp = _wingSpread;
            float wingAngle = Mathf.Lerp(StrikeFreedomProfile.WingLiftStow, StrikeFreedomProfile.WingLiftDeploy, wSp);
            float wingTilt = Mathf.Lerp(StrikeFreedomProfile.WingSplayStow, StrikeFreedomProfile.WingSplayDeploy, wSp);
            float swePos = Mathf.Lerp(StrikeFreedomProfile.WingOutStow, StrikeFreedomProfile.WingOutDeploy, wSp);
            float wk = StrikeFreedomProfile.K;
            float exGlow = Mathf.Lerp(StrikeFreedomProfile.WingBladeStow, StrikeFreedomProfile.WingBladeDeploy, wSp);
            for (int i = 0; i < _wingGO.Length; i++)
            {
                Transform wtr = _wingGO[i];
                if (wtr == null) continue;
                // SfWingSign mirrors the tilt, lift and outward shift for each wing.
                wtr.localRotation = Quaternion.Euler(0f, SfWingSign[i] * wingTilt, SfWingSign[i] * wingAngle);
                wtr.localPosition = _wingBase[i] + Vector3.right * (SfWingSign[i] * swePos * wk);
                List<Transform> bl = _wingBlade[i];
                List<float> bla = _wingBladeAng[i];
                if (bl != null)
                {
                    for (int j = 0; j < bl.Count; j++)
                    {
                        if (bl[j] == null) continue;
                        // Each blade turns by its own base angle times the deploy blend, and
                        // blades without a stored angle stay at 0°.
                        float z0 = (bla != null && j < bla.Count) ? bla[j] : 0f;
                        bl[j].localRotation = Quaternion.Euler(0f, 0f, exGlow * z0);
                    }
                }
            }
            // Called after the wings are posed, with the same spread value.
            UpdateWingSwap(_wingSpread);

            // Runs last, once the pelvis, legs, arms and wings have been posed this frame.
            LogPoseThrottled(pelvisMainQ);
        }
    }
}
