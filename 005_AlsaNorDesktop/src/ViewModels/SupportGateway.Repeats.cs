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
