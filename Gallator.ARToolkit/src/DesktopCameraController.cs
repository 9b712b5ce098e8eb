/*
 * Drives the camera from mouse and keyboard input each LateUpdate, in one of two modes. In orbit
 * mode the handlers edit four values (pivot, yaw, pitch, distance), and ApplyTransform turns them
 * into the transform through OrbitMath. In walk mode Walk moves the transform directly and leaves
 * pivot, pitch and distance alone. Awake records the serialized values as the start view that F
 * restores, and yaw is shared by both modes, so ExitWalkMode resets it before reapplying the
 * orbit.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Orbit, pan and zoom camera used by the Desktop runtime, in CAD-style controls:
    /// right drag rotates, middle drag pans, the mouse wheel zooms, WASD pans and F resets the view.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class DesktopCameraController : MonoBehaviour
    {
        /// <summary>
        /// Point the camera orbits and looks at; together with yaw, pitch and distance it fully
        /// decides the orbit pose in ApplyTransform.
        /// </summary>
        [SerializeField] private Vector3 pivot = Vector3.zero;
        [SerializeField] private float yaw;
        /// <summary>
        /// Positive pitch tilts the view downward, so with pitch 32 the camera sits above the pivot
        /// looking down at it.
        /// </summary>
        [SerializeField] private float pitch = 32f;
        [SerializeField] private float distance = 1.6f;

        /// <summary>
        /// For both limits x is the minimum and y the maximum; pitch 5 to 85 keeps the camera above
        /// the pivot without reaching straight overhead.
        /// </summary>
        [Header("Limits")]
        [SerializeField] private Vector2 pitchLimits = new Vector2(5f, 85f);
        /// <summary>
        /// Zoom multiplies and then clamps the distance, so the wheel alone never brings it below
        /// 0.4 or above 12.
        /// </summary>
        [SerializeField] private Vector2 distanceLimits = new Vector2(0.4f, 12f);

        [Header("Speeds")]
        [SerializeField] private float orbitDegreesPerPixel = 0.25f;
        /// <summary>
        /// HandleMouse scales this by the distance: at 1.6 m one pixel of drag moves the pivot
        /// 0.0032 m.
        /// </summary>
        [SerializeField] private float panMetersPerPixel = 0.002f;
        /// <summary>
        /// Each wheel step multiplies the distance by 0.88 (in) or 1.12 (out); from 1.6 one step in
        /// gives 1.408.
        /// </summary>
        [SerializeField] private float zoomStep = 0.12f;
        [SerializeField] private float moveSpeed = 1.5f;

        [Tooltip("Walk mode: meters per second (Shift walks twice as fast).")]
        [SerializeField] private float walkSpeed = 1.4f;

        /// <summary>
        /// Snapshot taken in Awake; F restores all four values, and ExitWalkMode reuses startYaw.
        /// </summary>
        private Vector3 startPivot;
        private float startYaw;
        private float startPitch;
        private float startDistance;

        private bool walking;
        /// <summary>
        /// Walk-mode F key returns to this eye position and yaw.
        /// </summary>
        private Vector3 walkStart;
        private float walkStartYaw;
        /// <summary>
        /// Kept apart from pitch so the orbit pitch survives a walk; it ranges over -80 to 80, so
        /// the walker can also look up.
        /// </summary>
        private float walkPitch;

        /// <summary>True while first-person walk mode drives the camera.</summary>
        public bool IsWalking => walking;

        /// <summary>Switches to first-person walk mode at a standing eye position.</summary>
        public void EnterWalkMode(Vector3 eyePosition, float yawDegrees)
        {
            walking = true;
            walkStart = eyePosition;
            walkStartYaw = yawDegrees;
            yaw = yawDegrees;
            walkPitch = 0f;
            // Starts level (pitch 0); orbit pitch is left untouched for the return.
            transform.SetPositionAndRotation(eyePosition, Quaternion.Euler(0f, yawDegrees, 0f));
        }

        /// <summary>Returns to orbit mode with the starting yaw of the orbit view.</summary>
        public void ExitWalkMode()
        {
            // Without this guard, a call while already orbiting would discard the current yaw.
            if (!walking)
            {
                return;
            }

            walking = false;
            // Pivot, pitch and distance still hold their pre-walk values, so only the yaw carried
            // over from walking needs resetting.
            yaw = startYaw;
            ApplyTransform();
        }

        private void Awake()
        {
            // The serialized values at load become the reset view.
            startPivot = pivot;
            startYaw = yaw;
            startPitch = pitch;
            startDistance = distance;
            // Places the camera on its orbit before the first rendered frame.
            ApplyTransform();
        }

        private void LateUpdate()
        {
            // Either device may be null; its handler is then skipped, but ApplyTransform still
            // runs.
            Mouse mouse = Mouse.current;
            Keyboard keyboard = Keyboard.current;

            if (walking)
            {
                Walk(mouse, keyboard);
                // Returning skips ApplyTransform, which would otherwise pull the walking camera
                // back onto the orbit.
                return;
            }

            if (mouse != null)
            {
                HandleMouse(mouse, keyboard);
            }

            if (keyboard != null)
            {
                HandleKeyboard(keyboard);
            }

            ApplyTransform();
        }

        private void HandleMouse(Mouse mouse, Keyboard keyboard)
        {
            Vector2 delta = mouse.delta.ReadValue();

            if (mouse.rightButton.isPressed)
            {
                yaw += delta.x * orbitDegreesPerPixel;
                // Subtracting makes an upward drag lower the pitch: pitch 32 with delta.y 20
                // becomes 32 - 5 = 27, then clamped.
                pitch = Mathf.Clamp(pitch - delta.y * orbitDegreesPerPixel, pitchLimits.x, pitchLimits.y);
            }

            if (mouse.middleButton.isPressed)
            {
                // Pan resolution depends on the distance, so zooming in does not fling the view away.
                float pan = panMetersPerPixel * distance;
                // FlatForward keeps a vertical drag moving the pivot across the ground instead of
                // up, and subtracting makes the scene follow the cursor.
                pivot -= (transform.right * delta.x + FlatForward() * delta.y) * pan;
            }

            // Shift+wheel is left to the UI: the camera keeps its distance instead.
            bool shiftHeld = keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
            float scroll = mouse.scroll.ReadValue().y;
            bool overUI = UIPointerGuard.IsOverUI(mouse.position.ReadValue());

            // A wheel over the panel scrolls the panel and never drags the camera along.
            if (!shiftHeld && !overUI && Mathf.Abs(scroll) > 0.01f)
            {
                // Only the sign of the scroll is used, so each frame with scroll applies exactly
                // one step.
                float factor = scroll > 0f ? 1f - zoomStep : 1f + zoomStep;
                distance = Mathf.Clamp(distance * factor, distanceLimits.x, distanceLimits.y);
            }
        }

        private void HandleKeyboard(Keyboard keyboard)
        {
            // F restores all four start values, and the return skips WASD for that frame.
            if (keyboard.fKey.wasPressedThisFrame)
            {
                pivot = startPivot;
                yaw = startYaw;
                pitch = startPitch;
                distance = startDistance;
                return;
            }

            // Each component is -1, 0 or 1; opposite keys held together cancel out.
            Vector2 axis = new Vector2(
                (keyboard.dKey.isPressed ? 1f : 0f) - (keyboard.aKey.isPressed ? 1f : 0f),
                (keyboard.wKey.isPressed ? 1f : 0f) - (keyboard.sKey.isPressed ? 1f : 0f));

            if (axis.sqrMagnitude > 0f)
            {
                Vector3 planar = transform.right * axis.x + FlatForward() * axis.y;
                planar.y = 0f;
                // Normalizing keeps diagonals at the same speed: 1.5 m/s at 60 fps moves the pivot
                // about 0.025 m per frame.
                pivot += planar.normalized * (moveSpeed * Time.deltaTime);
            }
        }

        /// <summary>First-person walking: look with the right mouse button, WASD walks, F returns to the start.</summary>
        private void Walk(Mouse mouse, Keyboard keyboard)
        {
            if (mouse != null && mouse.rightButton.isPressed)
            {
                Vector2 delta = mouse.delta.ReadValue();
                yaw += delta.x * orbitDegreesPerPixel;
                // Same pixel scale as orbiting; the fixed ±80 keeps the look short of straight up
                // or down.
                walkPitch = Mathf.Clamp(walkPitch - delta.y * orbitDegreesPerPixel, -80f, 80f);
            }

            Vector3 position = transform.position;

            if (keyboard != null)
            {
                // The reset runs before movement, so keys held in the same frame move from the
                // start point.
                if (keyboard.fKey.wasPressedThisFrame)
                {
                    position = walkStart;
                    yaw = walkStartYaw;
                    walkPitch = 0f;
                }

                Vector2 axis = new Vector2(
                    (keyboard.dKey.isPressed ? 1f : 0f) - (keyboard.aKey.isPressed ? 1f : 0f),
                    (keyboard.wKey.isPressed ? 1f : 0f) - (keyboard.sKey.isPressed ? 1f : 0f));

                if (axis.sqrMagnitude > 0f)
                {
                    // Only yaw rotates the input, so looking up or down never makes the walker
                    // climb or sink.
                    Vector3 planar = Quaternion.Euler(0f, yaw, 0f) * new Vector3(axis.x, 0f, axis.y);
                    bool fast = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
                    // Shift doubles the speed, e.g. 1.4 to 2.8 m/s.
                    position += planar.normalized * (walkSpeed * (fast ? 2f : 1f) * Time.deltaTime);
                }
            }

            transform.SetPositionAndRotation(position, Quaternion.Euler(walkPitch, yaw, 0f));
        }

        /// <summary>
        /// Looking almost straight down leaves a near-zero horizontal forward, so world forward
        /// stands in to avoid normalizing a tiny vector.
        /// </summary>
        private Vector3 FlatForward()
        {
            Vector3 forward = transform.forward;
            forward.y = 0f;
            return forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        }

        private void ApplyTransform()
        {
            // Position and rotation use the same Euler angles, so the camera faces the pivot from
            // distance away.
            transform.position = OrbitMath.ComputePosition(pivot, yaw, pitch, distance);
            transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
        }
    }
}
