using System.Globalization;
using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The register's reads go to the reader, its changes to the section store.
/// </summary>
public sealed class SectionRegisterGateway : ISectionRegisterGateway
{
    /// <summary>
    /// Reads and writes go to separate collaborators; this type only forwards, adding no checks of
    /// its own.
    /// </summary>
    private readonly SectionRegisterReader _reader;
    private readonly SectionStore _sections;

    public SectionRegisterGateway(SectionRegisterReader reader, SectionStore sections)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(sections);

        _reader = reader;
        _sections = sections;
    }

    public Task<IReadOnlyList<SectionRow>> ReadSectionsAsync(CancellationToken cancellationToken = default)
        => _reader.ReadThisBranchAsync(cancellationToken);

    public Task<IReadOnlyList<UnregisteredLocation>> ReadUnregisteredAsync(CancellationToken cancellationToken = default)
        => _reader.ReadUnregisteredAsync(cancellationToken);

    /// <summary>
    /// The acting user is passed through with every change, so the store can attribute creates,
    /// renames and retirements.
    /// </summary>
    public Task<Guid> CreateAsync(string code, string nameAr, string kind, string notes, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _sections.CreateAsync(code, nameAr, kind, notes, actingAppUserId, cancellationToken);

    public Task RenameAsync(Guid sectionId, string nameAr, string kind, long sortOrder, string notes, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _sections.RenameAsync(sectionId, nameAr, kind, sortOrder, notes, actingAppUserId, cancellationToken);

    /// <summary>
    /// The boolean from the store is passed through unchanged.
    /// </summary>
    public Task<bool> RetireAsync(Guid sectionId, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _sections.RetireAsync(sectionId, actingAppUserId, cancellationToken);
}

/// <summary>The kind picker's label and value travel together, not as a gateway enum.</summary>
public sealed record SectionKindChoice(string Value, string LabelAr);

/// <summary>
/// One named place as a pharmacist sees it: what lies there and how full it is.
/// </summary>
public sealed record SectionRegisterLine(SectionRow Row)
{
    public Guid SectionId => Row.SectionId;

    public string LocationCode => Row.Code;

    /// <summary>
    /// A place with an empty Arabic name shows its code instead, so the name column is never blank.
    /// </summary>
    public string NameAr => Row.NameAr.Length > 0 ? Row.NameAr : Row.Code;

    /// <summary>
    /// The label comes from the view model's mapping, keeping a row's kind wording the same as the
    /// picker's.
    /// </summary>
    public string KindAr => SectionRegisterViewModel.KindLabel(Row.Kind);

    /// <summary>An empty place reads as such; otherwise its batch count.</summary>
    public string StockAr => Row.BatchCount == 0
        ? "فارغ"
        : string.Create(CultureInfo.InvariantCulture, $"{Row.BatchCount} دفعة");

    public string NotesAr => Row.Notes;
}
