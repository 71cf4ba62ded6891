/*
 * Forwards the owner bypass authorisation request unchanged to one injected EmergencyBypass, so
 * the PIN and typed-confirmation checks and the returned result come entirely from that instance.
 */
using AlsaNor.Data.Sync;

namespace AlsaNor.Desktop.Composition;

/// <summary>Exposes the sole full-bypass authority without duplicating its policy.</summary>
public sealed class EmergencyBypassGateway : IEmergencyBypassGateway
{
    private readonly EmergencyBypass _bypass;

    public EmergencyBypassGateway(EmergencyBypass bypass)
    {
        // A null bypass fails at construction, so AuthoriseAsync never needs to guard the field.
        ArgumentNullException.ThrowIfNull(bypass);
        _bypass = bypass;
    }

    public Task<EmergencyBypassResult> AuthoriseAsync(
        Guid ownerUserId,
        string pin,
        string typedConfirmation,
        CancellationToken cancellationToken = default) =>
        _bypass.AuthoriseAsync(ownerUserId, pin, typedConfirmation, cancellationToken);
}
