/*
 * Builds the one content database the sim starts from. Create adds every item, building, recipe,
 * research project and staff role through db.Add, then sets the starting building and recipes and
 * calls Validate on the finished set. Items, buildings and recipes refer to each other only by
 * string id, so an id given in one place must match the id given in another: a recipe's Building
 * must match a BuildingDef's Id, and a project's PrototypeRecipe must match a recipe that
 * Prototype builds. Some steps read back what earlier steps added, so the order of the calls in
 * Create and in AddRecipes matters. Time is counted in ticks, with Sec ticks to a second.
 */
using System.Collections.Generic;

namespace CircuitTycoon.Sim {
    /// <summary>
    /// The board-making tree: raw parts, the boards, modules and products made from them, the
    /// buildings that make them (the workbench for hand work, the board lines and assemblers for
    /// the real thing), the research that unlocks them and the staff who can be hired.
    /// </summary>
    public static class DefaultContent {
        /// <summary>
        /// Building id of the hand-work building: the hand and prototype recipes name it as their
        /// Building, and Create puts it in the starting buildings.
        /// </summary>
        public const string Workbench = "workbench";
        /// <summary>
        /// Tick scales. Recipe multiplies seconds by Sec, so a 10-second recipe gets 600
        /// CraftTicks. Day is 3 * 60 * 60 = 10800 ticks, which is 180 times Sec. Research durations
        /// are built from both, for example 90 * Sec = 5400 ticks and 3 * Day / 2 = 16200 ticks.
        /// </summary>
        const int Sec = 60, Day = 3 * 60 * 60;
        /// <summary>
        /// Machine class shared by the THT and SMT board lines and written by Board into every
        /// board recipe, which ties those recipes to the two lines.
        /// </summary>
        public const string BoardFab = "board_fab";
        /// <summary>
        /// Machine class shared by the three assemblers and by every module and product recipe
        /// added through Recipe with Assembly as its building.
        /// </summary>
        public const string Assembly = "assembly";

        /// <summary>
        /// Builds and returns a new, filled database on each call. Each step below reads or changes
        /// what the steps before it added.
        /// </summary>
        public static ContentDatabase Create() {
            var db = new ContentDatabase();
            AddItems(db);
            AddBuildings(db);
            // AddRecipes needs the items already in, because Prototype reads product names back
            // through db.Item.
            AddRecipes(db);
            // Runs once both items and recipes are in. A recipe added after this line would leave
            // its output item with whatever buy price it was given.
            NothingMadeIsForSale(db);
            // Research projects name building and recipe ids as unlocks and prototype recipes, all
            // of which are added above.
            AddResearch(db);
            AddRoles(db);
            // The workbench and its two hand recipes are all a new game starts with. Every other
            // building, except the stock room, and every machine recipe is unlocked through
            // research.
            db.StartingBuildings.Add(Workbench);
            db.StartingRecipes.Add("hand_simple_board");
            db.StartingRecipes.Add("hand_speaker");
            // Runs last, over the whole database including the starting lists, so that anything
            // added above is in place before it runs.
            db.Validate();
            return db;
        }

        /// <summary>
        /// Adds raw parts first, then made parts, products and prototypes. Raw gives a buy price
        /// and Part gives a sell price. Every made item here is the output of some recipe in
        /// AddRecipes. Every prototype id is "prototype_" plus a product id, which is the form
        /// Prototype builds its outputs in.
        /// </summary>
        static void AddItems(ContentDatabase db) {
            // Prices are dollars as doubles (1.50 for a blank board) turned into Money by
            // Money.Dollars. No raw part here is any recipe's output, so NothingMadeIsForSale
            // leaves these buy prices alone.
            Raw(db, "pcb_blank", "PCB Blank", 1.50, 0x2E7D32, "Bare fiberglass board with copper traces.");
            Raw(db, "resistor", "Resistor", 0.05, 0xD7B98E, "Limits current. Comes on a tape reel.");
            Raw(db, "capacitor", "Capacitor", 0.10, 0x1E88E5, "Stores a little charge for timing and smoothing.");
            Raw(db, "timer_ic", "555 Timer IC", 0.80, 0x212121, "The classic timer chip.");
            Raw(db, "solder", "Solder Wire", 0.20, 0xB0BEC5, "Tin alloy for joining parts to the board.");
            Raw(db, "voltage_regulator", "Voltage Regulator", 0.40, 0x37474F, "Turns a rough supply into a steady voltage.");
            Raw(db, "diode", "Diode", 0.04, 0x263238, "Lets current through one way only. Four of them make a bridge rectifier.");
            Raw(db, "transistor", "Transistor", 0.06, 0x424242, "A tiny electronic switch and amplifier.");
            Raw(db, "transformer", "Transformer", 1.20, 0x5D4037, "Steps mains voltage down to something a board can use.");
            Raw(db, "solder_paste", "Solder Paste", 0.30, 0x90A4AE, "Sticky solder for surface-mount boards, printed through a stencil.");
            Raw(db, "smd_resistor", "SMD Resistor Reel", 0.02, 0x8D6E63, "Surface-mount resistors, smaller than a grain of rice.");
            Raw(db, "smd_capacitor", "SMD Capacitor Reel", 0.03, 0xA1887F, "Surface-mount ceramic capacitors.");
            Raw(db, "smd_led", "SMD LED Reel", 0.05, 0xFFF59D, "Bright surface-mount LEDs.");
            Raw(db, "microcontroller", "Microcontroller", 1.20, 0x1A1A1A, "A tiny computer on a chip.");
            Raw(db, "display_driver_ic", "Display Driver IC", 0.70, 0x263238, "Drives the segments of an LCD.");
            Raw(db, "crystal", "Quartz Crystal", 0.25, 0xCFD8DC, "Keeps time for a microcontroller.");
            Raw(db, "inductor", "Inductor", 0.15, 0x6D4C41, "A coil of wire that stores energy in a magnetic field.");
            Raw(db, "tuning_capacitor", "Tuning Capacitor", 0.40, 0x78909C, "A variable capacitor on a shaft: the radio's dial.");
            Raw(db, "potentiometer", "Potentiometer", 0.30, 0x546E7A, "A knob on a shaft: the volume control.");
            Raw(db, "push_button", "Tactile Button", 0.05, 0x9E9E9E, "Clicks when you press it.");
            Raw(db, "copper_wire", "Copper Wire", 0.25, 0xC87533, "Enamelled copper wire, wound into a speaker's voice coil.");
            Raw(db, "magnet", "Ferrite Magnet", 0.45, 0x3A3A3A, "A ring magnet: the coil pushes against it to move the cone.");
            Raw(db, "speaker_cone", "Speaker Cone", 0.35, 0xD7CCC8, "A paper cone in a steel frame: what actually moves the air.");
            Raw(db, "lcd_glass", "LCD Glass Panel", 1.50, 0x90CAF9, "Liquid-crystal digits between two sheets of glass.");
            Raw(db, "antenna", "Telescopic Antenna", 0.30, 0xCFD8DC, "Pulls in radio stations.");
            Raw(db, "battery_holder", "Battery Holder", 0.20, 0x424242, "Holds two AA cells.");
            Raw(db, "wire", "Hook-up Wire", 0.10, 0xE53935, "Connects boards to speakers and switches.");
            Raw(db, "power_cord", "Power Cord", 0.40, 0x212121, "Plugs into the wall.");
            Raw(db, "usb_socket", "USB Socket", 0.15, 0x9E9E9E, "Where the charging cable plugs in.");
            Raw(db, "housing_charger", "Charger Housing", 0.60, 0xECEFF1, "A small plastic brick with the mains prongs moulded in.");
            Raw(db, "housing_lamp", "Lamp Housing", 1.00, 0xECEFF1, "Shade, stand and diffuser for a desk lamp.");
            Raw(db, "housing_calc", "Calculator Case", 0.80, 0x37474F, "Plastic top and bottom shells.");
            Raw(db, "housing_radio", "Radio Cabinet", 1.50, 0x8D6E63, "A wood-look cabinet with a speaker grille.");

            // Components take Part's defaults: ItemCategory.Component and a saturation scale of
            // 60. The exceptions pass their own scale: 45 for the power board and every SmtBoard,
            // 37 for the two modules.
            Part(db, "simple_board", "Simple Circuit Board", 15, 0x66BB6A,
                "A 555 timer oscillator: two resistors and a capacitor set the pulse rate, the diodes even out the pulses and guard against reverse power. The heart of a buzzer.");
            Part(db, "speaker", "Speaker", 7, 0x212121,
                "A copper voice coil and a magnet behind a paper cone.");
            Part(db, "power_board", "Power Supply Board", 18, 0x7CB342,
                "Transformer, bridge rectifier and regulator: turns mains into clean, steady power for everything else.", saturation: 45);
            SmtBoard(db, "led_array", "LED Array Board", 22, 0xFFF176,
                "A grid of bright LEDs: the light in a lamp.");
            SmtBoard(db, "driver_board", "LED Driver Board", 20, 0x4DB6AC,
                "A little switching regulator that feeds LEDs a steady current.");
            SmtBoard(db, "display_board", "Display Driver Board", 16, 0x81D4FA,
                "The chip that lights the right segments of an LCD.");
            SmtBoard(db, "logic_board", "Logic Board", 28, 0x4FC3F7,
                "The brains of a calculator.");
            SmtBoard(db, "keypad_board", "Keypad Board", 24, 0xB0BEC5,
                "Rows of buttons on a board.");
            SmtBoard(db, "tuner_board", "Tuner Board", 24, 0xBA68C8,
                "Picks one radio station out of the air; the tuning capacitor is the dial.");
            SmtBoard(db, "amp_board", "Amplifier Board", 24, 0xFF8A65,
                "Makes a faint signal loud enough for a speaker.");
            Part(db, "lcd_module", "LCD Module", 32, 0x64B5F6,
                "A display with its driver, ready to mount.", saturation: 37);
            Part(db, "audio_module", "Audio Module", 42, 0xFF7043,
                "Amplifier, volume knob, speaker and wiring in one unit.", saturation: 37);

            // Products pass saturation and category by position: 45 for the buzzer, charger and
            // lamp, 37 for the calculator and 30 for the radio. The radio is also the
            // highest-priced item, at 170.
            Part(db, "door_buzzer", "Door Buzzer", 34, 0xECEFF1,
                "A 555 oscillator driving a speaker: press the button and it buzzes.", 45, ItemCategory.Product);
            Part(db, "wall_charger", "Wall Charger", 28, 0x263238,
                "A regulator board and a plug in a small brick. Charges anything.", 45, ItemCategory.Product);
            Part(db, "led_lamp", "LED Lamp", 85, 0xFFF9C4,
                "A bright, efficient desk lamp.", 45, ItemCategory.Product);
            Part(db, "calculator", "Pocket Calculator", 125, 0x455A64,
                "Adds, subtracts, multiplies and divides. Every student needs one.", 37, ItemCategory.Product);
            Part(db, "radio", "Table Radio", 170, 0xA1887F,
                "AM/FM radio with a warm wooden cabinet.", 30, ItemCategory.Product);

            // What the engineers hand-build for research: worth nothing on the market.
            Part(db, "prototype_led_lamp", "LED Lamp Prototype", 0, 0xFFF9C4, "A hand-built test lamp for the engineers.", 60, ItemCategory.Prototype);
            // Each prototype id is "prototype_" plus its product's id, which is exactly the output
            // Prototype names. A sell price of 0 and the Prototype category set these apart from
            // the products they copy.
            Part(db, "prototype_calculator", "Calculator Prototype", 0, 0x455A64, "A hand-built test calculator for the engineers.", 60, ItemCategory.Prototype);
            Part(db, "prototype_radio", "Radio Prototype", 0, 0xA1887F, "A hand-built test radio for the engineers.", 60, ItemCategory.Prototype);
        }

        /// <summary>
        /// Raw parts get only a buy price and the RawPart category. Sell price, saturation scale
        /// and the other fields stay at ItemDef's defaults.
        /// </summary>
        static void Raw(ContentDatabase db, string id, string name, double price, uint color, string description) =>
            db.Add(new ItemDef { Id = id, Name = name, Category = ItemCategory.RawPart,
                BuyPrice = Money.Dollars(price), Color = color, Description = description });

        /// <summary>
        /// Anything a recipe makes can't be bought ready-made: its buy price is cleared, so the
        /// only way to get it is to make it.
        /// </summary>
        static void NothingMadeIsForSale(ContentDatabase db) {
            // Walks every output of every recipe. An item made by both a hand recipe and a machine
            // recipe, such as simple_board or speaker, is just cleared twice.
            foreach (var recipe in db.Recipes) {
                foreach (var output in recipe.Outputs) {
                    // An output id with no matching item is skipped here rather than reported.
                    if (db.TryGetItem(output.Item, out var made)) made.BuyPrice = 0;
                }
            }
        }

        /// <summary>
        /// A made part, with what it sells for and its satisfaction scale; prototypes sell for nothing.
        /// </summary>
        static void Part(ContentDatabase db, string id, string name, double sellPrice, uint color,
                         string description, double saturation = 60, ItemCategory category = ItemCategory.Component) =>
            db.Add(new ItemDef {
                Id = id, Name = name, Category = category,
                SellPrice = Money.Dollars(sellPrice),
                SaturationScale = saturation,
                Color = color, Description = description
            });

        /// <summary>An SMT board: a component with the lower satisfaction scale.</summary>
        static void SmtBoard(ContentDatabase db, string id, string name, double sellPrice, uint color,
                             string description) =>
            Part(db, id, name, sellPrice, color, description, saturation: 45);

        /// <summary>
        /// Adds the workbench, the belt, arm and supply buildings, the storage container, the fixed
        /// stock room and five machines. The machines go through Machine, so they all share
        /// BuildingKind.Machine and ports from Ports.Uniform.
        /// </summary>
        static void AddBuildings(ContentDatabase db) {
            // The workbench is the only starting building. No research project in AddResearch
            // lists the stock room as an unlock.
            db.Add(new BuildingDef {
                Id = Workbench, Name = "Workbench", Kind = BuildingKind.Workbench,
                Width = 2, Height = 1, Cost = Money.Dollars(50), Color = 0x8D6E63,
                Category = "Production", Description = "Hand-build boards from parts in your stockroom."
            });
            // The factory-scale tab: everything that moves bits around, from belts (two independent
            // lanes) through inserters and splitters to the hands-reach buildings. A parts feeder
            // puts them on the belt, a shipping port takes them off; the rows between are the line.
            db.Add(new BuildingDef { Id = "belt", Name = "Conveyor Belt", Kind = BuildingKind.Belt,
                Cost = Money.Dollars(5), BeltSpeed = 4, Color = 0x424242, Category = "Belts",
                Description = "Two-lane belt. Drag to place a run." });
            // UndergroundRange of 4 matches the "up to 4 tiles" in the description, so change the
            // two together. Its BeltSpeed is the same 4 as the plain belt.
            db.Add(new BuildingDef { Id = "underground_belt", Name = "Underground Belt", Kind = BuildingKind.Underground,
                Cost = Money.Dollars(25), BeltSpeed = 4, UndergroundRange = 4, Color = 0x5D4037, Category = "Belts",
                Description = "Place an entrance, then an exit up to 4 tiles past it." });
            // The splitter also moves at BeltSpeed 4, so all three belt buildings run at one
            // speed.
            db.Add(new BuildingDef { Id = "splitter", Name = "Splitter", Kind = BuildingKind.Splitter,
                Width = 2, Height = 1, Cost = Money.Dollars(40), BeltSpeed = 4, Color = 0x546E7A, Category = "Belts",
                Description = "Splits two belts into two outputs. Supports a filter and an output priority." });
            // A half swing is counted in ticks. At Sec = 60 ticks a second, 35 ticks is a little
            // over half a second each way, and the filter inserter's 30 is exactly half a second.
            db.Add(new BuildingDef { Id = "inserter", Name = "Inserter", Kind = BuildingKind.Inserter,
                Cost = Money.Dollars(40), InserterHalfSwingTicks = 35, Color = 0xFBC02D, Category = "Arms",
                Description = "Moves items from the tile behind it to the tile in front." });
            db.Add(new BuildingDef { Id = "filter_inserter", Name = "Filter Inserter", Kind = BuildingKind.Inserter,
                Cost = Money.Dollars(90), InserterHalfSwingTicks = 30, InserterFilter = true, Color = 0x8E24AA, Category = "Arms",
                Description = "An inserter that only moves one chosen item." });
            // The id stays "loading_dock" while the shown name is Parts Feeder; conveyor_belts
            // unlocks it by that id.
            db.Add(new BuildingDef { Id = "loading_dock", Name = "Parts Feeder", Kind = BuildingKind.LoadingDock,
                Cost = Money.Dollars(75), Color = 0x6D4C41, Category = "Supply",
                Description = "Where parts enter a line: pick the parts (or load a recipe's) and it pushes them " +
                    "onto the belt in front, buying more from the supplier as it runs low. Place it anywhere. " +
                    "Each lane can carry up to four parts in a fixed ratio." });
            // As with the feeder, the id "sell_port" differs from its name, Shipping Port, and the
            // unlock list uses the id.
            db.Add(new BuildingDef { Id = "sell_port", Name = "Shipping Port", Kind = BuildingKind.SellPort,
                Cost = Money.Dollars(100), Color = 0x00897B, Category = "Supply",
                Description = "Where a line ends: run a belt into it. Sell (a truck takes the goods and you're paid " +
                    "when it leaves), send them to the warehouse in town, or put them straight into the stock room. " +
                    "Place it anywhere." });
            // StorageCapacity matches the 100 in the description. All four ports sit on tile (0,
            // 0): inputs on the north, east and west, and the single output on the south, which is
            // the belt leading away from the doors.
            db.Add(new BuildingDef { Id = "storage_crate", Name = "Storage Container", Kind = BuildingKind.Storage,
                Cost = Money.Dollars(30), StorageCapacity = 100, Color = 0xC8553A, Category = "Storage",
                Ports = new List<PortDef> {
                    PortDef.In(0, 0, Direction.North), PortDef.In(0, 0, Direction.East),
                    PortDef.In(0, 0, Direction.West),  PortDef.Out(0, 0, Direction.South)
                },
                Description = "A small shipping container that holds up to 100 items. Belts run in on three sides " +
                    "and it unloads onto a belt leading away from its doors; inserters can load and unload it too. " +
                    "Give it an item filter and a material handler keeps it stocked from the stock room, or set it " +
                    "to go to the stock room and handlers empty it there. The gauge on its doors shows how full it is." });
            // The stock room: the factory's goods store, built into the floor's north-west corner
            // (and moved with it when bought land lets the floor grow). Trucks load from its door.
            db.Add(new BuildingDef { Id = "stock_room", Name = "Stock Room", Kind = BuildingKind.StockRoom,
                Width = 3, Height = 3, Cost = 0, Color = 0x78909C, Category = "Fixed",
                Description = "Where your stock is kept. It's built into the factory's north-west corner (and moves to " +
                    "the new corner when you buy land there). Trucks load at its door to take stock to your warehouse " +
                    "in town, and bring it back." });
            // The THT line is 3 by 3 at tier 1, with the default speed of 1. Its maxInputs is left
            // at 0, like the SMT line's.
            Machine(db, "tht_station", "THT Board Line", 3, 3, 400, 0x1565C0, "Boards",
                "Builds through-hole circuit boards: inserts the parts into a bare PCB and runs it over a wave of molten solder. Material handlers keep it supplied from the stock room; belts can feed any side and take boards away from its front.",
                BoardFab, tier: 1);
            // The board factory tab, one tier up: half as fast again as the THT line.
            Machine(db, "pick_place", "SMT Board Line", 4, 2, 4000, 0xECEFF1, "Boards",
                "Builds surface-mount boards: prints solder paste, robot heads place the tiny parts, and a reflow " +
                "oven solders them all at once. Runs every board recipe, half as fast again as the THT line.",
                BoardFab, tier: 2, speed: 1.5);
            // The finishing lines: board and parts in, a product out.
            Machine(db, "simple_assembler", "Simple Assembler", 2, 2, 250, 0x00897B, "Assembly",
                "Puts up to three kinds of parts together: speakers, buzzers, chargers. Material handlers keep it supplied from the stock room and cart what it makes back; belts can feed any side and take its output from the front.",
                Assembly, tier: 1, maxInputs: 3);
            // A maxInputs of 5 matches the "five kinds of part" in the description. The lamp and
            // calculator recipes each list five kinds of input, while assemble_radio lists six.
            Machine(db, "module_assembler", "Assembly Bench", 2, 2, 1200, 0x5C6BC0, "Assembly",
                "Joins boards with displays, speakers and housings: up to five kinds of parts, so modules and most products. A quarter faster than the Simple Assembler.",
                Assembly, tier: 2, speed: 1.25, maxInputs: 5);
            // No maxInputs is passed, so this is the only assembler whose MaxRecipeInputs keeps
            // the 0 default. The radio's six kinds of input are more than either other assembler's
            // limit of 3 or 5.
            Machine(db, "final_assembly", "Final Assembly Station", 2, 2, 2500, 0x26A69A, "Assembly",
                "Screws boards and modules into a housing: any product, however many parts, half as fast again as the Simple Assembler.",
                Assembly, tier: 3, speed: 1.5);
        }

        /// <summary>
        /// Every machine gets Ports.Uniform over its own width and height. MaxRecipeInputs is the
        /// maxInputs argument exactly as passed, which is 0 unless given.
        /// </summary>
        static void Machine(ContentDatabase db, string id, string name, int w, int h, double cost,
                            uint color, string category, string description, string machineClass,
                            int tier, double speed = 1, int maxInputs = 0) =>
            db.Add(new BuildingDef {
                Id = id, Name = name, Kind = BuildingKind.Machine, Width = w, Height = h,
                Cost = Money.Dollars(cost), Color = color, Category = category,
                Description = description, MachineClass = machineClass, Tier = tier, Speed = speed,
                MaxRecipeInputs = maxInputs, Ports = Ports.Uniform(w, h)
            });

        /// <summary>
        /// Order inside matters: the three Prototype calls come last because each looks up its
        /// product recipe with db.Recipe. hand_simple_board lists the same parts as
        /// make_simple_board except the solder, and it takes CraftTicks 0.
        /// </summary>
        static void AddRecipes(ContentDatabase db) {
            // Hand work at the workbench, instantly.
            db.Add(new RecipeDef {
                Id = "hand_simple_board", Name = "Simple Circuit Board", Building = Workbench,
                Inputs = new[] {
                    new ItemAmount("pcb_blank", 1), new ItemAmount("timer_ic", 1),
                    new ItemAmount("resistor", 2), new ItemAmount("diode", 2), new ItemAmount("capacitor", 2)
                },
                Outputs = new[] { new ItemAmount("simple_board", 1) }, CraftTicks = 0
            });
            // Same three inputs as assemble_speaker further down. It takes CraftTicks 0 at the
            // workbench instead of 5 seconds (300 ticks) on an assembler.
            db.Add(new RecipeDef {
                Id = "hand_speaker", Name = "Speaker", Building = Workbench,
                Inputs = new[] {
                    new ItemAmount("copper_wire", 2), new ItemAmount("magnet", 1), new ItemAmount("speaker_cone", 1)
                },
                Outputs = new[] { new ItemAmount("speaker", 1) }, CraftTicks = 0
            });
            // Boards in bulk, on the THT line.
            Board(db, 1, "make_simple_board", "Simple Circuit Board", 10, "simple_board",
                ("pcb_blank", 1), ("timer_ic", 1), ("resistor", 2), ("capacitor", 2),
                ("diode", 2), ("solder", 1));
            // Power Supply Board: the THT line's second recipe. 1 transformer + 4 diodes
            // + 2 caps + regulator + pcb + 1 solder.
            Board(db, 1, "make_power_board", "Power Supply Board", 12, "power_board",
                ("pcb_blank", 1), ("transformer", 1), ("diode", 4), ("capacitor", 2),
                ("voltage_regulator", 1), ("solder", 1));
            // Lamp boards, on the SMT line: solder paste instead of solder wire.
            Board(db, 2, "make_led_array", "LED Array Board", 8, "led_array",
                ("pcb_blank", 1), ("solder_paste", 1), ("smd_led", 6), ("smd_resistor", 2));
            // Tier 2, like every Board call after the power board. Board writes the tier onto the
            // recipe after Recipe has added it.
            Board(db, 2, "make_driver_board", "LED Driver Board", 8, "driver_board",
                ("pcb_blank", 1), ("solder_paste", 1), ("inductor", 1), ("transistor", 1),
                ("diode", 1), ("smd_capacitor", 2), ("smd_resistor", 2));
            // The remaining product boards, over the same lamp foundation.
            Board(db, 2, "make_display_board", "Display Driver Board", 7, "display_board",
                ("pcb_blank", 1), ("solder_paste", 1), ("display_driver_ic", 1), ("smd_capacitor", 2));
            // 9 seconds becomes 9 * 60 = 540 CraftTicks in Recipe, the same as the keypad, tuner
            // and amp boards.
            Board(db, 2, "make_logic_board", "Logic Board", 9, "logic_board",
                ("pcb_blank", 1), ("solder_paste", 1), ("microcontroller", 1), ("crystal", 1),
                ("smd_capacitor", 4), ("smd_resistor", 4));
            // 18 push buttons per board, the largest quantity of any input in these recipes.
            Board(db, 2, "make_keypad_board", "Keypad Board", 9, "keypad_board",
                ("pcb_blank", 1), ("solder_paste", 1), ("push_button", 18), ("smd_resistor", 4));
            // The tuner and amp boards are unlocked together by radio_audio, not by
            // microcontrollers, which unlocks the other three tier-2 boards after the lamp boards.
            Board(db, 2, "make_tuner_board", "Tuner Board", 9, "tuner_board",
                ("pcb_blank", 1), ("solder_paste", 1), ("inductor", 2), ("tuning_capacitor", 1),
                ("transistor", 2), ("smd_capacitor", 4));
            Board(db, 2, "make_amp_board", "Amplifier Board", 9, "amp_board",
                ("pcb_blank", 1), ("solder_paste", 1), ("transistor", 2), ("smd_capacitor", 4),
                ("smd_resistor", 4));
            // Modules: parts in, one part out, on the assemblers.
            Recipe(db, "assemble_speaker", "Assemble Speaker", Assembly, 5, "speaker",
                ("copper_wire", 2), ("magnet", 1), ("speaker_cone", 1));
            // Products: what the customers ask for by name.
            Recipe(db, "assemble_door_buzzer", "Assemble Door Buzzer", Assembly, 6, "door_buzzer",
                ("simple_board", 1), ("speaker", 1), ("push_button", 1));
            // Assembly recipes carry no tier, unlike Board's. The charger's three kinds of input
            // fit the Simple Assembler's maxInputs of 3, as the buzzer's do.
            Recipe(db, "assemble_wall_charger", "Assemble Wall Charger", Assembly, 5, "wall_charger",
                ("power_board", 1), ("usb_socket", 1), ("housing_charger", 1));
            // The LCD module is itself an input of assemble_calculator, so a calculator chains
            // display_board into lcd_module and then into the calculator.
            Recipe(db, "assemble_lcd_module", "Assemble LCD Module", Assembly, 5, "lcd_module",
                ("lcd_glass", 1), ("display_board", 1), ("wire", 1));
            // Four kinds of input, one more than the Simple Assembler's maxInputs of 3. Its
            // speaker can come from either speaker recipe.
            Recipe(db, "assemble_audio_module", "Assemble Audio Module", Assembly, 5, "audio_module",
                ("amp_board", 1), ("speaker", 1), ("potentiometer", 1), ("wire", 1));
            // Takes power_board from the THT line and led_array and driver_board from the SMT
            // line. 8 seconds gives 480 ticks.
            Recipe(db, "assemble_led_lamp", "Assemble LED Lamp", Assembly, 8, "led_lamp",
                ("led_array", 1), ("driver_board", 1), ("power_board", 1), ("housing_lamp", 1),
                ("power_cord", 1));
            // Five kinds of input, the Assembly Bench's limit. 10 seconds gives 600 ticks.
            Recipe(db, "assemble_calculator", "Assemble Calculator", Assembly, 10, "calculator",
                ("keypad_board", 1), ("logic_board", 1), ("lcd_module", 1), ("battery_holder", 1),
                ("housing_calc", 1));
            // Six kinds of input, the most of any recipe here. 12 seconds gives 720 ticks.
            Recipe(db, "assemble_radio", "Assemble Radio", Assembly, 12, "radio",
                ("tuner_board", 1), ("audio_module", 1), ("power_board", 1), ("antenna", 1),
                ("housing_radio", 1), ("power_cord", 1));
            // Each call needs its product recipe added above and an item "prototype_" plus the
            // product id. The resulting proto_ ids are what the research projects name as
            // PrototypeRecipe, and no project lists them as unlocks.
            Prototype(db, "assemble_led_lamp", "led_lamp");
            Prototype(db, "assemble_calculator", "calculator");
            Prototype(db, "assemble_radio", "radio");
        }

        /// <summary>
        /// A product prototype shares its product's inputs: the same recipe with a prototype
        /// output, made by hand at the workbench.
        /// </summary>
        static void Prototype(ContentDatabase db, string productRecipe, string product) {
            // Looks up the already-added product recipe by id; this is why AddRecipes calls
            // Prototype only after the product recipes.
            var source = db.Recipe(productRecipe);
            // The id is "proto_" plus the product, as in proto_led_lamp, named with the product
            // item's own name ("LED Lamp"). It reuses the product recipe's Inputs, so changing a
            // product's inputs here also changes its prototype's.
            db.Add(new RecipeDef {
                Id = "proto_" + product, Name = db.Item(product).Name, Building = Workbench,
                Inputs = source.Inputs, Outputs = new[] { new ItemAmount("prototype_" + product, 1) },
                CraftTicks = 0
            });
        }

        /// <summary>
        /// Builds a recipe with one output. Each (Item, Quantity) tuple becomes an ItemAmount in
        /// the same order. seconds becomes CraftTicks as seconds * Sec, and the int cast drops any
        /// fraction of a tick (7.5 seconds gives exactly 450).
        /// </summary>
        static void Recipe(ContentDatabase db, string id, string name, string building, double seconds,
                           string output, params (string Item, int Quantity)[] inputs) {
            var ins = new ItemAmount[inputs.Length];
            for (int i = 0; i < inputs.Length; i++) ins[i] = new ItemAmount(inputs[i].Item, inputs[i].Quantity);
            // The output quantity is 1 and no Tier is set here; Board sets one afterwards.
            db.Add(new RecipeDef {
                Id = id, Name = name, Building = building, CraftTicks = (int)(seconds * Sec),
                Inputs = ins, Outputs = new[] { new ItemAmount(output, 1) }
            });
        }

        /// <summary>A board recipe for the board lines, at a research tier.</summary>
        static void Board(ContentDatabase db, int tier, string id, string name, double seconds,
                          string output, params (string Item, int Quantity)[] inputs) {
            // The name gets a "Make " prefix, so make_simple_board is named "Make Simple Circuit
            // Board", and every board recipe's building is BoardFab.
            Recipe(db, id, "Make " + name, BoardFab, seconds, output, inputs);
            // The recipe is read back by the id just added so that its Tier can be set, 1 for the
            // THT boards and 2 for the SMT boards.
            db.Recipe(id).Tier = tier;
        }

        /// <summary>
        /// Every person who can be hired, with what they're paid. Engineer and material
        /// handler work right away: the engineer speeds research, and the handler is the small-
        /// building way to run recipes before there are any belts. Technicians and quality
        /// inspectors are listed but not yet available.
        /// </summary>
        static void AddRoles(ContentDatabase db) {
            // Wages range from 20 dollars for the handler to 50 for the engineer. Only Technician
            // and Inspector set Available = false; the first three leave it at its default.
            db.Add(new RoleDef { Role = StaffRole.Assembler, Name = "Assembler", BaseWage = Money.Dollars(25),
                Description = "Builds boards by hand at a workbench (and prototypes of new products)." });
            db.Add(new RoleDef { Role = StaffRole.Engineer, Name = "Engineer", BaseWage = Money.Dollars(50),
                Description = "Speeds up research while a project is running." });
            db.Add(new RoleDef { Role = StaffRole.Handler, Name = "Material Handler", BaseWage = Money.Dollars(20),
                Description = "Pushes a cart between the stock room and machines that aren't on a belt: the small-building way to run your first machine, before conveyor belts." });
            db.Add(new RoleDef { Role = StaffRole.Technician, Name = "Technician", BaseWage = Money.Dollars(40),
                Available = false, Description = "Repairs and maintains machines (arrives with machine breakdowns)." });
            db.Add(new RoleDef { Role = StaffRole.Inspector, Name = "Quality Inspector", BaseWage = Money.Dollars(35),
                Available = false, Description = "Tests products and catches defects (arrives with quality control)." });
        }

        /// <summary>
        /// Adds fourteen projects. basic_automation is the only one without Prerequisites, and
        /// every other project chains back to it. Between them they unlock every building except
        /// the workbench and stock room, and every machine recipe.
        /// </summary>
        static void AddResearch(ContentDatabase db) {
            // The small building first: one assembler, one recipe.
            db.Add(new ResearchDef {
                Id = "basic_automation", Name = "Basic Automation", Cost = Money.Dollars(300),
                DurationTicks = 90 * Sec, RequiredHandCrafts = 3,
                Description = "The Simple Assembler and your first machine recipe, speakers. Hire a material " +
                              "handler to cart its parts from the stock room and the speakers back.",
                UnlockBuildings = new[] { "simple_assembler" }, UnlockRecipes = new[] { "assemble_speaker" }
            });
            // The first product: board + speaker + button.
            db.Add(new ResearchDef {
                Id = "door_buzzers", Name = "Door Buzzers", Cost = Money.Dollars(350),
                DurationTicks = 90 * Sec, Prerequisites = new[] { "basic_automation" },
                Description = "Your first product: a Simple Circuit Board, a Speaker and a button, put together " +
                              "on the Simple Assembler.",
                UnlockRecipes = new[] { "assemble_door_buzzer" }
            });
            // Added before conveyor_belts but requires it, so THT boards come after belts in the
            // tree whatever the order of these calls. It lasts one Day, 10800 ticks.
            db.Add(new ResearchDef {
                Id = "tht_assembly", Name = "Through-Hole Boards", Cost = Money.Dollars(500),
                DurationTicks = Day, Prerequisites = new[] { "conveyor_belts" },
                Description = "The THT Board Line: inserts parts and wave-solders them. Makes Simple Circuit " +
                              "Boards without a soldering iron in sight.",
                UnlockBuildings = new[] { "tht_station" }, UnlockRecipes = new[] { "make_simple_board" }
            });
            // Belts are the first factory-scale step: the parts feeder and shipping port that let a
            // line run on its own. One belt between two docks is the whole board line to start with.
            db.Add(new ResearchDef {
                Id = "conveyor_belts", Name = "Conveyor Belts", Cost = Money.Dollars(400),
                DurationTicks = 90 * Sec, Prerequisites = new[] { "basic_automation" },
                Description = "Out of the small building and into a factory: parts feeders put parts on belts, belts " +
                              "carry them from machine to machine, and shipping ports take what comes off the end. " +
                              "Plus storage containers.",
                UnlockBuildings = new[] { "belt", "loading_dock", "sell_port", "storage_crate" }
            });
            // belt_logistics and tht_assembly both hang off conveyor_belts. This one costs 800
            // dollars and lasts a Day, 10800 ticks.
            db.Add(new ResearchDef {
                Id = "belt_logistics", Name = "Belt Logistics", Cost = Money.Dollars(800),
                DurationTicks = Day, Prerequisites = new[] { "conveyor_belts" },
                Description = "Inserters, splitters and underground belts, for layouts a straight belt can't do.",
                UnlockBuildings = new[] { "inserter", "splitter", "underground_belt" }
            });
            // Needs belt_logistics, which unlocks the plain inserter, so the filter inserter
            // always comes after it.
            db.Add(new ResearchDef {
                Id = "filter_inserters", Name = "Filter Inserters", Cost = Money.Dollars(600),
                DurationTicks = Day, Prerequisites = new[] { "belt_logistics" },
                Description = "Inserters that only move the item you choose.",
                UnlockBuildings = new[] { "filter_inserter" }
            });
            // Mains power: the real through-hole parts, so the board has a reason to exist.
            db.Add(new ResearchDef {
                Id = "power_electronics", Name = "Power Electronics", Cost = Money.Dollars(1500),
                DurationTicks = 3 * Day / 2, Prerequisites = new[] { "tht_assembly" },
                Description = "The Power Supply Board: transformer, rectifier and regulator on a through-hole board. " +
                              "Every mains product needs one.",
                UnlockRecipes = new[] { "make_power_board" }
            });
            // Lasts 90 * Sec, 5400 ticks, the same as the first projects, even though its
            // prerequisite power_electronics takes 3 * Day / 2 = 16200 ticks.
            db.Add(new ResearchDef {
                Id = "wall_chargers", Name = "Wall Chargers", Cost = Money.Dollars(600),
                DurationTicks = 90 * Sec, Prerequisites = new[] { "power_electronics" },
                Description = "A Power Supply Board, a USB socket and a plastic brick: a Wall Charger.",
                UnlockRecipes = new[] { "assemble_wall_charger" }
            });
            // Lamps: the first products worth real money, and the first SMT line.
            db.Add(new ResearchDef {
                Id = "smt_assembly", Name = "Surface-Mount Boards", Cost = Money.Dollars(4000),
                DurationTicks = 2 * Day, Prerequisites = new[] { "power_electronics" },
                Description = "The SMT Board Line: paste printing, pick-and-place and reflow in one. " +
                              "Starts with LED arrays and their drivers.",
                UnlockBuildings = new[] { "pick_place" },
                UnlockRecipes = new[] { "make_led_array", "make_driver_board" }
            });
            // PrototypeCount 2 with proto_led_lamp: two lamps hand-built at the workbench from the
            // lamp recipe's five inputs. Those inputs include boards from both the THT and SMT
            // lines.
            db.Add(new ResearchDef {
                Id = "product_assembly", Name = "Product Assembly", Cost = Money.Dollars(3000),
                DurationTicks = 3 * Day / 2, Prerequisites = new[] { "smt_assembly" },
                Description = "The Assembly Bench, which takes up to five kinds of part, and your first product on " +
                              "it: the LED Lamp. Needs 2 hand-built prototypes.",
                UnlockBuildings = new[] { "module_assembler" }, UnlockRecipes = new[] { "assemble_led_lamp" },
                PrototypeRecipe = "proto_led_lamp", PrototypeCount = 2
            });
            // Electronic gadgets: the lamp's boards are the calculator's foundation.
            db.Add(new ResearchDef {
                Id = "microcontrollers", Name = "Microcontrollers", Cost = Money.Dollars(4000),
                DurationTicks = 3 * Day / 2, Prerequisites = new[] { "product_assembly" },
                Description = "Logic, keypad and display driver boards, and the LCD module: everything inside a calculator.",
                UnlockRecipes = new[] {
                    "make_logic_board", "make_keypad_board", "make_display_board", "assemble_lcd_module"
                }
            });
            // Both pocket_calculator and radio_audio name microcontrollers as their only
            // prerequisite. The calculator then needs two proto_calculator builds, like the lamp
            // and radio projects.
            db.Add(new ResearchDef {
                Id = "pocket_calculator", Name = "Pocket Calculator", Cost = Money.Dollars(2500),
                DurationTicks = Day, Prerequisites = new[] { "microcontrollers" },
                Description = "Final assembly of the Pocket Calculator. Needs 2 hand-built prototypes.",
                PrototypeRecipe = "proto_calculator", PrototypeCount = 2,
                UnlockRecipes = new[] { "assemble_calculator" }
            });
            // Radio: another board branch, then the highest-value product.
            db.Add(new ResearchDef {
                Id = "radio_audio", Name = "Radio & Audio", Cost = Money.Dollars(6000),
                DurationTicks = 2 * Day, Prerequisites = new[] { "microcontrollers" },
                Description = "Tuner and amplifier boards and the audio module: everything inside a radio.",
                UnlockRecipes = new[] { "make_tuner_board", "make_amp_board", "assemble_audio_module" }
            });
            // Last: the Final Assembly Station and the radio on it.
            db.Add(new ResearchDef {
                Id = "table_radio", Name = "Table Radio", Cost = Money.Dollars(3500),
                DurationTicks = 3 * Day / 2, Prerequisites = new[] { "radio_audio" },
                Description = "The Final Assembly Station, for products with any number of parts, and the Table Radio on it. " +
                              "Needs 2 hand-built prototypes.",
                UnlockBuildings = new[] { "final_assembly" },
                PrototypeRecipe = "proto_radio", PrototypeCount = 2,
                UnlockRecipes = new[] { "assemble_radio" }
            });
        }
    }
}
