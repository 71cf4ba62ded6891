/*
 * Forwards feedback calls unchanged to an InternalFeedbackService: RaiseAsync passes its arguments
 * and cancellation token straight through, and ListAsync is served by the service's
 * ListThisBranchAsync. This class holds no state of its own beyond that service.
 */
using AlsaNor.Data.Feedback;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Desktop.Services;

/// <summary>
/// The live <see cref="InternalFeedbackService"/>.
/// </summary>
/// <inheritdoc cref="IFeedbackGateway"/>
public sealed class FeedbackGateway : IFeedbackGateway
{
    private readonly InternalFeedbackService _service;

    /// <summary>Argument only.</summary>
    public FeedbackGateway(InternalFeedbackService service)
    {
        // A null service is rejected here at construction, so neither forwarding method needs its
        // own null check.
        ArgumentNullException.ThrowIfNull(service);
        _service = service;
    }

    /// <inheritdoc/>
    public Task<Guid> RaiseAsync(string kind, string body, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _service.RaiseAsync(kind, body, actingAppUserId, cancellationToken);

    /// <inheritdoc/>
    public Task<IReadOnlyList<FeedbackNote>> ListAsync(CancellationToken cancellationToken = default)
        => _service.ListThisBranchAsync(cancellationToken);
}
