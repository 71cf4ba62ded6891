using AlsaNor.Data.Sync;

namespace AlsaNor.Desktop.Composition;

/// <summary>
/// A staff-side seam over the emergency-bypass writer: the owner authorises a bypass
/// with a PIN and a typed confirmation phrase.
/// </summary>
public interface IEmergencyBypassGateway
{
    /// <summary>
    /// The owner's id, PIN and typed phrase are passed together, so the writer judges all three in
    /// one call.
    /// </summary>
    Task<EmergencyBypassResult> AuthoriseAsync(
        System.Guid ownerUserId, string pin, string typedConfirmation,
        System.Threading.CancellationToken cancellationToken = default);
}
