/*
 * Builds the strip across the top of the screen once, in the constructor, and then rewrites its
 * text and styles from live game state each time Refresh is called. From left to right the
 * constructor lays out the logo, the date and clock, the R&D readout, a debt warning, a spacer,
 * the speed buttons, the shortcut icons and the cash readout. It keeps as fields only the labels
 * and buttons that change later. Clicks and hover tooltips all go through the shared UIRoot, which
 * opens windows, shows tooltips and reaches the game state and GameRoot.
 */
using System;
using System.Globalization;
using CircuitTycoon.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI
{
    /// <summary>
    /// The readouts, sim controls and shortcut buttons across the top of the
    /// screen, including the date and clock.
    /// </summary>
    internal sealed class TopBar
    {
        private readonly UIRoot _ui;
        public readonly VisualElement Root;
        private const float TopLogoHeight = 46f;
        private readonly Label _day;
        private readonly Label _time;
        private readonly ProgressPie _dayClock;
        private readonly Label _cash;
        private readonly Label _debt;
        private readonly Label _research;
        private readonly Button _orders;
        private readonly Label _ordersBadge;
        private readonly Button _dev;
        /// <summary>
        /// One button per speed step, filled in the constructor in the same index order as
        /// GameRoot.SpeedSteps so Refresh can compare them index by index.
        /// </summary>
        private readonly Button[] _speed = new Button[6];

        public TopBar(UIRoot ui)
        {
            _ui = ui;
            Root = Ui.El("panel", "topbar");

            var logoGroup = Ui.El("topbar-group");
            var logoTex = Resources.Load<Texture2D>("UI/logo_horizontal");
            // Without the logo texture the group falls back to a text title, so a missing resource
            // never leaves the group empty.
            if (logoTex != null)
            {
                var logo = Ui.El("topbar-logo");
                logo.style.backgroundImage = new StyleBackground(logoTex);
                // Width keeps the texture's aspect ratio at the fixed height: a 400x100 texture
                // gives 46 * 400 / 100 = 184 wide.
                logo.style.width = TopLogoHeight * logoTex.width / logoTex.height;
                logo.style.height = TopLogoHeight;
                logoGroup.Add(logo);
            }
            else logoGroup.Add(Ui.Text("ELECTRONICS EMPIRE", "subtitle"));
            Root.Add(logoGroup);

            var timeGroup = Ui.El("topbar-group");
            _day = Ui.Text("", "value", "topbar-date");
            timeGroup.Add(_day);
            _time = Ui.Text("", "value", "topbar-time");
            timeGroup.Add(_time);
            // The tooltip string is built on each pointer enter, so it always shows the current
            // day. It formats with the current culture, unlike the invariant-culture readout in
            // Refresh.
            timeGroup.RegisterCallback<PointerEnterEvent>(_ => _ui.ShowTooltipBelow(
                $"Day {_ui.Game.Day} of your company\n" + CalendarDate(_ui.Game.Day).ToString("dddd, MMMM d, yyyy"), timeGroup));
            timeGroup.RegisterCallback<PointerLeaveEvent>(_ => _ui.HideTooltip());
            var dayClock = Ui.El("day-clock");
            // The pie ignores picking so hovering over it still counts as hovering over the time
            // group and keeps its tooltip up.
            _dayClock = Ui.Ignore(new ProgressPie(
                new Color(1f, 0.76f, 0.03f, 0.45f), new Color(1f, 0.8f, 0.2f, 1f)));
            _dayClock.AddToClassList("day-clock-fill");
            dayClock.Add(_dayClock);
            timeGroup.Add(dayClock);
            Root.Add(timeGroup);

            // R&D: what's being researched now and how far along it is. Clicking
            // opens the Research window.
            var rd = Ui.El("topbar-group", "topbar-rd");
            var rdIcon = Ui.Ignore(Ui.El("topbar-rd-icon"));
            var rdTex = Resources.Load<Texture2D>("Icons/ui_research");
            if (rdTex != null) rdIcon.style.backgroundImage = new StyleBackground(rdTex);
            rd.Add(rdIcon);
            _research = Ui.Ignore(Ui.Text("", "muted"));
            rd.Add(_research);
            // Clicking anywhere in the R&D group opens the same window as the research shortcut
            // icon further along.
            rd.RegisterCallback<ClickEvent>(_ => _ui.OpenWindow(new ResearchWindow(_ui)));
            rd.RegisterCallback<PointerEnterEvent>(_ => _ui.ShowTooltipBelow(
                "Research & Development  (T)\n" +
                "What's being researched now. Click to open Research.", rd));
            rd.RegisterCallback<PointerLeaveEvent>(_ => _ui.HideTooltip());
            Root.Add(rd);
            _debt = Ui.Text("", "bad");
            _debt.style.marginLeft = 12;
            Root.Add(_debt);
            Root.Add(Ui.Spacer());

            // The loop pairs each label with GameRoot.SpeedSteps by index, so this order must
            // match that array.
            string[] labels = { "||", "1x", "2x", "3x", "5x", "10x" };
            for (int i = 0; i < labels.Length; i++)
            {
                // Copied into a local so each button's lambda captures its own speed rather than
                // the shared loop index.
                int speed = GameRoot.SpeedSteps[i];
                _speed[i] = Ui.Btn(labels[i], () => _ui.GameRoot.SetSpeed(speed), "btn-small");
                Root.Add(_speed[i]);
            }

            var shortcuts = Ui.El("topbar-icons");
            shortcuts.Add(IconBtn("parts", "Parts Supplier  (P)\nBuy the parts you build with.", () => _ui.OpenWindow(new ShopWindow(_ui))));
            shortcuts.Add(IconBtn("stockroom", "Storage  (I)\nYour stockroom and the warehouse in town: what you have, selling, and trucking it between them.", () => _ui.OpenWindow(new StockroomWindow(_ui))));
            shortcuts.Add(IconBtn("market", "Market  (K)\nWhat everything sells for right now.", () => _ui.OpenWindow(new MarketWindow(_ui))));
            shortcuts.Add(IconBtn("research", "Research & Development  (T)\nUnlock machines and new products.", () => _ui.OpenWindow(new ResearchWindow(_ui))));
            shortcuts.Add(IconBtn("finance", "Finance  (F)\nCash, the loan and daily reports.", () => _ui.OpenWindow(new FinanceWindow(_ui))));
            shortcuts.Add(IconBtn("staff", "Staff  (J)\nHire assemblers and engineers.", () => _ui.OpenWindow(new StaffWindow(_ui))));
            _orders = IconBtn("orders", "Customer Orders  (O)\nFixed-price orders with a bonus for delivering on time.", () => _ui.OpenWindow(new OrdersWindow(_ui)));
            _ordersBadge = Ui.Ignore(Ui.Text("", "icon-badge"));
            _orders.Add(_ordersBadge);
            shortcuts.Add(_orders);
            Button rep = null;
            rep = IconBtn("reputation", "", () => _ui.OpenWindow(new ReputationWindow(_ui)));
            // The reputation tooltip is rebuilt from live values on every hover, because its text
            // depends on points that change during play.
            rep.RegisterCallback<PointerEnterEvent>(_ => _ui.ShowTooltipBelow(ReputationTip(), rep));
            shortcuts.Add(rep);
            shortcuts.Add(Ui.El("topbar-sep"));
            shortcuts.Add(IconBtn("walk", "Walk around  (V)\nFirst person, starting where the pointer is. Space jumps.", () => _ui.GameRoot.ToggleWalk()));
            shortcuts.Add(IconBtn("save", "Quicksave  (F5)", () => _ui.GameRoot.SaveGame("quicksave")));
            shortcuts.Add(IconBtn("load", "Quickload  (F9)", () => _ui.GameRoot.LoadGame("quicksave")));
            shortcuts.Add(IconBtn("help", "How to play  (F1)", () => _ui.OpenWindow(new HelpWindow(_ui))));
            shortcuts.Add(IconBtn("settings", "Setup  (F10)\nGraphics, sound and controls.", () => _ui.OpenWindow(new SettingsWindow(_ui))));
            shortcuts.Add(IconBtn("menu", "Menu  (Esc)\nSave, load, main menu, quit.", () => _ui.OpenWindow(new MenuWindow(_ui))));
            _dev = IconBtn("dev", $"Developer tools  (`)", () => _ui.OpenWindow(new DevWindow(_ui)), "icon-btn-dev");
            shortcuts.Add(_dev);
            Root.Add(shortcuts);

            var cashGroup = Ui.El("topbar-group", "topbar-cash");
            _cash = Ui.Text("", "value", "topbar-cash-value");
            cashGroup.Add(_cash);
            Root.Add(cashGroup);

            // Filled once here so the labels have text before the first periodic refresh.
            Refresh();
        }

        /// <summary>
        /// Builds the reputation tooltip from the current and next levels. For example, 120 points
        /// with the next level at 200 gives "80 to the next level". When there is no next level,
        /// the parenthesis closes without a count and the "At ... points" paragraph is left out.
        /// </summary>
        private string ReputationTip()
        {
            var g = _ui.Game;
            var level = g.CurrentReputationLevel;
            var next = g.NextReputationLevel;
            string text = $"Reputation: {level.Name}  ({g.Reputation} points" +
                (next != null ? $", {next.Points - g.Reputation} to the next level)\n" : ")\n") +
                $"Earned by delivering customer orders on time and completing goals; missing a deadline costs {15}.\n\n" +
                $"Now: {g.DescribePerks(level)}";
            if (next != null) text += $"\n\nAt {next.Points} points, {next.Name}: {g.DescribePerks(next)}";
            return text;
        }

        /// <summary>
        /// Creates an icon-only button. Its name is "icon-" plus id, its image comes from
        /// "Icons/ui_" plus id, and its tooltip shows the fixed text on hover. A missing texture
        /// leaves the image blank but the button still works. The image ignores picking so the
        /// click lands on the button.
        /// </summary>
        private Button IconBtn(string id, string tip, Action onClick, params string[] classes)
        {
            var b = Ui.Btn("", onClick, "icon-btn");
            b.name = "icon-" + id;
            foreach (var c in classes) b.AddToClassList(c);
            var img = Ui.Ignore(Ui.El("icon-btn-img"));
            var tex = Resources.Load<Texture2D>("Icons/ui_" + id);
            if (tex != null) img.style.backgroundImage = new StyleBackground(tex);
            b.Add(img);
            b.RegisterCallback<PointerEnterEvent>(_ => _ui.ShowTooltipBelow(tip, b));
            b.RegisterCallback<PointerLeaveEvent>(_ => _ui.HideTooltip());
            return b;
        }

        // Day 1 is 1 January 1990.
        private static DateTime CalendarDate(int day) => new DateTime(1990, 1, 1).AddDays(day - 1);

        public void Refresh()
        {
            var g = _ui.Game;
            float dayFraction = g.DayFraction;
            // Truncates to whole minutes: Hour 13.75 gives 825 minutes, shown as "13:45".
            int minutes = (int)(g.Hour * 60f);
            _day.text = CalendarDate(g.Day).ToString("ddd, MMM d, yyyy", CultureInfo.InvariantCulture);
            _time.text = $"{minutes / 60:00}:{minutes % 60:00}";
            _dayClock.Value = dayFraction;
            _cash.text = Money.Format(g.Finance.Cash);
            // Both classes follow the same test, so negative cash gets the top-bar style and the
            // general "bad" colour together.
            _cash.EnableInClassList("topbar-cash-negative", g.Finance.Cash < 0);
            _cash.EnableInClassList("bad", g.Finance.Cash < 0);
            var researching = g.Research.Active;
            _research.text = researching == null
                ? "idle"
                : $"{researching.Name} {g.Research.ActiveFraction * 100f:0}%";
            // Counts down from the economy's limit: with BankruptcyDays 30 and DaysInDebt 12, it
            // shows 18. It is computed every time but shown only inside the debt condition.
            int daysLeft = g.Econ.BankruptcyDays - g.Finance.DaysInDebt;
            // The warning stays up while DaysInDebt is above zero, even after cash turns positive
            // again.
            _debt.text = g.Finance.Cash < 0 || g.Finance.DaysInDebt > 0
                ? $"IN DEBT - {daysLeft} day(s) to bankruptcy"
                : "";
            for (int i = 0; i < _speed.Length; i++)
            {
                // Only the button whose step equals the current speed is marked selected, so none
                // is marked if the speed matches no step.
                _speed[i].EnableInClassList("btn-selected",
                    _ui.GameRoot.Speed == GameRoot.SpeedSteps[i]);
                // Speeds above 3x are only shown while autoplaying.
                if (i > 3) Ui.Show(_speed[i], _ui.GameRoot.Autoplaying);
            }
            Ui.Show(_dev, _ui.GameRoot.DeveloperMode);
            // Active orders are counted afresh on each refresh. The badge reads e.g. "2/3" and is
            // hidden, with empty text, at zero.
            int orderCount = System.Linq.Enumerable.Count(g.ActiveOrders);
            _ordersBadge.text = orderCount > 0 ? $"{orderCount}/{g.MaxActiveOrders}" : "";
            Ui.Show(_ordersBadge, orderCount > 0);
            // The whole button lights up when an order offer is waiting
            // to be taken (below the cap).
            _orders.EnableInClassList("icon-btn-attention",
                orderCount < g.MaxActiveOrders && System.Linq.Enumerable.Any(g.OrderOffers));
        }
    }
}
