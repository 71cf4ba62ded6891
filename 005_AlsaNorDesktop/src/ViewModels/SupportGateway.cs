using AlsaNor.Data.Support;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The therapeutic classification browser — the systems, the paths under a system, and the
/// items classified under a path.
/// </summary>
public interface ITherapeuticGroupGateway
{
    /// <summary>The top-level therapeutic systems.</summary>
    Task<IReadOnlyList<AlsaNor.Data.Catalogue.TherapeuticNode>> ReadSystemsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>The paths under a system.</summary>
    Task<IReadOnlyList<AlsaNor.Data.Catalogue.TherapeuticNode>> ReadPathsAsync(string system,
        CancellationToken cancellationToken = default);

    /// <summary>The items classified into the path — available or not.</summary>
    Task<IReadOnlyList<AlsaNor.Data.Catalogue.ClassifiedDrug>> ReadDrugsAsync(string path,
        CancellationToken cancellationToken = default);
}
