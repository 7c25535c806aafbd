// Stand-in for the Unity engine's input system: a keyboard and a mouse whose controls the headless
// player presses and moves between frames; the edge flags last for one frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl<TValue>
    {
        public abstract TValue ReadValue();
    }

    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        /// <summary>
        /// Unity's ButtonControl has no Press or Release, since device events set its state; here
        /// the player calls them, and the frame flags stay set until EndFrame, so it must be called
        /// once per frame.
        /// </summary>
        public void Press()
        {
            if (isPressed) return;
            isPressed = true;
            wasPressedThisFrame = true;
        }

        public void Release()
        {
            if (!isPressed) return;
            isPressed = false;
            wasReleasedThisFrame = true;
        }

        internal void EndFrame() => wasPressedThisFrame = wasReleasedThisFrame = false;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        protected Vector2 Value;

        public override Vector2 ReadValue() => Value;
        public void Set(Vector2 v) => Value = v;
    }

    /// A per-frame amount (mouse motion, scroll): added to during the frame, zero again after it.
    public class DeltaControl : Vector2Control
    {
        public void Add(Vector2 v) => Value += v;
        internal void EndFrame() => Value = Vector2.zero;
    }

    public class Keyboard
    {
        /// <summary>
        /// Only these keys exist in this stub, unlike Unity's keyboard, which has a control for
        /// every key, so Key gives null for any other name.
        /// </summary>
        private static readonly string[] Names =
        {
            "a", "d", "f", "h", "i", "j", "k", "m", "o", "p", "r", "s", "t", "v", "w", "x",
            "digit1", "digit2", "digit3", "digit4", "digit5", "digit6", "digit7", "digit8", "digit9",
            "f1", "f5", "f8", "f9", "f10", "space", "tab", "escape", "backquote", "equals", "minus",
            "numpadMinus", "numpadPlus", "leftShift", "rightShift", "leftAlt", "rightAlt",
            "upArrow", "downArrow", "leftArrow", "rightArrow", "delete",
        };

        private readonly Dictionary<string, KeyControl> _keys = new Dictionary<string, KeyControl>(StringComparer.OrdinalIgnoreCase);

        public Keyboard()
        {
            foreach (var n in Names) _keys[n] = new KeyControl();
        }

        public static Keyboard current { get; set; } = new Keyboard();

        /// The key named like its property without "Key" ("f5", "space", "digit1", "leftShift"), or null.
        public KeyControl Key(string name) => _keys.TryGetValue(name, out var k) ? k : null;

        public void EndFrame()
        {
            foreach (var k in _keys.Values) k.EndFrame();
        }

        public KeyControl aKey => _keys["a"];
        public KeyControl dKey => _keys["d"];
        public KeyControl fKey => _keys["f"];
        public KeyControl hKey => _keys["h"];
        public KeyControl iKey => _keys["i"];
        public KeyControl jKey => _keys["j"];
        public KeyControl kKey => _keys["k"];
        public KeyControl mKey => _keys["m"];
        public KeyControl oKey => _keys["o"];
        public KeyControl pKey => _keys["p"];
        public KeyControl rKey => _keys["r"];
        public KeyControl sKey => _keys["s"];
        public KeyControl tKey => _keys["t"];
        public KeyControl vKey => _keys["v"];
        public KeyControl wKey => _keys["w"];
        public KeyControl xKey => _keys["x"];
        public KeyControl digit1Key => _keys["digit1"];
        public KeyControl digit2Key => _keys["digit2"];
        public KeyControl digit3Key => _keys["digit3"];
        public KeyControl digit4Key => _keys["digit4"];
        public KeyControl digit5Key => _keys["digit5"];
        public KeyControl digit6Key => _keys["digit6"];
        public KeyControl digit7Key => _keys["digit7"];
        public KeyControl digit8Key => _keys["digit8"];
        public KeyControl digit9Key => _keys["digit9"];
        public KeyControl f1Key => _keys["f1"];
        public KeyControl f5Key => _keys["f5"];
        public KeyControl f8Key => _keys["f8"];
        public KeyControl f9Key => _keys["f9"];
        public KeyControl f10Key => _keys["f10"];
        public KeyControl spaceKey => _keys["space"];
        public KeyControl tabKey => _keys["tab"];
        public KeyControl escapeKey => _keys["escape"];
        public KeyControl backquoteKey => _keys["backquote"];
        public KeyControl equalsKey => _keys["equals"];
        public KeyControl minusKey => _keys["minus"];
        public KeyControl numpadMinusKey => _keys["numpadMinus"];
        public KeyControl numpadPlusKey => _keys["numpadPlus"];
        public KeyControl leftShiftKey => _keys["leftShift"];
        public KeyControl rightShiftKey => _keys["rightShift"];
        public KeyControl leftAltKey => _keys["leftAlt"];
        public KeyControl rightAltKey => _keys["rightAlt"];
        public KeyControl upArrowKey => _keys["upArrow"];
        public KeyControl downArrowKey => _keys["downArrow"];
        public KeyControl leftArrowKey => _keys["leftArrow"];
        public KeyControl rightArrowKey => _keys["rightArrow"];
        public KeyControl deleteKey => _keys["delete"];
    }

    public class Pointer
    {
        public Vector2Control position { get; } = new Vector2Control();
        public DeltaControl delta { get; } = new DeltaControl();
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; set; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public DeltaControl scroll { get; } = new DeltaControl();

        /// Moves the pointer to a screen position (origin bottom-left), adding the motion to delta.
        public void MoveTo(Vector2 p)
        {
            delta.Add(p - position.ReadValue());
            position.Set(p);
        }

        public void EndFrame()
        {
            leftButton.EndFrame();
            rightButton.EndFrame();
            middleButton.EndFrame();
            delta.EndFrame();
            scroll.EndFrame();
        }
    }
}
