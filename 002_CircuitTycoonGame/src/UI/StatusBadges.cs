using System.Collections.Generic;
using CircuitTycoon.Game.View;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Machines;
using UnityEngine;
using UnityEngine.UIElements;
using static CircuitTycoon.Game.UI.Ui;

namespace CircuitTycoon.Game.UI
{
    /// <summary>
    /// A badge is a machine's warning light: the player should know something is going wrong without opening anything,
    /// and more than one of them at once has to be countable at a glance. <see cref="GameState.Problems"/> returns each
    /// troubled machine and says what is wrong in plain words; this holds the actual pictures.
    /// </summary>
    internal sealed class StatusBadges
    {
        private const float RescanInterval = 0.25f;    // a building changing state is not a per-frame jump
        private const float WarningDelay = 2f;         // before telling every working machine it is hungry, wait this long
        private const float Size = 24f;                // the badge itself, in panel pixels

        private readonly UIRoot _ui;
        private readonly VisualElement _layer;
        private readonly System.Func<Entity, float> _lift;  // panel pixels to raise a badge by (an optional machine's label row), null for none
        private readonly Dictionary<Entity, Badge> _badges = new();
        /// <summary>
        /// Keys to drop are collected first because a dictionary cannot be changed while it is
        /// being enumerated. The list is reused to avoid a new allocation each rescan.
        /// </summary>
        private readonly List<Entity> _gone = new();
        private float _rescan;
        private Badge _hovered;

        public StatusBadges(UIRoot ui, VisualElement parent, System.Func<Entity, float> lift = null)
        {
            _ui = ui;
            _lift = lift;
            _layer = Ignore(El("layer"));
            parent.Add(_layer);
        }

        /// <summary>How many badges were on screen last frame, for the developer overlay.</summary>
        public int VisibleCount { get; private set; }

        public void Tick()
        {
            var game = _ui.Game;
            if (game == null) return;
            // Unscaled time keeps badges rescanning and the warning delay running even when game
            // time is paused or sped up.
            var now = Time.unscaledTime;
            _rescan -= Time.unscaledDeltaTime;
            if (_rescan <= 0f) { _rescan = RescanInterval; Rescan(game, now); }
            Position(now);
        }

        private void Rescan(GameState game, float now)
        {
            var found = new HashSet<Entity>();
            foreach (var problem in game.Problems())
            {
                found.Add(problem.Key);
                if (!_badges.TryGetValue(problem.Key, out var badge))
                {
                    badge = new Badge { Entity = problem.Key, Since = now };
                    _badges[problem.Key] = badge;
                }
                // Only a change of level restarts the wait. A new message at the same level keeps
                // the original time, so an already-visible warning stays up.
                if (badge.Status.Level != problem.Value.Level) badge.Since = now; // a new kind of trouble starts a fresh wait
                badge.Status = problem.Value;
                if (badge.Element != null) Style(badge);
                // Refreshes the open tooltip so its text follows the current message.
                if (_hovered == badge) _ui.ShowTooltip(Tooltip(badge), badge.Element);
            }

            // Whatever stopped being a problem takes its badge with it.
            _gone.Clear();
            foreach (var pair in _badges)
                if (!found.Contains(pair.Key)) _gone.Add(pair.Key);
            foreach (var entity in _gone)
            {
                var badge = _badges[entity];
                // The tooltip is hidden before the element goes, so it never stays pointing at a
                // removed badge.
                if (_hovered == badge) Unhover();
                badge.Element?.RemoveFromHierarchy();
                _badges.Remove(entity);
            }
        }

        // Where each badge stands in the panel this frame: above its machine's top, which nothing else covers,
        // and hidden while the machine is behind the camera rather than by a ray test.
        private void Position(float now)
        {
            // With no camera or no panel, positions are not updated and VisibleCount keeps last
            // frame's value.
            var camera = GameRoot.Instance != null && GameRoot.Instance.Rig != null ? GameRoot.Instance.Rig.Camera : null;
            var panel = _layer.panel;
            if (camera == null || panel == null) return;

            var views = GameRoot.Instance.Views;
            var visible = 0;
            foreach (var badge in _badges.Values)
            {
                // A warning waits a moment, so putting ten machines together does not flash ten badges while every
                // idle one catches up; errors and pauses show at once.
                var showNow = badge.Status.Level != StatusLevel.Warning || now - badge.Since >= WarningDelay;
                var entity = badge.Entity;
                // An entity with no view is treated as one unit tall.
                var top = views?.ViewOf(entity)?.TopHeight ?? 1f;
                var world = WorldMap.FootprintCenter(entity.Def, entity.Origin, entity.Facing) + Vector3.up * (top + 0.35f);
                var screen = camera.WorldToScreenPoint(world);
                if (!showNow || screen.z <= 0f)
                {
                    if (badge.Element != null) Show(badge.Element, false);
                    continue;
                }

                // Elements are created lazily, so a badge still in its warning delay, or one
                // always behind the camera, never gets one.
                if (badge.Element == null) Create(badge);
                Show(badge.Element, true);
                // Screen coordinates start at the bottom left and panel coordinates at the top
                // left, so y is flipped before converting.
                var at = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
                // Centres the badge horizontally. Its bottom edge sits on the projected point,
                // raised further by the optional lift.
                badge.Element.style.left = at.x - Size / 2;
                badge.Element.style.top = at.y - Size - (_lift?.Invoke(entity) ?? 0f);
                visible++;
            }
            VisibleCount = visible;
        }

        private void Create(Badge badge)
        {
            badge.Element = El("badge");
            badge.Glyph = Ignore(Text("!", "badge-glyph"));
            badge.Element.Add(badge.Glyph);

            // Hover explains in a line, like the labels, rather than opening anything; clicking selects the machine.
            var self = badge;
            badge.Element.RegisterCallback<PointerEnterEvent>(_ => { _hovered = self; _ui.ShowTooltip(Tooltip(self), self.Element); });
            badge.Element.RegisterCallback<PointerLeaveEvent>(_ => Unhover());
            badge.Element.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only the primary button selects; other buttons pass through.
                if (evt.button != 0) return;
                _ui.Build.Select(self.Entity);
                evt.StopPropagation(); // taking a problem, not clicking through to whatever is behind it
            });

            Style(badge);
            _layer.Add(badge.Element);
        }

        private void Unhover()
        {
            _hovered = null;
            _ui.HideTooltip();
        }

        private static void Style(Badge badge)
        {
            var level = badge.Status.Level;
            badge.Element.EnableInClassList("badge-error", level == StatusLevel.Error);
            badge.Element.EnableInClassList("badge-warning", level == StatusLevel.Warning);
            badge.Element.EnableInClassList("badge-paused", level == StatusLevel.Paused);
            badge.Glyph.text = level == StatusLevel.Paused ? "II" : "!";
        }

        private static string Tooltip(Badge badge) => $"{badge.Entity.Def.Name}: {badge.Status.Message}";

        /// <summary>Back to no badges at all, for when the world is rebuilt.</summary>
        public void Clear()
        {
            // Removes the badge elements, empties the table and hides a hovered badge's tooltip so
            // the world can be rebuilt.
            foreach (var badge in _badges.Values) badge.Element?.RemoveFromHierarchy();
            _badges.Clear();
            if (_hovered != null) Unhover();
        }

        private sealed class Badge
        {
            public Entity Entity;
            public EntityStatus Status;
            public float Since;               // when this kind of trouble began, for the warning delay
            public VisualElement Element;     // null until it has to be on screen
            public Label Glyph;
        }
    }
}
