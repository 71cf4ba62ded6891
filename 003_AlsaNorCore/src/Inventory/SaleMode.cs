using AlsaNor.Core.Pricing;

namespace AlsaNor.Core.Inventory;

/// <summary>
/// How one item record is sold: by whole pack, by single unit, by the carton, or allowing
/// pack plus unit on one line. Design-2.1 §11.2 (ratified): single unit, pack-capable
/// item, subpack-capable item and mixed pack plus unit on one line are all represented —
/// a line's unit may be the pack OR the sub-pack (§3 of the page algebra), never both
/// levels at once. Lives in the Inventory layer: Pricing is pure arithmetic one layer
/// below (the §6.2 boundary) and has no business knowing how an item is sold.
/// </summary>
public enum SaleMode
{
    /// <summary>
    /// The explicit numbers are the persisted integer values. Subpack keeps 2 even though it was
    /// renamed from Bundle.
    /// </summary>
    Pack = 0,
    Unit = 1,

    /// <summary>
    /// Whole carton units only: a quantity is cartons, every base unit in one carton
    /// moves, and every retail unit price is derived from the one WHOLESALE carton priced
    /// inclusively, indivisibly and half-away-from-zero — i.e. identically to this item's
    /// <see cref="Pack"/> sale (design 2.1 §3.6(d)). The carton's
    /// own tax measure is its purchased price less discount; sale output tax is added to
    /// the transaction total, never inside the unit price.
    /// </summary>
    /// <remarks>
    /// Renamed from '<c>Bundle</c>': The vocabulary is exactly two names for the
    /// same level — the repackaged COMMERCIAL unit of PackageFactor base units — and one
    /// picking scheme decides how a scan and the speaker name it, in EVERY mode
    /// (see <c>InventoryPickerScheme</c>).
    /// </remarks>
    Subpack = 2,
    /// <summary>
    /// Pack plus unit on one line; a single line still names only one level per unit.
    /// </summary>
    Both = 3,
}
