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
    /// One chip per assembling unit, floating above its footprint - the recipe's finished
    /// product, and a ring that fills clockwise as the unit works. Clicking the chip
    /// selects the unit.
    /// <para>
    /// HUD overlay, not world UI: the chip is projected with WorldToScreenPoint each frame
    /// and hidden while its anchor is behind the camera.
    /// </para>
    /// </summary>
    internal sealed class RecipeIcons
    {
        /// <summary>
        /// Rescanning every entity is the expensive part, so it runs four times a second on
        /// unscaled time and keeps going while the game is paused.
        /// </summary>
        private const float RescanInterval = 0.25f;
        private const float Size = 34f;

        // Panel pixels per world unit at which the chip is drawn at scale 1.
        private const float ReferenceTilePixels = 48f;
        /// <summary>
        /// The clamp keeps chips readable when zoomed out and stops them swamping the view when
        /// zoomed in.
        /// </summary>
        private const float MinScale = 0.80f;
        private const float MaxScale = 2.40f;

        // Extra scale while the pointer is over the chip.
        private const float HoverScale = 1.25f;

        private readonly UIRoot _ui;
        private readonly VisualElement _layer;
        private float _rescan;
        private readonly Dictionary<Entity, Icon> _icons = new Dictionary<Entity, Icon>();
        private readonly List<Entity> _gone = new List<Entity>();  // rescan scratch
        private Icon _hovered;

        public RecipeIcons(UIRoot ui, VisualElement parent)
        {
            _ui = ui;
            _layer = Ui.Ignore(Ui.El("layer"));
            parent.Add(_layer);
        }

        /// <summary>How far above its anchor this entity's icon reaches, so other labels
        /// over the same entity can sit clear of it.</summary>
        public float LiftFor(Entity e)
        {
            Icon icon;
            // The 2 extra pixels leave a small gap above the chip; hidden or untracked entities
            // lift nothing.
            return _icons.TryGetValue(e, out icon) && icon.Visible ? Size * icon.Scale + 2f : 0f;
        }

        /// <summary>Rescan and place. Once per HUD frame.</summary>
        public void Tick()
        {
            GameState game = _ui.Game;
            if (game == null) return;                          // menu / new-game pick.

            _rescan -= Time.unscaledDeltaTime;
            if (_rescan <= 0f) { _rescan = RescanInterval; Rescan(game); }

            Position();
        }

        private static RecipeDef RecipeOf(GameState game, Entity e)
        {
            Machine machine = e as Machine;
            if (machine != null) return machine.Recipe;
            WorkbenchEntity desk = e as WorkbenchEntity;
            // A workbench only gets a chip while it has an assembler.
            if (desk != null && game.AssemblerAt(desk) != null) return desk.StaffRecipe;
            return null;
        }

        private static float ProgressOf(GameState game, Entity e)
        {
            Machine machine = e as Machine;
            if (machine != null) return machine.ProgressFraction;
            WorkbenchEntity desk = e as WorkbenchEntity;
            return desk == null || !desk.StaffWorking
                ? 0f
                : (float)(desk.StaffProgress / game.Econ.AssemblerBaseTicks);
        }

        // Polled: nothing fires an event when a recipe gets set.
        private void Rescan(GameState game)
        {
            // Allocated per rescan; anything tracked but not seen this pass is dropped below.
            HashSet<Entity> seen = new HashSet<Entity>();
            foreach (Entity e in game.Entities)
            {
                RecipeDef recipe = RecipeOf(game, e);
                if (recipe == null) continue;
                seen.Add(e);

                Icon icon;
                if (!_icons.TryGetValue(e, out icon))
                {
                    icon = new Icon { Entity = e };
                    _icons[e] = icon;
                }

                // A changed recipe drops the chip so it is rebuilt with the new product.
                if (icon.Recipe != recipe)
                {
                    icon.Recipe = recipe;
                    icon.Element?.RemoveFromHierarchy();      // rebuilt on next Position.
                    icon.Element = null;
                }
            }

            // Entities that are gone or no longer assembling lose their chip.
            _gone.Clear();
            foreach (KeyValuePair<Entity, Icon> kv in _icons)
                if (!seen.Contains(kv.Key)) _gone.Add(kv.Key);
            foreach (Entity gone in _gone)
            {
                Icon icon = _icons[gone];
                // Clearing the hover first hides the tooltip that belongs to a chip about to
                // disappear.
                if (_hovered == icon) Unhover();
                icon.Element?.RemoveFromHierarchy();
                _icons.Remove(gone);
            }
        }

        private void Position()
        {
            Camera cam = GameRoot.Instance != null && GameRoot.Instance.Rig != null
                ? GameRoot.Instance.Rig.Camera : null;
            IPanel panel = _layer.panel;
            if (cam == null || panel == null) return;

            EntityViews views = GameRoot.Instance.Views;
            GameState game = _ui.Game;

            foreach (var kv in _icons)
            {
                Icon icon = kv.Value;
                Entity e = icon.Entity;
                // With no view, the anchor sits one unit up; 0.35 more clears the model's top.
                float top = views?.ViewOf(e)?.TopHeight ?? 1f;
                Vector3 point = WorldMap.FootprintCenter(e.Def, e.Origin, e.Facing)
                    + Vector3.up * (top + 0.35f);

                Vector3 screen = cam.WorldToScreenPoint(point);
                // A negative z means the point is behind the camera, where the projected x and y
                // are not meaningful.
                icon.Visible = screen.z > 0f;

                if (!icon.Visible)
                {
                    if (icon.Element != null) Ui.Show(icon.Element, false);
                    continue;
                }

                // Chips are built lazily, so a unit that is never on screen never gets an element.
                if (icon.Element == null) Create(icon);
                Ui.Show(icon.Element, true);

                // Scale follows how many panel pixels one world unit spans at the anchor.
                Vector2 at = UnityEngine.UIElements.RuntimePanelUtils.ScreenToPanel(
                    panel, new Vector2(screen.x, Screen.height - screen.y));
                Vector3 sideways = cam.WorldToScreenPoint(point + cam.transform.right);
                Vector2 beside = RuntimePanelUtils.ScreenToPanel(
                    panel, new Vector2(sideways.x, Screen.height - sideways.y));
                // At 96 panel pixels per world unit the scale is 2; above 115.2 it stays at 2.4.
                icon.Scale = Mathf.Clamp(Vector2.Distance(at, beside) / ReferenceTilePixels,
                    MinScale, MaxScale);
                float scale = icon.Scale * (_hovered == icon ? HoverScale : 1f);
                icon.Element.style.scale = new StyleScale(new Scale(new Vector3(scale, scale, 1f)));

                // The chip rests its bottom centre on the point.
                icon.Element.style.left = at.x - 0.5f * Size;
                // Size is the unscaled height; the bottom-centre transform origin keeps the rest
                // point fixed while scaling.
                icon.Element.style.top = at.y - Size;

                icon.Fill.Value = Mathf.Clamp01(ProgressOf(game, e));
                icon.Element.EnableInClassList("recipe-icon-paused", e.Paused);
            }
        }

        private void Create(Icon icon)
        {
            icon.Product = ProductOf(_ui.Game.Content, icon.Recipe);

            icon.Element = Ui.El("recipe-icon");

            // Scales from the bottom centre, so the chip grows up and to both sides
            // around the point it rests on.
            icon.Element.style.transformOrigin = new TransformOrigin(
                Length.Percent(50), Length.Percent(100));

            icon.Fill = Ui.Ignore(new ProgressPie());
            icon.Fill.AddToClassList("recipe-icon-pie");
            icon.Element.Add(icon.Fill);
            icon.Element.Add(Ui.Ignore(Ui.ItemIcon(icon.Product, 24f)));

            // Hover shows a tooltip; a left click selects the unit and stops the event there.
            Icon ic = icon;
            icon.Element.RegisterCallback<PointerEnterEvent>(_ =>
            {
                _hovered = ic;
                _ui.ShowTooltip(Tooltip(ic), ic.Element);
            });
            icon.Element.RegisterCallback<PointerLeaveEvent>(_ => Unhover());
            icon.Element.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0) return;
                _ui.Build.Select(ic.Entity);
                // Stopping the event keeps the click from also reaching the world beneath, where
                // it could act on another selection.
                evt.StopPropagation();
            });

            _layer.Add(icon.Element);
        }

        private void Unhover()
        {
            _hovered = null;
            _ui.HideTooltip();
        }

        private string Tooltip(Icon icon)
        {
            return icon.Entity.Def.Name + "\n" + icon.Product.Name;
        }

        // Walks past intermediates: while the product is neither sellable nor a sink
        // contract and exactly one distinct output is made from it outside the workbench,
        // the chip shows that output instead. At most ten steps.
        private static ItemDef ProductOf(ContentDatabase content, RecipeDef recipe)
        {
            // Only the first output is considered, so a recipe is expected to have at least one
            // output.
            ItemDef item = content.Item(recipe.Outputs[0].Item);
            for (int depth = 0; depth < 10 && !item.Sellable && item.Category != ItemCategory.SinkContract; depth++)
            {
                // This is a full scan over all recipes for each step, and it runs only when a chip
                // is built.
                List<string> drawers = content.Recipes
                    .Where(r => r.Building != "workbench"
                        && r.Inputs.Any(i => i.Item == item.Id))
                    .Select(r => r.Outputs[0].Item)
                    .Distinct()
                    .ToList();
                if (drawers.Count != 1) break;       // no consumer, or several: stop here.
                item = content.Item(drawers[0]);
            }
            return item;
        }

        /// <summary>Removes every chip and forgets the tracked entities.</summary>
        public void Clear()
        {
            // A hovered chip's tooltip goes with it, as no leave event will come.
            foreach (Icon icon in _icons.Values) icon.Element?.RemoveFromHierarchy();
            _icons.Clear();
            if (_hovered != null) Unhover();
        }

        private sealed class Icon
        {
            public Entity Entity;
            public RecipeDef Recipe;            // the last one seen; a change rebuilds the chip.
            public ItemDef Product;
            public VisualElement Element;
            public ProgressPie Fill;
            public bool Visible;
            public float Scale = 1f;
        }
    }
}
