using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim.Economy;
using CircuitTycoon.Sim.Save;

namespace CircuitTycoon.Sim
{
    public sealed partial class GameState
    {
        /// <summary>Hand builds finished so far; research's RequiredHandCrafts counts them.</summary>
        public int HandCraftedCount { get; private set; }
        /// <summary>The recipe id of the hand craft under way, whose parts are held; null when idle.</summary>
        public string ActiveHandCraft { get; private set; }

        public event Action<ResearchDef> ResearchCompleted;

        /// <summary>Progress below a whole tick, carried to the next Step as Machine.Tick does.</summary>
        int _researchRemainder;

        /// <summary>What cancelling the active project gives back.</summary>
        public long ResearchCancelRefund =>
            Research.Active == null ? 0 : (long)Math.Round(Research.Active.Cost * Econ.ResearchCancelRefund);

        /// <summary>The item a project's prototypes are, or null when it needs none.</summary>
        public string PrototypeItem(ResearchDef def) =>
            Content.TryGetRecipe(def.PrototypeRecipe, out var r) && r.Outputs.Length > 0 ? r.Outputs[0].Item : null;

        /// <summary>Unlocked workbench recipes, plus the active project's prototype.</summary>
        public IEnumerable<RecipeDef> HandRecipes => Content.RecipesFor(DefaultContent.Workbench)
            .Where(r => IsRecipeUnlocked(r.Id) || r.Id == Research.Active?.PrototypeRecipe);

        partial void StartResearch()
        {
            Research.HandCrafted = () => HandCraftedCount;
        }

        /// <summary>One project at a time, paid up front.</summary>
        public CommandResult StartResearch(string id)
        {
            if (!Content.TryGetResearch(id, out var def)) return CommandResult.Fail("There's no such research.");
            if (Research.Active != null) return CommandResult.Fail($"One project at a time: {Research.Active.Name} is under way.");
            switch (Research.StatusOf(def))
            {
                case ResearchStatus.Completed: return CommandResult.Fail($"{def.Name} is already researched.");
                case ResearchStatus.Locked: return CommandResult.Fail($"{def.Name} isn't available yet.");
            }
            if (!Finance.CanAfford(def.Cost)) return CommandResult.Fail($"Not enough cash: {def.Name} costs {Money.Format(def.Cost)}.");
            Finance.Book(-def.Cost, LedgerCategory.Research);
            Research.Begin(def);
            _researchRemainder = 0;
            return CommandResult.Success;
        }

        public CommandResult CancelResearch()
        {
            if (Research.Active == null) return CommandResult.Fail("Nothing is being researched.");
            Finance.Book(ResearchCancelRefund, LedgerCategory.Research);
            Research.Cancel();
            return CommandResult.Success;
        }

        partial void TickResearch()
        {
            var def = Research.Active;
            if (def != null)
            {
                if (!Research.TimeDone)
                {
                    int speed = ResearchSpeedPercent + _researchRemainder;
                    Research.Progress = Math.Min(def.DurationTicks, Research.Progress + speed / 100);
                    _researchRemainder = speed % 100;
                }
                // The prototypes are used up by the engineers when the time is done.
                var proto = PrototypeItem(def);
                if (Research.TimeDone && (proto == null || def.PrototypeCount <= 0 || Stockroom.TryRemove(proto, def.PrototypeCount)))
                    CompleteResearch(def.Id);
            }
            CheckDemoEnd();
        }

        /// <summary>Marks a project done (the active one or any other) and tells everyone its unlocks are in.</summary>
        void CompleteResearch(string id)
        {
            if (Research.IsCompleted(id)) return;
            var def = Content.Research(id);
            if (Research.Active == def) Research.CompleteActive();
            else Research.MarkCompleted(id);
            Say($"Research complete: {def.Name}.", NoticeKind.Good);
            ResearchCompleted?.Invoke(def);
        }

        /// <summary>The stock-room shortfall for one craft; empty when it can start.</summary>
        public IReadOnlyList<ItemAmount> MissingParts(RecipeDef r) => r.Inputs
            .Where(i => Stockroom.Count(i.Item) < i.Count)
            .Select(i => new ItemAmount(i.Item, i.Count - Stockroom.Count(i.Item))).ToList();

        /// <summary>Takes the parts out of the stock room and holds them until the build is finished.</summary>
        public CommandResult BeginHandCraft(string recipeId)
        {
            if (ActiveHandCraft != null) return CommandResult.Fail("You're already building something.");
            var recipe = HandRecipes.FirstOrDefault(r => r.Id == recipeId);
            if (recipe == null) return CommandResult.Fail("That can't be built by hand.");
            var missing = MissingParts(recipe);
            if (missing.Count > 0)
                return CommandResult.Fail("Missing parts: " + string.Join(", ", missing.Select(m => $"{m.Count} x {Content.Item(m.Item).Name}")) + ".");
            foreach (var i in recipe.Inputs) Stockroom.TryRemove(i.Item, i.Count);
            ActiveHandCraft = recipeId;
            return CommandResult.Success;
        }

        public CommandResult FinishHandCraft()
        {
            if (ActiveHandCraft == null) return CommandResult.Fail("Nothing is being built.");
            ToStockroom(Content.Recipe(ActiveHandCraft).Outputs);
            ActiveHandCraft = null;
            HandCraftedCount++;
            return CommandResult.Success;
        }

        /// <summary>Gives the held parts back to the stock room.</summary>
        public void CancelHandCraft()
        {
            if (ActiveHandCraft == null) return;
            ToStockroom(Content.Recipe(ActiveHandCraft).Inputs);
            ActiveHandCraft = null;
        }

        /// <summary>Builds at once from stock-room parts, adding any missing for free; counts toward unlocks.</summary>
        public CommandResult DebugInstantHandCraft(string recipeId, int count)
        {
            var recipe = HandRecipes.FirstOrDefault(r => r.Id == recipeId);
            if (recipe == null) return CommandResult.Fail("That can't be built by hand.");
            for (int n = 0; n < count; n++)
            {
                ToStockroom(MissingParts(recipe));
                foreach (var i in recipe.Inputs) Stockroom.TryRemove(i.Item, i.Count);
                ToStockroom(recipe.Outputs);
                HandCraftedCount++;
            }
            return CommandResult.Success;
        }

        public void DebugCompleteResearch(string id) => CompleteResearch(id);

        public void DebugCompleteActiveResearch()
        {
            if (Research.Active != null) CompleteResearch(Research.Active.Id);
        }

        public void DebugUnlockEverything()
        {
            foreach (var r in Content.ResearchProjects) CompleteResearch(r.Id);
        }

        partial void SaveResearch(SaveData d)
        {
            d.ActiveResearch = Research.Active?.Id;
            d.ResearchProgress = Research.Progress;
            d.CompletedResearch = Research.Completed.ToList();
            d.HandCraftedCount = HandCraftedCount;
            d.ActiveHandCraft = ActiveHandCraft;
            d.CompanyName = CompanyName;
            d.TutorialStep = TutorialStep;
            d.DemoReached = _demoReached;
        }

        partial void LoadResearch(SaveData d)
        {
            Research.HandCrafted = () => HandCraftedCount;
            foreach (var id in d.CompletedResearch) Research.MarkCompleted(id);
            if (d.ActiveResearch != null)
            {
                Research.Begin(Content.Research(d.ActiveResearch));
                Research.Progress = d.ResearchProgress;
            }
            HandCraftedCount = d.HandCraftedCount;
            ActiveHandCraft = d.ActiveHandCraft;
            CompanyName = string.IsNullOrWhiteSpace(d.CompanyName) ? DefaultCompanyName : d.CompanyName;
            TutorialStep = d.TutorialStep;
            _demoReached = d.DemoReached;
        }
    }
}
