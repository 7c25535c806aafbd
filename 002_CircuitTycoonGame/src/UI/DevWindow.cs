/*
 * Builds a panel of developer cheat buttons grouped under section headings. Each button forwards
 * to a Debug method on the current GameState and usually confirms with a toast. Hand-crafting
 * results come back as a CommandResult, which Report turns into either a success or a warning
 * toast. The autoplay row offers either start or stop, depending on GameRoot's state when Rebuild
 * runs.
 */
using CircuitTycoon.Game.Input;
using CircuitTycoon.Game.View;
using CircuitTycoon.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace CircuitTycoon.Game.UI
{
    /// <summary>Developer sanity-check tools. Only reachable when developer mode is on.</summary>
    internal sealed class DevWindow : Window
    {
        public DevWindow(UIRoot ui) : base(ui, "Developer Tools") { }

        /// <summary>
        /// Read anew on every access, so a button's lambda acts on whichever game Owner holds at
        /// click time, not at build time.
        /// </summary>
        private GameState Game => Owner.Game;

        public override void Rebuild()
        {
            Body.Clear();
            // Every control below is created fresh on each Rebuild, after the body is cleared.
            Body.Add(Ui.Text("Turn these off with the Developer Mode checkbox on the GameRoot object.", "muted"));

            Section("Money");
            var money = Ui.Row();
            foreach (long amount in new long[] { 10_000, 100_000, 1_000_000 })
            {
                // Each button's lambda captures its own amount, so the three buttons grant 10,000,
                // 100,000 and 1,000,000 respectively.
                long a = amount;
                money.Add(Ui.Btn($"+${a:N0}", () =>
                {
                    Game.DebugGrantCash(Money.Dollars(a));
                    Owner.Toast($"Added ${a:N0}.");
                }));
            }
            Body.Add(money);

            Section("Hand building");
            // One row per hand recipe known at rebuild time, each with 1, 5 and 25 build buttons.
            foreach (RecipeDef recipe in Game.HandRecipes)
            {
                var row = Ui.Row();
                row.Add(Ui.Text(recipe.Name, "grow"));
                foreach (int count in new int[] { 1, 5, 25 })
                {
                    int c = count;
                    // Report shows the success text if the command succeeded, otherwise the
                    // command's own error message.
                    row.Add(Ui.Btn($"Build x{c}", () => Report(Game.DebugInstantHandCraft(recipe.Id, c), $"Built {c} x {recipe.Name}.")));
                }
                Body.Add(row);
            }
            Body.Add(Ui.Text("Instant builds use stockroom parts, adding any that are missing for free. They count toward unlocks.", "muted"));

            Section("Research");
            var research = Ui.Row();
            research.Add(Ui.Btn("Finish current research", () =>
            {
                // Guarded here so clicking with no active research gives a warning toast instead
                // of calling the completion cheat.
                if (Game.Research.Active == null)
                {
                    Owner.Toast("Nothing is being researched.", NoticeKind.Warning);
                    return;
                }
                Game.DebugCompleteActiveResearch();
            }));
            research.Add(Ui.Btn("Unlock all research", () =>
            {
                Game.DebugUnlockEverything();
                Owner.Toast("Everything unlocked.");
            }));
            Body.Add(research);

            Section("Reputation");
            var rep = Ui.Row();
            foreach (int amount in new int[] { 25, 100, 500 })
            {
                int a = amount;
                // No toast is shown for reputation grants.
                rep.Add(Ui.Btn($"+{a} rep", () => Game.DebugAddReputation(a)));
            }
            Body.Add(rep);

            Section("Staff");
            var staff = Ui.Row();
            staff.Add(Ui.Btn("+ Assembler (3*)", () => Game.DebugHire(StaffRole.Assembler, 3)));
            staff.Add(Ui.Btn("+ Engineer (3*)", () => Game.DebugHire(StaffRole.Engineer, 3)));
            Body.Add(staff);

            Section("Autoplay");
            var play = Ui.Row();
            // Only one of start and stop is shown, chosen from the autoplay state when the window
            // was last rebuilt.
            if (Owner.GameRoot.Autoplaying)
            {
                play.Add(Ui.Btn("Stop autoplay (take over)", () =>
                {
                    // Autoplay is stopped before the window closes.
                    Owner.GameRoot.StopAutoplay();
                    Close();
                }, "btn-primary"));
            }
            else
            {
                play.Add(Ui.Btn("Watch autoplay (new game, start to end, 10x)", Owner.GameRoot.StartAutoplay, "btn-primary"));
            }
            Body.Add(play);
            Body.Add(Ui.Text("Starts a fresh game (no developer cash) that plays itself start to end, narrating as it goes. Your saves aren't touched.", "muted"));

            Section("Stock & time");
            var extra = Ui.Row();
            extra.Add(Ui.Btn("+50 of every part", () =>
            {
                foreach (ItemDef item in Game.Content.Items)
                {
                    // Only purchasable parts are stocked; every other item in the content list is
                    // skipped.
                    if (item.Purchasable) Game.DebugAddStock(item.Id, 50);
                }
                Owner.Toast("Stockroom filled.");
            }));
            // Passed as a method group, bound to the game present at rebuild time.
            extra.Add(Ui.Btn("Skip to next day", Game.DebugSkipToNextDay));
            Body.Add(extra);
        }

        private void Section(string title) => Body.Add(Ui.Text(title, "subtitle"));

        private void Report(CommandResult result, string success)
        {
            // Ok yields an Info toast with the caller's success text; failure yields a Warning
            // toast carrying result.Error.
            Owner.Toast(result.Ok ? success : result.Error, result.Ok ? NoticeKind.Info : NoticeKind.Warning);
        }
    }
}
