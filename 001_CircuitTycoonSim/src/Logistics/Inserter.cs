namespace CircuitTycoon.Sim.Logistics;

/// <summary>Pulls one item per swing from the tile behind it and drops it on the tile ahead. Filter optional.</summary>
public sealed class Inserter : Entity
{
    public string Filter { get; internal set; }

    /// <summary>Tile behind the arm: what it pulls from.</summary>
    public GridPos PickupTile => Origin - Facing.Offset();

    /// <summary>Tile ahead of the arm: what it drops onto.</summary>
    public GridPos DropTile => Origin + Facing.Offset();

    /// <summary>
    /// The arm takes HalfSwing ticks to swing out and the same again to swing back, with a wait at
    /// each end for a pickup or a drop.
    /// </summary>
    public int HalfSwing => Def.InserterHalfSwingTicks;

    /// <summary>0 behind at the source, 1 ahead over the destination.</summary>
    public float ArmPosition => State switch
    {
        InserterState.SwingToDrop => (float)Progress / HalfSwing,
        InserterState.Dropping => 1f,
        InserterState.SwingToPickup => 1f - (float)Progress / HalfSwing,
        _ => 0f,
    };

    public string Held { get; internal set; }
    public InserterState State { get; internal set; }
    public int Progress { get; internal set; }

    internal void Tick(GameState game)
    {
        switch (State)
        {
            case InserterState.Idle:
                if (game.TryInserterPickup(this, out string item))
                {
                    Held = item;
                    State = InserterState.SwingToDrop;
                    Progress = 0;
                }
                break;

            case InserterState.SwingToDrop:
                // Progress reaches HalfSwing exactly, so ArmPosition goes up to 1 and no further.
                if (++Progress >= HalfSwing)
                    State = InserterState.Dropping;
                break;

            case InserterState.Dropping:
                // A drop that fails keeps the arm in Dropping with the item still held, and it
                // retries every tick.
                if (game.TryInserterDrop(this, Held))
                {
                    Held = null;
                    State = InserterState.SwingToPickup;
                    Progress = 0;
                }
                break;

            case InserterState.SwingToPickup:
                if (++Progress >= HalfSwing)
                {
                    // Progress is reset here too, so a new swing always starts its arm position
                    // from 0.
                    State = InserterState.Idle;
                    Progress = 0;
                }
                break;
        }
    }
}
