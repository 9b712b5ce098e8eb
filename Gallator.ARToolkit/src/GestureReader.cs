/*
 * Turns the current Input System state into one immutable GestureFrame per call, so gesture code
 * sees touch and mouse in the same shape. Read gathers the keyboard parts first: Shift as the
 * modifier, Q/E as a rotate axis, and Delete or Backspace as a delete edge. It then hands them to
 * ReadTouches when enhanced touch is on and a touch is active, or to ReadMouse otherwise. Enable
 * has to be called before touches are ever read, and the enabled flag keeps Enable and Disable
 * paired.
 */
using UnityEngine;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.InputSystem;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// A single reading of the pointer and modifier inputs.
    /// </summary>
    public readonly struct GestureFrame
    {
        public GestureFrame(int pointerCount,
                            Vector2 primary,
                            Vector2 secondary,
                            bool pressedThisFrame,
                            bool releasedThisFrame,
                            float scrollSteps,
                            bool modifierHeld,
                            float rotateAxis,
                            bool deletePressed,
                            bool isTouch)
        {
            PointerCount = pointerCount;
            Primary = primary;
            Secondary = secondary;
            PressedThisFrame = pressedThisFrame;
            ReleasedThisFrame = releasedThisFrame;
            ScrollSteps = scrollSteps;
            ModifierHeld = modifierHeld;
            RotateAxis = rotateAxis;
            DeletePressed = deletePressed;
            IsTouch = isTouch;
        }

        public int PointerCount { get; }
        public Vector2 Primary { get; }
        public Vector2 Secondary { get; }
        public bool PressedThisFrame { get; }
        public bool ReleasedThisFrame { get; }
        public float ScrollSteps { get; }
        public bool ModifierHeld { get; }
        /// <summary>
        /// Q alone gives -1, E alone gives +1, and both or neither give 0.
        /// </summary>
        public float RotateAxis { get; }
        public bool DeletePressed { get; }
        public bool IsTouch { get; }
        /// <summary>
        /// This is false on the release frame even though ReadMouse still reports PointerCount 1
        /// then, so a release is never also a hold.
        /// </summary>
        public bool IsHeld => PointerCount > 0 && !ReleasedThisFrame;
    }

    /// <summary>
    /// Reads pointer and keyboard modifier inputs. Touch is read through
    /// EnhancedTouchSupport when enabled; otherwise the mouse is used.
    /// </summary>
    public sealed class GestureReader
    {
        /// <summary>
        /// Set once this reader has turned on enhanced touch, so repeated Enable or Disable calls
        /// reach EnhancedTouchSupport only once each.
        /// </summary>
        private bool enabled;

        public void Enable()
        {
            if (!enabled)
            {
                EnhancedTouchSupport.Enable();
                enabled = true;
            }
        }

        public void Disable()
        {
            if (enabled)
            {
                EnhancedTouchSupport.Disable();
                enabled = false;
            }
        }

        public GestureFrame Read()
        {
            Keyboard keyboard = Keyboard.current;
            // Either Shift key counts as the modifier; with no keyboard every key reading falls
            // back to off or 0.
            bool modifier = keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
            float rotate = keyboard == null ? 0f : Axis(keyboard.qKey.isPressed, keyboard.eKey.isPressed);
            // Edge-triggered: true only on the frame Delete or Backspace goes down, not while it
            // is held.
            bool delete = keyboard != null && (keyboard.deleteKey.wasPressedThisFrame || keyboard.backspaceKey.wasPressedThisFrame);

            // The enabled test runs first, so Touch.activeTouches is read only after enhanced
            // touch is on; with no active touch the mouse is read instead, even on a touch device.
            if (enabled && Touch.activeTouches.Count > 0)
            {
                return ReadTouches(modifier, rotate, delete);
            }

            return ReadMouse(modifier, rotate, delete);
        }

        private static GestureFrame ReadTouches(bool shift, float rotate, bool delete)
        {
            ReadOnlyArray<Touch> touches = Touch.activeTouches;
            Touch first = touches[0];
            // With a single touch, Secondary repeats the first touch's position rather than
            // staying zero.
            Vector2 secondary = touches.Count > 1 ? touches[1].screenPosition : first.screenPosition;
            // Only the first touch's phase sets the press and release edges; a second finger
            // lifting is not a release.
            bool ending = first.phase == TouchPhase.Ended || first.phase == TouchPhase.Canceled;

            return new GestureFrame(
                pointerCount: touches.Count,
                primary: first.screenPosition,
                secondary: secondary,
                pressedThisFrame: first.phase == TouchPhase.Began,
                releasedThisFrame: ending,
                scrollSteps: 0f,
                modifierHeld: shift,
                rotateAxis: rotate,
                deletePressed: delete,
                isTouch: true);
        }

        private static GestureFrame ReadMouse(bool shift, float rotate, bool delete)
        {
            Mouse mouse = Mouse.current;
            if (mouse == null)
            {
                // No mouse device: an empty pointer frame that still carries the keyboard
                // readings.
                return new GestureFrame(0, Vector2.zero, Vector2.zero, false, false, 0f, shift, rotate, delete, false);
            }

            ButtonControl button = mouse.leftButton;
            // The press and release frames also count as down, so a click that starts and ends
            // within one frame still reports one pointer.
            bool down = button.isPressed || button.wasPressedThisFrame || button.wasReleasedThisFrame;
            Vector2 position = mouse.position.ReadValue();
            float scrollY = mouse.scroll.ReadValue().y;
            // Only the scroll sign is kept: a y of 120 or 0.5 becomes 1, -3 becomes -1, and
            // anything within 0.01 of zero becomes 0.
            float steps = Mathf.Abs(scrollY) > 0.01f ? Mathf.Sign(scrollY) : 0f;

            return new GestureFrame(
                pointerCount: down ? 1 : 0,
                primary: position,
                secondary: position,
                pressedThisFrame: button.wasPressedThisFrame,
                releasedThisFrame: button.wasReleasedThisFrame,
                scrollSteps: steps,
                modifierHeld: shift,
                rotateAxis: rotate,
                deletePressed: delete,
                isTouch: false);
        }

        private static float Axis(bool negative, bool positive)
        {
            return (positive ? 1f : 0f) - (negative ? 1f : 0f);
        }
    }
}
