using UnityEngine;

namespace CircuitTycoon.Game.View
{
    /// <summary>
    /// A placed machine. A machine with a model of its own loads it; the rest
    /// get a simple stand-in block. The model's signal lamps follow the state:
    /// red without a recipe, amber while waiting, green while crafting and a
    /// blinking amber while paused.
    /// </summary>
    public sealed class MachineView : EntityView
    {
        private Renderer _light;
        private SignalLamp _lamp;
        private MachineMotion _motion;
        private float _top = 1f;
        private int _state = -1;

        public override bool Animates => true;

        protected override void Build()
        {
            var ext = LocalSize;
            var def = Entity.Def;

            var model = TryModel(def.Id);
            _motion = MachineMotion.Find(model);

            if (model != null)
            {
                // The spare lamp, if one is built, sits on this height, 0.05 above the model's
                // top.
                _top = ModelLibrary.TopOf(model) + 0.05f;
            }
            else
            {
                Palette.Box("Base", Body, new Vector3(0f, 0.08f, 0f),
                    new Vector3(ext.x * 0.96f, 0.16f, ext.z * 0.96f), 0x37474fU);
                Palette.Box("Housing", Body, new Vector3(0f, 0.55f, 0f),
                    new Vector3(ext.x * 0.86f, 0.8f, ext.z * 0.86f), def.Color);
                Palette.Box("Window", Body, new Vector3(0f, 0.6f, ext.z * 0.43f + 0.005f),
                    new Vector3(ext.x * 0.5f, 0.3f, 0.02f), 0x90caf9U);
                _top = 1f;
            }

            // A model with its own stack carries it on its roof. Anything else
            // gets a spare lamp on the housing's shoulder.
            _lamp = SignalLamp.Find(model);
            if (_lamp == null)
            {
                _light = Palette.Box("Light", Body,
                    new Vector3(ext.x * 0.33f, _top + 0.06f, ext.z * 0.30f),
                    new Vector3(0.18f, 0.12f, 0.18f), 0xffffffU).GetComponent<Renderer>();
            }

            // -1 matches no state, so the Animate call below always sets the spare lamp's material
            // once.
            _state = -1;   // force the lamp
            Animate();
        }

        public override void Animate()
        {
            var m = (Sim.Machines.Machine)Entity;
            // State codes: 3 paused (wins over everything), 0 no recipe, 2 crafting, 1 waiting.
            // The same codes pick the spare lamp's colour below and the stack lamp in the next
            // block.
            int state = Entity.Paused ? 3 : m.Recipe == null ? 0 : m.Crafting ? 2 : 1;
            {
                if (state != _state)
                {
                    _state = state;
                    uint lit = state switch
                    {
                        3 => 0x1e88e5U,   // paused    — blue
                        1 => 0xffb300U,   // waiting   — amber
                        0 => 0xe53935U,   // no recipe — red
                        _ => 0x76ff03U    // crafting  — green
                    };
                    if (_light != null) _light.sharedMaterial = Palette.Solid(lit);
                }

                if (_lamp != null)
                {
                    // Half a second on and half a second off, on unscaled time, so the blink keeps
                    // going when game speed is zero.
                    bool blinkOn = Mathf.Repeat(Time.unscaledTime, 1f) < 0.5f;
                    // Paused (3) alternates between amber and dark (-1). Show ignores repeated
                    // values, so the property blocks are only rewritten when the blink flips.
                    _lamp.Show(state == 2 ? SignalLamp.Green
                        : state == 0 ? SignalLamp.Red
                        : state == 1 || blinkOn ? SignalLamp.Amber
                        : -1);
                }
            }

            // The machine's own motion — spin while crafting, settle otherwise.
            // Time scale keeps pace with the game.
            int scale = GameRoot.Instance != null ? GameRoot.Instance.Speed : 1;
            // Speed 0 both stops the spin and passes a zero step. At speed 3, a 0.02 s frame
            // advances the motion by 0.06 s.
            _motion?.Tick(state == 2 && scale > 0, Time.deltaTime * scale);
        }
    }
}
