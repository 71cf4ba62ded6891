using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The Sections register's five narrow calls — the SQL and the event vocabulary stay in
/// the data seam.</summary>
public interface ISectionRegisterGateway
{
    /// <summary>
    /// The registered sections with their codes, names, kinds and sort order.
    /// </summary>
    Task<IReadOnlyList<SectionRow>> ReadSectionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Location codes in use that no registered section carries yet; CreateAsync can register one.
    /// </summary>
    Task<IReadOnlyList<UnregisteredLocation>> ReadUnregisteredAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Registers a section and returns its new id; kind and notes are stored as the text given.
    /// </summary>
    Task<Guid> CreateAsync(string code, string nameAr, string kind, string notes, Guid actingAppUserId,
        CancellationToken cancellationToken = default);

    /// <summary>Sets the name (and, when they differ, the kind / sort order / notes) — one envelope.</summary>
    Task RenameAsync(Guid sectionId, string nameAr, string kind, long sortOrder, string notes,
        Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>Retires the room from new placement; false when the id is unknown or already
    /// retired. Items already placed stay where they are.</summary>
    Task<bool> RetireAsync(Guid sectionId, Guid actingAppUserId, CancellationToken cancellationToken = default);
}
