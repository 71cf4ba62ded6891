namespace AlsaNor.Data.Inventory;

/// <summary>
/// A registered section as it is stored — a row of migration 036's
/// <c>sections</c> register — with how much stock currently sits on it.
/// </summary>
/// <param name="Id">its stable identifier</param>
/// <param name="Code">the owner's shelf code, folded exactly as it is stored —
/// spine position 242 (journal p.129)'s vocabulary word</param>
/// <param name="NameAr">its Arabic display name — "واجهة الفاترينات"</param>
/// <param name="Kind">a <c>SectionKind</c> — Fridge and Controlled are the two
/// positions the spine actually reaches</param>
/// <param name="SortOrder">the order the editor and the "move to" picker list sections in</param>
/// <param name="Notes">operator free text, or empty</param>
/// <param name="BatchCount">how many batches currently sit on this shelf — what
/// makes "Retire this shelf" warn honestly rather than silently orphan those batches</param>
/// <param name="UnitsOnHand">and how many base units those batches hold</param>
public sealed record SectionRow(
    Guid Id,
    string Code,
    string NameAr,
    string Kind,
    long SortOrder,
    string Notes,
    int BatchCount,
    long UnitsOnHand);

/// <summary>
/// A shelf a batch already points at that has no register row — the estate's
/// own shelves, which migration 006 taught the system to accept without ever
/// declaring them. Surfacing these with their counts is what lets an operator
/// register a shelf that <i>exists</i> instead of inventing an empty one.
/// </summary>
public sealed record UnregisteredLocation(string Code, int BatchCount, long UnitsOnHand);
