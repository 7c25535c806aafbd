/*
 * Mirrors the sim's entities as scene objects, one view per entity id. Create subscribes to
 * GameState's add, remove, change and belt-rebuild events, then replays the existing entities
 * through OnAdded. The view type is picked from the entity's runtime type, and the first matching
 * test wins. Views whose Animates is true also go into a list that LateUpdate animates each frame.
 * OnDestroy removes the same four handlers.
 */
using System.Collections.Generic;
using UnityEngine;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Machines;
using CircuitTycoon.Sim.Logistics;

namespace CircuitTycoon.Game.View
{
    /// Keeps one EntityView per sim entity and forwards mutations.
    public sealed class EntityViews : MonoBehaviour
    {
        GameState _game;
        readonly Dictionary<int, EntityView> _views = new Dictionary<int, EntityView>();
        readonly List<EntityView> _animated = new List<EntityView>();

        public static EntityViews Create(GameState game, Transform parent)
        {
            var go = new GameObject("Entities");
            go.transform.SetParent(parent, false);
            var ev = go.AddComponent<EntityViews>();
            ev._game = game;
            game.EntityAdded += ev.OnAdded;
            game.EntityRemoved += ev.OnRemoved;
            game.EntityChanged += ev.OnChanged;
            game.BeltsRebuilt += ev.OnBeltsRebuilt;
            // Existing entities are replayed after subscribing, so entities already present at
            // creation also get views.
            foreach (var e in game.Entities) ev.OnAdded(e);
            return ev;
        }

        void OnDestroy()
        {
            if (_game == null) return;
            _game.EntityAdded -= OnAdded;
            _game.EntityRemoved -= OnRemoved;
            _game.EntityChanged -= OnChanged;
            _game.BeltsRebuilt -= OnBeltsRebuilt;
        }

        public EntityView ViewOf(Entity e)
        {
            return e != null && _views.TryGetValue(e.Id, out var v) ? v : null;
        }

        void OnAdded(Entity e)
        {
            var go = new GameObject(e.ToString());
            go.transform.SetParent(transform, false);
            EntityView v;
            if (e is BeltEntity) v = go.AddComponent<BeltView>();
            else if (e is Inserter) v = go.AddComponent<InserterView>();
            else if (e is Machine) v = go.AddComponent<MachineView>();
            else if (e is StorageCrate) v = go.AddComponent<StorageView>();
            else if (e is WorkbenchEntity) v = go.AddComponent<WorkbenchView>();
            else if (e is LoadingDock) v = go.AddComponent<DockView>();
            else v = go.AddComponent<EntityView>();
            v.Init(_game, e);
            _views[e.Id] = v;
            // Animates is read only here, so a view's membership in the animated list is fixed
            // when it is added.
            if (v.Animates) _animated.Add(v);
        }

        void OnRemoved(Entity e)
        {
            if (!_views.TryGetValue(e.Id, out var v)) return;
            _views.Remove(e.Id);
            // The view also leaves the animated list, so LateUpdate never calls a destroyed view.
            _animated.Remove(v);
            Destroy(v.gameObject);
        }

        void OnBeltsRebuilt()
        {
            // An invalidation can clear a curve on a distant belt. Changes are rare;
            // the registry is small.
            foreach (var v in _views.Values)
                if (v is BeltView b && b.ShapeChanged) b.Rebuild();
        }

        void OnChanged(Entity e)
        {
            // A change rebuilds the whole view in place. Its dictionary and animated-list entries
            // stay as they are.
            if (_views.TryGetValue(e.Id, out var v)) v.Rebuild();
        }

        void LateUpdate()
        {
            for (int i = 0; i < _animated.Count; i++) _animated[i].Animate();
        }
    }
}
