/*
 * Reads keyboard, mouse and cursor state through Unity's legacy Input class and exposes it as
 * named properties that gameplay polls each frame. Keys are fixed in code. Movement axes prefer
 * WASD and fall back to the arrow keys, and a dev auto-walk can force forward motion. IsTypingInUi
 * and PointerOverUi let callers ignore these values while a UI text field has focus or the pointer
 * is over UI. The two structs at the end carry aim results.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlleTo.Game
{
    /// Central input: gameplay asks a boolean/axis; IsTypingInUi tells callers
    /// when a focused text field should suppress those physical keys.
    public static class InputService
    {
        /// <summary>
        /// Set once and never cleared, so after the first failure LookDelta returns zero for the
        /// rest of the session.
        /// </summary>
        private static bool _mouseAxesMissing;
        /// <summary>
        /// Auto-walk applies only while DevOptions.AutoWalkSeconds is positive and real time is
        /// before AutoWalkUntil. Otherwise W/S wins, and the arrows are read only when W/S gives 0,
        /// which includes holding both W and S.
        /// </summary>
        public static float Forward => DevOptions.AutoWalkSeconds > 0f && Time.realtimeSinceStartup < DevOptions.AutoWalkUntil ? 1f :
            Axis(KeyCode.W, KeyCode.S) is var vertical && vertical != 0 ? vertical : Axis(KeyCode.UpArrow, KeyCode.DownArrow);
        public static float Right => Axis(KeyCode.D, KeyCode.A) is var horizontal && horizontal != 0 ? horizontal : Axis(KeyCode.RightArrow, KeyCode.LeftArrow);
        public static bool Sprint => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        public static bool Jump => Input.GetKey(KeyCode.Space);
        public static bool CrouchPressed => Input.GetKeyDown(KeyCode.C);
        public static bool PronePressed => Input.GetKeyDown(KeyCode.X);
        public static bool PrimaryDown => Input.GetMouseButtonDown(0);
        public static bool PrimaryHeld => Input.GetMouseButton(0);
        public static bool SecondaryDown => Input.GetMouseButtonDown(1);
        public static bool SecondaryHeld => Input.GetMouseButton(1);
        /// <summary>
        /// C is both CrouchPressed and one of these keys, so pressing C reports a crouch press on
        /// that frame and DownHeld for as long as it is held.
        /// </summary>
        public static bool DownHeld => Input.GetKey(KeyCode.C) || Input.GetKey(KeyCode.LeftControl);
        public static bool ToggleViewPressed => Input.GetKeyDown(KeyCode.V) || Input.GetKeyDown(KeyCode.K);
        public static bool UsePressed => Input.GetKeyDown(KeyCode.E);
        public static bool AccessPressed => Input.GetKeyDown(KeyCode.F);
        public static bool InventoryPressed => Input.GetKeyDown(KeyCode.I);
        public static bool MapPressed => Input.GetKeyDown(KeyCode.M);
        public static bool DropPressed => Input.GetKeyDown(KeyCode.O);
        private static readonly KeyCode[] HotbarKeys =
        {
            KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
            KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0
        };
        /// <summary>
        /// Returns the index 0–9 of the first hotbar key pressed this frame, with Alpha0 giving 9,
        /// or -1 when none is pressed. When several are pressed, the lowest index wins.
        /// </summary>
        public static int HotbarPressed
        {
            get
            {
                for (var i = 0; i < HotbarKeys.Length; i++)
                    if (Input.GetKeyDown(HotbarKeys[i])) return i;
                return -1;
            }
        }
        public static bool HelpPressed => Input.GetKeyDown(KeyCode.H);
        public static bool SubmitPressed => Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
        public static bool CancelPressed => Input.GetKeyDown(KeyCode.Escape);
        public static Vector2 LookDelta
        {
            get
            {
                // Mouse look needs "Mouse X"/"Mouse Y" axes in the project Input
                // Manager. Without them, degrade to zero look with a single
                // diagnostic instead of throwing every frame.
                if (_mouseAxesMissing) return Vector2.zero;
                try
                {
                    return new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y"));
                }
                catch (System.ArgumentException)
                {
                    // Because the flag is set before logging, the error is logged once instead of
                    // every frame.
                    _mouseAxesMissing = true;
                    Debug.LogError("[AlleTo] Input axes 'Mouse X'/'Mouse Y' are not defined in the Input Manager; mouse look disabled.");
                    return Vector2.zero;
                }
            }
        }
        public static float Scroll => Input.mouseScrollDelta.y;
        public static bool CursorLocked => Cursor.lockState == CursorLockMode.Locked;
        public static void LockCursor()
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
        public static void UnlockCursor()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        /// <summary>
        /// Checks only for a legacy InputField component on the selected object, and it must be
        /// focused; selection alone returns false.
        /// </summary>
        public static bool IsTypingInUi()
        {
            var eventSystem = EventSystem.current;
            if (eventSystem == null) return false;
            var selected = eventSystem.currentSelectedGameObject;
            if (selected == null) return false;
            var input = selected.GetComponent<InputField>();
            return input != null && input.isFocused;
        }
        public static bool PointerOverUi()
        {
            var eventSystem = EventSystem.current;
            return eventSystem != null && eventSystem.IsPointerOverGameObject();
        }
        /// <summary>
        /// Returns 1, -1 or 0; holding both keys cancels to 0.
        /// </summary>
        private static float Axis(KeyCode positive, KeyCode negative)
        {
            float value = Input.GetKey(positive) ? 1 : 0;
            return value - (Input.GetKey(negative) ? 1 : 0);
        }
    }

    /// What the local player is aiming at.
    public struct AimTarget { public AimKind Kind; public string Id; public string Label; public bool IsNone => Kind == AimKind.None; }

    /// Where the build ghost should sit for the aimed spot and piece.
    public struct StructureAim
    {
        public string Id;            // null when nothing is aimed at
        public float X, Y, Z;        // where the structure would appear
        public string NodeId;
        public bool IsNone => Id == null;
    }
}
