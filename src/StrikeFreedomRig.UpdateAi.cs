/*
 * Drives one converted mech unit: a screen HUD for the player, per-frame update gating and input,
 * downward ground probes, and the AI's control choices. Update returns early until the unit is
 * converted, alive and in battle; on the first battle frame it arms the body once, then reads
 * keys, calls Simulate and tracks the cockpit camera. AiControls turns the current AI target into
 * throttle, steer and space values through its ref parameters, and sets request flags and
 * press/hold arrays. Update consumes _aiReqBarrage directly. OnGUI only reads state that the
 * simulation writes and draws it during repaint events.
 */
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HorizonCar
{
	public partial class StrikeFreedomRig : MonoBehaviour
	{
		/// <summary>
		/// Returns on every event but Repaint, so the HUD is drawn once per frame and not again for
		/// layout or input events; nothing is shown unless the player is driving.
		/// </summary>
		private void OnGUI()
		{
			if (!this.Driving || Event.current == null || Event.current.type != EventType.Repaint)
			{
				return;
			}
			float screenW = Screen.width;
			float screenH = Screen.height;
			Color hudColor = new Color(1f, 1f, 1f, 0.88f);
			Color dimColor = new Color(1f, 1f, 1f, 0.34f);
			Color white = Color.white;
			// The styles are built on the first repaint and then cached; all four are created
			// together, so checking one for null is enough.
			if (this._hudText == null)
			{
				this._hudText = new GUIStyle
				{
					fontSize = 15,
					fontStyle = FontStyle.Bold
				};
				this._hudText.normal.textColor = Color.white;
				this._hudWarn = new GUIStyle
				{
					fontSize = 24,
					fontStyle = FontStyle.Bold,
					alignment = TextAnchor.MiddleCenter
				};
				this._hudWarn.normal.textColor = Color.white;
				this._hudTextR = new GUIStyle
				{
					fontSize = 15,
					fontStyle = FontStyle.Bold,
					alignment = TextAnchor.MiddleRight
				};
				this._hudTextR.normal.textColor = Color.white;
				this._hudSmall = new GUIStyle
				{
					fontSize = 12,
					fontStyle = FontStyle.Bold
				};
				this._hudSmall.normal.textColor = Color.white;
			}
			float margin = 16f;
			// Four 1.5 px lines frame the screen, inset by the margin, and a 52 px corner bracket
			// sits centred 26 px inside each corner.
			StrikeFreedomRig.HudLine(margin, margin, screenW - 2f * margin, 1.5f, dimColor);
			StrikeFreedomRig.HudLine(margin, screenH - margin - 1.5f, screenW - 2f * margin, 1.5f, dimColor);
			StrikeFreedomRig.HudLine(margin, margin, 1.5f, screenH - 2f * margin, dimColor);
			StrikeFreedomRig.HudLine(screenW - margin - 1.5f, margin, 1.5f, screenH - 2f * margin, dimColor);
			StrikeFreedomRig.HudBracket(margin + 26f, margin + 26f, 52f, 52f, 3f, 15f, hudColor);
			StrikeFreedomRig.HudBracket(screenW - margin - 26f, margin + 26f, 52f, 52f, 3f, 15f, hudColor);
			StrikeFreedomRig.HudBracket(margin + 26f, screenH - margin - 26f, 52f, 52f, 3f, 15f, hudColor);
			StrikeFreedomRig.HudBracket(screenW - margin - 26f, screenH - margin - 26f, 52f, 52f, 3f, 15f, hudColor);
			this.DrawSpeedLines(screenW, screenH);
			float centerX = screenW * 0.5f;
			float centerY = screenH * 0.5f;
			Vector2 reticle = this.ReticleScreenPos();
			float sightX = reticle.x;
			// IMGUI measures y from the top, so the reticle's y is flipped from bottom-up screen
			// space.
			float sightY = screenH - reticle.y;
			Color sightColor = this._flightMode ? white : hudColor;
			if (!CarManager.FirstPersonView)
			{
				// Scale follows screen height against 1080, with a floor: a 540 px screen gives
				// 0.55 rather than 0.5. The sight is hidden in first-person view.
				DrawSight(sightX, sightY, Mathf.Max(0.55f, screenH / 1080f), sightColor);
			}
			if (this._hitMarkerT > 0f)
			{
				// The marker fades over the last 0.24 s of _hitMarkerT: 0.12 left gives alpha 0.5,
				// and anything above 0.24 is fully opaque.
				float alpha = Mathf.Clamp01(this._hitMarkerT / 0.24f);
				Color markerColor = new Color(1f, 1f, 1f, alpha);
				float markerGap = 4f;
				float markerLen = 6f;
				float markerThick = 1.7f;
				// Eight short bars form four L-shaped corners, each set 4 px diagonally off the
				// sight centre.
				StrikeFreedomRig.HudLine(sightX - markerGap - markerLen, sightY - markerGap - markerThick * 0.5f, markerLen, markerThick, markerColor);
				StrikeFreedomRig.HudLine(sightX - markerGap - markerThick * 0.5f, sightY - markerGap - markerLen, markerThick, markerLen, markerColor);
				StrikeFreedomRig.HudLine(sightX + markerGap, sightY - markerGap - markerThick * 0.5f, markerLen, markerThick, markerColor);
				StrikeFreedomRig.HudLine(sightX + markerGap - markerThick * 0.5f, sightY - markerGap - markerLen, markerThick, markerLen, markerColor);
				StrikeFreedomRig.HudLine(sightX - markerGap - markerLen, sightY + markerGap - markerThick * 0.5f, markerLen, markerThick, markerColor);
				StrikeFreedomRig.HudLine(sightX - markerGap - markerThick * 0.5f, sightY + markerGap, markerThick, markerLen, markerColor);
				StrikeFreedomRig.HudLine(sightX + markerGap, sightY + markerGap - markerThick * 0.5f, markerLen, markerThick, markerColor);
				StrikeFreedomRig.HudLine(sightX + markerGap - markerThick * 0.5f, sightY + markerGap, markerThick, markerLen, markerColor);
			}
			DataHandler lockTarget = this._lockTarget;
			if (lockTarget != null && !lockTarget.Dead && lockTarget.mainRig != null && Camera.main != null)
			{
				// The bracket aims at a point 1.2 units above the target's main rig.
				Vector3 screenPos = Camera.main.WorldToScreenPoint(lockTarget.mainRig.position + Vector3.up * 1.2f);
				// A non-positive z means the point is behind the camera, where its projected x and
				// y would be mirrored.
				if (screenPos.z > 0f)
				{
					float x = screenPos.x;
					float y = screenH - screenPos.y;
					// Size shrinks with depth: at z 20 it is 1400/20 = 70 px. Beyond about 54
					// units it stays at 26, and nearer than about 8.2 units it stays at 170.
					float bracketSize = Mathf.Clamp(1400f / screenPos.z, 26f, 170f);
					StrikeFreedomRig.HudBracket(x, y, bracketSize, bracketSize, 2.5f, bracketSize * 0.28f, white);
					GUI.color = white;
					GUI.Label(new Rect(x + bracketSize * 0.6f, y - bracketSize * 0.5f - 4f, 220f, 22f), "TGT " + screenPos.z.ToString("F0") + "m", this._hudText);
				}
			}
			float infoY = screenH * 0.3f;
			// Altitude is measured from the stored ground height and never shows as negative.
			float altitude = Mathf.Max(0f, this._rb.position.y - this._groundY);
			// Treats _speed as metres per second: 25 becomes 90 km/h. Reverse speed shows as
			// positive.
			int kmh = Mathf.RoundToInt(Mathf.Abs(this._speed) * 3.6f);
			GUI.color = hudColor;
			GUI.Label(new Rect(margin + 40f, infoY, 260f, 24f), "ALT  " + altitude.ToString("F0") + " m", this._hudText);
			// Flight wins over everything and reads LANDING while exiting; off the ground it reads
			// AIR; on the ground RUN needs the run toggle and throttle above 0.5.
			GUI.Label(new Rect(margin + 40f, infoY + 26f, 260f, 22f), "MODE " + (this._flightMode ? this._flightExit ? "LANDING" : "FLIGHT" : (!this._grounded) ? "AIR" : ((this._runToggle && this._throttle > 0.5f) ? "RUN" : "WALK")), this._hudText);
			GUI.Label(new Rect(margin + 40f, infoY + 50f, 260f, 22f), "EYES " + (this._lightsOn ? "ON" : "OFF") + "  [Q]", this._hudText);
			// _funnelPhase is read in bands split at 0.5 and 1.5: ready, deployed, firing.
			GUI.Label(new Rect(margin + 40f, infoY + 74f, 300f, 22f), (this._funnelPhase < 0.5f) ? "DRAGOON READY [R]" : ((this._funnelPhase < 1.5f) ? "DRAGOON OUT [R] = FIRE" : "DRAGOON FIRING"), this._hudText);
			GUI.color = dimColor;
			GUI.Label(new Rect(margin + 40f, infoY + 100f, 640f, 22f), this._flightMode ? "[T] LAND   [SPC] BURN/SPIN   [SHIFT] DASH   [CTRL] DIVE   [F] MISSILES" : ("[T] FLIGHT   [Z] KICK   [X] STOMP   " + ((this._weapon == 1) ? "[LMB/RMB] SABER L/R BLADE" : "[LMB/RMB] RIFLE (HOLD = LASER)") + "   [F] MISSILES"), this._hudText);
			GUI.color = hudColor;
			GUI.Label(new Rect(screenW - margin - 40f - 300f, infoY, 300f, 24f), "SPD  " + kmh + " km/h", this._hudTextR);
			float barH = 190f;
			float barX = screenW - margin - 58f;
			float barY = centerY - barH * 0.5f;
			StrikeFreedomRig.HudLine(barX, barY, 12f, barH, dimColor);
			// The fill grows up from the bar's bottom: Boost01 0.5 fills 95 px starting at barY +
			// 95. Below 0.15 it turns opaque white.
			float height = barH * this.Boost01;
			StrikeFreedomRig.HudLine(barX + 1.5f, barY + barH - height, 9f, height, (this.Boost01 < 0.15f) ? white : hudColor);
			GUI.color = hudColor;
			GUI.Label(new Rect(barX - 20f, barY + barH + 8f, 80f, 22f), "THR", this._hudText);
			float panelW = 264f;
			float panelH = 100f;
			// The weapon panel sits in the bottom-right corner, 24 px inside the margin.
			float panelX = screenW - margin - 24f - panelW;
			float panelY = screenH - margin - 24f - panelH;
			// GUI.color is set to a faint tint and then passed as the fill colour for the panel
			// background.
			GUI.color = new Color(1f, 1f, 1f, 0.06f);
			StrikeFreedomRig.HudLine(panelX, panelY, panelW, panelH, GUI.color);
			GUI.color = dimColor;
			StrikeFreedomRig.HudLine(panelX, panelY, panelW, 1.5f, dimColor);
			StrikeFreedomRig.HudLine(panelX, panelY + panelH - 1.5f, panelW, 1.5f, dimColor);
			StrikeFreedomRig.HudLine(panelX, panelY, 1.5f, panelH, dimColor);
			StrikeFreedomRig.HudLine(panelX + panelW - 1.5f, panelY, 1.5f, panelH, dimColor);
			StrikeFreedomRig.HudBracket(panelX + panelW * 0.5f, panelY + panelH * 0.5f, panelW - 14f, panelH - 14f, 2f, 12f, hudColor);
			GUI.color = hudColor;
			GUI.Label(new Rect(panelX + 12f, panelY + 8f, panelW - 24f, 22f), "WPN  " + StrikeFreedomRig.WeaponName(this._weapon), this._hudText);
			if (this._weapon == 1)
			{
				// A negative _saberT entry means that blade is idle, so either entry being
				// non-negative counts as a cut in progress.
				bool saberCutting = this._saberT[0] >= 0f || this._saberT[1] >= 0f;
				GUI.Label(new Rect(panelX + 12f, panelY + 50f, panelW - 24f, 20f), saberCutting ? "BEAM SABER  CUT" : "BEAM SABER  READY", this._hudText);
				GUI.color = dimColor;
				GUI.Label(new Rect(panelX + 12f, panelY + 72f, panelW - 24f, 20f), "LMB LEFT BLADE   RMB RIGHT BLADE", this._hudSmall);
			}
			else
			{
				float width = panelW - 24f;
				// Fill is one minus the remaining fraction of the cooldown. If GunCooldown were
				// 0.5 with 0.2 left, fill would be 0.6. A negative _gunCd counts as 0, giving a
				// full bar.
				float fill = Mathf.Clamp01(1f - Mathf.Max(0f, this._gunCd) / StrikeFreedomProfile.GunCooldown);
				GUI.color = dimColor;
				StrikeFreedomRig.HudLine(panelX + 12f, panelY + 36f, width, 10f, dimColor);
				GUI.color = ((this._gunCd <= 0f) ? hudColor : white);
				StrikeFreedomRig.HudLine(panelX + 12f, panelY + 36f, width * fill, 10f, GUI.color);
				GUI.color = hudColor;
				bool laserFiring = this._laserOn[0] || this._laserOn[1];
				// Laser firing takes precedence over the ready state, which takes precedence over
				// the countdown.
				GUI.Label(new Rect(panelX + 12f, panelY + 50f, panelW - 24f, 20f), laserFiring ? "BEAM LASER  FIRING" : ((this._gunCd <= 0f) ? "BEAM RIFLE  READY" : ("RECHARGE  " + this._gunCd.ToString("0.00"))), this._hudText);
				GUI.color = dimColor;
				GUI.Label(new Rect(panelX + 12f, panelY + 72f, panelW - 24f, 20f), "LMB / RMB   TAP BOLT   HOLD LASER", this._hudSmall);
			}
			GUI.color = dimColor;
			GUI.Label(new Rect(centerX - 130f, margin + 8f, 260f, 22f), "ZGMF-X20A  STRIKE FREEDOM", this._hudText);
			// Blinks three times a second and is visible for 65% of each cycle, while boost is
			// below the same 0.15 threshold that whitens the bar.
			if (this.Boost01 < 0.15f && Time.time * 3f % 1f < 0.65f)
			{
				GUI.color = white;
				GUI.Label(new Rect(centerX - 160f, screenH * 0.3f, 320f, 30f), "! BOOST EMPTY !", this._hudWarn);
			}
			// Resets the global tint so later IMGUI drawing is not affected.
			GUI.color = Color.white;
		}

		/// <summary>
		/// Finds ground straight below the origin, ignoring triggers and every collider under this
		/// unit's root. The nearest collider without a rigidbody wins over any rigidbody collider,
		/// even a closer one: a body at 1 m over terrain at 3 m yields the terrain. Distances are
		/// compared explicitly because RaycastAll does not return hits sorted. On no hit, info
		/// stays default and the method returns false.
		/// </summary>
		private bool TryGroundFrom(Vector3 origin, float dist, out StrikeFreedomRig.GroundInfo info)
		{
			info = default(StrikeFreedomRig.GroundInfo);
			RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, dist, -1, QueryTriggerInteraction.Ignore);
			float staticDist = float.MaxValue;
			float bodyDist = float.MaxValue;
			StrikeFreedomRig.GroundInfo staticGround = default(StrikeFreedomRig.GroundInfo);
			StrikeFreedomRig.GroundInfo bodyGround = default(StrikeFreedomRig.GroundInfo);
			bool foundStatic = false;
			bool foundBody = false;
			for (int i = 0; i < hits.Length; i++)
			{
				RaycastHit hit = hits[i];
				if (!(hit.collider.transform.root == base.transform.root))
				{
					StrikeFreedomRig.GroundInfo candidate;
					candidate.Point = hit.point;
					candidate.Normal = hit.normal;
					if (hit.collider.attachedRigidbody == null)
					{
						if (hit.distance < staticDist)
						{
							staticDist = hit.distance;
							staticGround = candidate;
							foundStatic = true;
						}
					}
					else if (hit.distance < bodyDist)
					{
						bodyDist = hit.distance;
						bodyGround = candidate;
						foundBody = true;
					}
				}
			}
			if (foundStatic)
			{
				info = staticGround;
				return true;
			}
			if (foundBody)
			{
				info = bodyGround;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Works like TryGroundFrom but accepts only colliders without an attached rigidbody, so
		/// moving bodies never count as a deck.
		/// </summary>
		private bool TryDeckFrom(Vector3 origin, float dist, out StrikeFreedomRig.GroundInfo info)
		{
			info = default(StrikeFreedomRig.GroundInfo);
			RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, dist, -1, QueryTriggerInteraction.Ignore);
			float bestDist = float.MaxValue;
			bool result = false;
			for (int i = 0; i < hits.Length; i++)
			{
				RaycastHit hit = hits[i];
				if (!(hit.collider.transform.root == base.transform.root) && !(hit.collider.attachedRigidbody != null) && hit.distance < bestDist)
				{
					bestDist = hit.distance;
					info.Point = hit.point;
					info.Normal = hit.normal;
					result = true;
				}
			}
			return result;
		}

		private void Update()
		{
			// Nothing runs until the unit is converted.
			if (!this.Converted)
			{
				return;
			}
			if (this._dead)
			{
				// The step is capped at 0.05 s so a long frame cannot over-advance the corpse.
				this.CorpseStep(Mathf.Min(Time.deltaTime, 0.05f));
				return;
			}
			// When Data reports death before _dead is set, OnDied runs and the corpse is stepped
			// in the same frame.
			if (this.Data != null && this.Data.Dead)
			{
				this.OnDied();
				this.CorpseStep(Mathf.Min(Time.deltaTime, 0.05f));
				return;
			}
			if (this._gsm == null)
			{
				// Lookup failures are swallowed; _gsm stays null and the lookup is retried on the
				// next frame.
				try
				{
					this._gsm = ServiceLocator.GetService<GameStateManager>();
				}
				catch
				{
				}
			}
			if (this._gsm == null || this._gsm.GameState != GameState.BattleState)
			{
				// Outside battle, the placement pose advances on unscaled time, so it does not
				// depend on Time.timeScale.
				this.PlacementPose(Time.unscaledDeltaTime);
				this.HideLiveFx();
				return;
			}
			// One-time arming on the first battle frame: it destroys spawn-freeze components,
			// including inactive ones, makes the body kinematic and snaps it onto ground found by
			// a probe starting 2K up and reaching 8K down. A failed probe still leaves _ground at
			// its default.
			if (!this._battleArmed)
			{
				this._battleArmed = true;
				foreach (SpawnFreezeBody freeze in base.GetComponentsInChildren<SpawnFreezeBody>(true))
				{
					Object.Destroy(freeze);
				}
				this._rb.isKinematic = true;
				if (this.TryGroundFrom(this._rb.position + Vector3.up * (2f * StrikeFreedomProfile.K), 8f * StrikeFreedomProfile.K, out this._ground))
				{
					this._groundY = this._ground.Point.y;
					Vector3 position = this._rb.position;
					this._rb.position = new Vector3(position.x, this._ground.Point.y, position.z);
				}
				this.ResetFeet();
				CarLog.Log("[StrikeFreedom] armed for battle at " + this._rb.position.ToString());
			}
			// The nav ground is pushed every battle frame, before the zero-dt check below.
			CarHooks.PushNavGround(this.Data, this._rb.position, this._groundY, Vector3.up);
			float dt = Mathf.Min(Time.deltaTime, 0.05f);
			// Frames with a near-zero step skip input and simulation entirely.
			if (dt <= 1E-05f)
			{
				return;
			}
			if (this.Driving && Input.GetKeyDown(KeyCode.Q))
			{
				this.ApplyLights(!this._lightsOn);
			}
			if (this.Driving && Input.GetKeyDown(KeyCode.Alpha1))
			{
				this.SelectWeapon(0, false);
			}
			if (this.Driving && Input.GetKeyDown(KeyCode.Alpha2))
			{
				this.SelectWeapon(1, false);
			}
			if (this.Driving && Input.GetKeyDown(KeyCode.Alpha3))
			{
				this.SelectWeapon(2, false);
			}
			if (this._missileCd > 0f)
			{
				// The cooldown counts down by dt and can end slightly below zero.
				this._missileCd -= dt;
			}
			if (this.Driving && Input.GetKeyDown(KeyCode.R))
			{
				this.ToggleFunnels();
			}
			// The F key and an AI request share one path; the flag is cleared before the barrage
			// starts.
			if ((this.Driving && Input.GetKeyDown(KeyCode.F)) || this._aiReqBarrage)
			{
				this._aiReqBarrage = false;
				this.StartBarrage();
			}
			// Simulation runs after the key toggles, so they take effect this frame.
			this.Simulate(dt);
			MechCockpit.Track(this._possCam, this._pelvis, this._neckOff, this.Driving, CarManager.FirstPersonView, ref this._cockpitOn, this._possHomePos, this._possHomeRot, this.CockpitHideRoots(), this._cockpitGo);
			if (this.Driving)
			{
				// While driving, the lock target is rescanned every 0.2 s. The return only ends
				// the method early when it is already at its end.
				this._lockScanT -= dt;
				if (this._lockScanT <= 0f)
				{
					this._lockScanT = 0.2f;
					this.ScanLockTarget();
					return;
				}
			}
			else
			{
				// Without a driver, the lock mirrors the AI target when auto-driving and is
				// cleared otherwise.
				this._lockTarget = (this.AutoDriving ? this._aiTarget : null);
			}
		}

		/// <summary>
		/// Maps each movement intent to WASD or the arrow keys; any other value reads false.
		/// </summary>
		private static bool Key(StrikeFreedomRig.IK k)
		{
			switch (k)
			{
			case StrikeFreedomRig.IK.Fwd:
				return Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow);
			case StrikeFreedomRig.IK.Back:
				return Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow);
			case StrikeFreedomRig.IK.Left:
				return Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow);
			case StrikeFreedomRig.IK.Right:
				return Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow);
			default:
				return false;
			}
		}

		/// <summary>
		/// Writes its outputs through refs only on some paths. Early returns, such as losing the
		/// target, leave throttle, steer and space as the caller passed them.
		/// </summary>
		private void AiControls(ref float throttle, ref float steer, ref bool space)
		{
			float time = Time.time;
			// Zero marks the seed as unset, so a seed of exactly 0 would be re-rolled on a later
			// call.
			if (this._aiWaveSeed == 0f)
			{
				this._aiWaveSeed = UnityEngine.Random.Range(0f, 6.28f);
			}
			if (this._audio != null && !this._audio.enabled)
			{
				this._audio.Begin();
			}
			// The target is rescanned at most every 0.4 s.
			if (time >= this._aiScanAt)
			{
				this._aiScanAt = time + 0.4f;
				this.ScanAiTarget();
			}
			// Press and hold are cleared on every call, so they act as per-call pulses unless set
			// again below.
			this._aiPress[0] = (this._aiPress[1] = (this._aiHold[0] = (this._aiHold[1] = false)));
			// A dodge starts when a hit landed under 0.4 s ago and the 2.2 s dodge cooldown is
			// over. It lasts 0.9 s, with space held for the first 0.25 s. Setting _aiHitAt to -99
			// stops the same hit from re-triggering.
			if (time >= this._aiDodgeReady && time - this._aiHitAt < 0.4f)
			{
				this._aiHitAt = -99f;
				this._aiDodgeUntil = time + 0.9f;
				this._aiDodgeReady = time + 2.2f;
				this._aiDodgeSpace = time + 0.25f;
				Vector3 threatPos = (this._aiTarget != null && this._aiTarget.mainRig != null) ? this._aiTarget.mainRig.position : (this._rb.position + this._rb.transform.forward);
				Vector3 away = this._rb.position - threatPos;
				away.y = 0f;
				// If the threat is within 1 unit on the flat, the dodge falls back to moving away
				// from the unit's own facing.
				if (away.sqrMagnitude < 1f)
				{
					away = -this._rb.transform.forward;
				}
				// Cross(up, away) is perpendicular to the away direction. The dodge side is the
				// sign of its angle from the current heading, chosen at random when that angle is
				// within 4 degrees.
				Vector3 sideDir = Vector3.Cross(Vector3.up, away.normalized);
				float sideAngle = Vector3.SignedAngle(this.fwdFlat(), sideDir, Vector3.up);
				this._aiDodgeSide = ((Mathf.Abs(sideAngle) < 4f) ? ((UnityEngine.Random.value < 0.5f) ? -1f : 1f) : Mathf.Sign(sideAngle));
				this._pressOn[0] = (this._pressOn[1] = false);
			}
			if (time < this._aiDodgeUntil)
			{
				this._runToggle = true;
				throttle = 1f;
				steer = this._aiDodgeSide;
				space = (time < this._aiDodgeSpace);
				return;
			}
			DataHandler aiTarget = this._aiTarget;
			// Losing the target resets the engagement clock and the air phase.
			if (aiTarget == null || aiTarget.Dead || aiTarget.mainRig == null)
			{
				this._aiTarget = null;
				this._aiEngageAt = -1f;
				this._aiAirPhase = false;
				return;
			}
			if (this._aiEngageAt < 0f)
			{
				this._aiEngageAt = time;
			}
			// After 6 s engaged with a mech target, or 9 s with any other, the AI commits to the
			// air phase.
			if (!this._aiAirPhase && time - this._aiEngageAt > (IsMech(aiTarget) ? 6f : 9f))
			{
				this._aiAirPhase = true;
			}
			Vector3 toTarget = aiTarget.mainRig.position - this._rb.position;
			float dist = toTarget.magnitude;
			Vector3 toTargetFlat = new Vector3(toTarget.x, 0f, toTarget.z);
			Vector3 fwd = this.fwdFlat();
			// Signed yaw in degrees, positive when the target is to the right about the up axis;
			// zero when the target is straight above.
			float yawErr = (toTargetFlat.sqrMagnitude > 0.0001f) ? Vector3.SignedAngle(fwd, toTargetFlat, Vector3.up) : 0f;
			float absYawErr = Mathf.Abs(yawErr);
			float k = StrikeFreedomProfile.K;
			// Weapon choice is rechecked every 0.6 s, only when no switch, swing or saber cut is
			// running. Between 6.5K and 9K the current weapon is kept, which stops flip-flopping
			// at the boundary.
			if (time >= this._aiWeaponAt && this._switchT < 0f && this._swingT < 0f && this._saberT[0] < 0f && this._saberT[1] < 0f && (!this._aiAirPhase || !this._flightMode))
			{
				this._aiWeaponAt = time + 0.6f;
				if (dist < 6.5f * k && this._weapon != 1)
				{
					this.SelectWeapon(1, false);
				}
				else if (dist > 9f * k && this._weapon == 1)
				{
					this.SelectWeapon(0, false);
				}
			}
			// Sets the flight request while on foot with a target far above or beyond 45 units, or
			// in the air phase. It sets it again from flight when close, low and over a deck, with
			// a 4-5 s gap between requests.
			if (time >= this._aiFlightAt)
			{
				if (this._aiAirPhase)
				{
					if (!this._flightMode && !this._flightExit)
					{
						this._aiReqFlight = true;
						this._aiFlightAt = time + 4f;
					}
				}
				else if (!this._flightMode)
				{
					if (toTarget.y > 9f * k || dist > 45f)
					{
						this._aiReqFlight = true;
						this._aiFlightAt = time + 4f;
					}
				}
				else if (!this._flightExit && dist < 18f && toTarget.y < 4f * k && this.DeckUnderMe())
				{
					this._aiReqFlight = true;
					this._aiFlightAt = time + 5f;
				}
			}
			// Five-degree deadband, full lock at 18 degrees: a 9 degree error steers 0.5.
			steer = ((absYawErr < 5f) ? 0f : Mathf.Clamp(yawErr / 18f, -1f, 1f));
			bool airAttack = this._aiAirPhase && this._flightMode;
			// Every 0.6 s, outside air attack, the AI checks for stalling: range changed by less
			// than 1, speed under 1.5 and mid range start a 1.3 s reverse.
			if (time >= this._aiStuckAt && !airAttack)
			{
				this._aiStuckAt = time + 0.6f;
				if (Mathf.Abs(dist - this._aiLastDist) < 1f && Mathf.Abs(this._speed) < 1.5f && dist > 6f * k && dist < 30f)
				{
					this._aiReverseUntil = time + 1.3f;
				}
				this._aiLastDist = dist;
			}
			if (time < this._aiReverseUntil)
			{
				throttle = -1f;
				// Reversing steers against the yaw error to swing the nose around.
				steer = -Mathf.Sign(yawErr);
				return;
			}
			// Melee reach is wider in the air: a flat radius plus a height band. On foot it is a
			// single distance, with a tighter facing cone.
			bool inMeleeRange = airAttack ? (toTargetFlat.magnitude < 4.6f * k && Mathf.Abs(toTarget.y) < 7f * k && absYawErr < 55f) : (dist < 2.9f * k && absYawErr < 45f);
			bool veryFar = dist > 30f * k;
			bool far = dist > 22f * k;
			if (this._flightMode)
			{
				this._runToggle = true;
				if (this._aiAirPhase)
				{
					bool diving = time < this._aiDiveUntil;
					bool breakingAway = !diving && time < this._aiBreakUntil;
					// A dive starts only beyond 16K: 4 s of dive, then 1.5 s of break-away. The
					// next dive waits 12 s plus five times the seed, up to about 43 s.
					if (!diving && !breakingAway && dist > 16f * k && time > this._aiDiveNext && time > this._aiBreakUntil)
					{
						this._aiDiveUntil = time + 4f;
						this._aiBreakUntil = time + 5.5f;
						this._aiDiveNext = time + 12f + this._aiWaveSeed * 5f;
						diving = true;
					}
					if (this._switchT < 0f && this._saberT[0] < 0f && this._saberT[1] < 0f)
					{
						if (diving)
						{
							this.SelectWeapon(1, false);
						}
						else if (breakingAway)
						{
							this.SelectWeapon(0, false);
						}
						else if (dist < 8f * k)
						{
							this.SelectWeapon(1, false);
						}
						else if (dist > 10f * k)
						{
							this.SelectWeapon(0, false);
						}
					}
					// The weave adds up to ±12 degrees of sine offset, fading to zero as yaw error
					// reaches 34 degrees, and is off when far, diving or breaking away.
					float weave = (veryFar || far || diving || breakingAway) ? 0f : (Mathf.Sin(time * 0.85f + this._aiWaveSeed * 6.283f) * 12f * (1f - Mathf.Clamp01(absYawErr / 34f)));
					steer = Mathf.Clamp((yawErr + weave) / 18f, -1f, 1f);
					if (breakingAway)
					{
						// Break-away steers hard to the side opposite the target.
						steer = ((yawErr >= 0f) ? -1f : 1f);
					}
					// Throttle nearly cuts to turn when yaw error is over 30 degrees, eases when
					// far and off-line, and runs full when farther than 5K.
					throttle = ((diving || breakingAway) ? (breakingAway ? 0.7f : 1f) : ((absYawErr > 30f) ? 0.06f : ((far && absYawErr > 12f) ? 0.15f : ((dist > 5f * k) ? 1f : 0.45f))));
					if (!this._flightExit)
					{
						float cruiseLo = this._groundY + 10f * k;
						float cruiseHi = this._groundY + 26f * k;
						float targetY = aiTarget.mainRig.position.y;
						float altCap = this._groundY + StrikeFreedomProfile.FlightMaxAlt - 0.5f * k;
						bool targetHigh = targetY > this._groundY + 27f * k;
						if (targetHigh)
						{
							cruiseHi = Mathf.Min(targetY + 1.2f * k, altCap);
						}
						// The phase repeats every 20 s; altitude rises for 70% of it and sinks for
						// the remaining 30%.
						float cyclePhase = Mathf.Repeat(time * 0.05f + this._aiWaveSeed, 1f);
						float cycle01 = (cyclePhase < 0.7f) ? Mathf.SmoothStep(0f, 1f, cyclePhase / 0.7f) : Mathf.SmoothStep(0f, 1f, (1f - cyclePhase) / 0.3f);
						float hoverTarget = cruiseLo + cycle01 * (cruiseHi - cruiseLo);
						float hoverFloor = this._groundY + 2.6f * k;
						// The blend weight t is 0 at 14K and 1 at 26K: up close the hover tracks
						// the target's height, and far away it follows the cruise cycle.
						float t = (diving || (veryFar && !breakingAway)) ? 0f : Mathf.Clamp01((dist - 14f * k) / (12f * k));
						hoverTarget = Mathf.Lerp(Mathf.Clamp(targetY, hoverFloor, cruiseHi), hoverTarget, t);
						if (targetHigh)
						{
							hoverTarget = Mathf.Max(hoverTarget, Mathf.Min(targetY, altCap));
						}
						// Hover height moves at 16 units/s when the target is high, 24 when close
						// in and 10 otherwise.
						this._hoverY = Mathf.MoveTowards(this._hoverY, hoverTarget, (targetHigh ? 16f : ((t < 0.55f) ? 24f : 10f)) * Time.deltaTime);
						// Fires a 0.1 s space pulse every 3.4-6.2 s when within 16K and boost is
						// at least 22.
						if (time >= this._aiShowAt && dist < 16f * k && this._boost >= 22f)
						{
							this._aiShowAt = time + UnityEngine.Random.Range(3.4f, 6.2f);
							this._aiSpacePulse = time + 0.1f;
						}
						space = (time < this._aiSpacePulse);
					}
					else
					{
						space = false;
					}
				}
				else
				{
					// Outside the air phase, flight throttles only when facing within 40 degrees
					// and farther than 8K.
					throttle = ((absYawErr > 40f) ? 0f : ((dist > 8f * k) ? 1f : 0f));
					if (!this._flightExit)
					{
						float hoverLo = this._groundY + 9f * k;
						float hoverHi = this._groundY + 18f * k;
						float targetY = aiTarget.mainRig.position.y;
						if (targetY > hoverHi)
						{
							hoverHi = Mathf.Min(targetY + 1.2f * k, this._groundY + StrikeFreedomProfile.FlightMaxAlt - 0.5f * k);
						}
						// Hovers 1K above the target, clamped to the band, and climbs faster when
						// the target nears the top of the band.
						this._hoverY = Mathf.MoveTowards(this._hoverY, Mathf.Clamp(targetY + 1f * k, hoverLo, hoverHi), ((targetY > hoverHi - 1f * k) ? 12f : 8f) * Time.deltaTime);
						space = false;
					}
				}
			}
			else
			{
				this._runToggle = true;
				// On foot the AI always runs but stops to turn when more than 32 degrees off.
				if (absYawErr > 32f)
				{
					throttle = 0f;
				}
				else
				{
					throttle = ((dist > 2.6f * k) ? 1f : 0f);
				}
			}
			// Funnel cycle: a firing phase closes after 2.05 s, a deployed phase fires once its
			// cooldown ends, and deploying waits 3.2 s between tries beyond 9 units, outside the
			// air phase.
			if (this._funnelPhase > 1.5f)
			{
				if (this._funnelT > 2.05f)
				{
					this.ToggleFunnels();
				}
			}
			else if (this._funnelPhase > 0.5f)
			{
				if (this._funnelCd <= 0f)
				{
					this.ToggleFunnels();
				}
			}
			else if (dist > 9f && time >= this._aiFunnelAt && !this._aiAirPhase)
			{
				this._aiFunnelAt = time + 3.2f;
				this.ToggleFunnels();
			}
			// A barrage is requested with the rifle selected, missiles ready, range 32-160,
			// roughly facing, and at most every 6.5 s.
			if (this._weapon == 0 && this.MissileReadyIn <= 0f && dist > 32f && dist < 160f && absYawErr < 24f && time > this._aiRocketAt)
			{
				this._aiRocketAt = time + 6.5f;
				this._aiReqBarrage = true;
			}
			if (this._weapon == 1)
			{
				// Melee attacks every 0.42 s. The counter cycles 0-3: on foot, step 2 asks for a
				// kick and step 3 for a stomp when their cooldowns allow.
				if (inMeleeRange && time >= this._aiAttackAt && (this._switchT < 0f || this._switchT > 0.45f))
				{
					this._aiAttackAt = time + 0.42f;
					bool onFoot = this._grounded && !this._flightMode;
					this._aiSwing = (this._aiSwing + 1) % 4;
					if (onFoot && this._aiSwing == 3 && this._stompCd <= 0f && this._kickT < 0f)
					{
						this._aiReqStomp = true;
						return;
					}
					if (onFoot && this._aiSwing == 2 && this._kickCd <= 0f && this._stompT < 0f)
					{
						this._aiReqKick = true;
						return;
					}
					// Otherwise the press goes to index 0 or 1 by the counter's parity,
					// alternating the two inputs.
					this._aiPress[this._aiSwing & 1] = true;
				}
				return;
			}
			// Swing kind 4 does not block aiming; any other active swing does.
			bool gunAimed = absYawErr < 45f && (this._swingT < 0f || this._swingKind == 4);
			if (gunAimed && time >= this._aiFireNext)
			{
				// Bursts are scheduled every 0.65-1.15 s, half short (0.14-0.22 s) and half long
				// (0.34-0.46 s).
				this._aiFireNext = time + UnityEngine.Random.Range(0.65f, 1.15f);
				this._aiFireUntil = time + ((UnityEngine.Random.value < 0.5f) ? UnityEngine.Random.Range(0.14f, 0.22f) : UnityEngine.Random.Range(0.34f, 0.46f));
			}
			if (gunAimed && this._switchT < 0f && dist > 2.6f * k && time < this._aiFireUntil)
			{
				// An input already pressed is held, which keeps a laser going; a new press waits
				// until the gun cooldown reaches zero.
				for (int i = 0; i < 2; i++)
				{
					if (this._pressOn[i])
					{
						this._aiHold[i] = true;
					}
					else if (!(this._gunCd > 0f))
					{
						this._aiPress[i] = true;
						this._aiHold[i] = true;
					}
				}
				return;
			}
			// Outside a burst both holds are released.
			for (int j = 0; j < 2; j++)
			{
				this._aiHold[j] = false;
			}
		}
	}
}
