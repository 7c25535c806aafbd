/*
 * Runs the guided first steps of a new game as an ordered list of steps. Each step is a set of
 * small functions that are checked against the game state and the UI tree while that step is
 * current. The constructor builds the card in the UI root and a world object that holds the
 * bouncing arrow, its ring and the gold floor outlines, then starts the first step through
 * Advance. Each frame, Tick refreshes the status line, advances when the step's Done check passes,
 * searches the visible UI for the element to glow a few times a second, and has Pulse animate the
 * glow, arrow and outlines. End removes the card and world objects, clears the game's saved step
 * and raises Ended. In developer mode, a jump menu runs the setup of every jump up to the chosen
 * one, then lands on that jump's step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Game.View;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Machines;
using UnityEngine;
using UnityEngine.UIElements;
using static CircuitTycoon.Game.View.WorldMap;

namespace CircuitTycoon.Game.UI
{
    /// <summary>
    /// The guided first steps. Shown once per new game, in front of the HUD.
    ///
    /// A step is data: text to show, what to make glow, what proves it's done, and what to do
    /// when it starts.
    ///
    /// A step can also show where to build: outlines on the floor for the pieces that go there,
    /// and a bouncing arrow over a spot in the world.
    /// </summary>
    public sealed class Tutorial
    {
        /// <summary>
        /// The functions are read only while their step is current. Status and Done run every frame
        /// in Tick, Marker runs every frame in Pulse, Glow runs on the search timer, and OnStart
        /// runs once from Advance.
        /// </summary>
        private sealed class Step
        {
            /// <summary>
            /// MakeJumps looks steps up by this exact text, so each title must be unique and must
            /// match the jump that names it.
            /// </summary>
            public string Title;
            /// <summary>
            /// Rich text: the &lt;b&gt; tags are drawn as bold by the label.
            /// </summary>
            public string Text;
            public Func<VisualElement> Glow;        // what to make glow
            public Func<Vector3?> Marker;           // a bouncing arrow over a spot in the world
            public TutorialLayout.Piece[] Ghosts;   // outlines to build on, until the player does
            public Func<bool> Done;                 // null = there's a Next button
            public Action OnStart;
            /// <summary>
            /// Returns a line shown under the text. When it returns null or an empty string, Tick
            /// hides the status label.
            /// </summary>
            public Func<string> Status;
        }

        // A developer-mode menu jumping the tutorial to one of its steps, for testing it.
        private sealed class Jump
        {
            public string Name;     // what the menu shows
            /// <summary>
            /// This is -1 when StepNamed finds no step with that title. JumpTo then only shows a
            /// warning.
            /// </summary>
            public int Step;        // the step it lands on
            public Action Setup;    // makes the state that step expects (research done, machines placed...)
        }

        /// <summary>
        /// The colour of the floor outlines, the arrow and the ring, handed to Palette as a packed
        /// hex value.
        /// </summary>
        private const uint Gold = 0xFFC428;
        /// <summary>
        /// The lowest height of the arrow above the marked point, in world units. Pulse's bounce
        /// adds up to 0.35 on top of it.
        /// </summary>
        private const float ArrowHeight = 2.4f;

        /// <summary>
        /// Gives access to the root element, the open window, the build tool, the left panels and
        /// toasts.
        /// </summary>
        private readonly UIRoot _ui;
        /// <summary>
        /// Built once in the constructor. _index points into it, and the jump menu finds steps in
        /// it by title.
        /// </summary>
        private readonly List<Step> _steps;
        /// <summary>
        /// End uses a null parent on this element to tell that the tutorial has already ended.
        /// </summary>
        private readonly VisualElement _panel;
        private readonly Label _count;
        private readonly Label _title;
        private readonly Label _text;
        private readonly Label _status;
        /// <summary>
        /// For steps with a Done check, this button is hidden rather than removed, so the card
        /// keeps its layout.
        /// </summary>
        private readonly Button _next;
        // The game it guides, kept: a load swaps _ui.Game before ending this tutorial, and End
        // must not clear the loaded game's step.
        private GameState G { get; }
        /// <summary>
        /// Read from _ui on every use instead of being stored.
        /// </summary>
        private VisualElement Root => _ui.RootElement;
        /// <summary>
        /// Stays -1 until the first Advance. Tick does nothing while the index is outside the step
        /// list, which also covers the time after the last step.
        /// </summary>
        private int _index = -1;

        // The marker in the world: outlines under the pieces to build, and an arrow over one thing.
        private readonly Transform _world;
        /// <summary>
        /// Holds one object per piece not yet built. UpdateGhosts compares its count with the
        /// number of pieces still missing.
        /// </summary>
        private readonly List<GameObject> _ghosts = new();
        private readonly Transform _marker;
        /// <summary>
        /// Pulse changes this material's alpha every frame. Every frame bar of every outline shares
        /// it, so all outlines pulse together.
        /// </summary>
        private readonly Material _ghostMaterial;
        private readonly Material _ghostFillMaterial;
        private readonly Material _ghostArrowMaterial;
        /// <summary>
        /// Built on first use by the first outline that needs an arrow, then shared by every later
        /// outline.
        /// </summary>
        private Mesh _flatArrow;
        private readonly Material _markerMaterial;
        private readonly Material _ringMaterial;
        /// <summary>
        /// Set by MakeMarker, which the constructor calls before any Tick can reach Pulse.
        /// </summary>
        private Transform _arrow;
        private Transform _ring;
        /// <summary>
        /// The one element that has the glow styles. SetGlow clears them from it before moving the
        /// glow to another element.
        /// </summary>
        private VisualElement _glowing;
        /// <summary>
        /// Counts down in unscaled time, so playing at 3x does not speed up the UI searches.
        /// Advance sets it to zero so the new step searches on the very next Tick.
        /// </summary>
        private float _findTimer;

        internal const string AutoBuyLabel = "Auto-buy parts from the supplier";

        /// <summary>Fires when the player finishes or skips the tutorial.</summary>
        public event Action Ended;

        /// <summary>
        /// The order of these steps matters. G must be set before MakeSteps, which reads G.Content
        /// at once. _steps must exist before MakeJumpMenu, which looks steps up by title. The
        /// materials must exist before MakeMarker. The last two lines start the step.
        /// </summary>
        public Tutorial(UIRoot ui, int startStep = 0)
        {
            _ui = ui;
            G = ui.Game;
            // Must come before the jump menu is built, because the jump menu resolves titles
            // against this list.
            _steps = MakeSteps();

            _panel = Ui.El("panel", "tut-panel");
            var top = Ui.Row();
            _count = Ui.Text("", "tut-count");
            top.Add(_count);
            top.Add(Ui.Spacer());
            // Skipping calls End with skipped set to true, which stops the narration and shows a
            // toast about F1.
            top.Add(Ui.Btn("Skip tutorial", () => End(skipped: true), "btn-small"));
            _panel.Add(top);
            // In developer mode the jump menu sits between the header row and the step title.
            if (_ui.GameRoot.DeveloperMode) _panel.Add(MakeJumpMenu());
            _title = Ui.Text("", "tut-title");
            _panel.Add(_title);
            _text = Ui.Text("", "tut-text");
            _panel.Add(_text);
            _status = Ui.Text("", "tut-status");
            _panel.Add(_status);
            // Next calls Advance directly and runs no Done check. It is only visible on steps
            // without one.
            _next = Ui.Btn("Next", Advance, "btn-primary");
            _next.AddToClassList("tut-next");
            _panel.Add(_next);

            // Attaching the card here gives it a parent. End relies on this parent to tell whether
            // the tutorial is still running.
            Root.Add(_panel);

            _world = new GameObject("Tutorial").transform;
            // Copies of the Palette material, so the alpha that Pulse changes affects only the
            // tutorial's own objects.
            _ghostMaterial = new Material(Palette.Ghost(Gold, 0.85f)) { name = "TutorialGhost" };
            _ghostFillMaterial = new Material(Palette.Ghost(Gold, 0.22f)) { name = "TutorialGhostFill" };
            _ghostArrowMaterial = new Material(Palette.Ghost(0xFFFFFF, 0.95f)) { name = "TutorialGhostArrow" };
            _markerMaterial = Palette.Pbr("TutorialMarker", Palette.ToColor(Gold), 0.3f, 0.7f, 0.35f, 1f);
            _ringMaterial = new Material(Palette.Ghost(Gold, 0.75f)) { name = "TutorialRing" };
            // Needs _world and the marker materials, which are created above.
            _marker = MakeMarker();

            // The index is set one below the start step, because Advance adds one before it reads
            // the step. For example, startStep 5 sets the index to 4, and Advance lands on step 5.
            // A startStep past the end is clamped to the last step, and a negative one to step 0.
            _index = Mathf.Clamp(startStep, 0, _steps.Count - 1) - 1;
            Advance();
        }

        // ==== the steps, in order ====

        private List<Step> MakeSteps()
        {
            // Looked up once. HasBoardParts compares the stockroom against this recipe's inputs.
            var board = G.Content.Recipe("hand_simple_board");
            // Captured by the rename step's Done check and kept between calls. It records that the
            // rename window has been seen open at least once.
            bool sawRename = false;

            // Returns the centre of the first workbench's footprint, or null when there is no
            // workbench, which hides the arrow.
            Func<Vector3?> bench = () =>
            {
                var b = FirstWorkbench();
                return b == null ? null : (Vector3?)FootprintCenter(b.Def, b.Origin, b.Facing);
            };

            // These helpers read the game live on every call. The lookups by layout origin return
            // null when nothing of that type stands on the tile, and callers treat that as not
            // placed.
            bool WorkbenchOpen() => _ui.OpenedWindow is WorkbenchWindow;
            bool HasBoardParts() => board.Inputs.All(i => G.Stockroom.Count(i.Item) >= i.Count);
            bool Researched(string id) => G.Research.IsCompleted(id);
            Machine SpeakerMachine() => G.World.At<Machine>(TutorialLayout.Assembler.Origin);
            Machine BuzzerMachine() => G.World.At<Machine>(TutorialLayout.Buzzer.Origin);
            LoadingDock SpeakerFeeder() => G.World.At<LoadingDock>(TutorialLayout.Feeder.Origin);
            LoadingDock ButtonFeederDock() => G.World.At<LoadingDock>(TutorialLayout.ButtonFeeder.Origin);
            SellPort FirstPort() => G.World.At<SellPort>(TutorialLayout.Port.Origin);
            // In stock or on the way.
            int OnOrder(string item) => G.Stockroom.Count(item) + G.Purchasing.PendingQuantity(item, 0);
            // The first speaker part there isn't enough of yet, or null.
            string MissingSpeakerPart() => SpeakerParts.FirstOrDefault(p => OnOrder(p.id) < p.amount).id;
            // Adds up units, not kinds, of every item the market can sell. For example, 3 boards
            // and 5 speakers count as 8.
            int SellableStock() => G.Stockroom.Items.Where(kv => G.Market.CanSell(kv.Key)).Sum(kv => kv.Value);

            // The list order is the step order. Narration files are named by index, so inserting a
            // step changes the narration name of every step after it.
            return new List<Step>
            {
                new Step
                {
                    // This step has no Done check, so the player moves on with Next.
                    Title = "Welcome to Electronics Empire!",
                    Text = "You've just opened an electronics business in a small building. This tutorial shows you what to do, one step at a time.\n\n" +
                           "Look for the <b>glowing gold outline</b>: that's what to click next. A bouncing arrow points at things in the world.\n\n" +
                           "Move the camera with <b>W A S D</b>, rotate with the <b>right mouse button</b>, zoom with the <b>mouse wheel</b>. " +
                           "Press <b>V</b> to walk around your factory on foot; <b>V</b> or <b>Esc</b> brings you back.",
                },

                new Step
                {
                    Title = "Name your company",
                    Text = "Every business needs a name. Yours goes on the <b>sign over the front entrance</b>.\n\n" +
                           "<b>Click the sign</b> (under the arrow), type a name and click <b>Rename</b>. " +
                           "Happy with the one it has? Click <b>Cancel</b> and carry on.",
                    Marker = () => _ui.OpenedWindow is RenameWindow ? null : CompanySignPosition(),
                    Done = () =>
                    {
                        // Remembers that the rename window has been open. The Done check runs
                        // every frame, so even a brief opening is seen.
                        if (_ui.OpenedWindow is RenameWindow) sawRename = true;
                        // && binds tighter than ||. The step is done once the name differs from
                        // the default, or once the rename window has been seen and is now closed,
                        // whether by Rename or by Cancel.
                        return G.CompanyName != "Electronics Empire" || sawRename && !(_ui.OpenedWindow is RenameWindow);
                    },
                },

                new Step
                {
                    Title = "Your workbench",
                    Text = "This is where you'll build your first circuit boards by hand.\n\n" +
                           "<b>Click the Workbench</b> (under the arrow).",
                    Marker = bench,
                    Done = () => WorkbenchOpen() || G.HandCraftedCount > 0,
                },

                new Step
                {
                    Title = "Order parts",
                    Text = "A Simple Circuit Board needs a PCB, a 555 timer chip, 2 resistors, 2 diodes and 2 capacitors. " +
                           "You have none yet.\n\n" +
                           "Click <b>Order parts for 5</b> to buy enough for five boards (about $13).",
                    Glow = () => ButtonText("Order parts for 5"),
                    Marker = () => WorkbenchOpen() ? null : bench(),
                    Done = () => G.Purchasing.Pending.Count > 0 || HasBoardParts() || G.HandCraftedCount > 0,
                },

                new Step
                {
                    Title = "Wait for the delivery",
                    Text = "A supply truck brings your parts to the front entrance. The <b>countdown</b> at the right of the " +
                           "<b>Stockroom</b> row, just under the top bar, shows when it arrives.\n\n" +
                           "The green <b>+5</b> and <b>+10</b> are parts on the way. When the truck unloads, the counts go up from 0.\n\n" +
                           "Tip: press <b>3x</b> at the top to speed the game up while you wait.",
                    Glow = () => PartsTruck() ?? (VisualElement)ButtonText("3x"),
                    Done = () => HasBoardParts() || G.HandCraftedCount > 0,
                },

                new Step
                {
                    Title = "Build a board by hand",
                    Text = "Open the Workbench and click <b>Start building</b>.\n\n" +
                           "1. <b>Drag each part</b> from the tray onto its outline on the green board.\n" +
                           "2. Then <b>solder</b>: click every copper pad, or hold the mouse button and sweep across them.",
                    Glow = () => (VisualElement)ButtonText("Start building") ?? ButtonText("Build another"),
                    Marker = () => WorkbenchOpen() ? null : bench(),
                    Done = () => G.HandCraftedCount >= 1,
                },

                new Step
                {
                    Title = "Build two more",
                    Text = "Nice soldering! Click <b>Build another</b> and make two more boards.\n\n" +
                           "Three hand-built boards unlock your first research, and finish your first goal.",
                    Glow = () => (VisualElement)ButtonText("Build another") ?? ButtonText("Start building"),
                    Marker = () => WorkbenchOpen() ? null : bench(),
                    Done = () => G.HandCraftedCount >= 3,
                },

                new Step
                {
                    Title = "Open Storage",
                    Text = "Your boards are in the stockroom. Time to sell some.\n\n" +
                           "Click the <b>Storage</b> button at the top (or press <b>I</b>). It opens on the <b>Stockroom</b> tab.",
                    Glow = () => Icon("stockroom"),
                    Done = () => _ui.OpenedWindow is StockroomWindow || G.TotalSold("simple_board") > 0,
                },

                new Step
                {
                    Title = "Sell a board",
                    Text = "Click <b>Sell 1</b> next to Simple Circuit Board. Each one sells for about $15: about $12 profit.\n\n" +
                           "Selling a lot of one thing at once drops its price. It recovers over time.",
                    Glow = () => ButtonInRow("Simple Circuit Board", "Sell 1") ?? (VisualElement)Icon("stockroom"),
                    Done = () => G.TotalSold("simple_board") > 0,
                },

                new Step
                {
                    Title = "Customer orders",
                    Text = "Customers pay a <b>fixed price</b> and a <b>bonus</b> if you deliver on time, and on-time orders build your reputation.\n\n" +
                           "Click the <b>Customer Orders</b> button at the top (or press <b>O</b>).",
                    Glow = () => Icon("orders"),
                    Done = () => _ui.OpenedWindow is OrdersWindow || G.ActiveOrders.Any(),
                },

                new Step
                {
                    Title = "Take an order",
                    Text = "Click <b>Accept</b> on an order you can make (Simple Circuit Boards are a good start).\n\n" +
                           "It then shows under your goals with how many are delivered and the time left. " +
                           "Whenever you sell that item, it goes to the order first.",
                    // The order for the board you're making, if there is one on offer.
                    Glow = () => ButtonInRow("Simple Circuit Board", "Accept")
                                ?? (VisualElement)ButtonText("Accept")
                                ?? Icon("orders"),
                    Done = () => G.ActiveOrders.Any(),
                },

                new Step
                {
                    Title = "Hire an assembler",
                    Text = "Building by hand gets slow. Hire someone to do it for you.\n\n" +
                           "Open <b>Staff</b> (top bar, or <b>J</b>) and click <b>Hire</b> next to an <b>Assembler</b>. " +
                           "More stars = faster, but a higher wage.",
                    // Next to the Assembler row.
                    Glow = () => ButtonInRow("Assembler", "Hire") ?? (VisualElement)Icon("staff"),
                    Done = () => G.Staff.Any(s => s.Role == StaffRole.Assembler),
                },

                new Step
                {
                    Title = "Put them to work",
                    Text = "<b>Click the Workbench</b>, close the build window, and in the panel on the right choose your new assembler under <b>Worker</b>.\n\n" +
                           "They'll build boards nonstop from the parts in your stockroom.",
                    Glow = () => Dropdown("Worker"),
                    Marker = () => Dropdown("Worker") == null ? bench() : null,
                    Done = () => G.Entities.OfType<WorkbenchEntity>().Any(b => G.AssemblerAt(b) != null),
                },

                new Step
                {
                    Title = "Keep them supplied",
                    Text = "Your assembler uses parts from the stockroom, so keep ordering them: " +
                           "<b>Order parts for 5</b> on the workbench, or buy in bulk from the <b>Parts Supplier</b> (<b>P</b>). " +
                           "50 or more of a part get 10% off.\n\n" +
                           "Press <b>Next</b> when you're ready.",
                    Glow = () => Icon("parts"),
                },

                new Step
                {
                    Title = "Deliver the order",
                    Text = "Your assembler is building boards for you. Sell them from <b>Storage</b> (<b>I</b>) and they go to your customer order first, at its fixed price.\n\n" +
                           "Keep selling until the bar in the <b>Orders</b> panel, under your goals, is full.",
                    Glow = () => OrderSellButton() ?? (VisualElement)Icon("stockroom"),
                    Status = () =>
                    {
                        // Looks at the order that ends first. With no active order there is no
                        // status line.
                        var o = G.ActiveOrders.OrderBy(x => x.EndTick).FirstOrDefault();
                        if (o == null) return null;
                        // Uses the display name, so the status reads like the Storage window.
                        string item = G.Content.Item(o.Item).Name;
                        int inStock = G.Stockroom.Count(o.Item);
                        // For example: "3 / 10 delivered, … left. 4 Simple Circuit Board(s) in the
                        // stockroom."
                        string line = $"{o.Delivered} / {o.Quantity} delivered, {OrdersWindow.TimeLeft(G, o.EndTick)} left. {inStock} {item}(s) in the stockroom.";
                        // If the assembler is set to a different board, it won't fill this order.
                        var bench = G.Entities.OfType<WorkbenchEntity>().FirstOrDefault(b => G.AssemblerAt(b) != null);
                        // Adds the out-of-parts hint only when the staffed bench is idle, has a
                        // recipe, and lacks at least one of that recipe's inputs. The hint also
                        // tells the player to switch the bench's recipe when the recipe's first
                        // output is not the order's item.
                        if (bench != null && !bench.StaffWorking && bench.StaffRecipe != null
                            && !bench.StaffRecipe.Inputs.All(i => G.Stockroom.Count(i.Item) >= i.Count))
                            line += $" Your assembler is out of parts: {(bench.StaffRecipe.Outputs[0].Item == o.Item ? "" : $"set the workbench to build {item}s and ")}order more (Order parts for 5, or the Parts Supplier).";
                        // Returns the line even when the bench is fine, so progress always shows.
                        return line;
                    },
                    Done = () => G.OrdersCompleted > 0 || !G.ActiveOrders.Any(),
                },

                new Step
                {
                    Title = "Research: Basic Automation",
                    Text = "Research unlocks machines. Open <b>Research</b> (top bar, or <b>T</b>) and click <b>Start</b> on " +
                           "<b>Basic Automation</b> ($300).\n\n" +
                           "It unlocks the <b>Simple Assembler</b>, which puts copper wire, a magnet and a cone together into a <b>Speaker</b> all by itself.",
                    Glow = () => ButtonInRow("Basic Automation", "Start") ?? (VisualElement)Icon("research"),
                    Done = () => G.Research.Active?.Id == "basic_automation" || Researched("basic_automation"),
                },

                new Step
                {
                    Title = "Research takes time",
                    Text = "Research finishes after the time shown (half a day here). Speed things up with <b>3x</b>, and keep selling boards meanwhile.\n\n" +
                           "Engineers (Staff) make research faster later on.",
                    Glow = () => ButtonText("3x"),
                    Done = () => Researched("basic_automation"),
                },

                new Step
                {
                    Title = "Your first machine",
                    Text = "Now you'll make speakers by machine. In the small building, a machine on the floor and a " +
                           "person with a cart to feed it is all you need.\n\n" +
                           "The machine goes on the <b>glowing outline</b>. Pick it from the <b>build bar</b> at the bottom " +
                           "and click to place it.\n\n" +
                           "Placed it wrong? Select it and press <b>M</b> to move it, or <b>X</b> to demolish it (full refund).",
                    OnStart = () => Focus(new GridPos(5, 6)),
                },

                new Step
                {
                    Title = "1. Simple Assembler",
                    Text = "Pick the <b>Simple Assembler</b> (Assembly tab) and place it on the square outline. " +
                           "Leave the tiles round it free: that's where the cart stops.",
                    Glow = () => BuildButton("Simple Assembler", "Assembly"),
                    Ghosts = new[] { TutorialLayout.Assembler },
                    Done = () => TutorialLayout.IsBuilt(G, TutorialLayout.Assembler),
                },

                new Step
                {
                    Title = "2. Its recipe",
                    Text = "Placed! <b>Right-click</b> or press <b>Esc</b> to stop building, then <b>click the machine</b>. " +
                           "Its panel shows the recipe it's set to (Speaker, the only one it knows yet) and a hopper for each part: " +
                           "copper wire, a magnet and a cone. The hoppers are empty, so it's waiting.\n\n" +
                           "A belt into its back or sides also fills a hopper, and its front puts finished items on a belt. " +
                           "That comes later, with conveyor belts.",
                    Marker = () => WorldPos(TutorialLayout.Assembler.Origin + new GridPos(1, 1)),
                },

                new Step
                {
                    Title = "3. Order the parts",
                    Text = "Open the <b>Parts Supplier</b> (top bar, or <b>P</b>). A speaker takes two copper wires, a magnet and " +
                           "a cone, so order <b>20 Copper Wire</b>, <b>10 Ferrite Magnets</b> and <b>10 Speaker Cones</b>: " +
                           "click the glowing <b>+10</b> on each row.\n\nThey come to your stock room by truck.",
                    Glow = () => ShopButton(MissingSpeakerPart(), 10) ?? (VisualElement)Icon("parts"),
                    Status = () => "Ordered so far: " + string.Join(", ",
                        SpeakerParts.Select(p => $"{p.plural} {Math.Min(OnOrder(p.id), p.amount)} / {p.amount}")),
                    Done = () => MissingSpeakerPart() == null,
                },

                new Step
                {
                    Title = "4. Hire a material handler",
                    Text = "Someone has to carry the parts from the stock room to the machine, and the speakers back.\n\n" +
                           "Open <b>Staff</b> (<b>J</b>) and <b>Hire</b> a <b>Material Handler</b>. They push a cart: fifty parts a trip.",
                    Glow = () => ButtonInRow("Material Handler", "Hire") ?? (VisualElement)Icon("staff"),
                    Done = () => G.Staff.Any(s => s.Role == StaffRole.MaterialHandler),
                },

                new Step
                {
                    Title = "Watch it run",
                    Text = "As soon as the parts are in the stock room, your handler loads a cart, pushes it over to the machine, " +
                           "fills the hoppers, and the machine starts making speakers. Use <b>3x</b> if you like.\n\n" +
                           "Hover over a machine to see what it's waiting for. The <b>Staff</b> window shows what each handler is doing.",
                    Marker = () => WorldPos(TutorialLayout.Assembler.Origin + new GridPos(1, 1)),
                    Done = () =>
                    {
                        // The step is done once the machine on the assembler's layout tile has
                        // finished at least one craft.
                        var m = SpeakerMachine();
                        return m != null && m.CompletedCrafts > 0;
                    },
                },

                new Step
                {
                    Title = "Speakers come home",
                    Text = "The machine keeps its speakers until <b>25</b> are waiting, or until it runs out of parts. Then your handler " +
                           "carts them back to the stock room. Until then the arrow stays on the machine: use <b>3x</b> to wait less.\n\n" +
                           "When <b>Speakers</b> show up in the Stockroom row under the top bar, open <b>Storage (I)</b> and click " +
                           "<b>Sell 1</b> next to Speaker.",
                    Glow = () =>
                    {
                        // Nothing glows until speakers reach the stockroom. Until then the arrow
                        // on the machine does the pointing.
                        if (G.Stockroom.Count("speaker") <= 0) return null;
                        // Glows Sell 1 on the Speaker row when Storage shows it, and otherwise the
                        // Storage icon in the top bar.
                        return ItemSellButton("speaker") ?? (VisualElement)Icon("stockroom");
                    },
                    Marker = () => G.Stockroom.Count("speaker") <= 0
                        ? WorldPos(TutorialLayout.Assembler.Origin + new GridPos(1, 1)) : (Vector3?)null,
                    Status = () =>
                    {
                        // Once speakers are in stock, nothing else matters. The checks below only
                        // explain the wait before that.
                        int speakers = G.Stockroom.Count("speaker");
                        if (speakers > 0) return $"{speakers} speaker(s) in the stockroom. Sell 1 to go on.";
                        var m = SpeakerMachine();
                        if (m == null) return null;
                        // The machine's OutputTotal is shown to the player as speakers made,
                        // counted against the 25 at which the cart comes.
                        int made = m.OutputTotal;
                        // The checks run in order. While the machine is crafting or holding parts,
                        // it shows progress. With output but no parts, it is waiting for the
                        // handler. With no craft yet, it needs parts. Otherwise the speakers are
                        // on the cart.
                        if (m.Crafting || m.HasInputs())
                            return $"Speakers made: {made} / 25. The cart comes at 25, or when the parts run out.";
                        // Reached only when the machine is neither crafting nor holding inputs.
                        if (made > 0) return $"Speakers made: {made}. Out of parts, so your handler is coming for them.";
                        // Reached only when the machine is idle, has no output and has never
                        // finished a craft.
                        if (m.CompletedCrafts <= 0) return "Waiting for parts. Order copper wire, magnets and cones (P).";
                        // An idle machine with crafts done but nothing held means the output has
                        // already left with the handler.
                        return "Your handler is carting the speakers to the stockroom.";
                    },
                    Done = () => G.TotalSold("speaker") > 0,
                },

                new Step
                {
                    Title = "Out of the small building",
                    Text = "Carrying parts by hand doesn't grow. A factory runs on <b>conveyor belts</b>: a <b>parts feeder</b> puts " +
                           "parts on a belt, the belt carries them into a machine, and the machine's output rides another belt to a " +
                           "<b>shipping port</b>.\n\n" +
                           "Open <b>Research</b> (<b>T</b>) and <b>Start</b> <b>Conveyor Belts</b> ($400). Sell speakers if you're short.",
                    Glow = () => ButtonInRow("Conveyor Belts", "Start") ?? (VisualElement)Icon("research"),
                    Done = () => G.Research.Active?.Id == "conveyor_belts" || Researched("conveyor_belts"),
                },

                new Step
                {
                    Title = "Wait for the research",
                    Text = "Half a day. Your speaker machine keeps running meanwhile. <b>3x</b> speeds things up.",
                    Glow = () => ButtonText("3x"),
                    Done = () => Researched("conveyor_belts"),
                },

                new Step
                {
                    Title = "Your first line",
                    Text = "You'll turn the speaker machine into a line, piece by piece, on the <b>glowing outlines</b>:\n\n" +
                           "a <b>parts feeder</b> above it, a belt into its back, a belt from its front, and a " +
                           "<b>shipping port</b> at the end.\n\nPieces <b>snap onto their outline</b> and turn to match its arrow by " +
                           "themselves: pick one from the build bar and click near the outline.",
                    OnStart = () => Focus(new GridPos(4, 4)),
                },

                new Step
                {
                    Title = "1. Parts Feeder",
                    Text = "Pick <b>Parts Feeder</b> (Supply tab) and place it on the outline above the machine, its arrow pointing " +
                           "<b>down</b> at the machine.\n\n" +
                           "A feeder pushes parts onto the belt in front of it, and orders more from the supplier as it runs low.",
                    Glow = () => BuildButton("Parts Feeder", "Supply"),
                    Ghosts = new[] { TutorialLayout.Feeder },
                    Done = () => TutorialLayout.IsBuilt(G, TutorialLayout.Feeder),
                },

                new Step
                {
                    Title = "2. Tell it what to send",
                    Text = "<b>Right-click</b> or press <b>Esc</b> to stop building, then <b>click the feeder</b>. In its panel, open " +
                           "<b>Load a recipe's parts</b> and pick <b>Assemble Speaker</b>.\n\n" +
                           "It loads both lanes with the speaker's parts in the right ratio: two copper wires for every magnet and cone.",
                    Glow = () => Dropdown("Load a recipe's parts"),
                    Marker = () => Dropdown("Load a recipe's parts") == null ? WorldPos(TutorialLayout.Feeder.Origin) : (Vector3?)null,
                    Done = () =>
                    {
                        // Looks up the feeder standing on the layout's feeder tile.
                        var d = SpeakerFeeder();
                        // Checks only that all three speaker parts are listed on the feeder. The
                        // lane and the ratio are not checked.
                        return d != null && d.Items.Contains("copper_wire") && d.Items.Contains("magnet") && d.Items.Contains("speaker_cone");
                    },
                },

                new Step
                {
                    Title = "3. Belt into the machine",
                    Text = "Pick <b>Conveyor Belt</b> (Belts tab) and place one belt on the outline between the feeder and the " +
                           "machine, pointing <b>down</b>.\n\n" +
                           "A belt into a machine's back or sides fills its hoppers.",
                    Glow = () => BuildButton("Conveyor Belt", "Belts"),
                    Ghosts = new[] { TutorialLayout.FeederBelt },
                    Done = () => TutorialLayout.IsBuilt(G, TutorialLayout.FeederBelt),
                },

                new Step
                {
                    Title = "4. Belt out of the machine",
                    Text = "A machine puts what it makes onto a belt along its <b>front</b>. <b>Drag</b> a belt along the outline " +
                           "under the machine, from <b>left to right</b>, so it runs away from the machine.",
                    Glow = () => BuildButton("Conveyor Belt", "Belts"),
                    Ghosts = TutorialLayout.OutBelt.ToArray(),
                    Done = () => TutorialLayout.OutBelt.All(p => TutorialLayout.IsBuilt(G, p)),
                },

                new Step
                {
                    Title = "5. Shipping Port",
                    Text = "Pick <b>Shipping Port</b> (Supply tab) and place it on the outline at the end of the belt.\n\n" +
                           "Goods that reach it wait for a truck; you're paid when the truck drives off.",
                    Glow = () => BuildButton("Shipping Port", "Supply"),
                    Ghosts = new[] { TutorialLayout.Port },
                    Done = () => TutorialLayout.IsBuilt(G, TutorialLayout.Port),
                },

                new Step
                {
                    Title = "Watch the line run",
                    Text = "That's the whole line: <b>right-click</b> or press <b>Esc</b> to stop building.\n\n" +
                           "The feeder orders its parts; a truck brings them to the front entrance and a <b>forklift</b> drives " +
                           "the pallet over to the feeder. Parts go down the belt, speakers come out the front, ride to the port, " +
                           "and a truck takes them away.\n\n" +
                           "Nobody carries anything now: your handler leaves machines on a belt alone. Keep them for another machine, or let them go in <b>Staff</b>.",
                    Marker = () => WorldPos(TutorialLayout.Port.Origin),
                    Done = () =>
                    {
                        // Looks up the port on its first layout tile.
                        var port = FirstPort();
                        // Items still waiting for a truck count too, so the step ends when the
                        // first speaker reaches the port.
                        return port != null && port.ItemsSold + port.WaitingCount > 0;
                    },
                },

                new Step
                {
                    Title = "Your first product",
                    Text = "A <b>Door Buzzer</b> is a Simple Circuit Board, a Speaker and a button, and sells for far more than " +
                           "its parts.\n\nIt takes two research projects: <b>Through-Hole Boards</b>, so a machine makes the " +
                           "boards, and <b>Door Buzzers</b>.\n\nOpen <b>Research</b> (<b>T</b>) and <b>Start</b> " +
                           "<b>Through-Hole Boards</b> ($500). Sell speakers if you're short.",
                    Glow = () => ButtonInRow("Through-Hole Boards", "Start") ?? (VisualElement)Icon("research"),
                    Done = () => G.Research.Active?.Id == "tht_assembly" || G.Research.Active?.Id == "door_buzzers"
                              || Researched("tht_assembly") || Researched("door_buzzers"),
                },

                new Step
                {
                    Title = "Then Door Buzzers",
                    Text = "Through-Hole Boards takes a day, Door Buzzers ($350) half a day. When one finishes, open <b>Research</b> " +
                           "again and <b>Start</b> the other.\n\n" +
                           "Your speaker line keeps earning meanwhile. <b>3x</b> speeds things up.",
                    Glow = () =>
                    {
                        // With no research running, the glow points at the one still to start,
                        // Through-Hole Boards first.
                        if (G.Research.Active == null && !Researched("tht_assembly"))
                            return ButtonInRow("Through-Hole Boards", "Start") ?? (VisualElement)Icon("research");
                        // Reached only when Through-Hole Boards is done or running. The code above
                        // returns when it is neither.
                        if (G.Research.Active == null && !Researched("door_buzzers"))
                            return ButtonInRow("Door Buzzers", "Start") ?? (VisualElement)Icon("research");
                        // While research is running, or once both are done, the glow goes to the
                        // speed button.
                        return ButtonText("3x");
                    },
                    Status = () =>
                    {
                        // A running project takes priority in the status line.
                        var active = G.Research.Active;
                        if (active != null)
                        {
                            // Divides the remaining ticks by 10800 to get days. For example, a
                            // duration of 10800 with progress 5400 shows "0.5 day(s) left".
                            // Progress past the duration shows 0.0.
                            float days = (active.DurationTicks - G.Research.Progress) / 10800f;
                            return $"Researching {active.Name}: {Mathf.Max(0f, days):0.0} day(s) left.";
                        }
                        // Research is idle here. The status names the project that is still left.
                        if (Researched("tht_assembly")) return "Through-Hole Boards is done. Start Door Buzzers.";
                        if (Researched("door_buzzers")) return "Door Buzzers is done. Start Through-Hole Boards.";
                        // With neither project done and none running, the step text alone explains
                        // what to do.
                        return null;
                    },
                    Done = () => Researched("tht_assembly") && Researched("door_buzzers"),
                },

                new Step
                {
                    Title = "The buzzer line",
                    Text = "Your speaker line grows into a buzzer line, on the <b>glowing outlines</b> again:\n\n" +
                           "a <b>THT Board Line</b> beside the speaker machine drops boards onto the same belt, the belt runs on " +
                           "into a <b>second Simple Assembler</b> that makes the buzzers, and the shipping port moves to the end.",
                    OnStart = () => Focus(new GridPos(7, 3)),
                },

                new Step
                {
                    Title = "1. Move the port",
                    Text = "The belt needs the port's tile. <b>Click the Shipping Port</b>, press <b>M</b>, and click the outline at " +
                           "the far right. It keeps its settings.\n\n(Or demolish it with <b>X</b> and place a new one there.)",
                    Ghosts = new[] { TutorialLayout.BuzzerPort },
                    Marker = () => FirstPort() == null ? null : (Vector3?)WorldPos(TutorialLayout.Port.Origin),
                    Done = () => TutorialLayout.IsBuilt(G, TutorialLayout.BuzzerPort),
                },

                new Step
                {
                    Title = "2. THT Board Line",
                    Text = "Pick the <b>THT Board Line</b> (Boards tab) and place it on the big outline right of the speaker machine.\n\n" +
                           "It solders Simple Circuit Boards by itself and drops them onto the belt along its front.",
                    Glow = () => BuildButton("THT Board Line", "Boards"),
                    Ghosts = new[] { TutorialLayout.BoardLine },
                    Done = () => TutorialLayout.IsBuilt(G, TutorialLayout.BoardLine),
                },

                new Step
                {
                    Title = "3. Its parts feeder",
                    Text = "Place a <b>Parts Feeder</b> (Supply tab) on the outline above the board line, arrow pointing <b>down</b>, " +
                           "and one <b>Conveyor Belt</b> (Belts tab) between them, pointing down.",
                    Glow = () => TutorialLayout.IsBuilt(G, TutorialLayout.BoardFeeder) ? BuildButton("Conveyor Belt", "Belts")
                              : BuildButton("Parts Feeder", "Supply"),
                    Ghosts = new[] { TutorialLayout.BoardFeeder, TutorialLayout.BoardFeederBelt },
                    Done = () => TutorialLayout.IsBuilt(G, TutorialLayout.BoardFeeder) && TutorialLayout.IsBuilt(G, TutorialLayout.BoardFeederBelt),
                },

                new Step
                {
                    Title = "4. Load the board parts",
                    Text = "<b>Right-click</b> or press <b>Esc</b> to stop building, then <b>click the new feeder</b>. Open " +
                           "<b>Load a recipe's parts</b> and pick <b>Make Simple Circuit Board</b>.\n\n" +
                           "It orders the PCBs, chips, resistors, diodes, capacitors and solder by itself.",
                    Glow = () => Dropdown("Load a recipe's parts"),
                    Marker = () => Dropdown("Load a recipe's parts") == null ? WorldPos(TutorialLayout.BoardFeeder.Origin) : (Vector3?)null,
                    Done = () =>
                    {
                        // The board feeder's own tile, which differs from the speaker feeder's
                        // tile.
                        var d = G.World.At<LoadingDock>(TutorialLayout.BoardFeeder.Origin);
                        // Checks only for blank PCBs as a sign that the board recipe's parts were
                        // loaded.
                        return d != null && d.Items.Contains("pcb_blank");
                    },
                },

                new Step
                {
                    Title = "5. Carry the belt on",
                    Text = "Pick <b>Conveyor Belt</b> and <b>drag</b> along the outline where the port was, <b>left to right</b>, " +
                           "so the belt runs on towards the buzzer machine's spot.",
                    Glow = () => BuildButton("Conveyor Belt", "Belts"),
                    Ghosts = TutorialLayout.BeltExtension.ToArray(),
                    Done = () => TutorialLayout.BeltExtension.All(p => TutorialLayout.IsBuilt(G, p)),
                },

                new Step
                {
                    Title = "6. The buzzer machine",
                    Text = "Pick a <b>Simple Assembler</b> (Assembly tab) and place it on the square outline at the end of the belt.\n\n" +
                           "The belt runs into its side, bringing boards and speakers.",
                    Glow = () => BuildButton("Simple Assembler", "Assembly"),
                    Ghosts = new[] { TutorialLayout.Buzzer },
                    Done = () => TutorialLayout.IsBuilt(G, TutorialLayout.Buzzer),
                },

                new Step
                {
                    Title = "7. Make it build buzzers",
                    Text = "Stop building and <b>click the new machine</b>. It knows two recipes now, so pick " +
                           "<b>Assemble Door Buzzer</b> under <b>Recipe</b>.",
                    Glow = () => Dropdown("Recipe"),
                    Marker = () => Dropdown("Recipe") == null ? WorldPos(TutorialLayout.Buzzer.Origin + new GridPos(1, 1)) : (Vector3?)null,
                    Done = () => BuzzerMachine()?.Recipe?.Id == "assemble_door_buzzer",
                },

                new Step
                {
                    Title = "8. A feeder for buttons",
                    Text = "Boards and speakers come down the belt; the buttons need a feeder of their own.\n\n" +
                           "Place a <b>Parts Feeder</b> on the outline above the buzzer machine, arrow <b>down</b>, and one belt " +
                           "between them, pointing down.",
                    Glow = () => TutorialLayout.IsBuilt(G, TutorialLayout.ButtonFeeder) ? BuildButton("Conveyor Belt", "Belts")
                              : BuildButton("Parts Feeder", "Supply"),
                    Ghosts = new[] { TutorialLayout.ButtonFeeder, TutorialLayout.ButtonFeederBelt },
                    Done = () => TutorialLayout.IsBuilt(G, TutorialLayout.ButtonFeeder) && TutorialLayout.IsBuilt(G, TutorialLayout.ButtonFeederBelt),
                },

                new Step
                {
                    Title = "9. Send buttons",
                    Text = "Stop building and <b>click that feeder</b>. This one only needs to send buttons.\n\n" +
                           "In its panel, find <b>Left lane</b> and click the box beside <b>Send</b>, then pick <b>Tactile Button</b>. " +
                           "The feeder orders buttons by itself from then on.\n\n(A feeder has two lanes, one down each side of its belt. One is plenty here.)",
                    Glow = () => SendPicker(),
                    Marker = () => SendPicker() == null ? WorldPos(TutorialLayout.ButtonFeeder.Origin) : (Vector3?)null,
                    Status = () =>
                    {
                        // Looks up the feeder on the button feeder's layout tile.
                        var dock = ButtonFeederDock();
                        // Items that cannot be bought, such as boards or speakers loaded from a
                        // recipe, trigger the warning. An empty or buttons-only feeder shows no
                        // status.
                        if (dock == null || !dock.Items.Any(i => !G.Content.Item(i).Purchasable)) return null;
                        // Asks the player to remove the extra items, because the Done check below
                        // refuses them.
                        return "This feeder has boards or speakers on it: click Remove next to them, so only Tactile Button is left.";
                    },
                    Done = () =>
                    {
                        // The same feeder is looked up again here, because Status and Done run as
                        // separate calls.
                        var dock = ButtonFeederDock();
                        // Needs Tactile Buttons on the feeder and every listed item purchasable. A
                        // feeder loaded with the whole buzzer recipe therefore does not pass.
                        return dock != null && dock.Items.Contains("push_button") && dock.Items.All(i => G.Content.Item(i).Purchasable);
                    },
                },

                new Step
                {
                    Title = "10. Out to the port",
                    Text = "Last piece: <b>drag</b> a belt along the outline under the buzzer machine, <b>left to right</b>, so it ends at the port.",
                    Glow = () => BuildButton("Conveyor Belt", "Belts"),
                    Ghosts = TutorialLayout.BuzzerOut.ToArray(),
                    Done = () => TutorialLayout.BuzzerOut.All(p => TutorialLayout.IsBuilt(G, p)),
                },

                new Step
                {
                    Title = "Buzzers!",
                    Text = "Stop building and watch: boards and speakers ride the belt into the buzzer machine, it adds a button, " +
                           "and the buzzers go to the port. Each sells for about $34.\n\n" +
                           "The speaker machine and board line only drop what the buzzer machine has room for, so the belt never jams.",
                    Marker = () => WorldPos(TutorialLayout.BuzzerPort.Origin),
                    Status = () =>
                    {
                        // No status until the buzzer machine stands on its tile.
                        var m = BuzzerMachine();
                        if (m == null) return null;
                        // Keeps the inputs whose hopper holds none. For example, empty board and
                        // button hoppers give "Waiting for boards and buttons."
                        var starved = new[] { ("simple_board", "boards"), ("speaker", "speakers"), ("push_button", "buttons") }
                            .Where(x => Machine.Get(m.Input, x.Item1) == 0)
                            .Select(x => x.Item2)
                            .ToList();
                        // Names the missing inputs only while the machine is not crafting, so a
                        // machine that is still working never looks starved.
                        return $"Buzzers made: {m.CompletedCrafts}" + (starved.Count > 0 && !m.Crafting ? ". Waiting for " + string.Join(" and ", starved) + "." : ".");
                    },
                    Done = () =>
                    {
                        // Looks at the port on its moved position only.
                        var port = G.World.At<SellPort>(TutorialLayout.BuzzerPort.Origin);
                        // The moved port has sold speakers already, so only a buzzer counts here.
                        return port != null && (port.Waiting.ContainsKey(TutorialLayout.BuzzerItem) || G.TotalSold(TutorialLayout.BuzzerItem) > 0);
                    },
                },

                new Step
                {
                    Title = "Room to grow",
                    Text = "Your first plot is full. Buy the plot to the <b>east</b>: <b>click the empty land</b> under the arrow, then <b>Buy</b>.\n\n" +
                           "Each plot costs a little more than the last, plus a small daily rent.\n\n" +
                           "Short of cash? Let your lines run at <b>3x</b> (the port ships buzzers by itself) and sell what's in your stock room: <b>Storage (I)</b>, then <b>Sell all</b>.",
                    OnStart = () => Focus(Origin(TutorialLayout.EastPlot)),
                    Glow = () =>
                    {
                        // Without a Buy button, the stock room is where the money comes from.
                        VisualElement buy = Root.Query<Button>()
                            .Where(b => b.text != null && b.text.StartsWith("Buy for") && Visible(b)).First();
                        // The Buy button is found by its text prefix, and only when visible. When
                        // the plot window is open, that button wins.
                        if (buy != null) return buy;
                        // With no Buy button showing, nothing glows if the plot is already
                        // affordable or if there is nothing to sell.
                        if (G.Finance.CanAfford(G.Land.NextPlotPrice(G.Econ)) || SellableStock() <= 0) return null;
                        return Icon("stockroom");
                    },
                    Marker = () => G.Land.Owns(TutorialLayout.EastPlot) ? null : (Vector3?)WorldPos(Origin(TutorialLayout.EastPlot)),
                    Status = () =>
                    {
                        // The price of the next plot, read fresh each frame.
                        long price = G.Land.NextPlotPrice(G.Econ);
                        if (G.Finance.CanAfford(price)) return $"Price {Money.Format(price)}. You can afford it.";
                        // For example, a price of 5000 and cash of 3200 report 1800 short,
                        // formatted by Money.Format.
                        string short_ = $"Price {Money.Format(price)}: you're {Money.Format(price - G.Finance.Cash)} short.";
                        // Counts units the market accepts, as in SellableStock above.
                        int items = SellableStock();
                        // With nothing to sell, the status only suggests waiting at 3x.
                        if (items <= 0) return short_ + " Your lines keep earning: use 3x and wait, or sell more by hand.";
                        // Otherwise it tells the player how many units could be sold.
                        return short_ + $" {items} item(s) in the stock room can be sold: Storage (I), Sell all.";
                    },
                    Done = () => G.Land.Owns(TutorialLayout.EastPlot) || G.Land.Count > 1,
                },

                new Step
                {
                    Title = "Your port on the new land",
                    Text = "Your shipping port now sits <b>inside</b> your land instead of at its edge. It keeps working: ports and " +
                           "feeders go anywhere, and trucks load from the nearest edge.\n\n" +
                           "When you build on the new plot, it's worth moving it to the far edge: <b>click it</b>, press <b>M</b>, place it, " +
                           "and carry the belt on to it, so a line can run straight through.",
                    OnStart = () => Focus(TutorialLayout.BuzzerPort.Origin),
                    Marker = () => G.World.At<SellPort>(TutorialLayout.BuzzerPort.Origin) == null ? null : (Vector3?)WorldPos(TutorialLayout.BuzzerPort.Origin),
                },

                new Step
                {
                    Title = "You're in business!",
                    Text = "Your first product line is running, and you have room to grow.\n\n" +
                           "From here, follow the <b>Goals</b> panel on the left: each goal pays a cash reward. Next up: an " +
                           "<b>engineer</b> for faster research, <b>Power Electronics</b> and <b>Wall Chargers</b> for a second line " +
                           "on your new land.\n\n" +
                           "Your stock room is small. Your <b>warehouse</b> in town, at the west end of the main street, holds far more: " +
                           "in <b>Storage (I)</b>, <b>To warehouse</b> sends stock over and the <b>Warehouse</b> tab brings it back, " +
                           "and a shipping port can <b>Send to warehouse</b> instead of selling.\n\n" +
                           "Tip: machines only put things on a belt when the machine at its end has room, so a line never jams.\n\n" +
                           "<b>F1</b> opens How to Play any time. Good luck!",
                },
            };
        }

        // ==== the developer-mode jump menu ====

        private VisualElement MakeJumpMenu()
        {
            // Builds the jumps against the step list that already exists.
            var jumps = MakeJumps();
            // Entry 0 is a placeholder, so the jump entries are shifted by one in the dropdown.
            var choices = new List<string> { "Jump to…" };
            // Labels use the 1-based step number. A jump whose title matched no step shows as
            // "0.".
            choices.AddRange(jumps.Select(j => $"{j.Step + 1}. {j.Name}"));
            // Starts on the placeholder entry.
            var menu = new DropdownField(choices, 0);
            menu.AddToClassList("tut-jump");
            menu.RegisterValueChangedCallback(_ =>
            {
                // Converts the dropdown index back to a jump index. The placeholder gives -1,
                // which is ignored.
                int k = menu.index - 1;
                if (k < 0) return;
                // Resets to the placeholder without firing this callback again, so picking the
                // same jump a second time still triggers it.
                menu.SetValueWithoutNotify(choices[0]);
                // Runs after the reset, so the menu is already back on its placeholder when the
                // jump runs.
                JumpTo(jumps, k);
            });
            return menu;
        }

        /// <summary>
        /// Puts the game into the state that jump k expects, then restarts the tutorial on its
        /// step.
        /// </summary>
        private void JumpTo(List<Jump> jumps, int k)
        {
            // A jump whose title matched no step does nothing beyond this warning.
            if (jumps[k].Step < 0)
            {
                _ui.Toast($"Tutorial jump '{jumps[k].Name}': no step with that title.", NoticeKind.Warning);
                return;
            }
            // The jumps can't each ask for everything above their own point, so the cash they'd need is granted instead.
            G.DebugGrantCash(Money.Dollars(10000));
            // Runs the setup of every jump up to and including k, in list order. Jumping to "Watch
            // it run" therefore also grants Basic Automation through the "Your first machine"
            // setup.
            for (int i = 0; i <= k; i++)
            {
                // A failing setup is logged and the loop moves on to the next one, so one failure
                // does not stop the jump.
                try { jumps[i].Setup?.Invoke(); }
                catch (Exception e) { Debug.LogWarning($"Tutorial jump '{jumps[i].Name}': {e.Message}"); }
            }
            // Set one below the target step because Advance adds one, and Advance also clears the
            // old glow and outlines.
            _index = jumps[k].Step - 1;
            Advance();
            // Reports the 1-based step number.
            _ui.Toast($"Tutorial: jumped to step {jumps[k].Step + 1}, {jumps[k].Name}.", NoticeKind.Info);
        }

        /// <summary>
        /// The Setup actions depend on running in list order; JumpTo runs every earlier one first.
        /// </summary>
        private List<Jump> MakeJumps()
        {
            // Returns -1 when no step has this title, which JumpTo reports as a warning.
            int StepNamed(string title) => _steps.FindIndex(s => s.Title == title);
            return new List<Jump>
            {
                // The three hand-built boards the steps before it ask for.
                new() { Name = "Customer orders", Step = StepNamed("Customer orders"), Setup = () =>
                {
                    // Tops up to three hand-built boards. For example, with 1 built, it adds 2.
                    if (G.HandCraftedCount < 3) G.DebugInstantHandCraft("hand_simple_board", 3 - G.HandCraftedCount);
                }},
                // An order to claim, a board order if there is one.
                new() { Name = "Hire an assembler", Step = StepNamed("Hire an assembler"), Setup = () =>
                {
                    // Accepts an order only when none is active and none has been completed, so an
                    // order that is already running is left alone.
                    if (!G.ActiveOrders.Any() && G.OrdersCompleted == 0)
                    {
                        // Prefers a Simple Circuit Board offer and falls back to any offer. With
                        // no offers, nothing is accepted.
                        var offer = G.OrderOffers.FirstOrDefault(o => o.Item == "simple_board") ?? G.OrderOffers.FirstOrDefault();
                        if (offer != null) G.AcceptOrder(offer);
                    }
                }},
                new() { Name = "Research: Basic Automation", Step = StepNamed("Research: Basic Automation"), Setup = () =>
                {
                    // Hires an assembler only when there is none.
                    EnsureStaff(StaffRole.Assembler);
                    var bench = FirstWorkbench();
                    // Sets the bench recipe only when it has none, so an existing choice is kept.
                    if (bench != null && bench.StaffRecipe == null) G.SetBenchRecipe(bench, "hand_simple_board");
                    // Stocks ten boards' worth of each input. For example, an input needed twice
                    // per board is topped up to 20.
                    foreach (var input in G.Content.Recipe("hand_simple_board").Inputs) EnsureStock(input.Item, input.Count * 10);
                }},
                new() { Name = "Your first machine", Step = StepNamed("Your first machine"), Setup = () => EnsureResearch("basic_automation") },
                new() { Name = "Watch it run", Step = StepNamed("Watch it run"), Setup = () =>
                {
                    // Places the speaker machine only if it is not built yet, then sets its recipe
                    // only if it has none.
                    PlaceFixed(TutorialLayout.Assembler);
                    var machine = G.World.At<Machine>(TutorialLayout.Assembler.Origin);
                    if (machine != null && machine.Recipe == null) G.SetMachineRecipe(machine, "assemble_speaker");
                    // Stocks the same amounts the parts step asks the player to order.
                    foreach (var p in SpeakerParts) EnsureStock(p.id, p.amount);
                    // The material handler carries the parts to the machine.
                    EnsureStaff(StaffRole.MaterialHandler);
                }},
                new() { Name = "Your first line", Step = StepNamed("Your first line"), Setup = () =>
                {
                    // The speakers give the player something to sell toward research costs.
                    EnsureResearch("conveyor_belts");
                    EnsureStock("speaker", 5);
                }},
                new() { Name = "Watch the line run", Step = StepNamed("Watch the line run"), Setup = () =>
                {
                    // Places the feeder, its belt, every out-belt tile and the port, skipping any
                    // that are already built.
                    foreach (var p in new[] { TutorialLayout.Feeder, TutorialLayout.FeederBelt }.Concat(TutorialLayout.OutBelt).Concat(new[] { TutorialLayout.Port }))
                        PlaceFixed(p);
                    var feeder = G.World.At<LoadingDock>(TutorialLayout.Feeder.Origin);
                    // Loads the speaker recipe only when copper wire is not already listed, so an
                    // existing setup is not loaded twice.
                    if (feeder != null && !feeder.Items.Contains("copper_wire")) G.SetDockForRecipe(feeder, "assemble_speaker");
                }},
                new() { Name = "The buzzer line", Step = StepNamed("The buzzer line"), Setup = () =>
                {
                    // Both research projects the buzzer line needs.
                    EnsureResearch("tht_assembly");
                    EnsureResearch("door_buzzers");
                }},
                new() { Name = "Buzzers!", Step = StepNamed("Buzzers!"), Setup = () =>
                {
                    var port = G.World.At<SellPort>(TutorialLayout.Port.Origin);   // may still be standing where it was first put down
                    // Moves the existing port onto the buzzer port tile when that tile is still
                    // empty, so the port keeps its settings.
                    if (port != null && !TutorialLayout.IsBuilt(G, TutorialLayout.BuzzerPort)) G.Relocate(port, TutorialLayout.BuzzerPort.Origin, TutorialLayout.BuzzerPort.Facing);
                    // Places a new port only if none was moved there, for example when the first
                    // port was never built.
                    PlaceFixed(TutorialLayout.BuzzerPort);
                    // Places the board line, its feeder and belt, the belt extension, the buzzer
                    // machine, the button feeder and belt, and the buzzer out-belt, in that order.
                    foreach (var p in new[] { TutorialLayout.BoardLine, TutorialLayout.BoardFeeder, TutorialLayout.BoardFeederBelt }
                                          .Concat(TutorialLayout.BeltExtension).Concat(new[] { TutorialLayout.Buzzer, TutorialLayout.ButtonFeeder, TutorialLayout.ButtonFeederBelt })
                                          .Concat(TutorialLayout.BuzzerOut))
                        PlaceFixed(p);
                    var feeder = G.World.At<LoadingDock>(TutorialLayout.BoardFeeder.Origin);
                    // Loads the board recipe unless blank PCBs are already listed.
                    if (feeder != null && !feeder.Items.Contains("pcb_blank")) G.SetDockForRecipe(feeder, "make_simple_board");
                    var buzzer = G.World.At<Machine>(TutorialLayout.Buzzer.Origin);
                    // Switches the buzzer machine to the buzzer recipe unless it is already set to
                    // it.
                    if (buzzer != null && buzzer.Recipe?.Id != "assemble_door_buzzer") G.SetMachineRecipe(buzzer, "assemble_door_buzzer");
                    var bFeeder = G.World.At<LoadingDock>(TutorialLayout.ButtonFeeder.Origin);
                    // Sets lane 0 to send Tactile Buttons only, which matches what the "Send
                    // buttons" Done check accepts.
                    if (bFeeder != null && !bFeeder.Items.Contains("push_button")) G.SetDockLane(bFeeder, 0, new[] { new ItemAmount("push_button", 1) });
                }},
                new() { Name = "Room to grow", Step = StepNamed("Room to grow") },
                new() { Name = "Your port on the new land", Step = StepNamed("Your port on the new land"), Setup = () =>
                {
                    // Tries a normal purchase first. When it is refused, for example for lack of
                    // cash, the plot is granted outright.
                    if (!G.Land.Owns(TutorialLayout.EastPlot) && !G.BuyPlot(TutorialLayout.EastPlot).Ok)
                        G.DebugGrantLand(TutorialLayout.EastPlot);
                }},
            };
        }

        // ==== control and per-frame logic ====

        public void Tick()
        {
            // Covers the time before the first step, after the last step and after End.
            if (_index < 0 || _index >= _steps.Count) return;

            // Keep the card below the panels on the left.
            float below = _ui.LeftPanelsBottom;
            // Only when the left panels report a positive bottom edge. The card then sits 10 px
            // under them.
            if (below > 0f) _panel.style.top = below + 10f;

            // The step is read fresh each frame, because Advance may have changed the index.
            var step = _steps[_index];
            // Status is evaluated every frame so that counters stay live.
            string status = step.Status?.Invoke();
            _status.text = status ?? "";
            // Hides the label for an empty status, so it takes no space.
            Ui.Show(_status, !string.IsNullOrEmpty(status));

            // A step without a Done check waits for Next. Otherwise the check runs every frame,
            // before any glow work.
            if (step.Done != null && step.Done())
            {
                // Returns right after advancing, so this frame skips the glow and the pulse for
                // the step just finished.
                AudioManager.Play("cash", 0.25f, 0.30f, 0.06f);   // a small reward for the step done
                Advance();
                return;
            }

            // Find what to glow and where to build. These are searches over every visible
            // button on screen, so they run a few times a second instead of every frame.
            _findTimer -= Time.unscaledDeltaTime;
            // Runs on the first Tick of a step, because Advance zeroes the timer, and then every
            // FindInterval seconds.
            if (_findTimer <= 0f)
            {
                _findTimer = FindInterval;
                // A step with no Glow and no Done check glows its Next button. A step with a Done
                // check but no Glow glows nothing.
                SetGlow(step.Glow?.Invoke() ?? (step.Done == null ? _next : null));
                // Runs on the same timer, because IsBuilt is checked for every piece of the step.
                UpdateGhosts(step);
            }

            // Runs every frame so the animation stays smooth between searches.
            Pulse(step);
        }

        private void Advance()
        {
            // The first call moves from -1 to 0.
            _index++;
            // Clears the old step's glow and outlines before the new step may add its own.
            SetGlow(null);
            ClearGhosts();
            // Past the last step, the tutorial ends as completed rather than skipped.
            if (_index >= _steps.Count) { End(skipped: false); return; }
            var step = _steps[_index];
            // Saves the step in the game state, which End resets to -1.
            G.TutorialStep = _index;
            // Hands the step's pieces to the build tool, or null when the step has none.
            if (_ui.Build != null) _ui.Build.Guide = step.Ghosts;

            // For example, index 0 of 50 steps shows "STEP 1 OF 50".
            _count.text = $"TUTORIAL  ·  STEP {_index + 1} OF {_steps.Count}";
            _title.text = step.Title;
            _text.text = step.Text;

            // Some steps finish by themselves; those have no Next button.
            _next.text = _index == _steps.Count - 1 ? "Finish" : "Next";
            // Hidden keeps the button's space, so the card does not change size between steps.
            _next.style.visibility = step.Done == null ? Visibility.Visible : Visibility.Hidden;

            // Used by steps that point the camera at a tile.
            step.OnStart?.Invoke();
            // The file name comes from the zero-padded index. For example, index 7 plays
            // "Tutorial/step_07".
            AudioManager.PlayNarration($"Tutorial/step_{_index:00}");
            // Makes the next Tick search for the glow and outlines at once.
            _findTimer = 0f;
        }

        public void End(bool skipped)
        {
            // Guards against a second call, so Ended fires only once.
            if (_panel.parent == null) return;           // already ended
            // Uses the game this tutorial was made for, not whatever _ui.Game holds now.
            if (G != null) G.TutorialStep = -1;
            if (skipped) AudioManager.StopNarration();   // skipping ends narration; reaching the end lets the last line run out
            // Clears the build tool's guide pieces.
            if (_ui.Build != null) _ui.Build.Guide = null;
            // Removes the glow styles before the card goes, so the element ends up with its normal
            // look.
            SetGlow(null);
            ClearGhosts();
            // Detaching the card sets its parent to null, which makes later calls to End return at
            // once.
            _panel.RemoveFromHierarchy();
            // Destroys the arrow, the ring and any outlines together, as children of this object.
            if (_world != null) UnityEngine.Object.Destroy(_world.gameObject);
            // Completion gets no toast, only skipping does.
            if (skipped) _ui.Toast("Tutorial skipped. F1 opens How to Play any time.", NoticeKind.Info);
            // Raised last, after all cleanup, so listeners see the tutorial already gone.
            Ended?.Invoke();
        }

        /// <summary>Point the camera at a tile.</summary>
        private void Focus(GridPos tile)
        {
            // Without a camera rig, the focus is silently skipped.
            var cam = _ui.GameRoot.Rig;
            // Aims at the centre of the tile.
            if (cam != null) cam.Focus(WorldMap.TileCenter(tile));
        }

        // ==== glowing buttons ====

        private const float FindInterval = 0.2f;

        /// <summary>
        /// Moves the glow from the current element to e. Passing null only clears the glow.
        /// </summary>
        private void SetGlow(VisualElement e)
        {
            // The search runs every 0.2 s and usually finds the same element. Returning here keeps
            // that from resetting the pulse styles.
            if (e == _glowing) return;
            // Pulse wrote inline border, background and scale values. Setting them to
            // StyleKeyword.Null hands those properties back to the stylesheet.
            if (_glowing != null)
            {
                _glowing.RemoveFromClassList("tut-glow");
                _glowing.style.borderTopColor = _glowing.style.borderBottomColor = _glowing.style.borderLeftColor = _glowing.style.borderRightColor = StyleKeyword.Null;
                _glowing.style.backgroundColor = StyleKeyword.Null;
                _glowing.style.scale = StyleKeyword.Null;
            }
            // Pulse starts writing styles to the new element on the next frame.
            _glowing = e;
            _glowing?.AddToClassList("tut-glow");
        }

        private void Pulse(Step step)
        {
            // A value between 0 and 1 with a period of about 1.05 s, shared by the glow and the
            // outline alpha so they pulse together.
            float t = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f);

            if (_glowing != null)
            {
                // Blends from deep orange to pale yellow as t rises.
                var glow = Color.Lerp(new Color(1f, 0.55f, 0.05f, 1f), new Color(1f, 0.95f, 0.6f, 1f), t);
                _glowing.style.borderTopColor = _glowing.style.borderBottomColor = _glowing.style.borderLeftColor = _glowing.style.borderRightColor = glow;
                // The background alpha goes from 0.18 to 0.45.
                _glowing.style.backgroundColor = new Color(1f, 0.72f, 0.1f, Mathf.Lerp(0.18f, 0.45f, t));
                // Grows the element by up to 7%.
                _glowing.style.scale = new Scale(Vector3.one * Mathf.Lerp(1f, 1.07f, t));
            }

            // The bouncing arrow.
            var marker = step.Marker?.Invoke();
            // Hides the arrow and ring whenever the step has no marker or the marker returns null.
            _marker.gameObject.SetActive(marker.HasValue);
            if (marker.HasValue)
            {
                float time = Time.unscaledTime;
                // The pointer object goes to the marked spot, and the arrow and ring move relative
                // to it.
                _marker.position = marker.Value;
                // One minus the absolute sine: at |sin| = 0 the arrow is highest, at 2.4 + 0.35 =
                // 2.75, and at |sin| = 1 it is lowest, at 2.4. One bounce takes about 1.21 s.
                float bounce = 1f - Mathf.Abs(Mathf.Sin(time * 2.6f));
                _arrow.localPosition = Vector3.up * (ArrowHeight + 0.35f * bounce);
                // Goes from 0 to 1 over 1.25 s, then starts again.
                float beat = Mathf.Repeat(time * 0.8f, 1f);
                // Lifted slightly so the ring sits just above the floor.
                _ring.localPosition = Vector3.up * 0.04f;
                // The ring grows from half size to 1.4 times size on each beat.
                _ring.localScale = Vector3.one * Mathf.Lerp(0.5f, 1.4f, beat);
                var ringColor = _ringMaterial.color;
                // The ring fades from 0.75 to fully clear as it grows, so it vanishes at its
                // widest.
                ringColor.a = 0.75f * (1f - beat);
                // The ring uses its own material, so the fade affects nothing else.
                _ringMaterial.color = ringColor;
            }

            // Pulse the build ghost's alpha so it doesn't look like a solid block.
            var c = _ghostMaterial.color;
            // Replaces the 0.85 alpha given at creation with a value between 0.25 and 0.6, in step
            // with t.
            c.a = Mathf.Lerp(0.25f, 0.6f, t);
            _ghostMaterial.color = c;
        }

        // ==== finding elements in the UI ====

        private Button ButtonText(string text)
        {
            // Returns the first visible button whose text matches exactly, or null.
            return Root.Query<Button>().Where(b => b.text == text && Visible(b)).First();
        }

        /// <summary>
        /// Found by element name, with no visibility check, since the top-bar icons are looked up
        /// this way.
        /// </summary>
        private VisualElement Icon(string id) => Root.Q<Button>("icon-" + id);

        // The picker on a feeder lane, and the truck that brings a delivery in.
        private VisualElement SendPicker()
        {
            // Finds the visible "Send" label on a feeder lane. Its parent holds the picker button.
            var label = Root.Query<Label>(className: "picker-label").Where(l => l.text == "Send" && Visible(l)).First();
            // Null when no Send label is showing, which makes that step's Marker point at the
            // feeder instead.
            return label == null ? null : label.parent.Q<Button>(className: "picker-field");
        }

        private VisualElement PartsTruck()
        {
            // Looks the truck countdown up by element name.
            var truck = Root.Q<Label>("parts-truck");
            // Returns null when it is hidden, so the step's glow falls back to the 3x button.
            return (truck != null && Visible(truck)) ? truck : null;
        }

        // The Sell 1 button beside an item's name.
        private Button ItemSellButton(string itemId)
        {
            // Matches on the display name, as it appears in the Storage list.
            string name = G.Content.Item(itemId).Name;
            // Only labels with the name-col class count, so the same name elsewhere on screen is
            // ignored.
            var label = Root.Query<Label>(className: "name-col").Where(l => l.text == name && Visible(l)).First();
            if (label == null) return null;
            // Looks for Sell 1 among the label's siblings, under the same parent.
            return label.parent.Query<Button>().Where(b => b.text == "Sell 1").First();
        }

        // A "+N" beside a part in the catalogue.
        private Button ShopButton(string itemId, int n)
        {
            // Null once every speaker part is ordered, because MissingSpeakerPart then has nothing
            // to return.
            if (itemId == null) return null;
            string name = G.Content.Item(itemId).Name;
            // Here the name label sits inside a name-col element, one level deeper than in the
            // Storage rows.
            var label = Root.Query<Label>()
                .Where(l => l.text == name && Visible(l) && l.parent != null && l.parent.ClassListContains("name-col")).First();
            if (label == null) return null;
            // The grandparent is taken as the catalogue card that holds the +N buttons.
            var card = label.parent.parent;
            // For example, n = 10 looks for "+10".
            return card?.Query<Button>().Where(b => b.text == $"+{n}").First();
        }

        // The "Sell 1" button next to the item of the first active order.
        private Button OrderSellButton()
        {
            // Uses the first active order as listed, which is not necessarily the one ending
            // first.
            var order = G.ActiveOrders.FirstOrDefault();
            // Null when no order is active, so the step's glow falls back to the Storage icon.
            return order == null ? null : ItemSellButton(order.Item);
        }

        // A button on the row that mentions some text. Used where there's more than one "Accept" or
        // "Sell 1": the Sell 1 next to Simple Circuit Board, not the one next to any other product.
        private Button ButtonInRow(string rowText, string buttonText)
        {
            // The first visible button with this text that passes the row check.
            return Root.Query<Button>()
                .Where(b => b.text == buttonText && Visible(b) && RowHasText(b, rowText)).First();
        }

        // Walks up from the button; a container that holds another button with the same text is wider than its row.
        private static bool RowHasText(Button b, string text)
        {
            // Checks at most three ancestors, starting with the button's parent.
            var parent = b.parent;
            for (int up = 0; up < 3 && parent != null; up++, parent = parent.parent)
            {
                bool siblingsHaveIt = false;
                // Another button with the same text inside this ancestor means it spans several
                // rows, so the search stops with no match.
                parent.Query<Button>().Where(o => o != b && o.text == b.text).ForEach(_ => siblingsHaveIt = true);
                // For example, a Sell 1 on the Speaker row reaches the list that holds every Sell
                // 1 before it finds "Simple Circuit Board", so it returns false here.
                if (siblingsHaveIt) return false;
                // The nearest container that mentions the text is this button's row; no one else shares it.
                bool rowHasText = false;
                // A label match uses Contains, so text that appears inside a longer name also
                // counts.
                parent.Query<Label>().Where(l => l.text != null && l.text.Contains(text)).ForEach(_ => rowHasText = true);
                if (rowHasText) return true;
            }
            // Three levels up with no matching label: the button is not on a matching row.
            return false;
        }

        private DropdownField Dropdown(string label)
        {
            // Matches the dropdown's own label, and only when the dropdown is visible.
            return Root.Query<DropdownField>().Where(d => d.label == label && Visible(d)).First();
        }

        private Toggle ToggleLabel(string label)
        {
            // Matches the toggle's own label, and only when the toggle is visible.
            return Root.Query<Toggle>().Where(t => t.label == label && Visible(t)).First();
        }

        // Build-bar buttons have no label text, so this searches by the name label inside them,
        // and falls back to the tab that holds them.
        private VisualElement BuildButton(string name, string tab)
        {
            // Looks for a visible build-bar button whose inner build-name label matches.
            var byName = Root.Query<Button>(className: "build-btn")
                .Where(x => Visible(x) && x.Q<Label>(className: "build-name")?.text == name).First();
            // When the piece is not on the open tab, the glow goes to the tab button, named "tab-"
            // plus the tab.
            return byName ?? Root.Query<Button>().Where(x => Visible(x) && x.name == "tab-" + tab).First();
        }

        /// <summary>
        /// True when the element is attached to a panel, its own display is not None, and it and
        /// its ancestors are enabled.
        /// </summary>
        private static bool Visible(VisualElement e) =>
            e.panel != null && e.resolvedStyle.display != DisplayStyle.None && e.enabledInHierarchy;

        // ==== the bouncing arrow and the build outlines ====

        private Transform MakeMarker()
        {
            // The pointer starts at the origin of _world. Pulse moves it onto the marked spot.
            var pointer = new GameObject("TutorialPointer").transform;
            pointer.SetParent(_world, false);

            _arrow = new GameObject("Arrow").transform;
            // The arrow is a child of the pointer, so Pulse can bounce it without moving the ring.
            _arrow.SetParent(pointer, false);
            // Turned around the vertical axis: the point at the bottom, a shaft above it.
            Vector2[] profile =
            {
                new Vector2(0f, 0f),
                new Vector2(0.34f, 0.55f),
                new Vector2(0.14f, 0.55f),
                new Vector2(0.14f, 1.25f),
                new Vector2(0.1f, 1.33f),
                new Vector2(0f, 1.36f),
            };
            // 32 segments around the axis, with the tip at the pointer's origin.
            AddPart(_arrow, "Arrow", Lathe(profile, 32), _markerMaterial);

            _ring = new GameObject("Ring").transform;
            _ring.SetParent(pointer, false);
            // A band from radius 0.82 to 1 with 64 segments, scaled by Pulse.
            AddPart(_ring, "Ring", FlatRing(0.82f, 1f, 64), _ringMaterial);

            // Hidden until a step's Marker returns a position.
            pointer.gameObject.SetActive(false);
            return pointer;
        }

        /// <summary>
        /// Creates one child that draws a mesh with no shadows, so the glowing parts never darken
        /// the floor.
        /// </summary>
        private static void AddPart(Transform parent, string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // Uses sharedMesh and sharedMaterial, so the parts use the given mesh and material
            // themselves, not per-object copies.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        // A solid of revolution: each profile point is (radius, height).
        private static Mesh Lathe(Vector2[] profile, int segments)
        {
            // Every segment between two profile points becomes a band of quads around the vertical
            // axis.
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var tris = new List<int>();

            // Six profile points give five bands.
            for (int i = 0; i + 1 < profile.Length; i++)
            {
                Vector2 from = profile[i];
                Vector2 to = profile[i + 1];
                Vector2 along = to - from;
                // Perpendicular to the segment. It is flipped when it points inward, so every face
                // looks outward.
                Vector2 n = new Vector2(along.y, -along.x).normalized;
                if (n.x < 0f) n = -n;
                // A flat step inwards faces up.
                if (along.x < 0f && Mathf.Abs(along.y) < 0.0001f) n = Vector2.up;

                // The index of this band's first vertex, used below for its triangles.
                int start = verts.Count;
                // Makes segments + 1 columns, so the last column repeats the first angle and
                // closes the seam. Each band therefore adds 66 vertices at 32 segments.
                for (int s = 0; s <= segments; s++)
                {
                    float angle = s * Mathf.PI * 2f / segments;
                    float cos = Mathf.Cos(angle);
                    float sin = Mathf.Sin(angle);
                    // The profile normal turned by the same angle as the vertices, so the shading
                    // is smooth around the band.
                    var normal = new Vector3(n.x * cos, n.y, n.x * sin);
                    verts.Add(new Vector3(from.x * cos, from.y, from.x * sin));
                    normals.Add(normal);
                    verts.Add(new Vector3(to.x * cos, to.y, to.x * sin));
                    normals.Add(normal);
                }
                for (int s = 0; s < segments; s++)
                {
                    // Each column adds two vertices: v is on the lower edge, v + 1 on the upper
                    // edge, and v + 2 and v + 3 are the next column's pair.
                    int v = start + s * 2;
                    // Two triangles per quad.
                    tris.AddRange(new[] { v, v + 1, v + 3, v, v + 3, v + 2 });
                }
            }

            var mesh = new Mesh { name = "Lathe" };
            mesh.SetVertices(verts);
            // Normals are given per vertex, so they are not recalculated.
            mesh.SetNormals(normals);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // An arrow lying flat, pointing along +Z.
        private static Mesh FlatArrow()
        {
            // Vertices 0 to 3 are the shaft, from z = -0.36 to 0.02. Vertices 4 to 6 are the head,
            // from its 0.6-wide base at z = 0.02 to the tip at z = 0.38.
            var verts = new List<Vector3>
            {
                new Vector3(-0.09f, 0f, -0.36f),
                new Vector3(0.09f, 0f, -0.36f),
                new Vector3(0.09f, 0f, 0.02f),
                new Vector3(-0.09f, 0f, 0.02f),
                new Vector3(-0.3f, 0f, 0.02f),
                new Vector3(0.3f, 0f, 0.02f),
                new Vector3(0f, 0f, 0.38f),
            };
            // Two triangles for the shaft and one for the head.
            var tris = new List<int> { 0, 3, 2, 0, 2, 1, 4, 6, 5 };
            // The same triangles wound the other way, so it shows from below too.
            int oneSide = tris.Count;
            for (int i = 0; i < oneSide; i += 3)
            {
                // Swapping the last two indices reverses the winding, which gives six triangles in
                // all.
                tris.Add(tris[i]);
                tris.Add(tris[i + 2]);
                tris.Add(tris[i + 1]);
            }

            var mesh = new Mesh { name = "FlatArrow" };
            mesh.SetVertices(verts);
            // Every vertex gets an upward normal, including those used by the reversed triangles.
            mesh.SetNormals(verts.Select(_ => Vector3.up).ToList());
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // A flat ring on the ground, visible from both sides.
        private static Mesh FlatRing(float inner, float outer, int segments)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // segments + 1 pairs of vertices, one inner and one outer, so the last pair closes the
            // ring.
            for (int i = 0; i <= segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                verts.Add(dir * inner);
                verts.Add(dir * outer);
            }
            for (int i = 0; i < segments; i++)
            {
                int v = i * 2;
                // The quad between pair i and pair i + 1, wound one way.
                tris.AddRange(new[] { v, v + 3, v + 1, v, v + 2, v + 3 });
                // The same quad wound the other way, so the ring shows from both sides.
                tris.AddRange(new[] { v, v + 1, v + 3, v, v + 3, v + 2 });
            }

            var mesh = new Mesh { name = "Ring" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            // Normals are recalculated from the triangles instead of being set by hand.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Outlines for the step's pieces that aren't built yet, remade whenever
        /// how many are missing changes.</summary>
        private void UpdateGhosts(Step step)
        {
            // Steps without pieces keep no outlines.
            if (step.Ghosts == null) return;
            // The pieces that are not built yet.
            var missing = step.Ghosts.Where(p => !TutorialLayout.IsBuilt(G, p)).ToList();
            // Only the count is compared. The outlines are rebuilt whenever it changes, so placing
            // one tile of a belt drops its outline on the next search.
            if (missing.Count == _ghosts.Count) return;
            // Rebuilds all outlines instead of removing the one that was built.
            ClearGhosts();
            foreach (var p in missing) _ghosts.Add(MakeGhost(p));
        }

        /// <summary>
        /// A gold outline on every tile the piece covers, with an arrow laid flat on it showing
        /// which way it faces.
        /// </summary>
        private GameObject MakeGhost(TutorialLayout.Piece p)
        {
            // The building's definition supplies the footprint and the kind.
            var def = G.Content.Building(p.Building);
            var go = new GameObject("Ghost " + p.Building);
            // Parented to _world so End removes it.
            go.transform.SetParent(_world, false);

            // One tile outline for each tile of the piece's footprint at its facing.
            foreach (var tile in Entity.Footprint(def, p.Origin, p.Facing))
            {
                // Lifted 0.05 above the tile centre, so the outline is not hidden by the floor.
                var pos = TileCenter(tile) + Vector3.up * 0.05f;
                // A thin box of 0.9 by 0.9 that fills the tile.
                Palette.Box("Fill", go.transform, pos, new Vector3(0.9f, 0.02f, 0.9f), Gold);
                (Vector3 at, Vector3 size)[] edges =
                {
                    (new Vector3(0, 0, 0.42f), new Vector3(0.9f, 0.04f, 0.06f)),
                    (new Vector3(0, 0, -0.42f), new Vector3(0.9f, 0.04f, 0.06f)),
                    (new Vector3(0.42f, 0, 0), new Vector3(0.06f, 0.04f, 0.9f)),
                    (new Vector3(-0.42f, 0, 0), new Vector3(0.06f, 0.04f, 0.9f)),
                };
                // Four bars at 0.42 from the tile centre make the frame.
                foreach (var e in edges) Palette.Box("Frame", go.transform, pos + e.at, e.size, Gold);
            }

            foreach (var r in go.GetComponentsInChildren<MeshRenderer>())
            {
                // Picks the material by object name: the Fill boxes get the faint fill, and every
                // frame bar gets the pulsing outline material.
                r.sharedMaterial = r.gameObject.name == "Fill" ? _ghostFillMaterial : _ghostMaterial;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // Belts get no arrow; everything else gets one laid flat on top.
            if (def.Kind != BuildingKind.ConveyorBelt && def.Kind != BuildingKind.Splitter)
            {
                var arrow = new GameObject("Arrow").transform;
                arrow.SetParent(go.transform, false);
                // The arrow sits at the centre of the whole footprint, just above the outlines.
                arrow.position = FootprintCenter(def, p.Origin, p.Facing) + Vector3.up * 0.09f;
                // Points the arrow's +Z along the piece's facing direction.
                arrow.rotation = Quaternion.LookRotation(Dir(p.Facing));
                // Builds the shared flat arrow mesh the first time it is needed.
                AddPart(arrow, "Arrow", _flatArrow ?? (_flatArrow = FlatArrow()), _ghostArrowMaterial);
            }
            // UpdateGhosts keeps the returned object so it can be cleared later.
            return go;
        }

        private void ClearGhosts()
        {
            // Entries that are already destroyed, for example along with _world, compare equal to
            // null and are skipped.
            foreach (var g in _ghosts) if (g != null) UnityEngine.Object.Destroy(g);
            _ghosts.Clear();
        }

        /// <summary>
        /// The part list for ten speakers, at two wires each. MissingSpeakerPart takes the id from
        /// FirstOrDefault, which yields a default tuple with a null id once every part is covered.
        /// </summary>
        private static readonly (string id, string plural, int amount)[] SpeakerParts =
        {
            ("copper_wire", "wire",    20),
            ("magnet",      "magnets", 10),
            ("speaker_cone","cones",   10),
        };

        /// <summary>The middle tile of a plot.</summary>
        internal static GridPos Origin(ChunkPos c) =>
            new(c.X * 12 + 6, c.Y * 12 + 6);

        /// <summary>
        /// The centre of a tile in world space.
        /// </summary>
        internal static Vector3 WorldPos(GridPos p) => WorldMap.TileCenter(p);

        /// <summary>The sign over the entrance.</summary>
        internal static Vector3? CompanySignPosition()
        {
            // Finds the first SignText in the scene. When there is none, the rename step shows no
            // arrow.
            var sign = UnityEngine.Object.FindFirstObjectByType<SignText>();
            // The arrow points at the sign's own position.
            return sign == null ? null : (Vector3?)sign.transform.position;
        }

        private void EnsureResearch(string id)
        {
            // Completes the research only when it is not already completed.
            if (!G.Research.IsCompleted(id)) G.DebugCompleteResearch(id);
        }

        private void PlaceFixed(TutorialLayout.Piece p)
        {
            // Places the piece only if the layout check finds it missing, so repeated jumps do not
            // stack pieces.
            if (!TutorialLayout.IsBuilt(G, p)) G.Place(p.Building, p.Origin, p.Facing);
        }

        private void EnsureStaff(StaffRole role)
        {
            // Hires only when nobody in that role exists yet.
            if (!G.Staff.Any(s => s.Role == role)) G.DebugHire(role, 3);
        }

        private void EnsureStock(string item, int count)
        {
            // Adds only the difference. For example, with 4 in stock and 10 needed, it adds 6.
            if (G.Stockroom.Count(item) < count) G.DebugAddStock(item, count - G.Stockroom.Count(item));
        }

        private WorkbenchEntity FirstWorkbench()
        {
            // The first workbench in entity order, or null when there is none.
            return G.Entities.OfType<WorkbenchEntity>().FirstOrDefault();
        }
    }
}
