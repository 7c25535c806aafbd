/*
 * Runs a hand-build minigame at the workbench in four phases: an intro screen that picks a recipe,
 * lists its parts and can order them; a placing phase where chips are dragged from a tray onto
 * slot outlines laid out from BoardLayouts; a soldering phase where clicking or sweeping the
 * pointer over pads marks joints done; and a done screen. StartBuild asks GameState to begin a
 * hand craft, soldering starts only once every slot is filled, and Finish asks the game to
 * complete the craft once every joint is soldered. The _phase field gates the pointer handlers and
 * Rebuild and Refresh, so a refresh during a build leaves the board in place. Closing the window
 * during placing or soldering cancels the craft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Game.View;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Machines;
using UnityEngine;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI
{
    /// <summary>
    /// Builds boards and products by hand at your workbench. Each recipe has a build screen you drag
    /// parts onto (drag chips from the tray onto the marked spots), then solder every joint until the
    /// board is complete. Closing the window before you finish builds nothing and returns the parts.
    /// </summary>
    internal sealed class WorkbenchWindow : Window
    {
        /// <summary>
        /// Normal flow is Intro, Placing, Soldering, Done; the developer skip can jump from Placing
        /// straight to Done, and a failed finish drops back to Intro.
        /// </summary>
        private enum Phase { Intro, Placing, Soldering, Done }
        /// <summary>
        /// Filled is set only by Fill; the whole list is rebuilt by BuildBoard for each new build.
        /// </summary>
        private sealed class SlotView { public BoardSlot Def; public VisualElement Element; public bool Filled; }

        private GameState Game => Owner.Game;
        private readonly List<SlotView> _slots = new();
        /// <summary>
        /// Counts unfilled slots per item id: BuildBoard fills it from the layout and Fill
        /// decrements it. Its keys are the same ids used in _chips.
        /// </summary>
        private readonly Dictionary<string, int> _remaining = new();
        private readonly Dictionary<string, VisualElement> _chips = new();
        private Phase _phase;
        private RecipeDef _recipe;
        /// <summary>
        /// The drag ghost is added to the owner's root element rather than to Body, so MoveGhost
        /// places it using the pointer's panel position.
        /// </summary>
        private VisualElement _board, _ghost;
        private Label _status;
        private Vector2 _ghostSize;
        private int _jointsTotal, _jointsDone;
        /// <summary>
        /// Distance in board-local pixels within which a sweep solders a pad; SweepTo compares
        /// squared distances, so the limit is 169.
        /// </summary>
        private const float JointReach = 13f;
        /// <summary>
        /// Each entry's Solder closure keeps its own done flag, so calling it again for an already
        /// soldered pad has no effect.
        /// </summary>
        private readonly List<(Vector2 Pos, Action Solder)> _joints = new();
        /// <summary>
        /// Start point of the current sweep segment, in board-local coordinates; SweepTo advances
        /// it on every call.
        /// </summary>
        private Vector2 _lastSweep;
        private PartsTable _introParts;
        private Button _startButton;

        public WorkbenchWindow(UIRoot ui) : base(ui, "Workbench", true)
        {
        }

        public override void Rebuild()
        {
            // Refreshes mid build must not wipe the board out from under the player.
            if (_phase == Phase.Placing || _phase == Phase.Soldering) return;
            // When no build is in progress, any hand craft still open in the game is cancelled so
            // the intro starts with no open craft.
            if (Game.ActiveHandCraft != null) Game.CancelHandCraft();
            // The ??= keeps the player's dropdown choice across rebuilds; it stays null when there
            // are no hand recipes, which ShowIntro reports as a message.
            _recipe ??= Game.HandRecipes.FirstOrDefault();
            ShowIntro();
        }

        public override void OnClosed()
        {
            // The ghost sits outside Body, so it has to be removed here or it would outlive the
            // window.
            RemoveGhost();
            // Intro and Done cancel nothing: in Intro no craft has begun, and in Done the craft
            // has already been finished.
            if (_phase == Phase.Placing || _phase == Phase.Soldering)
            {
                Game.CancelHandCraft();
                Owner.Toast("Build abandoned; parts returned to the stockroom.", NoticeKind.Warn);
            }
        }

        private void ShowIntro()
        {
            _phase = Phase.Intro;
            Body.Clear();
            if (_recipe == null) { Body.Add(Ui.Text("Nothing can be built by hand yet.", "muted")); return; }

            var recipes = Game.HandRecipes.ToList();
            if (recipes.Count > 1)
            {
                // Choosing an entry stores the recipe and redraws the whole intro, which also
                // rebuilds this dropdown with the new selection.
                var dd = new DropdownField("Build", recipes.Select(r => r.Name).ToList(), recipes.IndexOf(_recipe));
                dd.RegisterValueChangedCallback(_ => { _recipe = recipes[dd.index]; ShowIntro(); });
                Body.Add(dd);
            }

            // Only the first output is described and priced, using the market's current price for
            // that item.
            var output = _recipe.Outputs[0];
            var product = Game.Content.Item(output.Item);
            Body.Add(Ui.Text(_recipe.Name, "title"));
            Body.Add(Ui.Text(product.Description, "muted"));
            Body.Add(Ui.Text(
                $"Sells for about {Money.Format(Game.Market.PriceOf(product.Id))} right now.", "good"));
            Body.Add(Ui.Text("Parts needed (from the stockroom)", "subtitle"));
            // The "In stock" column is flagged short whenever the stockroom count is below the
            // amount the recipe needs.
            _introParts = new PartsTable(Game, _recipe.Inputs,
                new PartsTable.Column { Header = "In stock",
                    Value = i => Game.Stockroom.Count(i.Item).ToString(),
                    Short = i => Game.Stockroom.Count(i.Item) < i.Count },
                new PartsTable.Column { Header = "Needed", Value = i => i.Count.ToString() });
            Body.Add(_introParts.Root);

            var buttons = Ui.Row();
            buttons.style.marginTop = 10;
            // Orders five builds' worth of each input, for example a recipe needing 2 resistors
            // orders 10. Inputs the supplier does not sell are collected and named in the toast.
            // The first failed order stops the loop with an error, but orders already placed in
            // the loop are not undone here.
            buttons.Add(Ui.Btn("Order parts for 5", () =>
            {
                var unbuyable = new List<string>();
                foreach (var input in _recipe.Inputs)
                {
                    var def = Game.Content.Item(input.Item);
                    // Items the supplier doesn't sell are listed instead of failing.
                    if (!def.Purchasable) { unbuyable.Add(def.Name); continue; }
                    var r = Game.BuyParts(input.Item, input.Count * 5, null);
                    if (!r.Ok) { Owner.Toast(r.Error, NoticeKind.Bad); return; }
                }
                // Integer division truncates, so 150 delivery ticks are shown as "2s".
                var eta = $"They arrive in {Game.Econ.DeliveryTicks / 60}s.";
                Owner.Toast(unbuyable.Count == 0 ? "Parts ordered. " + eta
                    : "Ordered the parts the supplier sells. " + eta +
                      " You'll need to make: " + string.Join(", ", unbuyable) + ".",
                    unbuyable.Count == 0 ? NoticeKind.Good : NoticeKind.Warn);
            }));
            buttons.Add(Ui.Spacer());
            // Developer-only shortcut: asks the game for one instant build without entering the
            // placing or soldering phase.
            if (Owner.GameRoot.DeveloperMode)
                buttons.Add(Ui.Btn("DEV: Skip (instant build)", () =>
                {
                    var r = Game.DebugInstantHandCraft(_recipe.Id, 1);
                    Owner.Toast(r.Ok ? $"Built 1 x {product.Name} instantly." : r.Error,
                        r.Ok ? NoticeKind.Good : NoticeKind.Bad);
                }, "btn-danger"));
            _startButton = Ui.Btn("Start building", StartBuild, "btn-primary", "big-btn");
            buttons.Add(_startButton);
            Body.Add(buttons);
            // Sets the start button's enabled state immediately, not only on the next external
            // refresh.
            Refresh();
        }

        public override void Refresh()
        {
            // Refresh only affects the intro screen; during a build the board and status text are
            // driven by pointer events.
            if (_phase != Phase.Intro || _recipe == null || _introParts == null) return;
            _introParts.Refresh();
            // Building can start only when MissingParts reports nothing missing.
            _startButton.SetEnabled(Game.MissingParts(_recipe).Count == 0);
        }

        private void StartBuild()
        {
            // The game must accept the craft before the board is drawn; on failure the intro stays
            // up and shows the error.
            var result = Game.BeginHandCraft(_recipe.Id);
            if (!result.Ok) { Owner.Toast(result.Error, NoticeKind.Bad); return; }
            BuildBoard();
        }

        /// <summary>
        /// Resets every per-build field, because "Build another" reuses this window for the next
        /// build.
        /// </summary>
        private void BuildBoard()
        {
            _phase = Phase.Placing;
            Body.Clear();
            _slots.Clear();
            _remaining.Clear(); _chips.Clear();
            _jointsDone = 0; _jointsTotal = 0;
            _joints.Clear();

            _status = Ui.Text("Drag each part from the tray onto its outline.", "value");
            Body.Add(_status);

            _board = Ui.El("board");
            if (BoardLayouts.IsBoard(_recipe)) AddTraces(_board);
            else _board.AddToClassList("board-frame");
            foreach (var d in BoardLayouts.For(_recipe))
            {
                var slot = Ui.El("slot");
                // Layout X and Y are fractions of a 620 by 360 board and mark the slot centre. For
                // example, X 0.5 with Width 60 gives left 310 - 30 = 280.
                slot.style.left = d.X * 620f - d.Width / 2f;
                slot.style.top = d.Y * 360f - d.Height / 2f;
                slot.style.width = d.Width;
                slot.style.height = d.Height;
                slot.Add(Ui.Ignore(Ui.Text(d.Label, "slot-label")));
                _board.Add(slot);
                _slots.Add(new SlotView { Def = d, Element = slot });
                // Repeated items share one counter, so two resistor slots give
                // _remaining["resistor"] = 2 and a single chip showing x2.
                _remaining[d.Item] = _remaining.TryGetValue(d.Item, out int n) ? n + 1 : 1;
                _jointsTotal += d.Joints;
            }
            Body.Add(_board);

            var tray = Ui.El("tray");
            // One chip per distinct item; the keys are copied first because MakeChip writes to
            // _remaining through UpdateChip.
            foreach (var item in _remaining.Keys.ToList()) tray.Add(MakeChip(item));
            Body.Add(tray);

            var buttons = Ui.Row();
            if (Owner.GameRoot.DeveloperMode)
            {
                Button skip = null;
                // skip is declared before it is assigned so the lambda can disable its own button.
                // It calls Finish directly, skipping placing and soldering, and Finish's Done
                // guard stops a second completion.
                skip = Ui.Btn("DEV: Skip build", () => { if (_phase != Phase.Done) { skip.SetEnabled(false); Finish(); } }, "btn-danger", "btn-small");
                buttons.Add(skip);
            }
            buttons.Add(Ui.Spacer());
            // Close leads to OnClosed, which cancels the craft while the phase is still Placing or
            // Soldering.
            buttons.Add(Ui.Btn("Give up (return parts)", Close, "btn-small"));
            Body.Add(buttons);

            // A layout with no slots goes straight to soldering, and StartSoldering finishes at
            // once if there are also no joints.
            if (_slots.Count == 0) StartSoldering();
        }

        private VisualElement MakeChip(string item)
        {
            var def = Game.Content.Item(item);
            var chip = Ui.El("chip");
            chip.Add(Ui.Ignore(Ui.ItemIcon(def, 26)));
            // The count label is kept in userData so UpdateChip can find it without searching the
            // chip's children.
            var count = Ui.Ignore(Ui.Text(""));
            chip.Add(count);
            chip.userData = count;
            _chips[item] = chip;
            UpdateChip(item);

            // Pointer press + move + release picks a part up and drops it.
            chip.RegisterCallback<PointerDownEvent>(evt =>
            {
                // A drag starts only with the primary button, during placing, and while parts of
                // this item remain. Capturing the pointer sends the move and up events to this
                // chip even after the cursor leaves it.
                if (_phase != Phase.Placing || _remaining[item] <= 0 || evt.button != 0) return;
                chip.CapturePointer(evt.pointerId);
                StartDrag(item, evt.position);
                evt.StopPropagation();
            });
            chip.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (chip.HasPointerCapture(evt.pointerId)) MoveGhost(evt.position);
            });
            chip.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (!chip.HasPointerCapture(evt.pointerId)) return;
                chip.ReleasePointer(evt.pointerId);
                Drop(item, evt.position);
            });
            // Losing capture, including through ReleasePointer in the up handler, always clears
            // the ghost and slot highlights.
            chip.RegisterCallback<PointerCaptureOutEvent>(_ => EndDragVisuals());
            return chip;
        }

        private void UpdateChip(string item)
        {
            var chip = _chips[item];
            int left = _remaining[item];
            ((Label)chip.userData).text = $"{Owner.ItemName(item)}  x{left}";
            // An item whose slots are all filled keeps its chip, but the chip is marked empty and
            // can no longer start a drag.
            chip.EnableInClassList("chip-empty", left <= 0);
        }

        private void StartDrag(string item, Vector2 position)
        {
            RemoveGhost();
            // The ghost takes its size from the first slot for this item. Every chip's item comes
            // from a slot, so a matching slot exists.
            var slot = _slots.First(s => s.Def.Item == item);
            _ghost = PartVisual(item, slot.Def.Width, slot.Def.Height);
            _ghostSize = new Vector2(slot.Def.Width, slot.Def.Height);
            _ghost.AddToClassList("drag-ghost");
            _ghost.pickingMode = PickingMode.Ignore;
            Owner.RootElement.Add(_ghost);
            MoveGhost(position);
            // Only unfilled slots that accept this item are highlighted as targets.
            foreach (var s in _slots)
                s.Element.EnableInClassList("slot-target", !s.Filled && s.Def.Item == item);
        }

        private void MoveGhost(Vector2 position)
        {
            if (_ghost == null) return;
            // Offsets by half the ghost's size so the ghost is centred on the pointer.
            _ghost.style.left = position.x - _ghostSize.x / 2f;
            _ghost.style.top = position.y - _ghostSize.y / 2f;
        }

        private void Drop(string item, Vector2 position)
        {
            // Hit-tests only unfilled slots against the drop point in panel coordinates. Dropping
            // on a filled slot or on empty board does nothing, and the part stays in the tray.
            var hit = _slots.FirstOrDefault(s => !s.Filled && s.Element.worldBound.Contains(position));
            EndDragVisuals();
            if (hit == null) return;
            // A wrong spot flashes and names the part that belongs there; the dragged part is not
            // used up.
            if (hit.Def.Item != item) { Flash(hit.Element); _status.text = $"That's a {Owner.ItemName(hit.Def.Item)} spot."; return; }
            Fill(hit);
        }

        private void EndDragVisuals()
        {
            RemoveGhost();
            foreach (var s in _slots) s.Element.RemoveFromClassList("slot-target");
        }

        private void RemoveGhost()
        {
            _ghost?.RemoveFromHierarchy();
            _ghost = null;
        }

        private void Flash(VisualElement el)
        {
            el.AddToClassList("slot-wrong");
            // The wrong-spot highlight is removed after 400 ms by the element's scheduler.
            el.schedule.Execute(() => el.RemoveFromClassList("slot-wrong")).StartingIn(400);
        }

        /// <summary>
        /// Replaces the slot's outline content with the part drawing and updates the tray count.
        /// Once the last slot is filled, it moves the build on to soldering.
        /// </summary>
        private void Fill(SlotView slot)
        {
            slot.Filled = true;
            slot.Element.AddToClassList("slot-filled");
            slot.Element.Clear();
            var part = PartVisual(slot.Def.Item, slot.Def.Width, slot.Def.Height);
            part.pickingMode = PickingMode.Ignore;
            part.Add(Ui.Ignore(Ui.Text(slot.Def.Label, "slot-label")));
            slot.Element.Add(part);
            _remaining[slot.Def.Item]--;
            UpdateChip(slot.Def.Item);
            AudioManager.Play("part_snap", 0.8f, 0.05f, 0.06f);
            // Counts all unfilled slots across every item, not just this one.
            int left = _slots.Count(s => !s.Filled);
            _status.text = left > 0 ? $"{left} part(s) to go." : "";
            if (left == 0) StartSoldering();
        }

        /// <summary>A small stand-in for a real part, coloured like the item.</summary>
        private VisualElement PartVisual(string item, float width, float height)
        {
            var def = Game.Content.Item(item);
            var el = new VisualElement();
            el.style.width = width;
            el.style.height = height;
            el.style.backgroundColor = Palette.ToColor(def.Color);
            el.style.alignItems = Align.Center;
            el.style.justifyContent = Justify.Center;
            // Round items get a corner radius of half their shorter side, which draws a circle or
            // pill; every other part gets 3 px corners.
            float radius = item is "capacitor" or "magnet" or "copper_wire" ? Mathf.Min(width, height) / 2f : 3f;
            el.style.borderTopLeftRadius = el.style.borderTopRightRadius =
                el.style.borderBottomLeftRadius = el.style.borderBottomRightRadius = radius;
            if (item == "resistor")
                foreach (var (frac, band) in new[] { (0.25f, 0x8d6e63u), (0.4f, 0x212121u), (0.55f, 0xe53935u), (0.75f, 0xffd54fu) })
                {
                    var stripe = new VisualElement { pickingMode = PickingMode.Ignore };
                    stripe.style.position = Position.Absolute;
                    stripe.style.left = frac * width;
                    stripe.style.top = 0;
                    stripe.style.bottom = 0;
                    stripe.style.width = 5;
                    stripe.style.backgroundColor = Palette.ToColor(band);
                    el.Add(stripe);
                }
            if (item == "diode")
            {
                var band = new VisualElement { pickingMode = PickingMode.Ignore };
                band.style.position = Position.Absolute;
                // The diode's band is inset 15% of the width from the right edge.
                band.style.right = width * 0.15f;
                band.style.top = 0; band.style.bottom = 0;
                band.style.width = 6;
                band.style.backgroundColor = Palette.ToColor(0xb0bec5u);
                el.Add(band);
            }
            if (item == "copper_wire") // a ring, like the wire lying on end
            {
                var ring = new VisualElement { pickingMode = PickingMode.Ignore };
                ring.style.position = Position.Absolute;
                // The ring is inset 22% of the shorter side on each edge, with a radius of 28%.
                // For a 40 by 40 part this gives a 22.4 px box and an 11.2 px radius, which is an
                // exact circle.
                ring.style.right = ring.style.left = ring.style.top = ring.style.bottom = Mathf.Min(width, height) * 0.22f;
                float r = Mathf.Min(width, height) * 0.28f;
                ring.style.borderTopLeftRadius = ring.style.borderTopRightRadius =
                    ring.style.borderBottomLeftRadius = ring.style.borderBottomRightRadius = r;
                var ringColor = Palette.ToColor(0x8d4f1fu);
                ring.style.borderLeftColor = ring.style.borderRightColor =
                    ring.style.borderTopColor = ring.style.borderBottomColor = ringColor;
                ring.style.borderLeftWidth = ring.style.borderRightWidth =
                    ring.style.borderTopWidth = ring.style.borderBottomWidth = 4;
                el.Add(ring);
            }
            return el;
        }

        private void StartSoldering()
        {
            if (_phase == Phase.Done) return; // Skip already finished the build
            _phase = Phase.Soldering;
            _status.text = $"Now solder every joint: click the copper pads, or hold the mouse and sweep across them. 0 / {_jointsTotal}";
            foreach (var s in _slots)
            {
                var d = s.Def;
                // Slot centre in board pixels, on the same 620 by 360 scale that BuildBoard used
                // to place the slot.
                float ccx = d.X * 620f, ccy = d.Y * 360f;
                foreach (var pos in JointPositions(d, ccx, ccy)) AddJoint(pos);
            }
            // With no joints the build finishes immediately, and no sweep handlers are registered.
            if (_jointsTotal == 0) { Finish(); return; }

            // A sweep solders every joint it passes over, along the whole path between two events.
            _board.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (_phase != Phase.Soldering || evt.button != 0) return;
                _board.CapturePointer(evt.pointerId);
                // _lastSweep is set to the press point first, so a plain click is a zero-length
                // sweep that solders pads within reach of that point.
                _lastSweep = evt.localPosition;
                SweepTo(evt.localPosition);
                evt.StopPropagation();
            });
            _board.RegisterCallback<PointerMoveEvent>(evt =>
            {
                // localPosition is relative to the board, the same space the pad positions use.
                if (_board.HasPointerCapture(evt.pointerId)) SweepTo(evt.localPosition);
            });
            _board.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (_board.HasPointerCapture(evt.pointerId)) _board.ReleasePointer(evt.pointerId);
            });
        }

        /// <summary>Where the copper pads (joints) of a part sit, by slot layout.</summary>
        private static IEnumerable<Vector2> JointPositions(BoardSlot d, float cx, float cy)
        {
            // A slot with zero or negative joint count gets no pads.
            if (d.Joints <= 0) yield break;
            if (d.Joints == 2)
            {
                bool horizontal = d.Width >= d.Height;
                // Two pads sit 10 px beyond each end of the longer side. For example, width 60 and
                // height 20 at cx 310 give gap 40 and pads at x 270 and 350.
                float gap = (horizontal ? d.Width : d.Height) / 2f + 10;
                yield return horizontal ? new Vector2(cx - gap, cy) : new Vector2(cx, cy - gap);
                yield return horizontal ? new Vector2(cx + gap, cy) : new Vector2(cx, cy + gap);
                yield break;
            }
            // Pads along the top and bottom edges.
            int perSide = d.Joints / 2;
            for (int i = 0; i < perSide; i++)
            {
                float gap = cx - d.Width / 2f + d.Width * (i + 0.5f) / perSide;
                yield return new Vector2(gap, cy - d.Height / 2f - 10);
                yield return new Vector2(gap, cy + d.Height / 2f + 10);
            }
        }

        private void AddJoint(Vector2 p)
        {
            var dot = Ui.El("joint");
            dot.style.left = p.x - 7;
            dot.style.top = p.y - 7;
            // done is captured by the closure below, so each pad counts toward _jointsDone at most
            // once.
            bool done = false;
            // The dot ignores the pointer so board presses reach the sweep handlers; pads are
            // found by distance in SweepTo instead.
            dot.pickingMode = PickingMode.Ignore; // the board-level handler hit-tests it
            _joints.Add((p, () =>
            {
                if (done || _phase != Phase.Soldering) return;
                done = true;
                dot.AddToClassList("joint-done");
                AudioManager.Play("solder", 0.55f, 0.04f, 0.12f);
                _jointsDone++;
                _status.text = $"Soldering... {_jointsDone} / {_jointsTotal}";
                // Soldering the last pad completes the build through Finish.
                if (_jointsDone >= _jointsTotal) Finish();
            }));
            _board.Add(dot);
        }

        /// <summary>Solders every pending joint the cursor passed over, between the last move and this one.</summary>
        private void SweepTo(Vector2 to)
        {
            // Treats from and to as a segment and tests each pad against the segment's nearest
            // point, so fast pointer moves do not skip pads between events.
            var from = _lastSweep;
            _lastSweep = to;
            var dir = to - from;
            float len2 = dir.sqrMagnitude;
            // Iterates over a copy of the joint list, since each solder call can trigger Finish.
            foreach (var (pos, solder) in _joints.ToList())
            {
                // t is the pad's projection onto the segment, clamped to its ends. From (0,0) to
                // (100,0), a pad at (50,10) gets t 0.5 and distance squared 100 ≤ 169, so it is
                // soldered; a pad at (120,0) clamps to t 1, is 20 px away, and is not.
                float t = len2 > 0 ? Mathf.Clamp01(Vector2.Dot(pos - from, dir) / len2) : 0;
                if ((from + dir * t - pos).sqrMagnitude <= JointReach * JointReach) solder();
            }
        }

        private void Finish()
        {
            // Guards against a second completion, for example the developer skip followed by the
            // last joint.
            if (_phase == Phase.Done) return;
            var result = Game.FinishHandCraft();
            // Done is set even when completion fails; ShowIntro then resets the phase to Intro.
            _phase = Phase.Done;
            if (!result.Ok)
            {
                Owner.Toast(result.Error, NoticeKind.Important);
                ShowIntro();
                return;
            }
            var output = _recipe.Outputs[0];
            AudioManager.Play("craft_done", 0.9f, 0.05f, 0f);
            Owner.Toast($"Built 1 x {Owner.ItemName(output.Item)}. It's in the stockroom.", NoticeKind.Good);
            _status.text = BoardLayouts.IsBoard(_recipe) ? "Board complete! Nice soldering." : "Done! Nice work.";
            // The result buttons are appended below the finished board, which stays visible.
            var buttons = Ui.Row();
            buttons.style.marginTop = 6;
            buttons.Add(Ui.Spacer());
            buttons.Add(Ui.Btn("Done", Close));
            var again = Ui.Btn("Build another", () =>
            {
                // Build another checks stock again: with parts missing it goes back to the intro,
                // otherwise it begins a new craft, and BuildBoard replaces this board.
                if (Game.MissingParts(_recipe).Count > 0) ShowIntro();
                else StartBuild();
            }, "btn-primary");
            buttons.Add(again);
            Body.Add(buttons);
        }

        /// <summary>Background trace so the board reads as a PCB; decor only.</summary>
        private static void AddTraces(VisualElement board)
        {
            // Traces use fixed pixel positions inside the 620 by 360 board and are drawn beneath
            // the slots, because they are added before them.
            void Trace(float x, float y, float w, float h)
            {
                var t = Ui.Ignore(Ui.El("trace"));
                t.style.left = x; t.style.top = y; t.style.width = w; t.style.height = h;
                board.Add(t);
            }
            Trace(40, 90, 540, 4);
            Trace(40, 198, 540, 4);
            Trace(100, 90, 4, 210);
            Trace(510, 90, 4, 210);
            Trace(200, 300, 220, 4);
            Trace(290, 140, 4, 60);
        }
    }
}
