using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim.Machines;

namespace CircuitTycoon.Sim
{
    /// <summary>
    /// Plays the game over the ordinary player commands, for smoke tests and
    /// screenshots, thinking every 30 ticks.
    /// </summary>
    public sealed class Autopilot
    {
        private readonly GameState _g;
        private int _step;
        private long _nextThink;
        private readonly List<Step> _plan = new List<Step>();
        private long _handDoneAt = -1;

        /// <summary>Items made per day, measured once a day from the machines' completed crafts;
        /// hand-built boards start at eight.</summary>
        private readonly Dictionary<string, float> _perDay = new Dictionary<string, float> { ["simple_board"] = 8f };
        private readonly Dictionary<string, long> _madeBefore = new Dictionary<string, long>();
        private readonly HashSet<string> _produced = new HashSet<string>();
        private readonly HashSet<string> _consumed = new HashSet<string>();
        private readonly List<Machine> _machines = new List<Machine>();

        /// <summary>(feeder, part, second part-or-null): one entry per part a feeder buys.</summary>
        private readonly List<(LoadingDock Dock, string A, string B)> _docks = new List<(LoadingDock, string, string)>();

        /// <summary>Inputs of the machines still fed by handler carts.</summary>
        private readonly HashSet<string> _fed = new HashSet<string>();

        /// <summary>Room kept free in the stock room: an eighth of its capacity.</summary>
        private int StockReserve => _g.Econ.StockRoomCapacity / 8;

        /// <summary>The pieces placed for each station, keyed by recipe (with the machine's id where
        /// a recipe repeats).</summary>
        private readonly Dictionary<string, List<Entity>> _linePieces = new Dictionary<string, List<Entity>>();
        /// <summary>The stock room target for an item: its base target, scaled to fit the stock room.</summary>
        private int StockTarget(string item)
        {
            return (int)Math.Round(BaseTarget(item) * StockScale);
        }

        /// <summary>How much stock an item needs for the carted machines that use it: a cart's load,
        /// one load more if it has to be bought, and half a load more per extra machine.</summary>
        private int BaseTarget(string item)
        {
            if (!_g.Content.TryGetItem(item, out var def)) return 0;
            int users = _machines.Count(m => m.Recipe != null && Carted(m)
                                           && m.Recipe.Inputs.Any(i => i.Item == item));
            if (users == 0) return 0;
            int perCart = _g.Econ.CartLoad;
            // With a cart load of 40 and three carted users, a bought part needs 80 + 2 * 40 / 2 =
            // 120 and a made one 40 + 40 = 80. Integer division drops the half when the load is
            // odd.
            return def.Purchasable ? 2 * perCart + (users - 1) * perCart / 2
                                   : perCart + (users - 1) * perCart / 2;
        }

        /// <summary>Items held back in the stock room for prototypes: the machines using them are
        /// paused until the prototypes are built.</summary>
        private readonly HashSet<string> _held = new HashSet<string>();

        /// <summary>Problems hit while wiring machines, for tests: lines wired through the ordinary
        /// commands should hit none.</summary>
        public readonly List<string> Problems = new List<string>();
        private int _measuredDay = -1;

        /// <summary>How much stock every item gets, relative to the per-machine targets: 1 while the
        /// stock room has room for all of it, less (proportionally for every item) as the plan grows,
        /// so deep into the game each line keeps a share instead of the first ones taking the room.</summary>
        private double StockScale
        {
            get
            {
                int wanted = 0;
                foreach (var item in _fed) wanted += BaseTarget(item);
                int budget = _g.Econ.StockRoomCapacity - StockReserve;
                // Every target is scaled by the same factor. With 1,000 of room, a reserve of 125
                // and 1,750 wanted, each item gets 875 / 1,750 = 0.5 of its base target.
                return wanted > budget ? (double)budget / wanted : 1.0;
            }
        }

        /// <summary>The autopilot's spot plan, one entry per (line, recipe), filled by Line.</summary>
        private readonly Dictionary<string, Spot> _spots = new Dictionary<string, Spot>();
        /// <summary>The belt cells of each line, keyed by line name ("buzzer", "buzzer/sub").</summary>
        private readonly Dictionary<string, List<GridPos>> _belts = new Dictionary<string, List<GridPos>>();

        public Autopilot(GameState game)
        {
            _g = game;
            Add("Order parts for the first builds", OrderStarterParts);
            Add("Hand-build boards and speakers", HandBuildToUnlock);
            Add("Hire an assembler", HireAssembler);
            Add("Research Basic Automation", () => Research("basic_automation", 200));
            Add("Hire a material handler", HireHandler);
            // "buzzer" line (from x=2): tht_station, simple_assembler -> simple_assembler.
            Line("buzzer", 2, 1,
                ("simple_assembler", "assemble_door_buzzer"),
                new[] { ("tht_station", "make_simple_board"), ("simple_assembler", "assemble_speaker") });
            // "charger" line: tht_station -> simple_assembler, power boards first.
            Line("charger", 12, 1,
                ("simple_assembler", "assemble_wall_charger"),
                new[] { ("tht_station", "make_power_board") });
            // "lamp" line: three parallel branches -> module_assembler -> final.
            Line("lamp", 19, 1,
                ("module_assembler", "assemble_led_lamp"),
                new[] { ("pick_place", "make_led_array"), ("pick_place", "make_driver_board"), ("tht_station", "make_power_board") });
            // "calculator" line: keypad + logic -> module_assembler -> display -> final.
            Line("calculator", 37, 1,
                ("module_assembler", "assemble_calculator"),
                new[] { ("pick_place", "make_keypad_board"), ("pick_place", "make_logic_board") },
                (("simple_assembler", "assemble_lcd_module"), new[] { ("pick_place", "make_display_board") }));
            // "radio" line: tuner -> final <- module_assembler <- amp -> speakers -> audio module.
            Line("radio", 12, 13,
                ("final_assembly", "assemble_radio"),
                new[] { ("pick_place", "make_tuner_board"), ("tht_station", "make_power_board") },
                (("module_assembler", "assemble_audio_module"),
                 new[] { ("pick_place", "make_amp_board"), ("simple_assembler", "assemble_speaker") }));
            Add("Build the speaker machine", () => Station("buzzer", "assemble_speaker",
                "Speaker machine built in the small building. The handler carts copper wire, magnets and cones to it from the stock room, and the speakers back to be sold."));
            Add("Sell the small building's first 50 speakers", () => _g.TotalSold("speaker") >= 50);
            Add("Research Conveyor Belts", () => Research("conveyor_belts", 300));
            Add("Research Through-Hole Boards", () => Research("tht_assembly", 300));
            Add("Research Door Buzzers", () => Research("door_buzzers", 300));
            Add("Join the speaker machine to the buzzer line", () => Station("buzzer", "assemble_speaker",
                "Out of the small building: the speaker machine gets a parts feeder above it and a belt under its front."));
            Add("Build the buzzer line's circuit board station", () => Station("buzzer", "make_simple_board",
                "Circuit board station built beside it: boards and speakers drop onto the same belt."));
            Add("Build the door buzzer station", () => Station("buzzer", "assemble_door_buzzer",
                "Door buzzer station built at the end of the line: boards and speakers come down the belt, buttons from its feeder, and the buzzers go out to a shipping port. The first line runs with nobody carrying anything."));
            Add("Let the material handlers go", LetHandlersGo);
            Add("Hire an engineer", HireEngineer);
            Add("Research Power Electronics", () => Research("power_electronics", 400));
            Add("Buy the plot to the east", () => BuyPlot(1, 0, 400));
            Add("Build the charger line's power board station", () => Station("charger", "make_power_board",
                "Charger line started with its Power Supply Board station."));
            Add("Research Wall Chargers", () => Research("wall_chargers", 400));
            Add("Build the wall charger station", () => Station("charger", "assemble_wall_charger",
                "Wall charger station built: power boards down the belt, sockets and housings from its feeder."));
            Add("Research Surface-Mount Boards", () => Research("smt_assembly", 600));
            Add("Buy a plot for the lamp line", () => BuyPlot(2, 0, 600));
            Add("Build the lamp line's LED array station", () => Station("lamp", "make_led_array",
                "Lamp line started: an LED array station."));
            Add("Build the lamp line's LED driver station", () => Station("lamp", "make_driver_board",
                "LED driver station built on the lamp line."));
            Add("Build the lamp line's power board station", () => Station("lamp", "make_power_board",
                "Power Supply Board station built on the lamp line."));
            Add("Research Product Assembly (hand-build 2 lamp prototypes)", () => Research("product_assembly", 600));
            Add("Build the LED lamp station", () => Station("lamp", "assemble_led_lamp",
                "LED lamp station built at the end of the lamp line: three kinds of board come down one belt, in step."));
            
            Add("Research Microcontrollers", () => Research("microcontrollers", 800));
            Add("Buy a plot for the calculator line", () => BuyPlot(3, 0, 800));
            Add("Buy a second plot for the calculator line", () => BuyPlot(4, 0, 800));
            Add("Build the calculator line's display driver station", () => Station("calculator", "make_display_board",
                "Calculator line started: a display driver board station, feeding the LCD module station."));
            Add("Build the LCD module station", () => Station("calculator", "assemble_lcd_module",
                "LCD module station built: display boards come down its own short belt, and its modules drop onto the calculator line."));
            Add("Build the calculator line's keypad station", () => Station("calculator", "make_keypad_board",
                "Keypad board station built."));
            Add("Build the calculator line's logic board station", () => Station("calculator", "make_logic_board",
                "Logic board station built."));
            Add("Research the Pocket Calculator (hand-build 2 prototypes)", () => Research("pocket_calculator", 800));
            Add("Build the calculator station", () => Station("calculator", "assemble_calculator",
                "Calculator station built: keypad, logic board and LCD module down the line, batteries and cases from its feeder."));
            Add("Research Radio & Audio", () => Research("radio_audio", 1000));
            Add("Buy the plot to the north", () => BuyPlot(1, 1, 1000));
            Add("Buy a second plot for the radio line", () => BuyPlot(2, 1, 1000));
            Add("Build the radio line's amplifier station", () => Station("radio", "make_amp_board",
                "Radio line started: an amplifier board station, feeding the audio module station."));
            Add("Build the radio line's speaker station", () => Station("radio", "assemble_speaker",
                "A speaker station for the audio modules."));
            Add("Build the audio module station", () => Station("radio", "assemble_audio_module",
                "Audio module station built: amp boards and speakers come down its own belt; its modules drop onto the radio line."));
            Add("Build the radio line's tuner station", () => Station("radio", "make_tuner_board",
                "Tuner board station built."));
            Add("Build the radio line's power board station", () => Station("radio", "make_power_board",
                "Power Supply Board station built on the radio line."));
            Add("Research the Table Radio (hand-build 2 prototypes)", () => Research("table_radio", 1000));
            Add("Build the radio station", () => Station("radio", "assemble_radio",
                "Final Assembly Station built at the end of the radio line: tuner, audio module and power board come down the belt."));
            Add("Research Belt Logistics", () => Research("belt_logistics", 2000));
            Add("Research Filter Inserters", () => Research("filter_inserters", 2000));
            Add("Grow into an electronics empire ($250,000 in sales)", () => _g.IsGoalDone("lifetime_250k"));
        }

        private void Add(string name, Func<bool> run)
        {
            _plan.Add(new Step { Name = name, Run = run });
        }

        public void Update()
        {
            if (_g.IsGameOver || _g.Tick < _nextThink) return;
            _nextThink = _g.Tick + 30;
            KeepBusy();
            if (Finished) return;
            // A step's Run is called again on every think until it returns true; the plan only
            // ever moves forward, one step per think at most.
            if (_plan[_step].Run())
            {
                _step++;
                if (!Finished) Say(_plan[_step].Name + "...");
                else Say("Electronics empire! Every product is in production. The machines keep running; take over whenever you like.");
            }
        }

        public event Action<string> Said;
        public event Action<GridPos> LookAt;

        public bool Finished => _step >= _plan.Count;
        public string CurrentStep => Finished ? "Done" : _plan[_step].Name;

        public void Start() { Say(_plan[0].Name + "..."); }
        private void Say(string text) { Said?.Invoke(text); }

        private const int HandBuildTicks = 480;
        private const int ThinkInterval = 30;
        /// <summary>Warehouse stock kept back of an item the lines consume.</summary>
        private const int KeepForLines = 100;
        /// <summary>What a parts feeder is topped up to per item.</summary>
        private const int DockTarget = 150;
        private long _nextHandlerHire;
        private int _handBuilt;

        // ------------------------------------------------------------------ phases

        private bool OrderStarterParts()
        {
            Stock(_g.Content.Recipe("hand_simple_board"), 4);
            Stock(_g.Content.Recipe("hand_speaker"), 3);
            LookAt?.Invoke(GameState.StartingWorkbenchPos);
            return true;
        }

        /// <summary>Hand-builds until the Basic Automation prototype requirement is met, two boards
        /// to every speaker.</summary>
        private bool HandBuildToUnlock()
        {
            int need = _g.Content.Research("basic_automation").RequiredHandCrafts;
            if (_g.ActiveHandCraft != null)
            {
                // A craft lasts 480 ticks; it is finished on the first think after that time.
                if (_g.Tick < _handDoneAt) return false;
                _g.FinishHandCraft();
                _handDoneAt = -1;
                _handBuilt++;
                return false;
            }
            if (_g.HandCraftedCount >= need) return true;
            // Builds go board, board, speaker, repeating, by the count of builds the Autopilot finished.
            var recipe = _g.Content.Recipe(_handBuilt % 3 == 2 ? "hand_speaker" : "hand_simple_board");
            Stock(recipe, 3);
            if (_g.BeginHandCraft(recipe.Id).Ok)
            {
                _handDoneAt = _g.Tick + HandBuildTicks;
                Say($"Building a {recipe.Name} by hand ({_g.HandCraftedCount + 1} of {need}).");
            }
            return false;
        }

        private bool HireAssembler()
        {
            var bench = Workbench();
            var candidate = _g.Applicants.Where(a => a.Role == StaffRole.Assembler)
                              .OrderByDescending(a => a.Skill).FirstOrDefault();
            // With no assembler applicant or no workbench the step is skipped, not waited on.
            if (candidate == null || bench == null) return true;
            if (_g.Finance.Cash < candidate.Wage(_g.Content) + Money.Dollars(300)) return false;
            if (!_g.Hire(candidate).Ok) return false;
            _g.AssignToBench(candidate, bench);
            _g.SetBenchRecipe(bench, "hand_simple_board");
            Stock(bench.StaffRecipe, 6);
            Say($"Hired {candidate.Name} ({candidate.Stars}) to build circuit boards at the workbench.");
            LookAt?.Invoke(GameState.StartingWorkbenchPos);
            return true;
        }

        private bool HireHandler()
        {
            if (_g.Staff.Any(s => s.Role == StaffRole.Handler)) return true;
            var candidate = _g.Applicants.Where(a => a.Role == StaffRole.Handler)
                              .OrderByDescending(a => a.Skill).FirstOrDefault();
            if (candidate == null) return false;
            if (_g.Finance.Cash < candidate.Wage(_g.Content) + Money.Dollars(200)) return false;
            if (!_g.Hire(candidate).Ok) return false;
            Say($"Hired {candidate.Name} ({candidate.Stars}), a material handler: they push a cart between the stock room and the machines.");
            return true;
        }

        private bool LetHandlersGo()
        {
            // Handlers stay while any machine still depends on carts; the step still counts as
            // done.
            if (_machines.Any(Carted)) return true;
            var let = _g.Staff.Where(s => s.Role == StaffRole.Handler).ToList();
            foreach (var s in let) _g.Fire(s);
            if (let.Count > 0) Say($"Let the {let.Count} material handler(s) go: every machine is on a belt, fed by parts feeders.");
            return true;
        }

        private bool HireEngineer()
        {
            var candidate = _g.Applicants.Where(a => a.Role == StaffRole.Engineer)
                              .OrderByDescending(a => a.Skill).FirstOrDefault();
            // No engineer applicant: the plan waits up to day 40, then goes on without one.
            if (candidate == null) return _g.Day > 40;
            if (_g.Finance.Cash < candidate.Wage(_g.Content) + Money.Dollars(1500)) return false;
            if (!_g.Hire(candidate).Ok) return false;
            Say($"Hired {candidate.Name} ({candidate.Stars}), an engineer, to speed up research.");
            return true;
        }

        private bool Research(string id, long reserve)
        {
            if (_g.Research.IsCompleted(id)) return true;
            if (_g.Research.Active != null) return false;
            var def = _g.Content.Research(id);
            if (_g.Finance.Cash < def.Cost + Money.Dollars(reserve)) return false;
            if (_g.StartResearch(id).Ok) Say($"Started researching {def.Name} ({Money.Format(def.Cost)}).");
            // Starting research never finishes the step; it returns true only once the research is
            // complete.
            return false;
        }

        private bool BuyPlot(int x, int y, long reserve)
        {
            var at = new ChunkPos(x, y);
            if (_g.Land.Owns(at)) return true;
            long price = _g.Land.NextPlotPrice(_g.Econ);
            if (_g.Finance.Cash < price + Money.Dollars(reserve)) return false;
            var r = _g.BuyPlot(at);
            // A failed purchase is logged and the step is passed over so the plan keeps going.
            if (!r.Ok) { Problem($"Couldn't buy plot {x}: {r.Error}"); return true; }
            Say($"Bought plot ({x}, {y}) for {Money.Format(price)}. That's {_g.Land.Count} plots.");
            LookAt?.Invoke(new GridPos(x * 12 + 6, y * 12 + 6));
            return true;
        }

        /// <summary>Plans one line's spots and belts from x0: a sub-line's stations on row y + 3 with
        /// their belt on row y + 2 and the sub-line's own station on row y + 1, then the feeding
        /// stations on row y + 1, and the final station at the end on row y, with the line's belt
        /// along row y up to it.</summary>
        private void Line(string line, int x0, int y, (string Building, string Recipe) final,
            (string Building, string Recipe)[] feeders,
            ((string Building, string Recipe), (string Building, string Recipe)[])? sub = null)
        {
            int x = x0;
            int mainStart = int.MaxValue;
            if (sub != null)
            {
                int subStart = x;
                foreach (var (building, recipe) in sub.Value.Item2)
                {
                    // Spots are keyed "line:recipe", so one recipe can appear only once per line.
                    _spots[line + ":" + recipe] = new Spot { Line = line, Building = building, Recipe = recipe,
                                                             At = new GridPos(x, y + 3), Belt = line + "/sub" };
                    // Stations sit one cell apart: each next one starts one cell past the previous
                    // one's width.
                    x += _g.Content.Building(building).Width + 1;
                }
                var (subBuilding, subRecipe) = sub.Value.Item1;
                _spots[line + ":" + subRecipe] = new Spot { Line = line, Building = subBuilding, Recipe = subRecipe,
                                                            At = new GridPos(x, y + 1), Belt = line };
                // The sub-belt runs from the first sub-station up to, but not under, the
                // sub-line's own station.
                _belts[line + "/sub"] = Enumerable.Range(subStart, x - subStart).Select(bx => new GridPos(bx, y + 2)).ToList();
                mainStart = x;
                x += _g.Content.Building(subBuilding).Width + 1;
            }
            foreach (var (building, recipe) in feeders)
            {
                _spots[line + ":" + recipe] = new Spot { Line = line, Building = building, Recipe = recipe,
                                                         At = new GridPos(x, y + 1), Belt = line };
                mainStart = Math.Min(mainStart, x);
                x += _g.Content.Building(building).Width + 1;
            }
            var (finalBuilding, finalRecipe) = final;
            _spots[line + ":" + finalRecipe] = new Spot { Line = line, Building = finalBuilding, Recipe = finalRecipe,
                                                          At = new GridPos(x, y), Final = true };
            // The main belt stops one cell short of the final station, which stands at x on row y.
            _belts[line] = Enumerable.Range(mainStart, x - mainStart).Select(bx => new GridPos(bx, y)).ToList();
            // All spots so far are rescanned, which only re-adds items already in the set.
            foreach (var spot in _spots.Values)
                foreach (var input in _g.Content.Recipe(spot.Recipe).Inputs)
                    _consumed.Add(input.Item);
        }

        /// <summary>Builds one station in its spot: a belt and a parts feeder behind it when it has
        /// bought inputs, its line's belt, and for the final station a belt out to a sell port. Until
        /// the final station stands, a sell port at its spot takes what comes down the line.</summary>
        private bool Station(string line, string recipe, string story)
        {
            var spot = _spots[line + ":" + recipe];
            var def = _g.Content.Building(spot.Building);
            var recipeDef = _g.Content.Recipe(recipe);
            bool beltUnlocked = _g.IsBuildingUnlocked("belt");
            var pieces = new List<Piece> { new Piece(spot.Building, spot.At, Direction.North) };
            int southRow = spot.At.Y + def.Height - 1;
            // Each station with buyable inputs gets its own feeder.
            var buyableInputs = recipeDef.Inputs.Where(i => _g.Content.Item(i.Item).Purchasable).ToList();
            // The feeder buys them itself once it exists.
            if (beltUnlocked && buyableInputs.Count > 0)
            {
                pieces.Add(new Piece("belt", new GridPos(spot.At.X, southRow + 1), Direction.South));
                pieces.Add(new Piece("loading_dock", new GridPos(spot.At.X, southRow + 2), Direction.South));
            }
            if (beltUnlocked && spot.Belt != null)
                foreach (var cell in _belts[spot.Belt]) pieces.Add(new Piece("belt", cell, Direction.East));
            if (beltUnlocked && spot.Final)
                foreach (var cell in _belts[line]) pieces.Add(new Piece("belt", cell, Direction.East));
            var end = _spots.Values.First(sp => sp.Line == line && sp.Final);
            if (beltUnlocked && spot.Final)
            {
                // The final station's products go out along two belts to a sell port.
                pieces.Add(new Piece("belt", new GridPos(spot.At.X, spot.At.Y - 1), Direction.East));
                pieces.Add(new Piece("belt", new GridPos(spot.At.X + 1, spot.At.Y - 1), Direction.East));
                pieces.Add(new Piece("sell_port", new GridPos(spot.At.X + 2, spot.At.Y - 1), Direction.East));
            }
            else if (beltUnlocked && spot.Belt == line && !(_g.World.At(end.At) is Machine))
                pieces.Add(new Piece("sell_port", end.At, Direction.East));
            // Cells already holding the right building are skipped, so calling Station again for a
            // spot only builds what changed, for example once belts are unlocked.
            var missing = pieces.Where(pc =>
            {
                var at = _g.World.At(pc.At);
                return at == null || at.Def.Id != pc.Building;
            }).ToList();
            long cost = missing.Sum(pc => _g.Content.Building(pc.Building).Cost);
            // $250 stays in hand beyond the pieces' cost; until then the step waits and is tried
            // again on the next think.
            if (_g.Finance.Cash < cost + Money.Dollars(250)) return false;
            // A sell port left at the final spot by earlier stations has to go before the final
            // machine can be placed there.
            if (spot.Final && _g.World.At(spot.At) is SellPort removablePort)
                _g.Remove(removablePort.Origin);
            var built = new List<Entity>();
            Machine? station = _g.World.At(spot.At) as Machine;
            foreach (var piece in missing)
            {
                var r = _g.Place(piece.Building, piece.At, piece.Facing, out var entity);
                if (!r.Ok) { Problem($"{line} line: couldn't place {_g.Content.Building(piece.Building).Name} at {piece.At}: {r.Error}"); continue; }
                built.Add(entity);
                if (entity is Machine m) station = m;
                else if (entity is LoadingDock d) LoadFeeder(d, buyableInputs);
                else if (entity is SellPort port && spot.Final == false && piece.At == end.At)
                    _g.SetPortToStockRoom(port, true);
            }
            // No machine was placed or found at the spot: the step still counts as done so the
            // plan can't stall on it.
            if (station == null) return true;
            // The first time a machine is seen it is set up; later passes (the buzzer speaker step
            // runs twice) only record the new pieces.
            if (!_machines.Contains(station)) Setup(station, recipe, built);
            else
            {
                // The key takes the count of new pieces so a second pass for a machine already set
                // up never overwrites the first pass's entry; two passes adding the same number of
                // pieces would still collide.
                _linePieces[recipe + "#" + station.Id + "+" + built.Count] = built;
                // New belts can turn a carted machine belt-fed, so the set of carted inputs is
                // rebuilt.
                RecountFed();
            }
            Say(story);
            LookAt?.Invoke(spot.At);
            return true;
        }

        /// <summary>Loads a feeder with its machine's bought inputs, split over its two lanes, and
        /// sets it to buy what it runs short of.</summary>
        private void LoadFeeder(LoadingDock feeder, List<ItemAmount> parts)
        {
            // Heaviest first, each part goes to the lane with the smaller load, at most four
            // parts to a lane.
            var lanes = new[] { new List<ItemAmount>(), new List<ItemAmount>() };
            var load = new int[2];
            foreach (var p in parts.OrderByDescending(p => p.Count))
            {
                // Lane choice: a full lane (four parts) forces the other one; otherwise the
                // lighter lane wins, ties to lane 0. Parts of 5, 3, 2 and 1 go 5 to lane 0, 3 to
                // lane 1, 2 to lane 1 (3 < 5), then 1 to lane 0 (5 = 5).
                int f = lanes[0].Count >= 4 ? 1 : lanes[1].Count >= 4 ? 0 : (load[0] <= load[1] ? 0 : 1);
                lanes[f].Add(p); load[f] += p.Count;
            }
            for (int lane = 0; lane < 2; lane++)
            {
                var r = _g.SetDockLane(feeder, lane, lanes[lane]);
                if (!r.Ok) Problem($"Parts feeder at {feeder.Origin}: {r.Error}");
            }
            _g.SetDockAutoBuy(feeder, true);
            foreach (var p in parts) _docks.Add((feeder, p.Item, null));
        }

        private void Setup(Machine machine, string recipe, List<Entity> pieces)
        {
            var setup = _g.SetMachineRecipe(machine, recipe);
            if (!setup.Ok) Problem($"{machine.Def.Name} at {machine.Origin}: {setup.Error}");
            _machines.Add(machine);
            _linePieces[recipe + (_linePieces.ContainsKey(recipe) ? "#" + machine.Id : "")] = pieces;
            var def = _g.Content.Recipe(recipe);
            foreach (var output in def.Outputs) _produced.Add(output.Item);
            foreach (var input in def.Inputs) _consumed.Add(input.Item);
            if (_held.Any(h => def.Inputs.Any(i => i.Item == h)))
                _g.SetPaused(machine, true);
            RecountFed();
            // Only carted machines need a handler to reach them.
            if (Carted(machine) && !_g.HandlerCanReach(machine))
                Problem($"{machine.Def.Name} at {machine.Origin}: handlers can't reach it.");
        }

        /// <summary>A machine fed by handlers' carts, with no belt in or out.</summary>
        private bool Carted(Machine m) => m.HandlerFed && !_g.IsBeltFed(m) && !_g.HasOutputBelt(m);
        private void RecountFed()
        {
            _fed.Clear();
            foreach (var m in _machines)
                if (m.Recipe != null && Carted(m))
                    foreach (var i in m.Recipe.Inputs) _fed.Add(i.Item);
        }

        /// <summary>Records a problem and says it for the player.</summary>
        private void Problem(string text) { Problems.Add(text); Say(text); }

        /// <summary>Measures production, manages cash, takes orders, sells spare stock, tops up
        /// parts, hires handlers where carts fall behind, builds prototypes, and keeps the
        /// workbench's assembler in parts.</summary>
        private void KeepBusy()
        {
            MeasureRates();
            ManageCash();
            TakeOrders();
            SellSurplus();
            TopUpParts();
            HireMoreHandlers();
            BuildPrototypes();
            var bench = Workbench();
            if (bench != null && _g.AssemblerAt(bench) != null && bench.StaffRecipe != null)
                Stock(bench.StaffRecipe, 6);
        }

        private void MeasureRates()
        {
            if (_g.Day == _measuredDay) return;
            _measuredDay = _g.Day;
            var now = new Dictionary<string, long>();
            // Crafts are summed over every machine making the same output, so a day's rate is the
            // whole factory's, not one machine's.
            foreach (var m in _g.Entities.OfType<Machine>())
                if (m.Recipe != null && _produced.Contains(m.Recipe.Outputs[0].Item))
                    now[m.Recipe.Outputs[0].Item] = now.TryGetValue(m.Recipe.Outputs[0].Item, out var t) ? t + m.CompletedCrafts : m.CompletedCrafts;
            foreach (var kv in now)
            {
                // The first day an item is seen only records a baseline; its rate shows up from
                // the next day on.
                if (_madeBefore.TryGetValue(kv.Key, out var before)) _perDay[kv.Key] = kv.Value - before;
                _madeBefore[kv.Key] = kv.Value;
            }
        }

        /// <summary>Borrows up to $1,000 when cash falls under $150, and past the early steps repays
        /// the loan down to $15,000 in hand once cash passes $20,000.</summary>
        private void ManageCash()
        {
            long cash = _g.Finance.Cash;
            if (cash < Money.Dollars(150))
            {
                // Borrowing is capped by the loan room left; with no room, borrow is zero or less
                // and nothing is taken.
                long borrow = Math.Min(_g.MaxLoan - _g.Finance.LoanPrincipal, Money.Dollars(1000));
                if (borrow > 0 && _g.TakeLoan(borrow).Ok) Say($"Cash is low: borrowed {Money.Format(borrow)}.");
            }
            else if (_g.Finance.LoanPrincipal > 0 && cash > Money.Dollars(20000) && !Finished && _step > 20)
                _g.RepayLoan(Math.Min(_g.Finance.LoanPrincipal, cash - Money.Dollars(15000)));
        }

        /// <summary>Whether the autopilot can make an item: boards by hand, or anything its machines produce.</summary>
        private bool CanSupply(string item) => item == "simple_board" || _produced.Contains(item);

        /// <summary>Takes one sensible customer order at a time, if a queue slot is free.</summary>
        private void TakeOrders()
        {
            if (_g.ActiveOrders.Count() >= _g.MaxActiveOrders) return;
            // Items a line consumes are kept out of orders so sales don't starve the lines.
            var offer = _g.OrderOffers.Where(o => CanSupply(o.Item) && !_consumed.Contains(o.Item)
                                                    && _g.ActiveOrders.All(a => a.Item != o.Item))
                .Where(o => o.Quantity <= o.Days * (_perDay.TryGetValue(o.Item, out var rate) ? rate : 0f) * 0.75f)
                .OrderByDescending(o => o.Total).FirstOrDefault();
            if (offer == null || !_g.AcceptOrder(offer).Ok) return;
            Say($"Took an order from {offer.Customer}: {offer.Quantity} x {_g.Content.Item(offer.Item).Name} in {offer.Days} days " +
                    $"at {Money.Format(offer.UnitPrice)} each, plus a {Money.Format(offer.Bonus)} bonus.");
        }

        /// <summary>What the stock room keeps of one item before any is sold: twice its target if
        /// carted machines use it, at least what accepted orders still need, plus two prototypes'
        /// worth of parts.</summary>
        private int Keep(string item)
        {
            // Twice the scaled target, so the sell pass never drains a carted input below what a
            // top-up aims for.
            int keep = _fed.Contains(item) ? 2 * StockTarget(item) : 0;
            keep = Math.Max(keep, _g.ActiveOrders.Where(o => o.Item == item).Sum(o => o.Remaining));
            var proto = PrototypeRecipe();
            var consume = proto?.Inputs.FirstOrDefault(i => i.Item == item);   // parts reserved for prototypes
            // Two prototypes' worth is added on top of the larger of the line and order needs.
            if (consume.HasValue) keep += consume.Value.Count * 2;
            return keep;
        }

        /// <summary>How many of an item are on their way to the stock room right now, so a trip
        /// under way counts against the target and the stock room isn't topped up twice.</summary>
        private int ComingToStock(string item) =>
            _g.Transfers.Where(t => !t.ToWarehouse && t.DockId == 0 && t.Item == item).Sum(t => t.Count);

        /// <summary>Sells what no machine or order still needs, brings spare warehouse stock back to
        /// the stock room, and sends the biggest surplus to the warehouse when the stock room is full.</summary>
        private void SellSurplus()
        {
            foreach (var kv in _g.Stockroom.Items.ToList())
            {
                if (!_g.Content.TryGetItem(kv.Key, out var def) || !def.Sellable || def.Category == ItemCategory.RawMaterial) continue;
                int surplus = kv.Value - Keep(kv.Key);
                if (surplus > 0) _g.SellFromStockroom(kv.Key, surplus);
            }
            // Finished goods in the warehouse come back up to the stock room, where they can be
            // sold, keeping a line's worth of items the lines consume.
            foreach (var kv in _g.Warehouse.Items.ToList())
            {
                if (!_g.Content.TryGetItem(kv.Key, out var def) || !def.Sellable || def.Category == ItemCategory.RawMaterial) continue;
                // Items held for prototypes, or already on their way up, stay where they are.
                if (_held.Contains(kv.Key) || ComingToStock(kv.Key) > 0) continue;
                int surplus = kv.Value - (_consumed.Contains(kv.Key) ? KeepForLines : 0);
                // At most 500 at a time and within the stock room's free space, in lots of at least 50.
                surplus = Math.Min(surplus, Math.Min(500, _g.StockRoomFreeSpace - StockReserve));
                if (surplus >= 50) _g.BringFromWarehouse(kv.Key, surplus);
            }
            // With the stock room full, the biggest surplus goes to the warehouse.
            if (_g.StockRoomFreeSpace < StockReserve)
            {
                string? big = null; int bigSurplus = 0;
                foreach (var kv in _g.Stockroom.Items)
                {
                    // Only what exceeds both Keep and the stock target counts as surplus here.
                    int surplus = kv.Value - Math.Max(Keep(kv.Key), StockTarget(kv.Key));
                    if (surplus > bigSurplus) { big = kv.Key; bigSurplus = surplus; }
                }
                // Moves of under 20 are skipped so nearly full stock rooms don't trigger tiny
                // transfers every think.
                if (big != null && bigSurplus >= 20 && _g.SendToWarehouse(big, bigSurplus).Ok)
                    Say($"The stock room is nearly full: sent {bigSurplus} spare {_g.Content.Item(big).Name}s to the warehouse.");
            }
        }

        /// <summary>Tops every feeder's bought parts up to DockTarget once they fall under 75, and
        /// every fed item in the stock room up to its target once it falls under half of it.</summary>
        private void TopUpParts()
        {
            if (_g.Finance.Cash < Money.Dollars(300)) return;     // dock parts are too precious when cash is tight
            foreach (var (feeder, one, two) in _docks)
                foreach (var item in new[] { one, two }.Where(i => i != null).Distinct())
                {
                    if (!_g.Content.Item(item).Purchasable) continue;
                    int have = feeder.Count(item) + _g.IncomingToDock(feeder, item);
                    // Under 75 on hand plus incoming, the feeder is bought back up to 150.
                    if (have < 75) _g.BuyParts(item, DockTarget - have, feeder);
                }
            foreach (var item in _fed)
            {
                int target = StockTarget(item);
                int have = _g.Stockroom.Count(item) + _g.Purchasing.PendingQuantity(item) + ComingToStock(item);
                // Pending purchases and trips to the stock room count as stock, so a refill
                // already under way isn't ordered twice.
                if (have >= target / 2) continue;
                // An item running very low may dig into the reserve, leaving only 50 free.
                int room = _g.StockRoomFreeSpace - (have < target / 4 ? 50 : StockReserve);
                int bring = Math.Min(target - have, room);
                if (bring < 10) continue;
                // Warehouse stock goes first; buying is the fallback.
                int inWarehouse = _g.Warehouse.Count(item);
                // Warehouse stock is used only when 10 or more are there; otherwise buying fills
                // the gap if the item can be bought.
                if (inWarehouse >= 10) _g.BringFromWarehouse(item, Math.Min(bring, inWarehouse));
                else if (_g.Content.Item(item).Purchasable) _g.BuyParts(item, bring);
            }
        }

        private void HireMoreHandlers()
        {
            // Extra handlers only come once one has been hired, and at most one try every 1,200
            // ticks.
            if (_g.Tick < _nextHandlerHire || !_g.Staff.Any(s => s.Role == StaffRole.Handler)) return;
            // Any idle handler means carts aren't the bottleneck.
            if (_g.Staff.Any(s => s.Role == StaffRole.Handler && s.Cart == CartPhase.Idle)) return;
            // Carted lines are the ones that want another cart: a fed station with a finished
            // load at hand, or short of a part the stock room has.
            if (!_machines.Any(m => m.Recipe != null && !m.Paused && Carted(m)
                && (m.OutputTotal >= 75 || m.Recipe.Inputs.Any(i => _g.Stockroom.Count(i.Item) > 0
                    && Machine.Get(m.Input, i.Item) + _g.IncomingToMachine(m, i.Item) < Machine.InputLimit(i) / 4)))) return;
            // The wait starts before the hire is tried, so a failed or unaffordable hire also
            // waits the full interval.
            _nextHandlerHire = _g.Tick + 1200;
            var best = _g.Applicants.Where(a => a.Role == StaffRole.Handler).OrderByDescending(a => a.Skill).FirstOrDefault();
            if (best == null || _g.Finance.Cash < best.Wage(_g.Content) + Money.Dollars(1000)) return;
            if (!_g.Hire(best).Ok) return;
            int count = _g.Staff.Count(s => s.Role == StaffRole.Handler);
            Say($"Hired {best.Name} ({best.Stars}): the carts couldn't keep up. That's {count} material handlers.");
        }

        // ---------------------------------------------------- prototype production

        private RecipeDef? PrototypeRecipe()
        {
            var active = _g.Research.Active;
            return active?.PrototypeRecipe != null ? _g.Content.Recipe(active.PrototypeRecipe) : null;
        }

        private void BuildPrototypes()
        {
            if (_g.ActiveHandCraft != null)
            {
                // Finishes a craft begun here or in HandBuildToUnlock; a craft not timed by
                // _handDoneAt (value -1) is left alone.
                if (_handDoneAt >= 0 && _g.Tick >= _handDoneAt)
                {
                    var name = _g.Content.Recipe(_g.ActiveHandCraft).Name;
                    _g.FinishHandCraft();
                    _handDoneAt = -1;
                    _handBuilt++;
                    if (name.StartsWith("Prototype", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("rototype"))
                    { Say($"Hand-built a {name}."); }
                }
                return;
            }
            var proto = PrototypeRecipe();
            // No prototype wanted any more: paused machines are released.
            if (proto == null) { ReleaseHeldParts(); return; }
            int have = _g.Stockroom.Count(proto.Outputs[0].Item);
            // Prototypes already in the stock room count toward the research's required number.
            if (have >= _g.Research.Active!.PrototypeCount) return;
            // Bought parts: two prototypes' worth.
            foreach (var input in proto.Inputs)
                if (_g.Content.Item(input.Item).Purchasable &&
                    _g.Stockroom.Count(input.Item) + _g.Purchasing.PendingQuantity(input.Item) < input.Count * 2)
                    _g.BuyParts(input.Item, input.Count * 2);
            // Made parts come from the lines: hold them back from the machines using them, and
            // draw from the warehouse where that has what the stock room is short.
            foreach (var input in proto.Inputs)
                if (!_g.Content.Item(input.Item).Purchasable)
                {
                    int short_ = input.Count * 2 - _g.Stockroom.Count(input.Item);
                    if (short_ <= 0) continue;
                    // Holding back pauses every machine using the part, so the stock room copy
                    // isn't carted away before the prototypes take it.
                    HoldBack(input.Item);
                    // Trips already on their way up are subtracted so the warehouse isn't asked
                    // twice.
                    short_ -= ComingToStock(input.Item);
                    int inWarehouse = _g.Warehouse.Count(input.Item);
                    if (short_ > 0 && inWarehouse > 0) _g.BringFromWarehouse(input.Item, Math.Min(short_, inWarehouse));
                }
            if (_g.BeginHandCraft(proto.Id).Ok)
            {
                _handDoneAt = _g.Tick + HandBuildTicks;
                Say($"Hand-building a {proto.Name} at the workbench ({have + 1} of {_g.Research.Active.PrototypeCount}).");
                LookAt?.Invoke(GameState.StartingWorkbenchPos);
            }
        }

        /// <summary>Pauses every machine that uses an item, so it stays in the stock room for
        /// the prototypes.</summary>
        private void HoldBack(string item)
        {
            // Returns early if already held, so machines are paused and the message said only once
            // per item.
            if (!_held.Add(item)) return;
            foreach (var m in _machines)
                if (m.Recipe != null && m.Recipe.Inputs.Any(i => i.Item == item)) _g.SetPaused(m, true);
            Say($"Holding {_g.Content.Item(item).Name}s back in the stock room for the prototypes: the machines using them wait.");
        }

        /// <summary>Prototypes met: back to work, to feed the sales.</summary>
        private void ReleaseHeldParts()
        {
            if (_held.Count == 0) return;
            foreach (var m in _machines)
                if (m.Recipe != null && m.Recipe.Inputs.Any(i => _held.Contains(i.Item))) _g.SetPaused(m, false);
            _held.Clear();
        }

        // ------------------------------------------------------------- bench work

        /// <summary>Buys a recipe's inputs for the given number of builds once what is in stock and
        /// on order falls under half of that.</summary>
        private void Stock(RecipeDef recipe, int builds)
        {
            foreach (var input in recipe.Inputs)
            {
                int want = input.Count * builds;
                int have = _g.Stockroom.Count(input.Item) + _g.Purchasing.PendingQuantity(input.Item);
                // Refills only below half the want, then up to the full want: for 2 per build and
                // 3 builds, it buys when under 3 and up to 6.
                if (have < want / 2) _g.BuyParts(input.Item, want - have);
            }
        }

        private WorkbenchEntity? Workbench() => _g.World.At<WorkbenchEntity>(GameState.StartingWorkbenchPos);

        private sealed class Step
        {
            public string Name;
            public Func<bool> Run;
        }

        private sealed class Spot
        {
            public string Line;
            public string Building;
            public string Recipe;
            public GridPos At;
            public string? Belt;
            public bool Final;
        }

        private readonly struct Piece
        {
            public readonly string Building;
            public readonly GridPos At;
            public readonly Direction Facing;

            public Piece(string building, GridPos at, Direction facing)
            {
                Building = building;
                At = at;
                Facing = facing;
            }
        }
    }
}
