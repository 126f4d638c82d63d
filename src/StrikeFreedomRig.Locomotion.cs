/*
 * Drives the rig one step at a time, under a human pilot, an AI or neither. Simulate turns keys,
 * mouse buttons or AI requests into a throttle, a yaw and a scheduled speed. It then settles
 * vertical motion against a downward ground probe, advances the melee, saber, laser and
 * weapon-swing timers, and writes the clamped pose straight to the rigidbody's transform before
 * the visual updaters run. ToggleFlight moves between ground mode, hover flight and a pending
 * landing. While flying, Simulate hands motion to FlightStep, which writes _hoverY, _vy,
 * _flightVel, _speed and the ref position back for Simulate to commit. PlacementPose animates a
 * grounded idle pose without moving the body, and restores the motion fields it overrides.
 */
using UnityEngine;

namespace HorizonCar
{
    public partial class StrikeFreedomRig : MonoBehaviour
    {
        /// <summary>
        /// Runs in a fixed order: input, speed, turn, flight toggle, ground probe, vertical motion,
        /// attacks, timers, movement, visuals. The local p starts at _rb.position, is changed by
        /// the vertical code and committed only through SetPositionAndRotation near the end.
        /// </summary>
        private void Simulate(float dt)
        {
            // k scales the distance constants below (probe offsets, clamp radii, floors) to the
            // rig's size.
            float k = StrikeFreedomProfile.K;

            // ---------------- input ----------------
            float fwd = 0f, strafe = 0f;
            // Space is read from the keyboard only while Driving; the AI branch overwrites it with
            // its hold flag.
            bool space = Driving && Input.GetKey(KeyCode.Space);
            if (Driving)
            {
                if (Key(IK.Fwd)) fwd += 1f;
                if (Key(IK.Back)) fwd -= 1f;
                if (Key(IK.Left)) strafe -= 1f;
                if (Key(IK.Right)) strafe += 1f;
            }
            else if (AutoDriving)
            {
                // The AI's hold flag drives jump, thrust and spin, just as Space does for the
                // pilot.
                bool hold = false;
                AiControls(ref fwd, ref strafe, ref hold);
                space = hold;
            }
            else
            {
                // With neither pilot nor AI in control, every pending AI request, press and hold
                // is cleared, so none fires once control returns.
                _aiReqKick = _aiReqStomp = _aiReqFlight = _aiReqBarrage = false;
                _aiPress[0] = _aiPress[1] = _aiHold[0] = _aiHold[1] = false;
            }
            // Holding forward and back together leaves fwd at 0, so _throttle is -1, 0 or +1.
            _throttle = fwd;

            // ---------------- speed schedule (double-tap W toggles walk/run) ----------------
            bool wDown = fwd > 0.5f;
            // A rising edge of W within 0.38 s of the last recorded one flips run mode. Resetting
            // the time to -1 makes a third quick tap start a new pair. Example: taps at 10.0 and
            // 10.3 toggle; a tap at 10.6 gives 10.6 - (-1) = 11.6, so it only records 10.6.
            if (wDown && !_prevWDown)
            {
                if (Time.time - _lastWDownTime < 0.38f)
                {
                    _runToggle = !_runToggle;
                    _lastWDownTime = -1f;
                }
                else
                    _lastWDownTime = Time.time;
            }
            _prevWDown = wDown;
            // Backing up cancels run mode, so the next forward press starts at walking speed.
            if (fwd < -0.5f) _runToggle = false;

            float target = fwd > 0.5f ? (_runToggle ? StrikeFreedomProfile.RunSpeed : StrikeFreedomProfile.WalkSpeed)
                         : fwd < -0.5f ? -StrikeFreedomProfile.ReverseSpeed : 0f;
            // Accel applies only while the target's magnitude exceeds the current speed's;
            // slowing, stopping and reversing toward a smaller backward speed use Decel.
            _speed = Mathf.MoveTowards(_speed, target,
                (Mathf.Abs(target) > Mathf.Abs(_speed) ? StrikeFreedomProfile.Accel : StrikeFreedomProfile.Decel) * dt);
            // runN is 0..1 of run speed by magnitude, so reversing counts too. It blends the turn
            // rates and feeds Animate.
            float runN = Mathf.Clamp01(Mathf.Abs(_speed) / StrikeFreedomProfile.RunSpeed);

            // ---------------- turning (站立 / 歩行 / 走行 / 飛行; A/D) ----------------
            float scanMul = AutoDriving ? 1.5f : 1f;
            // Flight blends its two rates by runN and an airborne rig uses a fixed rate. Below
            // 0.15 speed the grounded rig pivots, at 2.2x for the AI; otherwise walk and run rates
            // blend. The AI gets 1.5x in the other cases.
            float turn;
            if (_flightMode) turn = Mathf.Lerp(StrikeFreedomProfile.FlightTurnRate, StrikeFreedomProfile.FlightTurnRateFast, runN) * scanMul;
            else if (!_grounded) turn = StrikeFreedomProfile.AirTurnRate * scanMul;
            else if (Mathf.Abs(_speed) < 0.15f) turn = StrikeFreedomProfile.TurnRatePivot * (AutoDriving ? 2.2f : 1f);
            else turn = Mathf.Lerp(StrikeFreedomProfile.TurnRateWalk, StrikeFreedomProfile.TurnRateRun, runN) * scanMul;
            // While stepping, the turn rate dips as |sin(_phase)| rises, e.g. at a value of 1 the
            // multiplier is 1 - 0.35 = 0.65.
            if (_grounded && !_flightMode && Mathf.Abs(_speed) >= 0.15f)
                turn *= 1f - 0.35f * Mathf.Abs(Mathf.Sin(_phase)); // step out of the turn
            // A/D only yaw the body and never move it sideways. _yaw is in degrees, since
            // Quaternion.Euler takes degrees.
            _yaw += strafe * turn * dt;

            // ---------------- alt-mode toggle (T) ----------------
            if (Driving && Input.GetKeyDown(KeyCode.T) || _aiReqFlight) { _aiReqFlight = false; ToggleFlight(); }

            // ---------------- ground probe ----------------
            Vector3 p = _rb.position;
            // The probe starts 1.6k above the body and reaches 5.6k down, so it finds ground from
            // 1.6k above to 4k below the current height. On a miss, gy falls back to the body's
            // own height.
            float up = 1.6f * k, down = 5.6f * k;
            bool hit = TryGroundFrom(p + Vector3.up * up, down, out _ground);
            float gy = hit ? _ground.Point.y : p.y;

            // ---------------- boost jump / long thruster ----------------
            bool spaceEdge = space && _prevSpace <= 0f;
            // Space is kept as 1 or 0, so spaceEdge is true only on the first step Space is held.
            _prevSpace = space ? 1f : 0f;
            // Both flags are cleared every step and are set again only by air thrust or
            // FlightStep.
            _thrustOn = false;
            _dashOn = false;

            // In flight, FlightStep owns vertical and planar motion and edits p through the ref.
            if (_flightMode)
                FlightStep(dt, hit, gy, space, spaceEdge, fwd, strafe, ref p);
            else
            {
                // boost jump
                if (_grounded && spaceEdge && _boost >= StrikeFreedomProfile.BoostJumpCost)
                {
                    // A boost jump needs ground, a fresh Space press and at least BoostJumpCost of
                    // boost; it clears _grounded so the airborne branch takes over this same step.
                    _vy = StrikeFreedomProfile.JumpVel;
                    _boost -= StrikeFreedomProfile.BoostJumpCost;
                    _grounded = false;
                    BurstJets();
                    CarLog.Log("[StrikeFreedom] boost jump");
                }

                // Grounded with a hit, height eases toward gy by dt*18 of the gap (about 0.3 per
                // step at 60 fps), and boost regenerates only here. Grounded with a miss falls
                // through to the airborne branch, which starts falling.
                if (_grounded && hit)
                {
                    _groundY = gy;
                    _vy = 0f;
                    p.y = Mathf.Lerp(p.y, gy, Mathf.Clamp01(dt * 18f));
                    _boost = Mathf.Min(StrikeFreedomProfile.BoostMax, _boost + StrikeFreedomProfile.BoostRegen * dt);
                }
                else
                {
                    // Thrust needs more than 0.5 boost. It adds upward speed capped at 95% of
                    // JumpVel, and with W held it pushes speed toward AirMaxSpeed. Gravity is
                    // still subtracted afterwards on every airborne step.
                    if (space && _boost > 0.5f)
                    {
                        _thrustOn = true;
                        _vy += StrikeFreedomProfile.AirThrustUp * dt;
                        if (_vy > StrikeFreedomProfile.JumpVel * 0.95f) _vy = StrikeFreedomProfile.JumpVel * 0.95f;
                        if (fwd > 0.5f)
                            _speed = Mathf.MoveTowards(_speed, StrikeFreedomProfile.AirMaxSpeed, StrikeFreedomProfile.AirDashAccel * dt);
                        _boost = Mathf.Max(0f, _boost - StrikeFreedomProfile.BoostAirDrain * dt);
                    }
                    _vy -= StrikeFreedomProfile.Gravity * dt;
                    p.y += _vy * dt;
                    // Touchdown needs a hit, a non-rising vertical speed and a height within 0.02
                    // of gy. Landing receives the downward speed as a positive impact.
                    if (hit && p.y <= gy + 0.02f && _vy <= 0f)
                    {
                        float impact = -_vy;
                        p.y = gy; _vy = 0f; _grounded = true; _groundY = gy;
                        Landing(impact);
                    }
                    else _grounded = false;
                }
            }

            // ---------------- attacks ----------------
            if (Driving || AutoDriving)
            {
                // Kick and stomp start only on the ground outside flight.
                if (_grounded && !_flightMode)
                {
                    if ((Driving && Input.GetKeyDown(KeyCode.Z)) || _aiReqKick) StartKick();
                    if ((Driving && Input.GetKeyDown(KeyCode.X)) || _aiReqStomp) StartStomp();
                }
            }
            // AI kick and stomp requests are used up every step, even when they could not start
            // (airborne or flying).
            _aiReqKick = _aiReqStomp = false;

            // mouse LMB / RMB
            for (int h = 0; h < 2; h++)
            {
                // With weapon 1 a press cuts at once and ends the press. Any other weapon starts a
                // hold timer, whose release or hold is handled below.
                if ((Driving && Input.GetMouseButtonDown(h)) || _aiPress[h])
                {
                    _aiPress[h] = false;
                    if (_weapon == 1) { StartSaberCut(h); _pressOn[h] = false; }
                    else { _pressOn[h] = true; _pressT[h] = 0f; _chargeSnd[h] = false; }
                }
                if (_pressOn[h])
                {
                    if ((Driving && Input.GetMouseButton(h)) || _aiHold[h])
                    {
                        _pressT[h] += dt;
                        // The charge cue plays once, 0.09 s into a hold, unless the laser is
                        // already on or the rig is dead.
                        if (!_chargeSnd[h] && !_laserOn[h] && !_dead && _pressT[h] >= 0.09f)
                        {
                            _chargeSnd[h] = true;
                            if (_audio != null) _audio.CueLaserCharge();
                        }
                        if (!_laserOn[h] && _pressT[h] >= LaserHoldTime && !_dead)
                        {
                            _laserOn[h] = true;
                            _laserTick[h] = 0f;
                            // Once the laser comes on, a gun swing (kind 4) from the same hand is
                            // ended and marked hit, so its ShootBeam never fires.
                            if (_swingT >= 0f && _swingKind == 4 && _gunHand == h)
                            {
                                _swingT = -1f; _swingHit = true;
                            }
                        }
                    }
                    else
                    {
                        // Releasing after the laser came on only ends it and raises the gun
                        // cooldown to at least 0.12; a release before LaserHoldTime counts
                        // as a tap instead.
                        if (_laserOn[h])
                        {
                            _laserOn[h] = false;
                            _gunCd = Mathf.Max(_gunCd, 0.12f);
                            Shake(0.10f, 0.16f);
                        }
                        else if ((Driving || AutoDriving) && !_dead)
                            StartWeaponAttack(h); // tap → weapon attack
                        _pressOn[h] = false;
                        _pressT[h] = 0f;
                        _chargeSnd[h] = false;
                    }
                }
                // Losing control shuts the laser off but leaves _pressOn set.
                if (!Driving && !AutoDriving && _laserOn[h]) _laserOn[h] = false;
            }

            // ---------------- timers ----------------
            if (_punchCd > 0f) _punchCd -= dt;
            if (_stompCd > 0f) _stompCd -= dt;
            if (_kickCd > 0f) _kickCd -= dt;
            // Punch, saber and melee timers run 0..1 over their durations and are -1 when idle.
            // Each impact fires once, when its threshold is crossed.
            for (int h = 0; h < 2; h++)
            {
                if (_punchT[h] < 0f) continue;
                _punchT[h] += dt / StrikeFreedomProfile.MeleePunchTime;
                if (!_punchHit[h] && _punchT[h] >= 0.46f) { _punchHit[h] = true; PunchImpact(h); }
                if (_punchT[h] >= 1f) _punchT[h] = -1f;
            }
            // A stomp is cancelled when airborne. Before its 0.56 impact point it brakes at 1.6x
            // Decel.
            if (_stompT >= 0f)
            {
                if (!_grounded) _stompT = -1f;
                else
                {
                    _stompT += dt / StrikeFreedomProfile.MeleeStompTime;
                    if (_stompT < 0.56f)
                        _speed = Mathf.MoveTowards(_speed, 0f, StrikeFreedomProfile.Decel * 1.6f * dt);
                    if (!_stompHit && _stompT >= 0.56f) { _stompHit = true; StompImpact(); }
                    if (_stompT >= 1f) _stompT = -1f;
                }
            }
            // A kick is cancelled when airborne; it brakes until 0.5 and strikes at 0.42.
            if (_kickT >= 0f)
            {
                if (!_grounded) _kickT = -1f;
                else
                {
                    _kickT += dt / StrikeFreedomProfile.MeleeKickTime;
                    if (_kickT < 0.5f) _speed = Mathf.MoveTowards(_speed, 0f, StrikeFreedomProfile.Decel * dt);
                    if (!_kickHit && _kickT >= 0.42f) { _kickHit = true; KickImpact(); }
                    if (_kickT >= 1f) _kickT = -1f;
                }
            }

            if (_swingCd > 0f) _swingCd -= dt;
            if (_gunCd > 0f) _gunCd -= dt;
            // The combo count drops to 0 once its timer has run out.
            if (_comboT > 0f) _comboT -= dt; else _combo = 0;

            for (int h = 0; h < 2; h++)
            {
                if (_saberT[h] < 0f) continue;
                _saberT[h] += dt / StrikeFreedomProfile.SaberSwingTime;
                if (!_saberHit[h] && _saberT[h] >= 0.46f) { _saberHit[h] = true; SaberImpact(h); }
                if (_saberT[h] >= 1f) _saberT[h] = -1f;
            }

            if (_switchT >= 0f)
            {
                _switchT += dt / SwitchDuration;
                if (_switchT >= 1f) { _switchT = -1f; _switchFrom = -1; }
            }
            // Swing length depends on _swingKind. A gun swing (kind 4) fires its beam at 0.62;
            // other kinds strike at 0.46.
            if (_swingT >= 0f)
            {
                _swingT += dt / SwingDuration(_swingKind);
                if (!_swingHit)
                {
                    if (_swingT >= (_swingKind == 4 ? 0.62f : 0.46f))
                    {
                        _swingHit = true;
                        if (_swingKind == 4) ShootBeam(_gunHand);
                        else WeaponImpact();
                    }
                }
                if (_swingT >= 1f) _swingT = -1f;
            }

            // ---------------- turn + flow ----------------
            Quaternion rot = Quaternion.Euler(0f, _yaw, 0f);
            Vector3 fwdDir = rot * Vector3.forward;
            // Flight moves by the _flightVel vector; ground movement follows the heading at
            // _speed.
            Vector3 nextPos = _flightMode ? p + _flightVel * dt : p + fwdDir * (_speed * dt);
            Vector3 cur = nextPos;
            // If ClampMove shifts the target by more than 0.02 squared (about 0.14 units), the
            // move counts as a collision. Ground speed then drops to 35% and flight velocity to
            // 55%.
            nextPos = CarHooks.ClampMove(
                _rb.transform, p, nextPos,
                0.85f * k,
                3.2f * k);
            if ((nextPos - cur).sqrMagnitude > 0.02f)
            {
                _speed *= 0.35f;
                _flightVel *= 0.55f;
            }
            // The pose is written straight to the transform, so the rigidbody's velocity plays no
            // part in movement.
            _rb.transform.SetPositionAndRotation(nextPos, rot);
            // Both forward helpers, when set, copy the committed pose.
            if (_charForward != null)
            {
                _charForward.rotation = rot;
                _charForward.position = nextPos;
            }
            if (_groundedForward != null)
            {
                _groundedForward.rotation = rot;
                _groundedForward.position = nextPos;
            }
            Animate(dt, runN, fwd, strafe, fwdDir);
            UpdateJets(dt);
            UpdateWind(dt);
            UpdateLasers(dt);
            UpdateCharge(dt);
            UpdateSaberTrail(dt);
            UpdateFunnels(dt);
            UpdateWingStreaks(dt);
            UpdateWingWebs(dt);
            UpdateLightWings(dt);
            UpdateDashCam(dt);
            // In flight, the camera yaw is forced once at the scheduled unscaled time; setting
            // _camSnapAt to 0 disarms it.
            if (Driving && _flightMode && _camSnapAt > 0f && Time.unscaledTime >= _camSnapAt)
            {
                _camSnapAt = 0f;
                if (CarManager.Instance != null) CarManager.Instance.ForceCameraYaw(_yaw);
            }
            // On the ground, the camera yaw is synced to the body on every piloted step.
            if (Driving && !_flightMode && CarManager.Instance != null)
                CarManager.Instance.SyncCameraYaw(_yaw);

            // Ramming checks the final clamped pose at or above RamMinSpeed in either direction.
            if (Mathf.Abs(_speed) >= StrikeFreedomProfile.RamMinSpeed)
                RamSweep(nextPos, rot);
        }

        /// <summary>
        /// Acts on three states: off turns flight on; flying with a landing pending aborts the
        /// landing; flying otherwise starts a landing. Flight itself ends only when FlightStep
        /// touches down.
        /// </summary>
        private void ToggleFlight()
        {
            if (!_flightMode)
            {
                _flightMode = true;
                _flightExit = false;
                _spinT = -1f;
                _spinAngle = 0f;
                _spinLean01 = 0f;
                _flightVel = Vector3.zero;
                // Camera pitch at takeoff becomes the zero for flight pitch: asin of forward.y
                // gives elevation in degrees.
                _pitchBase = Driving && Camera.main != null
                    ? Mathf.Asin(Mathf.Clamp(Camera.main.transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg
                    : 0f;
                // The hover target sits FlightHoverAlt above the last ground height, or above the
                // current height when airborne.
                _hoverY = (_grounded ? _groundY : _rb.position.y) + StrikeFreedomProfile.FlightHoverAlt;
                _grounded = false;
                // Only upward vertical speed carries into flight, so a falling rig stops sinking.
                _vy = Mathf.Max(_vy, 0f);
                _thrustOn = true;
                BurstJets();
                Shake(0.22f, 0.16f);
                CarLog.Log("[StrikeFreedom] flight mode ON, hover=" + _hoverY.ToString("F1"));
            }
            else if (_flightExit)
            {
                // still descending: cancel the landing
                _flightExit = false;
                // The hover target is raised to at least 1.5k above the current height, so the rig
                // climbs back away.
                _hoverY = Mathf.Max(_hoverY, _rb.position.y + 1.5f * StrikeFreedomProfile.K);
                BurstJets();
                CarLog.Log("[StrikeFreedom] flight landing aborted");
            }
            else
            {
                _flightExit = true;
                CarLog.Log("[StrikeFreedom] flight landing initiated");
            }
        }

        /// <summary>ALT MODE: hover over the ground, camera pitch dives / climbs, dash along the heading, spin on a space tap; an initiated landing settles down onto the ground.</summary>
        private void FlightStep(float dt, bool groundHit, float gy, bool space, bool spaceEdge,
                                float throttle, float steer, ref Vector3 pos)
        {
            // Flight is never grounded and always shows thrust; boosting and dashing are off
            // during a landing, and dashing needs the pilot holding Shift.
            float k = StrikeFreedomProfile.K;
            _grounded = false;
            _thrustOn = true;
            bool boosting = space && !_flightExit && _boost > 0.5f;
            bool dash = !_flightExit && throttle > 0.5f && Driving && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));

            // camera pitch
            float pitch = 0f;
            // The AI has no camera input, so its pitch stays 0.
            if (Driving && Camera.main != null)
                pitch = Mathf.Asin(Mathf.Clamp(Camera.main.transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg - _pitchBase;
            float diveAim = 0f;

            if (!_flightExit)
            {
                // Space climbs and Ctrl descends at the same rate.
                if (boosting) _hoverY += StrikeFreedomProfile.FlightClimbRate * dt;
                if (Driving && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) _hoverY -= StrikeFreedomProfile.FlightClimbRate * dt;
                // pitch past the dead zone climbs / dives
                float needP = throttle > 0.5f ? Mathf.Clamp(pitch / StrikeFreedomProfile.FlightAimPitchFull, -1f, 1f) : 0f;
                // Pitch is scaled to ±1 at 45°. Past the FlightAimPitchDead dead zone, depth rescales to
                // 0..1. Looking up makes needP positive and diveAim negative, which raises _hoverY
                // by up to 18 per second.
                if (Mathf.Abs(needP) > StrikeFreedomProfile.FlightAimPitchDead)
                {
                    // depth measures how far past the dead zone the pitch goes: were the dead zone
                    // 0.2, needP = 0.6 would give 0.4 / 0.8 = 0.5.
                    float depth = (Mathf.Abs(needP) - StrikeFreedomProfile.FlightAimPitchDead) / (1f - StrikeFreedomProfile.FlightAimPitchDead);
                    diveAim = -Mathf.Sign(needP) * depth;
                    _hoverY -= diveAim * StrikeFreedomProfile.FlightAimPitchRate * dt;
                }
            }
            else
                _hoverY -= StrikeFreedomProfile.FlightDescentRate * dt; // settle down

            // The eased dive value moves at 2.4 per second, so a full swing from 0 to 1 takes
            // about 0.42 s. Next, on a hit, the hover target is clamped between FlightSkimAlt*k (0
            // while landing) and FlightMaxAlt above the ground.
            _diveAim01 = Mathf.MoveTowards(_diveAim01, diveAim, dt * 2.4f);

            // terrain partition: flying low holds the altitude over the ground; rising back up is always free
            if (groundHit)
                _hoverY = Mathf.Clamp(_hoverY, _flightExit ? gy : gy + StrikeFreedomProfile.FlightSkimAlt * k, gy + StrikeFreedomProfile.FlightMaxAlt);
            else
            {
                // Without a hit, a floor 3.2k above the last known ground height keeps both the
                // hover target and the body from sinking.
                float floor = _groundY + 3.2f * k;
                if (_hoverY < floor) _hoverY = floor;
                if (pos.y < floor) { pos.y = floor; _vy = Mathf.Max(_vy, 0f); }
            }

            // move toward hoverY with a settling vy
            pos.y = Mathf.SmoothDamp(pos.y, _hoverY, ref _vy, _flightExit ? StrikeFreedomProfile.FlightLandSmooth : StrikeFreedomProfile.FlightSmooth, _flightExit ? 10.8f : 30.8f, dt);

            // landing
            if (_flightExit && groundHit && pos.y <= gy + 1.15f * k && Mathf.Abs(_vy) < 8f)
            {
                // A touchdown needs a pending landing, a ground hit, a height within 1.15k of gy
                // and under 8 vertical speed. Just above, SmoothDamp used _vy as its velocity,
                // capped at 10.8 while landing and 30.8 otherwise. Impact is at least 4.5, so soft
                // touchdowns still play Landing.
                float impact = Mathf.Max(Mathf.Abs(_vy), 4.5f);
                pos.y = gy; _vy = 0f; _groundY = gy;
                _flightMode = false; _flightExit = false;
                _spinT = -1f; _spinAngle = 0f; _spinLean01 = 0f;
                _grounded = true; _speed = 0f; _flightVel = Vector3.zero;
                Landing(impact);
                Shake(0.25f, 0.22f);
                CarLog.Log("[StrikeFreedom] flight landed");
            }

            // spin on a space tap
            _spinAngle = 0f;
            // A tap both starts a spin (needing FlightSpinCost) and, while held, counts as
            // boosting. Only one spin runs at a time.
            if (spaceEdge && !_flightExit && _spinT < 0f && _boost >= StrikeFreedomProfile.FlightSpinCost)
            {
                _spinT = 0f;
                // The spin turns against the steer direction, -1 when not steering.
                _spinDir = Mathf.Abs(steer) > 0.1f ? -Mathf.Sign(steer) : -1f;
                _boost -= StrikeFreedomProfile.FlightSpinCost;
                BurstJets();
            }
            if (_spinT >= 0f)
            {
                // The angle eases through a full 360 by SmoothStep and then resets to 0.
                _spinT += dt / StrikeFreedomProfile.FlightSpinTime;
                if (_spinT >= 1f)
                {
                    _spinT = -1f;
                    _spinAngle = 0f;
                }
                else
                    _spinAngle = _spinDir * 360f * Mathf.SmoothStep(0f, 1f, _spinT);
            }

            // thrust gauge
            if (boosting)
                _boost = Mathf.Max(0f, _boost - StrikeFreedomProfile.FlightClimbDrain * dt);
            else if (!space)
                _boost = Mathf.Min(StrikeFreedomProfile.BoostMax, _boost + StrikeFreedomProfile.FlightRegen * dt);

            // ---- ride: W = flat cruise / dash along the camera heading ----
            Vector3 aim = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            // Holding W as pilot steers along the flattened camera forward, and also sets _yaw
            // except while landing. A nearly vertical camera leaves the old heading.
            if (throttle > 0.5f && Driving && Camera.main != null)
            {
                Vector3 flat = Camera.main.transform.forward; flat.y = 0f;
                if (flat.sqrMagnitude > 1e-4f)
                {
                    aim = flat.normalized;
                    if (!_flightExit)
                        _yaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
                }
            }
            _dashOn = dash;
            // Dash beats boost, which beats cruise. Reverse flies at 60% of cruise, and a landing
            // halves the target.
            float speed = dash ? StrikeFreedomProfile.FlightDashSpeed
                        : boosting ? StrikeFreedomProfile.FlightBoostSpeed
                        : StrikeFreedomProfile.FlightCruiseSpeed;
            float targetSpd = throttle > 0.5f ? speed
                            : throttle < -0.5f ? -StrikeFreedomProfile.FlightCruiseSpeed * 0.6f
                            : 0f;
            if (_flightExit) targetSpd *= 0.5f;
            Vector3 target = aim * targetSpd;
            // FlightAccel applies when speeding up or when the target points against the current
            // velocity; FlightBrake applies otherwise.
            float accel = Mathf.Abs(targetSpd) > _flightVel.magnitude ||
                          Vector3.Dot(target, _flightVel) < 0f
                ? StrikeFreedomProfile.FlightAccel : StrikeFreedomProfile.FlightBrake;
            _flightVel = Vector3.MoveTowards(_flightVel, target, accel * dt);
            // _speed becomes the forward share of the flight velocity, for runN, ramming and the
            // animation in Simulate.
            _speed = Vector3.Dot(_flightVel, aim);

        }

        /// <summary>
        /// Each foot entry is read, changed and written back to _footState, and the gait phase is
        /// restarted.
        /// </summary>
        private void ResetFeet()
        {
            _phase = 0f;
            for (int f = 0; f < 2; f++)
            {
                FootState fs = _footState[f];
                fs.Swinging = false;
                fs.HasBlend = false;
                fs.StompCd = 0f;
                _footState[f] = fs;
            }
        }

        private void PlacementPose(float dt)
        {
            // dt is held between 0.008 and 0.05 so a paused or stalled frame can't jolt the pose.
            dt = Mathf.Clamp(dt, 0.008f, 0.05f);

            _placeGroundT -= dt;
            if (_placeGroundT <= 0f)
            {
                // The ground is re-probed every 0.25 s, from 2k above down to 8k.
                _placeGroundT = 0.25f;
                float k = StrikeFreedomProfile.K;
                GroundInfo probe;
                if (TryGroundFrom(_rb.position + Vector3.up * (2f * k), 8f * k, out probe))
                    _groundY = probe.Point.y;
            }

            // The first call seeds hip height and speed smoothing for the idle pose.
            if (!_placementPoseStarted)
            {
                _placementPoseStarted = true;
                _hipHSmooth = _hIdle;
                _speedNSmooth = 0f;
                _phase = 0f;
                ResetFeet();
            }

            // animate a grounded idle pose, then restore the motion state
            bool wasGrounded = _grounded;
            // Animate sees a grounded, thrust-free, stopped rig. The real values are put back
            // afterwards, so ending placement resumes the motion state unchanged.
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
    }
}
