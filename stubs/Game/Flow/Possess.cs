// Stand-in for the game's possess camera (game not available here): CameraAbilityPossess (enter/exit a unit,
// callbacks, camera follow orbiting with the pitch, the player's W/A/S/D as a walk along the view), MouseLook (yaw/pitch
// turned by the mouse), PossesionCamera, the possess UI and
// CodeAnimation.
using System;
using UnityEngine;

namespace Landfall.TABS
{
    public class PossesionCamera : MonoBehaviour
    {
        public Vector3 thirdPersonOffset = new Vector3(0.6f, 1.6f, -4f);
    }

    // Camera yaw (m_currentY) and pitch (m_currentX, positive looks down) in degrees; the mod writes them by
    // reflection. Each frame the mouse turns them, a degree per pixel of motion.
    public class MouseLook : MonoBehaviour
    {
        const float Sensitivity = 10f;

        float m_currentX;
        float m_currentY;

        void Update()
        {
            m_currentY += Input.GetAxis("Mouse X") * Sensitivity;
            m_currentX = Mathf.Clamp(m_currentX - Input.GetAxis("Mouse Y") * Sensitivity, -89f, 89f);
        }

        internal float Pitch => m_currentX;
        internal float Yaw => m_currentY;
    }

    public class CodeAnimation : MonoBehaviour
    {
        public void PlayIn()
        {
        }

        public void PlayOut()
        {
        }
    }

    public class CameraAbilityPossessUI : MonoBehaviour
    {
        public GameObject UI;
        public bool UIActive;

        void OnGUI()
        {
            if (!UIActive || UI == null || !UI.activeSelf) return;
            CameraAbilityPossess cap = GetComponent<CameraAbilityPossess>();
            if (cap == null || cap.currentUnit == null) return;
            GUI.Label(new Rect(20f, Screen.height - 40f, 400f, 24f), "Possessing " + cap.currentUnit.name);
        }
    }

    // Runs before the mod's rigs so that their camera writes in Update/LateUpdate win.
    [DefaultExecutionOrder(-1000)]
    public class CameraAbilityPossess : MonoBehaviour
    {
        public enum CameraMode
        {
            FirstPerson,
            ThirdPerson
        }

        const float WalkSpeed = 4f;

        public CameraMode cameraMode = CameraMode.ThirdPerson;
        public Unit currentUnit;
        Action _onEnter;
        Action _onExit;

        public void AddOnPossessEnterAction(Action action)
        {
            _onEnter += action;
        }

        public void AddOnPossessExitAction(Action action)
        {
            _onExit += action;
        }

        public void EnterUnit(Unit unit)
        {
            if (unit == null) return;
            if (!ReferenceEquals(currentUnit, null)) ExitUnit();
            currentUnit = unit;
            CameraAbilityPossessUI ui = GetComponent<CameraAbilityPossessUI>();
            if (ui != null) ui.UIActive = true;
            if (_onEnter != null) _onEnter();
        }

        public void ExitUnit()
        {
            if (ReferenceEquals(currentUnit, null)) return;
            currentUnit = null;
            CameraAbilityPossessUI ui = GetComponent<CameraAbilityPossessUI>();
            if (ui != null) ui.UIActive = false;
            if (_onExit != null) _onExit();
        }

        void Update()
        {
            if (!ReferenceEquals(currentUnit, null) && currentUnit == null) ExitUnit();
        }

        // The player's W/A/S/D as a walking velocity along the view's yaw; the game's movement walks the possessed unit by it.
        internal Vector3 WalkInput()
        {
            Vector3 input = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) input.z += 1f;
            if (Input.GetKey(KeyCode.S)) input.z -= 1f;
            if (Input.GetKey(KeyCode.D)) input.x += 1f;
            if (Input.GetKey(KeyCode.A)) input.x -= 1f;
            return Quaternion.Euler(0f, ViewYaw(), 0f) * input.normalized * WalkSpeed;
        }

        void LateUpdate()
        {
            Unit u = currentUnit;
            if (u == null) return;
            PossesionCamera own = GetComponent<PossesionCamera>();
            PossesionCamera unitCam = u.GetComponentInChildren<PossesionCamera>();
            Vector3 anchor = u.data != null && u.data.mainRig != null ? u.data.mainRig.position : u.transform.position;
            float yaw = ViewYaw();
            MouseLook look = GetComponent<MouseLook>();
            float pitch = look != null ? look.Pitch : 0f;
            Vector3 pos;
            if (cameraMode == CameraMode.FirstPerson)
            {
                pos = unitCam != null ? unitCam.transform.position : anchor + Vector3.up * 0.8f;
            }
            else
            {
                Vector3 offset = unitCam != null ? unitCam.thirdPersonOffset : own != null ? own.thirdPersonOffset : new Vector3(0f, 2f, -5f);
                // The third-person camera orbits the unit: looking down raises it behind the unit.
                pos = anchor + Quaternion.Euler(pitch, yaw, 0f) * offset;
            }
            transform.SetPositionAndRotation(pos, Quaternion.Euler(pitch, yaw, 0f));
        }

        float ViewYaw()
        {
            MouseLook look = GetComponent<MouseLook>();
            return look != null ? look.Yaw : transform.eulerAngles.y;
        }
    }
}
