using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim.Economy;
using CircuitTycoon.Sim.Machines;
using CircuitTycoon.Sim.Save;

namespace CircuitTycoon.Sim
{
    public sealed partial class GameState
    {
        /// <summary>A machine's output, or a to-stock-room crate, is collected once this many wait.</summary>
        const int CollectAt = 25;
        /// <summary>Idle handlers look for work this often.</summary>
        const int HandlerLookTicks = 30;

        static readonly string[] FirstNames =
        {
            "Alice", "Bob", "Carol", "Dave", "Ellen", "Frank", "Grace", "Hank", "Irene", "Jack",
            "Karen", "Larry", "Maria", "Ned", "Olive", "Pete", "Rosa", "Sam", "Tina", "Walt"
        };
        static readonly string[] LastNames =
        {
            "Adams", "Baker", "Clark", "Davis", "Evans", "Fisher", "Green", "Hill", "Jones", "King",
            "Lewis", "Miller", "Nolan", "Owens", "Parker", "Reed", "Smith", "Turner", "Walker", "Young"
        };

        readonly List<StaffMember> _staff = new List<StaffMember>();
        readonly List<StaffMember> _applicants = new List<StaffMember>();
        int _nextStaffId = 1;
        int _applicantsDay = 1;

        public IReadOnlyList<StaffMember> Staff => _staff;
        public IReadOnlyList<StaffMember> Applicants => _applicants;
        public int NextApplicantsDay => _applicantsDay;

        public event Action<StaffMember, WorkbenchEntity, RecipeDef> StaffBuilt;

        public long DailyWages => _staff.Sum(s => s.Wage(Content));

        /// <summary>100, plus Econ.EngineerBonus per engineer, weighted by skill as wages are.</summary>
        public int ResearchSpeedPercent =>
            100 + _staff.Where(s => s.Role == StaffRole.Engineer)
                .Sum(s => (int)Math.Round(Econ.EngineerBonus * 100 * s.SpeedFactor / 1.15));

        partial void StartStaff() => RefreshApplicants();

        partial void NewDayStaff()
        {
            if (Day >= _applicantsDay) RefreshApplicants();
        }

        /// <summary>One of each available role first, then any; seeded by the day so a load gives the same.</summary>
        void RefreshApplicants()
        {
            var rng = new Random(Day * 7919 + _nextStaffId);
            var roles = Content.Roles.Where(r => r.Available).ToList();
            _applicants.Clear();
            for (int i = 0; i < Econ.ApplicantCount && roles.Count > 0; i++)
                _applicants.Add(NewMember(roles[i < roles.Count ? i : rng.Next(roles.Count)].Role, rng.Next(1, StaffMember.MaxSkill), rng));
            _applicantsDay = Day + Econ.ApplicantRefreshDays;
        }

        StaffMember NewMember(StaffRole role, int skill, Random rng) => new StaffMember
        {
            Id = _nextStaffId++,
            Name = FirstNames[rng.Next(FirstNames.Length)] + " " + LastNames[rng.Next(LastNames.Length)],
            Role = role,
            Skill = Math.Clamp(skill, 0, StaffMember.MaxSkill),
        };

        /// <summary>Hiring pays the first day's wage up front.</summary>
        public CommandResult Hire(StaffMember applicant)
        {
            if (applicant == null || !_applicants.Contains(applicant)) return CommandResult.Fail("That applicant has gone.");
            long wage = applicant.Wage(Content);
            if (!Finance.CanAfford(wage)) return CommandResult.Fail($"Not enough cash: hiring {applicant.Name} costs {Money.Format(wage)} up front.");
            Finance.Book(-wage, LedgerCategory.Wages);
            _applicants.Remove(applicant);
            _staff.Add(applicant);
            return CommandResult.Success;
        }

        /// <summary>Lets them go: their bench stops and their cart's load goes back to the stock room.</summary>
        public CommandResult Fire(StaffMember m)
        {
            if (m == null || !_staff.Remove(m)) return CommandResult.Fail("They don't work here.");
            if (GetEntity(m.AssignedTo) is WorkbenchEntity bench) StopBench(bench);
            m.AssignedTo = 0;
            DropCart(m);
            return CommandResult.Success;
        }

        /// <summary>A generated member, hired for free; an assembler takes the first free workbench.</summary>
        public void DebugHire(StaffRole role, int skill)
        {
            var m = NewMember(role, skill, new Random((int)Tick + _nextStaffId));
            _staff.Add(m);
            if (role != StaffRole.Assembler) return;
            var bench = _entities.Values.OfType<WorkbenchEntity>().FirstOrDefault(b => AssemblerAt(b) == null);
            if (bench != null) AssignToBench(m, bench);
        }

        /// <summary>One assembler per bench; a null member clears the bench.</summary>
        public CommandResult AssignToBench(StaffMember m, WorkbenchEntity bench)
        {
            if (bench == null || GetEntity(bench.Id) != bench) return CommandResult.Fail("That workbench is gone.");
            if (m != null && (!_staff.Contains(m) || m.Role != StaffRole.Assembler))
                return CommandResult.Fail("Only your assemblers work at a workbench.");
            var current = AssemblerAt(bench);
            if (current == m) return CommandResult.Success;
            if (current != null) current.AssignedTo = 0;
            if (m == null) StopBench(bench);
            else
            {
                if (GetEntity(m.AssignedTo) is WorkbenchEntity old) StopBench(old);
                m.AssignedTo = bench.Id;
                // A new bench builds the first hand recipe, as its panel shows, until told otherwise.
                bench.StaffRecipe ??= HandRecipes.FirstOrDefault();
            }
            RaiseChanged(bench);
            return CommandResult.Success;
        }

        public StaffMember AssemblerAt(WorkbenchEntity bench) =>
            bench == null ? null : _staff.FirstOrDefault(s => s.Role == StaffRole.Assembler && s.AssignedTo == bench.Id);

        public CommandResult SetBenchRecipe(WorkbenchEntity bench, string recipeId)
        {
            var recipe = HandRecipes.FirstOrDefault(r => r.Id == recipeId);
            if (recipe == null) return CommandResult.Fail("That can't be built at a workbench yet.");
            if (bench.StaffRecipe == recipe) return CommandResult.Success;
            StopBench(bench);
            bench.StaffRecipe = recipe;
            RaiseChanged(bench);
            return CommandResult.Success;
        }

        /// <summary>Ends the bench's build; its parts go back to the stock room.</summary>
        void StopBench(WorkbenchEntity bench)
        {
            if (bench.StaffWorking && bench.StaffRecipe != null) ToStockroom(bench.StaffRecipe.Inputs);
            bench.StaffWorking = false;
            bench.StaffProgress = 0;
        }

        partial void TickStaff()
        {
            foreach (var m in _staff)
            {
                if (m.Role == StaffRole.Assembler) TickAssembler(m);
                else if (m.Role == StaffRole.Handler) TickHandler(m);
            }
        }

        /// <summary>Takes a recipe's parts from the stock room and builds it in AssemblerBaseTicks ÷ SpeedFactor.</summary>
        void TickAssembler(StaffMember m)
        {
            if (!(GetEntity(m.AssignedTo) is WorkbenchEntity bench) || bench.StaffRecipe == null) return;
            var recipe = bench.StaffRecipe;
            if (!bench.StaffWorking)
            {
                // A recipe that has left the hand recipes (a prototype whose research has ended) starts no
                // new build: the bench goes back to the first, as AssignToBench gives a bench with none.
                if (!HandRecipes.Contains(recipe)) recipe = bench.StaffRecipe = HandRecipes.FirstOrDefault();
                if (recipe == null || recipe.Inputs.Any(i => Stockroom.Count(i.Item) < i.Count)) return;
                foreach (var i in recipe.Inputs) Stockroom.TryRemove(i.Item, i.Count);
                bench.StaffWorking = true;
                bench.StaffProgress = 0;
            }
            bench.StaffProgress += m.SpeedFactor;
            if (bench.StaffProgress < Econ.AssemblerBaseTicks) return;
            ToStockroom(recipe.Outputs);
            bench.StaffWorking = false;
            bench.StaffProgress = 0;
            Worked(m);
            StaffBuilt?.Invoke(m, bench, recipe);
        }

        void Worked(StaffMember m)
        {
            m.Jobs++;
            if (Econ.JobsPerSkillUp > 0 && m.Jobs % Econ.JobsPerSkillUp == 0 && m.Skill < StaffMember.MaxSkill) m.Skill++;
        }

        // ------------------------------------------------------------ material handlers

        /// <summary>Ticks scaled by skill: as written at skill three, shorter above it.</summary>
        static int Paced(int ticks, StaffMember m) => Math.Max(1, (int)Math.Round(ticks * 1.15 / m.SpeedFactor));

        /// <summary>A delivery loads in the stock room, drives out, unloads and returns; a collection
        /// drives out, loads at the target, returns and unloads into the stock room.</summary>
        void TickHandler(StaffMember h)
        {
            if (h.Cart == CartPhase.Idle)
            {
                if ((Tick + h.Id) % HandlerLookTicks == 0) Dispatch(h);
                return;
            }
            var target = GetEntity(h.CartTarget);
            int walk = (h.CartPath.Count - 1) * h.CartLegTicks;
            h.CartTicks++;
            switch (h.Cart)
            {
                case CartPhase.Load:
                    if (h.CartTicks < Paced(90, h)) return;
                    if (h.CartCollect)
                    {
                        h.CartCount = TakeFrom(target, h.CartItem, Econ.CartLoad);
                        h.Cart = CartPhase.Return;
                    }
                    else h.Cart = CartPhase.Outbound;
                    break;
                case CartPhase.Outbound:
                    if (h.CartTicks < walk) return;
                    h.Cart = h.CartCollect ? CartPhase.Load : CartPhase.Unload;
                    break;
                case CartPhase.Unload:
                    if (h.CartTicks < Paced(90, h)) return;
                    if (h.CartCollect)
                    {
                        DropCart(h);
                        Worked(h);
                        return;
                    }
                    h.CartCount -= PutInto(target, h.CartItem, h.CartCount);
                    h.Cart = CartPhase.Return;
                    break;
                case CartPhase.Return:
                    if (h.CartTicks < walk) return;
                    if (h.CartCollect && h.CartCount > 0)
                    {
                        h.Cart = CartPhase.Unload;
                        break;
                    }
                    DropCart(h);
                    Worked(h);
                    return;
            }
            h.CartTicks = 0;
        }

        /// <summary>The cart's load goes to the stock room and the handler is idle by its door.</summary>
        void DropCart(StaffMember h)
        {
            if (h.CartItem != null) Stockroom.Add(h.CartItem, h.CartCount);
            h.Cart = CartPhase.Idle;
            h.CartCount = 0;
            h.CartTarget = 0;
            h.CartPath = null;
            h.CartTicks = 0;
        }

        /// <summary>The most pressing job first: the fullest output or an empty hopper, then hoppers half empty.</summary>
        void Dispatch(StaffMember h)
        {
            if (StockRoom == null) return;
            for (int pass = 0; pass < 2; pass++)
                foreach (var e in _entities.Values.OrderByDescending(x => pass == 0 && x is Machine m ? m.OutputTotal : 0))
                {
                    if (e.Paused || !FindJob(e, pass == 0, out var item, out int count, out bool collect)) continue;
                    if (e is Machine m && (!m.HandlerFed || IsBeltFed(m) || HasOutputBelt(m))) continue;
                    var path = PathTo(e);
                    if (path == null) continue;
                    h.CartTarget = e.Id;
                    h.CartItem = item;
                    h.CartCollect = collect;
                    h.CartPath = path;
                    h.CartTicks = 0;
                    h.CartLegTicks = Paced(36, h);
                    h.CartCount = collect ? 0 : count;
                    if (!collect) Stockroom.TryRemove(item, count);
                    h.Cart = collect ? CartPhase.Outbound : CartPhase.Load;
                    return;
                }
        }

        bool FindJob(Entity e, bool urgent, out string item, out int count, out bool collect)
        {
            item = null;
            count = 0;
            collect = false;
            switch (e)
            {
                case Machine m when m.Recipe != null && m.HandlerFed:
                    // Goods a customer order waits for are fetched at once.
                    var ordered = m.Output.Keys.FirstOrDefault(i => ActiveOrders.Any(o => o.Item == i));
                    if (urgent && (m.OutputTotal >= CollectAt || m.OutputTotal > 0 && !m.Crafting && !m.HasInputs() || ordered != null))
                    {
                        item = ordered ?? m.Output.OrderByDescending(kv => kv.Value).First().Key;
                        if (Collect(e, item, out count)) return collect = true;
                    }
                    foreach (var input in m.Recipe.Inputs)
                    {
                        int have = Machine.Get(m.Input, input.Item) + Incoming(m.Id, input.Item);
                        int limit = Machine.InputLimit(input);
                        if (urgent ? have >= input.Count : have > limit / 2) continue;
                        item = input.Item;
                        count = Math.Min(Math.Min(Econ.CartLoad, limit - have), Stockroom.Count(item));
                        if (count > 0) return true;
                    }
                    return false;
                case StorageCrate c when c.ToStockRoom:
                    item = c.MostCommon;
                    return urgent && c.Total >= CollectAt && Collect(e, item, out count) && (collect = true);
                case StorageCrate c when c.Filter != null:
                    item = c.Filter;
                    int held = c.Count(item) + Incoming(c.Id, item);
                    if (urgent ? held > 0 : held > c.Capacity / 2) return false;
                    count = Math.Min(Math.Min(Econ.CartLoad, c.Capacity - c.Total - Incoming(c.Id, item)), Stockroom.Count(item));
                    return count > 0;
                default:
                    return false;
            }
        }

        /// <summary>Whether a cart may set out to collect: nobody else is on the way, and the stock room has room.</summary>
        bool Collect(Entity e, string item, out int count)
        {
            count = Math.Min(Econ.CartLoad, Waiting(e, item));
            return count > 0 && StockRoomFreeSpace >= count
                && !_staff.Any(s => s.CartCollect && s.CartTarget == e.Id && (s.Cart == CartPhase.Outbound || s.Cart == CartPhase.Load));
        }

        static int Waiting(Entity e, string item) =>
            e is Machine m ? Machine.Get(m.Output, item) : e is StorageCrate c ? c.Count(item) : 0;

        static int TakeFrom(Entity e, string item, int max)
        {
            int n = Math.Min(max, Waiting(e, item));
            if (e is Machine m)
            {
                if (n == Machine.Get(m.Output, item)) m.Output.Remove(item);
                else m.Output[item] -= n;
            }
            else if (e is StorageCrate c)
                for (int i = 0; i < n; i++) c.TryTake(x => x == item, out _);
            return n;
        }

        /// <summary>Unloads what fits; returns how many.</summary>
        static int PutInto(Entity e, string item, int count)
        {
            int n = 0;
            if (e is Machine m && m.Recipe != null && m.Recipe.Inputs.Any(i => i.Item == item))
            {
                var input = m.Recipe.Inputs.First(i => i.Item == item);
                n = Math.Clamp(Machine.InputLimit(input) - Machine.Get(m.Input, item), 0, count);
                m.Input[item] = Machine.Get(m.Input, item) + n;
            }
            else if (e is StorageCrate c)
                while (n < count && c.TryAdd(item)) n++;
            return n;
        }

        int Incoming(int targetId, string item) =>
            _staff.Where(s => s.Cart != CartPhase.Idle && s.CartTarget == targetId && !s.CartCollect && s.CartItem == item).Sum(s => s.CartCount);

        /// <summary>Units of the item on carts heading for the machine.</summary>
        public int IncomingToMachine(Machine m, string item) => Incoming(m.Id, item);

        /// <summary>What handlers' carts will bring into the stock room (collections planned or loaded, and loads coming back).</summary>
        internal int CartsIncomingToStockRoom()
        {
            int n = 0;
            foreach (var h in _staff)
            {
                if (h.Cart == CartPhase.Return || h.CartCollect && h.Cart == CartPhase.Unload) n += h.CartCount;
                else if (h.CartCollect && h.Cart != CartPhase.Idle) n += Math.Min(Econ.CartLoad, Waiting(GetEntity(h.CartTarget), h.CartItem));
            }
            return n;
        }

        public bool HandlerCanReach(Machine m) => PathTo(m) != null;

        /// <summary>Carts step over belts and go round everything else.</summary>
        bool Walkable(GridPos p) => Land.OwnsTile(p) && (World.IsFree(p) || World.At(p) is Logistics.BeltEntity);

        static IEnumerable<GridPos> Around(Entity e)
        {
            foreach (var tile in e.Tiles())
                for (int d = 0; d < 4; d++)
                {
                    var n = tile + ((Direction)d).Offset();
                    if (!e.Contains(n)) yield return n;
                }
        }

        /// <summary>Where handlers start and wait: the tile outside the stock room's door, or another free tile beside it.</summary>
        GridPos Home()
        {
            var door = StockRoom.Origin + new GridPos(1, -1);
            return Walkable(door) ? door : Around(StockRoom).Where(Walkable).DefaultIfEmpty(door).First();
        }

        /// <summary>The shortest walk over free owned tiles from the stock room to a tile beside the target, or null.</summary>
        List<GridPos> PathTo(Entity target)
        {
            if (StockRoom == null || target == null) return null;
            var start = Home();
            if (!Walkable(start)) return null;
            var goals = new HashSet<GridPos>(Around(target));
            var from = new Dictionary<GridPos, GridPos> { [start] = start };
            var queue = new Queue<GridPos>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var at = queue.Dequeue();
                if (goals.Contains(at))
                {
                    var path = new List<GridPos> { at };
                    while (at != start) path.Add(at = from[at]);
                    path.Reverse();
                    return path;
                }
                for (int d = 0; d < 4; d++)
                {
                    var n = at + ((Direction)d).Offset();
                    if (Walkable(n) && !from.ContainsKey(n))
                    {
                        from[n] = at;
                        queue.Enqueue(n);
                    }
                }
            }
            return null;
        }

        /// <summary>A tile of the entity next to this one, for facing it.</summary>
        static GridPos Facing(GridPos tile, Entity e)
        {
            for (int d = 0; d < 4; d++)
                if (e.Contains(tile + ((Direction)d).Offset())) return tile + ((Direction)d).Offset();
            return e.Origin;
        }

        /// <summary>The handler's cart in tile space along its path, and the tile he's heading for or facing.</summary>
        public (float X, float Z, GridPos Goal) HandlerPosition(StaffMember m)
        {
            if (StockRoom == null) return (0f, 0f, default);
            var target = GetEntity(m.CartTarget);
            var path = m.CartPath;
            if (m.Cart == CartPhase.Idle || path == null || path.Count == 0 || target == null)
            {
                var home = Home();
                return (home.X, home.Y, Facing(home, StockRoom));
            }
            int legs = path.Count - 1;
            if (m.Cart == CartPhase.Outbound || m.Cart == CartPhase.Return)
            {
                bool back = m.Cart == CartPhase.Return;
                int leg = Math.Min(m.CartTicks / m.CartLegTicks, legs);
                if (leg < legs)
                {
                    float f = (float)(m.CartTicks % m.CartLegTicks) / m.CartLegTicks;
                    var a = path[back ? legs - leg : leg];
                    var b = path[back ? legs - leg - 1 : leg + 1];
                    return (a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, b);
                }
                var end = back ? path[0] : path[legs];
                return (end.X, end.Y, back ? Facing(end, StockRoom) : Facing(end, target));
            }
            // Loading and unloading: at the target for a delivery's unload or a collection's load.
            bool atTarget = (m.Cart == CartPhase.Unload) != m.CartCollect;
            var at = atTarget ? path[legs] : path[0];
            return (at.X, at.Y, Facing(at, atTarget ? target : StockRoom));
        }

        /// <summary>A demolished bench loses its assembler; carts bound for a demolished building come home.</summary>
        partial void EntityLeaving(Entity e)
        {
            foreach (var m in _staff)
            {
                if (m.AssignedTo == e.Id) m.AssignedTo = 0;
                if (m.Cart != CartPhase.Idle && m.CartTarget == e.Id) DropCart(m);
            }
            if (e is WorkbenchEntity bench) StopBench(bench);
        }

        // ------------------------------------------------------------ save

        static StaffSave SaveMember(StaffMember m) => new StaffSave
        {
            Id = m.Id, Name = m.Name, Role = (int)m.Role, Skill = m.Skill, Jobs = m.Jobs, AssignedTo = m.AssignedTo,
            CartItem = m.CartItem, CartCount = m.CartCount
        };

        static StaffMember LoadMember(StaffSave s) => new StaffMember
        {
            Id = s.Id, Name = s.Name, Role = (StaffRole)s.Role, Skill = s.Skill, Jobs = s.Jobs, AssignedTo = s.AssignedTo,
            CartItem = s.CartItem, CartCount = s.CartCount
        };

        partial void SaveStaff(SaveData d)
        {
            d.Staff = _staff.Select(SaveMember).ToList();
            d.Applicants = _applicants.Select(SaveMember).ToList();
            d.NextStaffId = _nextStaffId;
            d.ApplicantsDay = _applicantsDay;
        }

        /// <summary>Trips aren't saved: what a cart held goes back to the stock room, and a bench part-way
        /// through a build carries on.</summary>
        partial void LoadStaff(SaveData d)
        {
            _staff.AddRange(d.Staff.Select(LoadMember));
            _applicants.AddRange(d.Applicants.Select(LoadMember));
            _nextStaffId = Math.Max(d.NextStaffId, _staff.Concat(_applicants).Select(s => s.Id + 1).DefaultIfEmpty(1).Max());
            _applicantsDay = d.ApplicantsDay;
            foreach (var m in _staff) DropCart(m);
            foreach (var bench in _entities.Values.OfType<WorkbenchEntity>()) bench.StaffWorking = bench.StaffProgress > 0;
        }
    }
}
