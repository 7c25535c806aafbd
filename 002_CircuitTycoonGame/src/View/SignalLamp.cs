using System.Collections.Generic;
using UnityEngine;

namespace CircuitTycoon.Game.View
{
    /// <summary>
    /// A machine model's signal stack — three lamps on its roof, of which at
    /// most one is lit. The lamps are found by their material names and driven
    /// through property blocks, so no material is swapped.
    /// </summary>
    public sealed class SignalLamp
    {
        /// <summary>
        /// Indices into Names and Lit. Show(-1) matches none of them and leaves every lamp dark.
        /// </summary>
        public const int Red = 0, Amber = 1, Green = 2;

        // Emission strength of a lit lamp.
        private const float Glow = 3.2f;

        private static readonly string[] Names = { "M_stack_red", "M_stack_amber", "M_stack_green" };
        private static readonly Color[] Lit = { new(1f, 0.16f, 0.12f), new(1f, 0.62f, 0.08f), new(0.20f, 1f, 0.30f) };

        // Dark lamps keep their material's colour, dimmed.
        private const float Dim = 0.28f;
        private readonly List<(Renderer rend, int slot, int colour, Color tint)> _parts = new();
        private readonly MaterialPropertyBlock _block = new();
        /// <summary>
        /// -2 is never passed by MachineView, which uses -1 to 2, so the first Show always writes
        /// the blocks.
        /// </summary>
        private int _shown = -2;

        /// Collects the lamps under a model. Null when the model has no stack
        /// at all — the caller then lights a spare lamp.
        public static SignalLamp Find(GameObject model)
        {
            if (model == null) return null;
            var lamp = new SignalLamp();
            foreach (var rend in model.GetComponentsInChildren<Renderer>(true))
            {
                var mats = rend.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Strips the instance suffix so renderers holding instanced copies still match
                    // the shared names.
                    int c = System.Array.IndexOf(Names, mats[i].name.Replace(" (Instance)", ""));
                    if (c < 0) continue;
                    // Set on the material itself, because a property block cannot switch keywords.
                    // Every renderer sharing this material is affected.
                    mats[i].EnableKeyword("_EMISSION");   // before any instance exists
                    var tint = mats[i].HasProperty("_BaseColor")
                        ? mats[i].GetColor("_BaseColor") : Color.white;
                    lamp._parts.Add((rend, i, c, tint));
                }
            }
            // A model with no matching material gives null rather than an empty stack.
            return lamp._parts.Count > 0 ? lamp : null;
        }

        public void Show(int colour)
        {
            if (colour == _shown) return;
            _shown = colour;
            foreach (var (rend, slot, colour2, tint) in _parts)
            {
                if (rend == null) continue;
                // Reading the slot's existing block first keeps any other properties already set
                // on it.
                rend.GetPropertyBlock(_block, slot);
                bool lit = colour2 == colour;

                _block.SetColor("_BaseColor", lit ? Lit[colour2] : tint * Dim);
                _block.SetColor("_EmissionColor", lit ? Lit[colour2] * Glow : Color.black);

                rend.SetPropertyBlock(_block, slot);
            }
        }
    }
}
