namespace AlsaNor.Data.Sync;

/// <summary>
/// The outcome of one full <b>pull round</b> — every chunk already applied and
/// acknowledged. The boolean is shaped for an idle sweep's "any work" signal
/// ("keep pulling vs. nothing new").
/// <list type="bullet">
/// <item><c>Attempted = true, HasMore = false</c> — fully drained.</item>
/// <item><c>Attempted = true, HasMore = true</c> — paced out early; more waiting.</item>
/// <item><c>Attempted = false</c> — nothing applied this round.</item>
/// </list>
/// <para>
/// <see cref="Received"/> records separately whether anything arrived from the
/// cloud, so it is not folded into <see cref="Attempted"/>.
/// </para>
/// </summary>
public sealed record SyncPullOutcome(bool Attempted, bool HasMore, bool Received = false)
{
    /// <summary>Nothing applied this round — see <see cref="Attempted"/>.</summary>
    public static SyncPullOutcome Idle { get; } = new(Attempted: false, HasMore: false, Received: false);
}
