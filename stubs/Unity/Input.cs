// Stand-in for the Unity engine (ui): not Unity's code. Written from the toolkit's calls; Input System devices whose state the host sets.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Lacks None, the first member of the Input System's TouchPhase, so Began is 0 here rather
    /// than 1.
    /// </summary>
    public enum TouchPhase { Began, Moved, Ended, Canceled, Stationary }

    public abstract class InputControl<TValue>
    {
        internal TValue value;
        public TValue ReadValue() => value;
    }

    public class Pointer
    {
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        /// The mouse, or the primary touch once the host touches.
        public static Pointer current => UnityStandIn.Devices.pointer;
    }

    public sealed class Mouse : Pointer
    {
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public DeltaControl scroll { get; } = new DeltaControl();
        public static new Mouse current => UnityStandIn.Devices.mouse;
    }

    public sealed class Keyboard
    {
        public KeyControl aKey { get; } = new KeyControl();
        public KeyControl dKey { get; } = new KeyControl();
        public KeyControl eKey { get; } = new KeyControl();
        public KeyControl fKey { get; } = new KeyControl();
        public KeyControl qKey { get; } = new KeyControl();
        public KeyControl sKey { get; } = new KeyControl();
        public KeyControl wKey { get; } = new KeyControl();
        public KeyControl backspaceKey { get; } = new KeyControl();
        public KeyControl deleteKey { get; } = new KeyControl();
        public KeyControl leftShiftKey { get; } = new KeyControl();
        public KeyControl rightShiftKey { get; } = new KeyControl();
        public static Keyboard current => UnityStandIn.Devices.keyboard;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control : InputControl<Vector2> { }
    public class DeltaControl : Vector2Control { }

    public class ButtonControl
    {
        internal int pressFrame = -1, releaseFrame = -1;
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame => pressFrame == UnityStandIn.Devices.frame;
        public bool wasReleasedThisFrame => releaseFrame == UnityStandIn.Devices.frame;
    }

    public class KeyControl : ButtonControl { }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue>
    {
        readonly TValue[] array;
        internal ReadOnlyArray(TValue[] array) { this.array = array; }
        public int Count => array.Length;
        public TValue this[int index] => array[index];
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    /// Touches are always tracked; enabling changes nothing.
    public static class EnhancedTouchSupport
    {
        public static void Enable() { }
        public static void Disable() { }
    }

    public struct Touch
    {
        internal int id;
        public TouchPhase phase { get; internal set; }
        public Vector2 screenPosition { get; internal set; }
        /// <summary>
        /// Available without EnhancedTouchSupport.Enable here, unlike the Input System, whose
        /// activeTouches throws InvalidOperationException until enabled.
        /// </summary>
        public static ReadOnlyArray<Touch> activeTouches => new ReadOnlyArray<Touch>(UnityStandIn.Devices.touches.ToArray());
    }
}

namespace UnityStandIn
{
    /// The host's mouse, keyboard and touches. Changes made between frames show in the next frame;
    /// "this frame" flags, delta and scroll last that one frame.
    public static class Devices
    {
        internal static Mouse mouse;
        internal static Keyboard keyboard;
        internal static Pointer pointer;
        internal static int frame;
        internal static readonly List<Touch> touches = new List<Touch>();
        static Pointer touchPointer;

        static Devices()
        {
            Reset(true, true);
            Engine.Resetting += () => Reset(true, true);
            Engine.FrameEnded += EndFrame;
        }

        /// Which devices exist (a desktop has both, a phone neither); also drops touches and held buttons.
        public static void Reset(bool hasMouse, bool hasKeyboard)
        {
            mouse = hasMouse ? new Mouse() : null;
            keyboard = hasKeyboard ? new Keyboard() : null;
            pointer = mouse;
            touchPointer = new Pointer();
            touches.Clear();
        }

        public static void MoveMouse(Vector2 position) => Move(mouse, position);

        public static void Scroll(float y) => mouse.scroll.value += new Vector2(0f, y);

        /// A mouse button or key, e.g. Press(Mouse.current.leftButton) or Press(Keyboard.current.qKey).
        public static void Press(ButtonControl button)
        {
            if (button.isPressed) return;
            button.isPressed = true;
            button.pressFrame = frame;
        }

        public static void Release(ButtonControl button)
        {
            if (!button.isPressed) return;
            button.isPressed = false;
            button.releaseFrame = frame;
        }

        public static void BeginTouch(int id, Vector2 position)
        {
            if (touches.Count == 0)
            {
                touchPointer.position.value = position;
                pointer = touchPointer;
            }
            touches.Add(new Touch { id = id, phase = TouchPhase.Began, screenPosition = position });
        }

        public static void MoveTouch(int id, Vector2 position) => Set(id, TouchPhase.Moved, position);

        public static void EndTouch(int id) => Set(id, TouchPhase.Ended, touches.Find(t => t.id == id).screenPosition);

        static void Set(int id, TouchPhase phase, Vector2 position)
        {
            int i = touches.FindIndex(t => t.id == id);
            Touch touch = touches[i];
            if (touch.phase != TouchPhase.Began || phase == TouchPhase.Ended) touch.phase = phase;
            touch.screenPosition = position;
            touches[i] = touch;
            if (i == 0) Move(touchPointer, position);
        }

        static void Move(Pointer p, Vector2 position)
        {
            p.delta.value += position - p.position.value;
            p.position.value = position;
            pointer = p;
        }

        static void EndFrame()
        {
            frame++;
            if (mouse != null) mouse.delta.value = mouse.scroll.value = Vector2.zero;
            touchPointer.delta.value = Vector2.zero;
            touches.RemoveAll(t => t.phase == TouchPhase.Ended);
            for (int i = 0; i < touches.Count; i++)
            {
                Touch t = touches[i];
                t.phase = TouchPhase.Stationary;
                touches[i] = t;
            }
        }
    }
}
