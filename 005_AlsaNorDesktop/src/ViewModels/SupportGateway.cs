using AlsaNor.Data.Support;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The pharmacy side of support — raise, read back, and see how many are unseen. A human replies
/// through the support desk, and the reply shows here over the same store-and-forward seam.
/// </summary>
public interface ISupportGateway
{
    /// <summary>Raises a new support matter.</summary>
    Task<Guid> RaiseAsync(string subject, string body, Guid actingAppUserId,
        CancellationToken cancellationToken = default);

    /// <summary>Marks the matter as being handled — the pharmacy sees that someone has it.</summary>
    Task StartAsync(Guid ticketId, CancellationToken cancellationToken = default);

    /// <summary>Closes the matter.</summary>
    Task CloseAsync(Guid ticketId, Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>Every matter this pharmacy raised, with the count of unseen replies.</summary>
    Task<(IReadOnlyList<SupportTicket> Tickets, int UnseenReplies)> ListAsync(
        CancellationToken cancellationToken = default);
}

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
