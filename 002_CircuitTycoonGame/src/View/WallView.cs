using System.Collections.Generic;
using System.Linq;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Machines;
using UnityEngine;

namespace CircuitTycoon.Game.View
{
  // Yard walls and corner pillars, built from the prefab models.
  public sealed class WallView : MonoBehaviour
  {
    const float Outset = 0.15f;
    const float PillarSize = 0.34f;   // a touch heavier than a wall panel so the join looks intentional
    const float WallHeight = 3.04f;

    GameState _game;
    bool _dirty = true;

    public static WallView Create(GameState game, Transform parent)
    {
      var holder = new GameObject("Walls");
      holder.transform.SetParent(parent, false);
      var walls = holder.AddComponent<WallView>();
      walls._game = game;
      // Each handler subscribed here must be removed in OnDestroy, or the game state keeps the
      // destroyed view alive.
      game.LandChanged += walls.MarkDirty;
      game.CompanyRenamed += walls.OnRenamed;
      game.EntityAdded += walls.OnEntity;
      game.EntityRemoved += walls.OnEntity;
      game.EntityChanged += walls.OnEntity;
      return walls;
    }

    void OnDestroy()
    {
      if (_game == null) return;
      _game.LandChanged -= MarkDirty;
      _game.CompanyRenamed -= OnRenamed;
      _game.EntityAdded -= OnEntity;
      _game.EntityRemoved -= OnEntity;
      _game.EntityChanged -= OnEntity;
    }

    void MarkDirty() => _dirty = true;
    SignText _sign;
    void OnRenamed(string name) { if (_sign != null) _sign.SetName(name); }

    // Loading docks, sell ports and stock rooms cut doorways through the wall, so any change to
    // one of them rebuilds the walls.
    void OnEntity(Entity e)
    {
      if (e is LoadingDock || e is SellPort || e is StockRoomEntity) _dirty = true;
    }

    void LateUpdate()
    {
      // Changes are batched: many events in one frame cause a single rebuild, after Update has
      // moved everything.
      if (_dirty) { _dirty = false; Rebuild(); }
      UpdateCutaway();
    }

    // Wall panels that face the camera lower to a stub while you're zoomed in, so the floor
    // stays readable.
    const float CutawayDistance = 20f;
    const float CutHeight = 0.6f;        // stub height in world units

    // Wall-like pieces (panels, corner pillars) and each one's outward direction. Pieces are
    // spawned once in Rebuild and only their y-scale is animated here.
    readonly System.Collections.Generic.List<(Transform t, Vector3 outward)> _pieces
      = new System.Collections.Generic.List<(Transform, Vector3)>();

    // Pieces whose outward direction points toward the camera ease down; the rest ease back up.
    void UpdateCutaway()
    {
      var rig = GameRoot.Instance != null ? GameRoot.Instance.Rig : null;
      if (rig == null) return;
      var walking = GameRoot.Instance.Walk != null && GameRoot.Instance.Walk.Active;
      var close = rig.Distance < CutawayDistance && !walking;
      var viewDir = -rig.Camera.transform.forward;
      // Flattened to the ground plane so camera pitch does not change which walls count as facing
      // it.
      viewDir.y = 0;
      viewDir.Normalize();
      var t = 1f - Mathf.Exp(-10f * Time.unscaledDeltaTime);
      foreach (var (tr, outward) in _pieces)
      {
        if (tr == null) continue;
        // Only pieces turned toward the camera more than about 72° off their outward direction are
        // lowered.
        var cut = close && Vector3.Dot(outward, viewDir) > 0.3f;
        // Scale fraction of full height: 0.6 / 3.04 ≈ 0.2.
        var target = cut ? CutHeight / WallHeight : 1f;
        var s = tr.localScale;
        // Pieces already at their target are left alone, so resting walls do no transform writes.
        if (Mathf.Abs(s.y - target) < 0.001f) continue;
        s.y = Mathf.Lerp(s.y, target, t);
        tr.localScale = s;
      }
    }

    void Rebuild()
    {
      // Children are destroyed in reverse so indices stay valid; Destroy is deferred, so the old
      // pieces still exist this frame, and _sign is replaced only if an entrance is built again.
      for (var i = transform.childCount - 1; i >= 0; i--)
        Destroy(transform.GetChild(i).gameObject);
      _pieces.Clear();

      var doors = DoorEdges();
      var land = _game.Land;
      var gated = LandOutline.FrontGate(land, out var gate);  // drawn exactly where parts spawn
      const int size = LandOutline.ExtensionSize;
      foreach (var c in land.Owned)
      {
        var min = c.MinTile;
        for (var d = 0; d < 4; d++)
        {
          var dir = (Direction)d;
          var off = dir.Offset();
          var adjacent = new ChunkPos(c.X + off.X, c.Y + off.Y);
          if (land.Owns(adjacent)) continue;                  // interior edge, no wall
          for (var i = 0; i < size; i++)
          {
            var tile = EdgeTile(min, size, dir, i);
            // A doorway counts only if the entity recorded this tile with this same outward
            // direction.
            var door = doors.Contains(new KeyValuePair<GridPos, Direction>(tile, dir));
            // The front entrance stays open on the south edge unless a doorway sits there.
            if (gated && dir == Direction.South && _game.IsFrontEntrance(tile) && !door) continue;
            PlacePiece(tile, dir, door);
          }
        }
      }
      PlaceCorners();
      if (gated) PlaceEntrance(gate);
    }

    // Centre of the front entrance opening.
    public static Vector3 EntranceCenter(GridPos gate) => new Vector3(gate.X + 0f, 0f, gate.Y + 0.5f);

    void PlaceEntrance(GridPos gate)
    {
      var holder = new GameObject("Entrance").transform;
      holder.SetParent(transform, false);
      // Outside the opening, against the front wall's outer face.
      holder.position = EntranceCenter(gate) + WorldMap.Dir(Direction.South) * 0.65f;
      holder.rotation = Quaternion.Euler(0, WorldMap.Yaw(Direction.South), 0);
      if (ModelLibrary.Instantiate("factory_entrance", holder) == null)
        Palette.Box("Entrance", holder, new Vector3(0, 0.95f, 0), new Vector3(3f, 1.9f, 0.26f), 0xD3D8DCu);
      // Door and the company sign.
      FrontDoor.Attach(holder, standalone: false);
      _sign = SignText.Attach(holder, _game.CompanyName);
    }

    // Tile i along the chunk's edge that faces dir.
    static GridPos EdgeTile(GridPos min, int size, Direction dir, int i) => dir switch
    {
      Direction.North => new GridPos(min.X + i, min.Y + size - 1),
      Direction.South => new GridPos(min.X + i, min.Y),
      Direction.East => new GridPos(min.X + size - 1, min.Y + i),
      _ => new GridPos(min.X, min.Y + i),
    };

    // Perimeter edges that hold a doorway: loading docks cut one through the wall they open on,
    // the stock room one on the north edge of its second tile, and a sell port one on its first
    // edge that faces out of the land.
    HashSet<KeyValuePair<GridPos, Direction>> DoorEdges()
    {
      var edges = new HashSet<KeyValuePair<GridPos, Direction>>();
      foreach (var e in _game.Entities)
      {
        if (e is LoadingDock dock)
        {
          var inward = dock.Facing.Opposite();
          // Only when the tile behind the dock lies outside the land does the doorway sit on the
          // perimeter.
          if (!_game.Land.OwnsTile(dock.Origin + inward.Offset()))
            edges.Add(new KeyValuePair<GridPos, Direction>(dock.Origin, inward));
        }
        else if (e is StockRoomEntity room)
        {
          var north = room.Origin + new GridPos(1, 2);   // the north edge of its second tile
          if (!_game.Land.OwnsTile(north + Direction.North.Offset()))
            edges.Add(new KeyValuePair<GridPos, Direction>(north, Direction.North));
        }
        else if (e is SellPort port)
        {
          // One doorway only, on the first edge that faces out of the land.
          for (var d = 0; d < 4; d++)
          {
            var dir = (Direction)d;
            if (_game.Land.OwnsTile(port.Origin + dir.Offset())) continue;
            edges.Add(new KeyValuePair<GridPos, Direction>(port.Origin, dir));
            break;
          }
        }
      }
      return edges;
    }

    // door = only a strip of wall over the opening, at the lintel.
    void PlacePiece(GridPos tile, Direction outward, bool door)
    {
      var center = WorldMap.TileCenter(tile) + WorldMap.Dir(outward) * 0.65f;
      var holder = new GameObject(door ? "Door" : "Wall").transform;
      holder.SetParent(transform, false);
      holder.position = center;
      // South pieces are not tracked, so the cutaway never lowers the front wall.
      holder.rotation = Quaternion.Euler(0, WorldMap.Yaw(outward), 0);
      // South-facing pieces are skipped, so the cutaway never lowers the front wall.
      if (outward != Direction.South)
        _pieces.Add((holder, WorldMap.Dir(outward)));
      if (ModelLibrary.Instantiate(door ? "wall_front_door" : "wall_front", holder) == null)
        Palette.Box("Wall", holder, new Vector3(0, door ? 2.94f : WallHeight / 2f, 0),
          new Vector3(1f, door ? 0.2f : WallHeight, 0.2f), door ? 0xF2B705u : 0x9A5636u);
    }

    void PlaceCorners()
    {
      var land = _game.Land;
      const int size = LandOutline.ExtensionSize;
      var corners = new HashSet<Vector2Int>();
      foreach (var c in land.Owned)
        for (var dx = 0; dx <= 1; dx++)
          for (var dy = 0; dy <= 1; dy++)
          {
            var cx = c.X + dx;
            var cy = c.Y + dy;
            if (!corners.Add(new Vector2Int(cx, cy))) continue;
            // Which of the four chunks meeting at this corner the player owns says where it opens.
            var owned = 0; var oddX = 0; var oddY = 0; var freeX = 0; var freeY = 0;
            // The four chunks sharing this corner; the last owned and last unowned offsets are
            // kept for the one-owned and three-owned cases.
            for (var ox = -1; ox <= 0; ox++)
              for (var oy = -1; oy <= 0; oy++)
                if (land.Owns(new ChunkPos(cx + ox, cy + oy))) { owned++; oddX = ox; oddY = oy; }
                else { freeX = ox; freeY = oy; }
            Vector3 inward;
            // One owned chunk is an outer corner and the pillar moves into that chunk; three owned
            // is an inner corner and it moves away from the free chunk.
            if (owned == 1) inward = new Vector3(oddX == 0 ? -1 : 1, 0, oddY == 0 ? -1 : 1);
            else if (owned == 3) inward = new Vector3(freeX == 0 ? 1 : -1, 0, freeY == 0 ? 1 : -1);
            else continue;   // straight edges and fully owned corners need no pillar
            var height = 3.12f;
            var holder = new GameObject("Corner").transform;
            holder.SetParent(transform, false);
            holder.position = new Vector3(cx * size, 0, cy * size) + inward * Outset;
            Palette.Box("Pillar", holder, new Vector3(0, height / 2f, 0), new Vector3(PillarSize, height, PillarSize), 0x808080u);
            // Pillars toward the front are not tracked, so the cutaway leaves them standing.
            if (inward.z >= 0f) _pieces.Add((holder, inward.normalized));
          }
    }
  }
}
