// Stand-in for Unity's Input System: keyboard and mouse state set by the player, latched by Engine.Frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool down, pressed;
        internal ButtonControl() { }
        public bool isPressed { get; private set; }
        /// <summary>
        /// Unity's ButtonControl also has wasReleasedThisFrame, which this stub lacks.
        /// </summary>
        public bool wasPressedThisFrame { get; private set; }

        /// A press and a release between two frames both show in the next frame.
        internal void Set(bool value)
        {
            if (value == down) return;
            down = value;
            if (value) pressed = true;
        }

        internal void Latch()
        {
            isPressed = down;
            wasPressedThisFrame = pressed;
            pressed = false;
        }

        internal void Clear() { down = pressed = false; Latch(); }
    }

    public sealed class KeyControl : ButtonControl { internal KeyControl() { } }

    public sealed class Vector2Control
    {
        internal Vector2 value;
        internal Vector2Control() { }
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class Keyboard
    {
        readonly Dictionary<string, KeyControl> keys = typeof(Keyboard).GetProperties()
            .Where(p => p.PropertyType == typeof(KeyControl)).ToDictionary(p => p.Name, p => new KeyControl());
        Keyboard() { }
        /// <summary>
        /// In this stub a keyboard is always present; Unity's Keyboard.current is null when no
        /// keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public IReadOnlyList<KeyControl> allKeys => keys.Values.ToArray();

        /// keyName is the property name without "Key": e, q, space, escape, leftShift, digit1, upArrow …
        public void Set(string keyName, bool down) =>
            (keys.TryGetValue(keyName + "Key", out var key) ? key : throw new ArgumentException("No key " + keyName)).Set(down);

        internal void Latch() { foreach (var key in keys.Values) key.Latch(); }
        internal void Clear() { foreach (var key in keys.Values) key.Clear(); }
        KeyControl Key([CallerMemberName] string property = null) => keys[property];

        /// <summary>
        /// Only the keys listed here exist in this stub; Unity's Keyboard has a property for every
        /// key, such as cKey or f1Key.
        /// </summary>
        public KeyControl aKey => Key();
        public KeyControl bKey => Key();
        public KeyControl dKey => Key();
        public KeyControl eKey => Key();
        public KeyControl hKey => Key();
        public KeyControl iKey => Key();
        public KeyControl pKey => Key();
        public KeyControl qKey => Key();
        public KeyControl rKey => Key();
        public KeyControl sKey => Key();
        public KeyControl wKey => Key();
        public KeyControl xKey => Key();
        public KeyControl digit1Key => Key();
        public KeyControl digit2Key => Key();
        public KeyControl digit3Key => Key();
        public KeyControl digit4Key => Key();
        public KeyControl digit5Key => Key();
        public KeyControl digit6Key => Key();
        public KeyControl digit7Key => Key();
        public KeyControl digit8Key => Key();
        public KeyControl spaceKey => Key();
        public KeyControl enterKey => Key();
        public KeyControl escapeKey => Key();
        public KeyControl tabKey => Key();
        public KeyControl deleteKey => Key();
        public KeyControl homeKey => Key();
        public KeyControl pauseKey => Key();
        public KeyControl leftArrowKey => Key();
        public KeyControl rightArrowKey => Key();
        public KeyControl upArrowKey => Key();
        public KeyControl downArrowKey => Key();
        public KeyControl leftShiftKey => Key();
        public KeyControl rightShiftKey => Key();
        public KeyControl leftCtrlKey => Key();
        public KeyControl rightCtrlKey => Key();
        public KeyControl leftAltKey => Key();
        public KeyControl rightAltKey => Key();
    }

    public sealed class Mouse
    {
        Vector2 pointer;
        float scrolled;
        Mouse() { }
        /// <summary>
        /// In this stub a mouse is always present; Unity's Mouse.current is null when no mouse is
        /// connected.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control();
        /// Scroll since the last frame, for one frame.
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();

        /// Screen pixels, origin bottom-left.
        public void SetPosition(Vector2 screen) => pointer = screen;
        public void SetButton(string button, bool down) =>
            (button == "left" ? leftButton : button == "right" ? rightButton : button == "middle" ? middleButton
                : throw new ArgumentException("No mouse button " + button)).Set(down);
        public void SetScroll(float y) => scrolled += y;

        internal void Latch()
        {
            position.value = pointer;
            // SetScroll takes only a vertical amount, so x is always zero here; Unity's scroll
            // also reports horizontal movement.
            scroll.value = new Vector2(0, scrolled);
            scrolled = 0;
            leftButton.Latch(); rightButton.Latch(); middleButton.Latch();
        }

        internal void Clear()
        {
            pointer = Vector2.zero;
            scrolled = 0;
            Latch();
            leftButton.Clear(); rightButton.Clear(); middleButton.Clear();
        }
    }
}
