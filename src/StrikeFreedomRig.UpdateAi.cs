using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HorizonCar
{
	public partial class StrikeFreedomRig : MonoBehaviour
	{
		private void OnGUI()
		{
			// IMGUI calls OnGUI several times per frame (layout, input, repaint), so drawing only
			// on Repaint draws the HUD once per frame.
			if (!this.Driving || Event.current == null || Event.current.type != EventType.Repaint)
			{
				return;
			}
			float num = (float)Screen.width;
			float num2 = (float)Screen.height;
			Color color = new Color(1f, 1f, 1f, 0.88f);
			Color col = new Color(1f, 1f, 1f, 0.34f);
			Color white = Color.white;
			// Styles are built on the first repaint and reused, so later repaints do not allocate
			// them.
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
			float num3 = 16f;
			StrikeFreedomRig.HudLine(num3, num3, num - 2f * num3, 1.5f, col);
			StrikeFreedomRig.HudLine(num3, num2 - num3 - 1.5f, num - 2f * num3, 1.5f, col);
			StrikeFreedomRig.HudLine(num3, num3, 1.5f, num2 - 2f * num3, col);
			StrikeFreedomRig.HudLine(num - num3 - 1.5f, num3, 1.5f, num2 - 2f * num3, col);
			StrikeFreedomRig.HudBracket(num3 + 26f, num3 + 26f, 52f, 52f, 3f, 15f, color);
			StrikeFreedomRig.HudBracket(num - num3 - 26f, num3 + 26f, 52f, 52f, 3f, 15f, color);
			StrikeFreedomRig.HudBracket(num3 + 26f, num2 - num3 - 26f, 52f, 52f, 3f, 15f, color);
			StrikeFreedomRig.HudBracket(num - num3 - 26f, num2 - num3 - 26f, 52f, 52f, 3f, 15f, color);
			this.DrawSpeedLines(num, num2);
			float num4 = num * 0.5f;
			float num5 = num2 * 0.5f;
			Vector2 vector = this.ReticleScreenPos();
			float num6 = vector.x;
			float num7 = num2 - vector.y;
			Color color2 = this._flightMode ? white : color;
			if (!CarManager.FirstPersonView)
			{
				// Sight scale follows screen height relative to 1080, but never goes below 0.55.
				DrawSight(num6, num7, Mathf.Max(0.55f, num2 / 1080f), color2);
			}
			if (this._hitMarkerT > 0f)
			{
				// The hit marker fades out over its last 0.24 s.
				float value = Mathf.Clamp01(this._hitMarkerT / 0.24f);
				Color col2 = new Color(1f, 1f, 1f, value);
				float num8 = 4f;
				float num9 = 6f;
				float num10 = 1.7f;
				StrikeFreedomRig.HudLine(num6 - num8 - num9, num7 - num8 - num10 * 0.5f, num9, num10, col2);
				StrikeFreedomRig.HudLine(num6 - num8 - num10 * 0.5f, num7 - num8 - num9, num10, num9, col2);
				StrikeFreedomRig.HudLine(num6 + num8, num7 - num8 - num10 * 0.5f, num9, num10, col2);
				StrikeFreedomRig.HudLine(num6 + num8 - num10 * 0.5f, num7 - num8 - num9, num10, num9, col2);
				StrikeFreedomRig.HudLine(num6 - num8 - num9, num7 + num8 - num10 * 0.5f, num9, num10, col2);
				StrikeFreedomRig.HudLine(num6 - num8 - num10 * 0.5f, num7 + num8, num10, num9, col2);
				StrikeFreedomRig.HudLine(num6 + num8, num7 + num8 - num10 * 0.5f, num9, num10, col2);
				StrikeFreedomRig.HudLine(num6 + num8 - num10 * 0.5f, num7 + num8, num10, num9, col2);
			}
			DataHandler lockTarget = this._lockTarget;
			if (lockTarget != null && !lockTarget.Dead && lockTarget.mainRig != null && Camera.main != null)
			{
				// WorldToScreenPoint has y growing upward and GUI rects have y growing downward,
				// so y is flipped against screen height; z is the distance in front of the camera.
				Vector3 vector2 = Camera.main.WorldToScreenPoint(lockTarget.mainRig.position + Vector3.up * 1.2f);
				// A point behind the camera has z <= 0 and would project mirrored onto the screen,
				// so no bracket is drawn for it.
				if (vector2.z > 0f)
				{
					float x = vector2.x;
					float y = num2 - vector2.y;
					// The bracket shrinks with distance: 1400 / 20 m gives 70 px, clamped to 26 px
					// from about 54 m and to 170 px below about 8.2 m.
					float num11 = Mathf.Clamp(1400f / vector2.z, 26f, 170f);
					StrikeFreedomRig.HudBracket(x, y, num11, num11, 2.5f, num11 * 0.28f, white);
					GUI.color = white;
					GUI.Label(new Rect(x + num11 * 0.6f, y - num11 * 0.5f - 4f, 220f, 22f), "TGT " + vector2.z.ToString("F0") + "m", this._hudText);
				}
			}
			float x2 = num2 * 0.3f;
			float num12 = Mathf.Max(0f, this._rb.position.y - this._groundY);
			// Speed in m/s times 3.6 gives km/h: 10 m/s shows 36.
			int num13 = Mathf.RoundToInt(Mathf.Abs(this._speed) * 3.6f);
			GUI.color = color;
			GUI.Label(new Rect(num3 + 40f, x2, 260f, 24f), "ALT  " + num12.ToString("F0") + " m", this._hudText);
			GUI.Label(new Rect(num3 + 40f, x2 + 26f, 260f, 22f), "MODE " + (this._flightMode ? this._flightExit ? "LANDING" : "FLIGHT" : (!this._grounded) ? "AIR" : ((this._runToggle && this._throttle > 0.5f) ? "RUN" : "WALK")), this._hudText);
			GUI.Label(new Rect(num3 + 40f, x2 + 50f, 260f, 22f), "EYES " + (this._lightsOn ? "ON" : "OFF") + "  [Q]", this._hudText);
			GUI.Label(new Rect(num3 + 40f, x2 + 74f, 300f, 22f), (this._funnelPhase < 0.5f) ? "DRAGOON READY [R]" : ((this._funnelPhase < 1.5f) ? "DRAGOON OUT [R] = FIRE" : "DRAGOON FIRING"), this._hudText);
			GUI.color = col;
			GUI.Label(new Rect(num3 + 40f, x2 + 100f, 640f, 22f), this._flightMode ? "[T] LAND   [SPC] BURN/SPIN   [SHIFT] DASH   [CTRL] DIVE   [F] MISSILES" : ("[T] FLIGHT   [Z] KICK   [X] STOMP   " + ((this._weapon == 1) ? "[LMB/RMB] SABER L/R BLADE" : "[LMB/RMB] RIFLE (HOLD = LASER)") + "   [F] MISSILES"), this._hudText);
			GUI.color = color;
			GUI.Label(new Rect(num - num3 - 40f - 300f, x2, 300f, 24f), "SPD  " + num13 + " km/h", this._hudTextR);
			float num14 = 190f;
			float num15 = num - num3 - 58f;
			float num16 = num5 - num14 * 0.5f;
			StrikeFreedomRig.HudLine(num15, num16, 12f, num14, col);
			float height = num14 * this.Boost01;
			StrikeFreedomRig.HudLine(num15 + 1.5f, num16 + num14 - height, 9f, height, (this.Boost01 < 0.15f) ? white : color);
			GUI.color = color;
			GUI.Label(new Rect(num15 - 20f, num16 + num14 + 8f, 80f, 22f), "THR", this._hudText);
			float num17 = 264f;
			float num18 = 100f;
			float x3 = num - num3 - 24f - num17;
			float y2 = num2 - num3 - 24f - num18;
			GUI.color = new Color(1f, 1f, 1f, 0.06f);
			StrikeFreedomRig.HudLine(x3, y2, num17, num18, GUI.color);
			GUI.color = col;
			StrikeFreedomRig.HudLine(x3, y2, num17, 1.5f, col);
			StrikeFreedomRig.HudLine(x3, y2 + num18 - 1.5f, num17, 1.5f, col);
			StrikeFreedomRig.HudLine(x3, y2, 1.5f, num18, col);
			StrikeFreedomRig.HudLine(x3 + num17 - 1.5f, y2, 1.5f, num18, col);
			StrikeFreedomRig.HudBracket(x3 + num17 * 0.5f, y2 + num18 * 0.5f, num17 - 14f, num18 - 14f, 2f, 12f, color);
			GUI.color = color;
			GUI.Label(new Rect(x3 + 12f, y2 + 8f, num17 - 24f, 22f), "WPN  " + StrikeFreedomRig.WeaponName(this._weapon), this._hudText);
			if (this._weapon == 1)
			{
				bool flag = this._saberT[0] >= 0f || this._saberT[1] >= 0f;
				GUI.Label(new Rect(x3 + 12f, y2 + 50f, num17 - 24f, 20f), flag ? "BEAM SABER  CUT" : "BEAM SABER  READY", this._hudText);
				GUI.color = col;
				GUI.Label(new Rect(x3 + 12f, y2 + 72f, num17 - 24f, 20f), "LMB LEFT BLADE   RMB RIGHT BLADE", this._hudSmall);
			}
			else
			{
				float width = num17 - 24f;
				// Fill is 1 - cooldown/0.2: 0.1 s left gives a half bar.
				float num19 = Mathf.Clamp01(1f - Mathf.Max(0f, this._gunCd) / 0.2f);
				GUI.color = col;
				StrikeFreedomRig.HudLine(x3 + 12f, y2 + 36f, width, 10f, col);
				GUI.color = ((this._gunCd <= 0f) ? color : white);
				StrikeFreedomRig.HudLine(x3 + 12f, y2 + 36f, width * num19, 10f, GUI.color);
				GUI.color = color;
				bool flag2 = this._laserOn[0] || this._laserOn[1];
				GUI.Label(new Rect(x3 + 12f, y2 + 50f, num17 - 24f, 20f), flag2 ? "BEAM LASER  FIRING" : ((this._gunCd <= 0f) ? "BEAM RIFLE  READY" : ("RECHARGE  " + this._gunCd.ToString("0.00"))), this._hudText);
				GUI.color = col;
				GUI.Label(new Rect(x3 + 12f, y2 + 72f, num17 - 24f, 20f), "LMB / RMB   TAP BOLT   HOLD LASER", this._hudSmall);
			}
			GUI.color = col;
			GUI.Label(new Rect(num4 - 130f, num3 + 8f, 260f, 22f), "ZGMF-X20A  STRIKE FREEDOM", this._hudText);
			// Time.time * 3 blinks three times a second, showing the warning 65 percent of each
			// blink.
			if (this.Boost01 < 0.15f && Time.time * 3f % 1f < 0.65f)
			{
				GUI.color = white;
				GUI.Label(new Rect(num4 - 160f, num2 * 0.3f, 320f, 30f), "! BOOST EMPTY !", this._hudWarn);
			}
			GUI.color = Color.white;
		}

		private bool TryGroundFrom(Vector3 origin, float dist, out StrikeFreedomRig.GroundInfo info)
		{
			info = default(StrikeFreedomRig.GroundInfo);
			RaycastHit[] array = Physics.RaycastAll(origin, Vector3.down, dist, -1, QueryTriggerInteraction.Ignore);
			float num = float.MaxValue;
			float num2 = float.MaxValue;
			StrikeFreedomRig.GroundInfo groundInfo = default(StrikeFreedomRig.GroundInfo);
			StrikeFreedomRig.GroundInfo groundInfo2 = default(StrikeFreedomRig.GroundInfo);
			bool flag = false;
			bool flag2 = false;
			for (int i = 0; i < array.Length; i++)
			{
				RaycastHit hit = array[i];
				// Hits on this unit's own hierarchy share its root and are skipped, so the robot
				// never stands on itself.
				if (!(hit.collider.transform.root == base.transform.root))
				{
					StrikeFreedomRig.GroundInfo groundInfo3;
					groundInfo3.Point = hit.point;
					groundInfo3.Normal = hit.normal;
					// Colliders without a rigidbody count as static ground and always win over
					// moving bodies; the nearest of each kind is kept, because RaycastAll returns
					// hits in no fixed order.
					if (hit.collider.attachedRigidbody == null)
					{
						if (hit.distance < num)
						{
							num = hit.distance;
							groundInfo = groundInfo3;
							flag = true;
						}
					}
					else if (hit.distance < num2)
					{
						num2 = hit.distance;
						groundInfo2 = groundInfo3;
						flag2 = true;
					}
				}
			}
			if (flag)
			{
				info = groundInfo;
				return true;
			}
			if (flag2)
			{
				info = groundInfo2;
				return true;
			}
			return false;
		}

		private bool TryDeckFrom(Vector3 origin, float dist, out StrikeFreedomRig.GroundInfo info)
		{
			info = default(StrikeFreedomRig.GroundInfo);
			RaycastHit[] array = Physics.RaycastAll(origin, Vector3.down, dist, -1, QueryTriggerInteraction.Ignore);
			float num = float.MaxValue;
			bool result = false;
			for (int i = 0; i < array.Length; i++)
			{
				RaycastHit hit = array[i];
				// Unlike TryGroundFrom, only static colliders count here, and moving bodies are
				// never used as a fallback.
				if (!(hit.collider.transform.root == base.transform.root) && !(hit.collider.attachedRigidbody != null) && hit.distance < num)
				{
					num = hit.distance;
					info.Point = hit.point;
					info.Normal = hit.normal;
					result = true;
				}
			}
			return result;
		}

		private void Update()
		{
			if (!this.Converted)
			{
				return;
			}
			if (this._dead)
			{
				this.CorpseStep(Mathf.Min(Time.deltaTime, 0.05f));
				return;
			}
			if (this.Data != null && this.Data.Dead)
			{
				this.OnDied();
				this.CorpseStep(Mathf.Min(Time.deltaTime, 0.05f));
				return;
			}
			if (this._gsm == null)
			{
				// A lookup failure is swallowed, so the lookup is retried every frame until the
				// service exists.
				try
				{
					this._gsm = ServiceLocator.GetService<GameStateManager>();
				}
				catch
				{
				}
			}
			// Until the game state service is found, or outside battle, the robot only holds its
			// placement pose. Unscaled time keeps that pose moving whatever Time.timeScale is.
			if (this._gsm == null || this._gsm.GameState != GameState.BattleState)
			{
				this.PlacementPose(Time.unscaledDeltaTime);
				this.HideLiveFx();
				return;
			}
			// One-time battle setup: freeze components are removed and the body is snapped to the
			// ground, found by a ray from 2K above over 8K down, before the feet are reset.
			if (!this._battleArmed)
			{
				this._battleArmed = true;
				foreach (SpawnFreezeBody obj in base.GetComponentsInChildren<SpawnFreezeBody>(true))
				{
					Object.Destroy(obj);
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
			CarHooks.PushNavGround(this.Data, this._rb.position, this._groundY, Vector3.up);
			// Capping the step at 0.05 s keeps a frame hitch from producing one huge simulation
			// step; a near-zero step means paused time, so the frame is skipped.
			float num = Mathf.Min(Time.deltaTime, 0.05f);
			if (num <= 1E-05f)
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
				this._missileCd -= num;
			}
			if (this.Driving && Input.GetKeyDown(KeyCode.R))
			{
				this.ToggleFunnels();
			}
			if ((this.Driving && Input.GetKeyDown(KeyCode.F)) || this._aiReqBarrage)
			{
				this._aiReqBarrage = false;
				this.StartBarrage();
			}
			this.Simulate(num);
			MechCockpit.Track(this._possCam, this._pelvis, this._neckOff, this.Driving, CarManager.FirstPersonView, ref this._cockpitOn, this._possHomePos, this._possHomeRot, this.CockpitHideRoots(), this._cockpitGo);
			if (this.Driving)
			{
				this._lockScanT -= num;
				if (this._lockScanT <= 0f)
				{
					this._lockScanT = 0.2f;
					this.ScanLockTarget();
					return;
				}
			}
			else
			{
				// Without a pilot, the lock bracket follows the AI's target while it drives
				// itself, and is cleared otherwise.
				this._lockTarget = (this.AutoDriving ? this._aiTarget : null);
			}
		}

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

		private void AiControls(ref float throttle, ref float steer, ref bool space)
		{
			float time = Time.time;
			// Zero marks the seed as unset. It is later used as a phase offset for the weave and
			// altitude cycles and to lengthen the gap between dives.
			if (this._aiWaveSeed == 0f)
			{
				this._aiWaveSeed = UnityEngine.Random.Range(0f, 6.28f);
			}
			if (this._audio != null && !this._audio.enabled)
			{
				this._audio.Begin();
			}
			if (time >= this._aiScanAt)
			{
				this._aiScanAt = time + 0.4f;
				this.ScanAiTarget();
			}
			this._aiPress[0] = (this._aiPress[1] = (this._aiHold[0] = (this._aiHold[1] = false)));
			// A hit within the last 0.4 s starts a 0.9 s sideways dash with space held for the
			// first 0.25 s. Further dodges are blocked for 2.2 s, and the hit time is moved far
			// back so one hit gives only one dodge.
			if (time >= this._aiDodgeReady && time - this._aiHitAt < 0.4f)
			{
				this._aiHitAt = -99f;
				this._aiDodgeUntil = time + 0.9f;
				this._aiDodgeReady = time + 2.2f;
				this._aiDodgeSpace = time + 0.25f;
				Vector3 a = (this._aiTarget != null && this._aiTarget.mainRig != null) ? this._aiTarget.mainRig.position : (this._rb.position + this._rb.transform.forward);
				Vector3 vector = this._rb.position - a;
				vector.y = 0f;
				if (vector.sqrMagnitude < 1f)
				{
					vector = -this._rb.transform.forward;
				}
				// The dash runs at right angles to the line from the target; the side follows the
				// current heading, and a random side is chosen when that is within 4 degrees.
				Vector3 normalized = Vector3.Cross(Vector3.up, vector.normalized);
				float num = Vector3.SignedAngle(this.fwdFlat(), normalized, Vector3.up);
				this._aiDodgeSide = ((Mathf.Abs(num) < 4f) ? ((UnityEngine.Random.value < 0.5f) ? -1f : 1f) : Mathf.Sign(num));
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
			if (!this._aiAirPhase && time - this._aiEngageAt > (IsMech(aiTarget) ? 6f : 9f))
			{
				this._aiAirPhase = true;
			}
			Vector3 vector2 = aiTarget.mainRig.position - this._rb.position;
			float magnitude = vector2.magnitude;
			Vector3 vector3 = new Vector3(vector2.x, 0f, vector2.z);
			Vector3 from = this.fwdFlat();
			float num2 = (vector3.sqrMagnitude > 0.0001f) ? Vector3.SignedAngle(from, vector3, Vector3.up) : 0f;
			float num3 = Mathf.Abs(num2);
			float k = StrikeFreedomProfile.K;
			if (time >= this._aiWeaponAt && this._switchT < 0f && this._swingT < 0f && this._saberT[0] < 0f && this._saberT[1] < 0f && (!this._aiAirPhase || !this._flightMode))
			{
				this._aiWeaponAt = time + 0.6f;
				// The gap between 6.5K and 9K stops the AI flipping between saber and rifle while
				// it hovers near one distance.
				if (magnitude < 6.5f * k && this._weapon != 1)
				{
					this.SelectWeapon(1, false);
				}
				else if (magnitude > 9f * k && this._weapon == 1)
				{
					this.SelectWeapon(0, false);
				}
			}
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
					if (vector2.y > 9f * k || magnitude > 45f)
					{
						this._aiReqFlight = true;
						this._aiFlightAt = time + 4f;
					}
				}
				else if (!this._flightExit && magnitude < 18f && vector2.y < 4f * k && this.DeckUnderMe())
				{
					this._aiReqFlight = true;
					this._aiFlightAt = time + 5f;
				}
			}
			// Steering has a 5 degree dead zone and reaches full lock at 18 degrees off.
			steer = ((num3 < 5f) ? 0f : Mathf.Clamp(num2 / 18f, -1f, 1f));
			bool flag = this._aiAirPhase && this._flightMode;
			if (time >= this._aiStuckAt && !flag)
			{
				this._aiStuckAt = time + 0.6f;
				// Every 0.6 s, if distance changed by under 1 and speed is under 1.5 while the
				// target is at mid range, the AI reverses for 1.3 s and turns away.
				if (Mathf.Abs(magnitude - this._aiLastDist) < 1f && Mathf.Abs(this._speed) < 1.5f && magnitude > 6f * k && magnitude < 30f)
				{
					this._aiReverseUntil = time + 1.3f;
				}
				this._aiLastDist = magnitude;
			}
			if (time < this._aiReverseUntil)
			{
				throttle = -1f;
				steer = -Mathf.Sign(num2);
				return;
			}
			bool flag2 = flag ? (vector3.magnitude < 4.6f * k && Mathf.Abs(vector2.y) < 7f * k && num3 < 55f) : (magnitude < 2.9f * k && num3 < 45f);
			bool flag3 = magnitude > 30f * k;
			bool flag4 = magnitude > 22f * k;
			if (this._flightMode)
			{
				this._runToggle = true;
				if (this._aiAirPhase)
				{
					bool flag5 = time < this._aiDiveUntil;
					bool flag6 = !flag5 && time < this._aiBreakUntil;
					if (!flag5 && !flag6 && magnitude > 16f * k && time > this._aiDiveNext && time > this._aiBreakUntil)
					{
						// A dive lasts 4 s and is followed by a 1.5 s break-away. The next dive
						// waits 12 s plus up to about 31 s from the seed.
						this._aiDiveUntil = time + 4f;
						this._aiBreakUntil = time + 5.5f;
						this._aiDiveNext = time + 12f + this._aiWaveSeed * 5f;
						flag5 = true;
					}
					if (this._switchT < 0f && this._saberT[0] < 0f && this._saberT[1] < 0f)
					{
						if (flag5)
						{
							this.SelectWeapon(1, false);
						}
						else if (flag6)
						{
							this.SelectWeapon(0, false);
						}
						else if (magnitude < 8f * k)
						{
							this.SelectWeapon(1, false);
						}
						else if (magnitude > 10f * k)
						{
							this.SelectWeapon(0, false);
						}
					}
					// The weave adds up to 12 degrees of sinusoidal heading offset, fading to zero
					// once the target is 34 degrees off or more.
					float b = (flag3 || flag4 || flag5 || flag6) ? 0f : (Mathf.Sin(time * 0.85f + this._aiWaveSeed * 6.283f) * 12f * (1f - Mathf.Clamp01(num3 / 34f)));
					steer = Mathf.Clamp((num2 + b) / 18f, -1f, 1f);
					if (flag6)
					{
						steer = ((num2 >= 0f) ? -1f : 1f);
					}
					throttle = ((flag5 || flag6) ? (flag6 ? 0.7f : 1f) : ((num3 > 30f) ? 0.06f : ((flag4 && num3 > 12f) ? 0.15f : ((magnitude > 5f * k) ? 1f : 0.45f))));
					if (!this._flightExit)
					{
						float num4 = this._groundY + 10f * k;
						float num5 = this._groundY + 26f * k;
						float y = aiTarget.mainRig.position.y;
						float num6 = this._groundY + StrikeFreedomProfile.FlightMaxAlt - 0.5f * k;
						bool flag7 = y > this._groundY + 27f * k;
						if (flag7)
						{
							num5 = Mathf.Min(y + 1.2f * k, num6);
						}
						// The cruise height cycles every 20 s, rising over 70 percent of the cycle
						// and falling over the remaining 30 percent.
						float num7 = Mathf.Repeat(time * 0.05f + this._aiWaveSeed, 1f);
						float num8 = (num7 < 0.7f) ? Mathf.SmoothStep(0f, 1f, num7 / 0.7f) : Mathf.SmoothStep(0f, 1f, (1f - num7) / 0.3f);
						float num9 = num4 + num8 * (num5 - num4);
						float num10 = this._groundY + 2.6f * k;
						// Blend weight is 0 at 14K distance and 1 at 26K, so nearby targets pull
						// the hover height toward their own height.
						float t = (flag5 || (flag3 && !flag6)) ? 0f : Mathf.Clamp01((magnitude - 14f * k) / (12f * k));
						num9 = Mathf.Lerp(Mathf.Clamp(y, num10, num5), num9, t);
						if (flag7)
						{
							num9 = Mathf.Max(num9, Mathf.Min(y, num6));
						}
						this._hoverY = Mathf.MoveTowards(this._hoverY, num9, (flag7 ? 16f : ((t < 0.55f) ? 24f : 10f)) * Time.deltaTime);
						// While boost is at least 22, a 0.1 s space pulse is sent every 3.4 to 6.2
						// s when close.
						if (time >= this._aiShowAt && magnitude < 16f * k && this._boost >= 22f)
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
					throttle = ((num3 > 40f) ? 0f : ((magnitude > 8f * k) ? 1f : 0f));
					if (!this._flightExit)
					{
						float num11 = this._groundY + 9f * k;
						float num12 = this._groundY + 18f * k;
						float y2 = aiTarget.mainRig.position.y;
						if (y2 > num12)
						{
							num12 = Mathf.Min(y2 + 1.2f * k, this._groundY + StrikeFreedomProfile.FlightMaxAlt - 0.5f * k);
						}
						this._hoverY = Mathf.MoveTowards(this._hoverY, Mathf.Clamp(y2 + 1f * k, num11, num12), ((y2 > num12 - 1f * k) ? 12f : 8f) * Time.deltaTime);
						space = false;
					}
				}
			}
			else
			{
				this._runToggle = true;
				if (num3 > 32f)
				{
					throttle = 0f;
				}
				else
				{
					throttle = ((magnitude > 2.6f * k) ? 1f : 0f);
				}
			}
			// Funnel phases: above 1.5 firing, recalled after 2.05 s; 0.5 to 1.5 deployed, fired
			// once off cooldown; otherwise deployed at range every 3.2 s at most.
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
			else if (magnitude > 9f && time >= this._aiFunnelAt && !this._aiAirPhase)
			{
				this._aiFunnelAt = time + 3.2f;
				this.ToggleFunnels();
			}
			if (this._weapon == 0 && this.MissileReadyIn <= 0f && magnitude > 32f && magnitude < 160f && num3 < 24f && time > this._aiRocketAt)
			{
				this._aiRocketAt = time + 6.5f;
				this._aiReqBarrage = true;
			}
			if (this._weapon == 1)
			{
				if (flag2 && time >= this._aiAttackAt && (this._switchT < 0f || this._switchT > 0.45f))
				{
					this._aiAttackAt = time + 0.42f;
					bool flag8 = this._grounded && !this._flightMode;
					// The melee cycle runs 0 to 3. Swing 3 asks for a stomp and swing 2 for a kick
					// when they are available; otherwise the swing parity picks the left or right
					// blade.
					this._aiSwing = (this._aiSwing + 1) % 4;
					if (flag8 && this._aiSwing == 3 && this._stompCd <= 0f && this._kickT < 0f)
					{
						this._aiReqStomp = true;
						return;
					}
					if (flag8 && this._aiSwing == 2 && this._kickCd <= 0f && this._stompT < 0f)
					{
						this._aiReqKick = true;
						return;
					}
					this._aiPress[this._aiSwing & 1] = true;
				}
				return;
			}
			bool flag9 = num3 < 45f && (this._swingT < 0f || this._swingKind == 4);
			if (flag9 && time >= this._aiFireNext)
			{
				this._aiFireNext = time + UnityEngine.Random.Range(0.65f, 1.15f);
				// Bursts are short (0.14 to 0.22 s) or long (0.34 to 0.46 s) with equal chance,
				// starting every 0.65 to 1.15 s.
				this._aiFireUntil = time + ((UnityEngine.Random.value < 0.5f) ? UnityEngine.Random.Range(0.14f, 0.22f) : UnityEngine.Random.Range(0.34f, 0.46f));
			}
			if (flag9 && this._switchT < 0f && magnitude > 2.6f * k && time < this._aiFireUntil)
			{
				for (int i = 0; i < 2; i++)
				{
					// A trigger already down is kept held; a new press is only sent once the gun
					// has cooled.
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
			for (int j = 0; j < 2; j++)
			{
				this._aiHold[j] = false;
			}
		}
	}
}
