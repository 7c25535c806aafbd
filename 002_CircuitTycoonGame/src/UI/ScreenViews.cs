using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Game.View;
using CircuitTycoon.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI
{
    /// <summary>The start menu — a full-bleed build showcase with the logo and menu
    /// over it. Falls back to a plain menu when the field has no showcase.</summary>
    internal sealed class StartScreen
    {
        public readonly VisualElement Root;
        /// <summary>
        /// Shared across all start screens so the fade texture is built once.
        /// </summary>
        private static Texture2D _sideFade;

        // The full horizontal logo: white, wide and short, reading along the fading
        // edge. Width in reference pixels; the height follows the real aspect ratio.
        private const float LogoWidth = 540f;

        public StartScreen(UIRoot ui)
        {
            // The early return leaves Root set to the plain menu and skips all showcase wiring.
            if (ui.GameRoot.Showcase == null)
            {
                // No showcase in the field (the test scene): the plain menu.
                Root = Ui.El("screen");
                var card = Ui.El("panel", "screen-card");
                card.Add(Ui.Text("ELECTRONICS EMPIRE", "logo"));
                card.Add(Ui.Text("Start in a small building hand-building circuit boards. Grow into an automated electronics empire.", "muted"));
                AddMenu(ui, card, cinematic: false);
                Root.Add(card);
                return;
            }

            // Full bleed over the running showcase, so transparent panel areas show it.
            Root = Ui.El("screen", "showcase-screen");

            // Dim, darker toward the left, so the logo and menu stay readable
            // while the showcase stays visible to the right.
            var side = Ui.El("showcase-side");
            side.style.backgroundImage = new StyleBackground(SideFade());

            // Logo: the full horizontal white logo reading along the fading edge.
            var title = Ui.El("showcase-title");
            var logo = Resources.Load<Texture2D>("UI/logo_horizontal");
            if (logo != null)
            {
                var logoEl = Ui.El("showcase-logo-image");
                logoEl.style.backgroundImage = new StyleBackground(logo);
                logoEl.style.width = LogoWidth;
                // Height keeps the texture's aspect ratio, e.g. a 2000x400 logo shows at 540x108.
                logoEl.style.height = LogoWidth * logo.height / logo.width;
                title.Add(logoEl);
            }
            else
            {
                // Text stands in for the logo when the texture is not found, so the title never
                // ends up empty.
                title.Add(Ui.Text("ELECTRONICS", "showcase-logo-top"));
                title.Add(Ui.Text("EMPIRE", "showcase-logo"));
            }
            side.Add(title);
            side.Add(Ui.Text("From one workbench to an electronics empire.", "showcase-tagline"));

            var badges = Ui.Row("showcase-badges");
            badges.Add(Ui.Text("DEMO", "showcase-badge"));
            side.Add(badges);

            var menu = Ui.El("showcase-menu");
            AddMenu(ui, menu, cinematic: true);
            side.Add(menu);
            Root.Add(side);

            var corner = Ui.El("showcase-corner");
            corner.Add(Ui.Text("Enjoying the demo?", "showcase-corner-text"));
            corner.Add(Ui.Btn("Wishlist on Steam", () =>
                Application.OpenURL("https://store.steampowered.com/app/0000000/Electronics_Empire/"),
                "showcase-wishlist"));
            Root.Add(corner);

            // Cinematic intro: the title comes in first, then the tagline, the
            // badges and the menu in turn, and the wishlist corner last.
            foreach (var (el, delayMs) in new[] {
                (title, 1500L),
                (side[1], 2100L),
                (badges, 2400L),
                (menu, 2800L),
                (corner, 3600L) })
            {
                el.AddToClassList("showcase-intro");
                // Each element starts with the intro class and drops it after its delay, so the
                // stylesheet's transition plays in the listed order.
                el.schedule.Execute(() => el.RemoveFromClassList("showcase-intro"))
                    .StartingIn(delayMs);
            }

            // The start fade: a black cover over the screen that follows the
            // showcase's fade. Added last, so it goes on top.
            var black = Ui.Ignore(Ui.El("showcase-black"));
            Root.Add(black);
            // Cover immediately, so the first frame is black even before the
            // fade-starting event has run.
            black.style.opacity = MenuShowcase.Black;
            // Repeating every 16 ms keeps the cover in step with MenuShowcase.Black as the
            // showcase fade runs; the repeat is never stopped here.
            black.schedule.Execute(() =>
            {
                black.style.opacity = MenuShowcase.Black;
            }).Every(16);
        }

        /// <summary>Just the fade cover — for the in-play pause overlay, which keeps
        /// the game running behind it but wants the same cinematic dark.</summary>
        public static VisualElement FadeOnly()
        {
            // Both elements are passed to Ui.Ignore, so the overlay can sit over running play
            // without taking input meant for the game behind it.
            var root = Ui.Ignore(Ui.El("screen", "showcase-screen"));
            var black = Ui.Ignore(Ui.El("showcase-black"));
            root.Add(black);
            black.style.opacity = MenuShowcase.Black;
            black.schedule.Execute(() => { black.style.opacity = MenuShowcase.Black; }).Every(16);
            return root;
        }

        private static void AddMenu(UIRoot ui, VisualElement into, bool cinematic)
        {
            string itemClass = cinematic ? "showcase-item" : "big-btn";

            // The class order differs between modes: cinematic puts the item class first, plain
            // puts btn-primary first.
            into.Add(Ui.Btn("New Game", ui.GameRoot.StartNewGame, cinematic
                ? new[] { itemClass, "showcase-item-primary" }
                : new[] { "btn-primary", itemClass }));

            var toggle = new Toggle("Show the tutorial (step by step, for new players)")
            {
                value = ui.GameRoot.TutorialOnNewGame,
            };
            if (cinematic) toggle.AddToClassList("showcase-toggle");
            toggle.RegisterValueChangedCallback(evt => ui.GameRoot.TutorialOnNewGame = evt.newValue);
            into.Add(toggle);

            foreach (string slot in SaveSlots.All)
            {
                // A per-iteration copy, so each Continue closure loads its own slot.
                string save = slot;
                var load = SaveSlots.Describe(save);
                // A slot with no description gets no button, which hides empty slots.
                if (load == null)
                    continue;
                into.Add(Ui.Btn(
                    cinematic ? $"Continue  ·  {SaveSlots.Label(save)}" : $"Continue  ·  {SaveSlots.Label(save)}, {load}",
                    () => ui.GameRoot.LoadGame(save), itemClass));

                // The progress line gets its own smaller line under the button
                // in the showcase, where there is room to breathe.
                if (cinematic)
                    into.Add(Ui.Text(load, "showcase-item-sub"));
            }

            into.Add(Ui.Btn("Setup", ui.OpenSetupFromStartScreen, itemClass));
            into.Add(Ui.Btn("Quit", ui.GameRoot.QuitGame, itemClass));
        }

        /// <summary>A horizontal black fade — solid on the left, gone at the right edge —
        /// so the logo and menu side read while the showcase stays visible to the
        /// right.</summary>
        private static Texture2D SideFade()
        {
            // Later calls return the cached texture without rebuilding it.
            if (_sideFade != null) return _sideFade;

            var tex = new Texture2D(256, 1, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            // The field is set before the pixels are filled and uploaded by Apply at the end.
            _sideFade = tex;
            for (int x = 0; x < 256; x++)
            {
                float u = x / 255f;
                // Dark and flat across the panel's left 35 %, then fall away toward
                // the showcase.
                float alpha = 0.86f * Mathf.Pow(1f - Mathf.Clamp01((u - 0.35f) / 0.65f), 1.6f);
                _sideFade.SetPixel(x, 0, new Color(0.02f, 0.03f, 0.04f, alpha));
            }
            _sideFade.Apply();
            return _sideFade;
        }
    }

    internal sealed class GameOverScreen
    {
        public readonly VisualElement Root;

        public GameOverScreen(UIRoot ui)
        {
            GameState game = ui.Game;
            Root = Ui.El("screen");
            var card = Ui.El("panel", "screen-card");
            card.Add(Ui.Text("BANKRUPT", "logo", "bad"));
            card.Add(Ui.Text($"The company lasted {game.Day} days. You hand-built {game.HandCraftedCount} board(s) and finished {game.Research.Completed.Count} research project(s).", "muted"));
            card.Add(Ui.Btn("New Game", ui.GameRoot.StartNewGame, "btn-primary", "big-btn"));
            foreach (string slot in SaveSlots.All)
            {
                // The autosave slot is never offered here, and slots that do not exist are
                // skipped.
                if (slot == "autosave" || !SaveSlots.Exists(slot))
                    continue;
                string save = slot;
                card.Add(Ui.Btn($"Load {SaveSlots.Label(save)}  ({SaveSlots.Describe(save)})",
                    () => ui.GameRoot.LoadGame(save), "big-btn"));
            }
            Root.Add(card);
        }
    }

    /// <summary>
    /// The drag-and-drop board artwork: a layout of component slots to fill for a
    /// hand-build recipe. Positions are fractions of the board so they survive any
    /// resolution. Recipes without a layout get a generated one.
    /// </summary>
    public sealed class BoardSlot
    {
        /// <summary>
        /// For a hand-made layout, slots that are entered once per unit repeat the item, as R1 and
        /// R2 do.
        /// </summary>
        public string Item;   // the item that goes here
        public string Label;  // short caption under the outline
        public float X;       // centre, as fractions of the board
        public float Y;
        public float Width;   // outline size, in board-image pixels
        public float Height;
        /// <summary>
        /// Default joint count; slots with more or no solder points set their own value.
        /// </summary>
        public int Joints = 2;
    }

    public static class BoardLayouts
    {
        /// <summary>The board image's own size — the layouts' pixel coordinates are in it.</summary>
        public const float BoardWidth = 620f;
        public const float BoardHeight = 360f;

        /// <summary>Consumables that never get a slot of their own (the soldering activity
        /// supplies the solder; the blank is the board itself).</summary>
        public static bool IsConsumable(string item) => item == "solder" || item == "pcb_blank";

        /// <summary>
        /// A recipe counts as a board when any of its inputs is the pcb_blank.
        /// </summary>
        public static bool IsBoard(RecipeDef recipe)
            => recipe.Inputs.Any(i => i.Item == "pcb_blank");

        public static List<BoardSlot> For(RecipeDef recipe)
        {
            if (Layouts.TryGetValue(recipe.Id, out var layout))
                return layout.Where(s => !IsConsumable(s.Item)).ToList();
            return Generated(recipe);
        }

        private static readonly Dictionary<string, List<BoardSlot>> Layouts =
            new Dictionary<string, List<BoardSlot>>
            {
                // The 555 timer at the heart, resistors to the left, diodes to the
                // right, caps down front, the blank last.
                ["hand_simple_board"] = new List<BoardSlot>
                {
                    new BoardSlot { Item = "timer_ic", Label = "U1 555", X = 0.47f, Y = 0.40f, Width = 100, Height = 60, Joints = 8 },
                    new BoardSlot { Item = "resistor", Label = "R1", X = 0.17f, Y = 0.25f, Width = 86, Height = 24 },
                    new BoardSlot { Item = "resistor", Label = "R2", X = 0.17f, Y = 0.55f, Width = 86, Height = 24 },
                    new BoardSlot { Item = "diode", Label = "D1", X = 0.78f, Y = 0.25f, Width = 70, Height = 22 },
                    new BoardSlot { Item = "diode", Label = "D2", X = 0.78f, Y = 0.55f, Width = 70, Height = 22 },
                    new BoardSlot { Item = "capacitor", Label = "C1", X = 0.33f, Y = 0.82f, Width = 40, Height = 40 },
                    new BoardSlot { Item = "capacitor", Label = "C2", X = 0.63f, Y = 0.82f, Width = 34, Height = 34 },
                    new BoardSlot { Item = "pcb_blank", Label = "", X = -1, Y = -1, Width = 0, Height = 0, Joints = 0 },
                },
                // A hand speaker: magnet at the centre, coil wires either side of it.
                ["hand_speaker"] = new List<BoardSlot>
                {
                    new BoardSlot { Item = "magnet", Label = "Magnet", X = 0.50f, Y = 0.45f, Width = 120, Height = 120, Joints = 0 },
                    new BoardSlot { Item = "copper_wire", Label = "Coil +", X = 0.20f, Y = 0.45f, Width = 70, Height = 70 },
                    new BoardSlot { Item = "copper_wire", Label = "Coil -", X = 0.80f, Y = 0.45f, Width = 70, Height = 70 },
                },
            };

        private static List<BoardSlot> Generated(RecipeDef recipe)
        {
            var slots = new List<BoardSlot>();
            var counts = new List<string>();
            foreach (var i in recipe.Inputs.Where(x => !IsConsumable(x.Item)))
                counts.AddRange(Enumerable.Repeat(i.Item, i.Count));
            // Columns are sized to make a grid wider than tall; e.g. 7 parts give ceil(sqrt(11.9))
            // = 4 columns and 2 rows.
            int cols = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(counts.Count * 1.7f)));
            // An empty recipe still gives 1 column and 1 row, so the divisions below never divide
            // by zero and no slots are made.
            int rows = Mathf.Max(1, Mathf.CeilToInt(counts.Count / (float)cols));
            for (int n = 0; n < counts.Count; n++)
                slots.Add(new BoardSlot
                {
                    Item = counts[n], Label = $"P{n + 1}",
                    X = (n % cols + 0.5f) / cols, Y = (n / cols + 0.5f) / rows,
                    Width = 60, Height = 34
                });
            return slots;
        }
    }
}
