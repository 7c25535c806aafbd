using System;
using System.Collections.Generic;
using CircuitTycoon.Sim;
using UnityEngine.UIElements;

namespace CircuitTycoon.Game.UI;

/// <summary>
/// Parts lists for recipes, orders and decisions: icon and name on the left, then one number per
/// column. The owner supplies each column's header and text, since every list counts its parts
/// differently. Passing a Short predicate lights a cell red when it returns true.
/// </summary>
internal sealed class PartsTable
{
    public readonly VisualElement Root;
    private readonly List<Action> _refresh = new();

    public PartsTable(GameState game, IEnumerable<ItemAmount> parts, params PartsTable.Column[] columns)
    {
        Root = Ui.El("parts-table");
        VisualElement head = Ui.El("parts-row", "parts-header");
        head.Add(Ui.El("parts-icon-space"));
        head.Add(Ui.Text("Part", "parts-name"));
        foreach (Column column in columns)
            head.Add(Ui.Text(column.Header, "parts-num"));
        Root.Add(head);

        foreach (ItemAmount part in parts)
        {
            // Loop-local copies of part and column so each cell's closure keeps its own pair.
            ItemAmount p = part;
            VisualElement row = Ui.El("parts-row");
            ItemDef def = game.Content.Item(p.Item);
            row.Add(Ui.ItemIcon(def, 22f));
            row.Add(Ui.Text(def.Name, "parts-name"));
            foreach (Column column in columns)
            {
                Column col = column;
                Label cell = Ui.Text("", "parts-num");
                row.Add(cell);
                // Value and Short are read again on every Refresh, so cells follow live counts; a
                // missing Short test leaves the cell unmarked.
                _refresh.Add(() => { cell.text = col.Value(p); cell.EnableInClassList("parts-short", col.Short != null && col.Short(p)); });
            }
            Root.Add(row);
        }
        // Filled once at construction so the table never shows blank cells before the owner first
        // refreshes it.
        Refresh();
    }

    public void Refresh()
    {
        foreach (Action tick in _refresh)
            tick();
    }

    /// <summary>One numeric column: a header and a per-part value, with an optional shortfall test.</summary>
    public sealed class Column
    {
        /// <summary>
        /// Header and Value are required; the constructor reads Header at once and Refresh calls
        /// Value with no null check.
        /// </summary>
        public string Header = null!;
        public Func<ItemAmount, string> Value = null!;
        public Func<ItemAmount, bool>? Short;
    }
}
