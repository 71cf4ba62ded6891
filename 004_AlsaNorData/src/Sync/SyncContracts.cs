using AlsaNor.Core.Sync.Wire;

namespace AlsaNor.Data.Sync;

/// <summary>How long the sync loop idles between turns, moved by what the till is doing.</summary>
public interface ISyncCadence
{
    TimeSpan IdleDelay { get; }

    void SignalInteraction();

    void SignalWork();

    void SignalReconnected();

    IDisposable EnterSensitiveScreen();
}

/// <summary>Stops the push after repeated failures and lets a bounded trial through once it cools.</summary>
public interface ISyncCircuitBreaker
{
    SyncCircuitState State { get; }

    int ConsecutiveFailures { get; }

    TimeSpan RemainingOpen { get; }

    bool TryEnter(out int eventBudget);

    int PeekEventBudget();

    void RecordSuccess();

    void RecordFailure();

    void RecordHalt();
}

/// <summary>The wait before a retry.</summary>
public interface ISyncBackoff
{
    TimeSpan Delay(int attempt, int? retryAfterSeconds);
}

/// <summary>Reads the whole local baseline into its manifest and chunks.</summary>
public interface IBaselineSource
{
    IReadOnlyList<BaselineStreamSpec> Streams { get; }

    Task<BaselinePayload> BuildAsync(CancellationToken cancellationToken = default);
}

/// <summary>The legs of a baseline upload session.</summary>
public interface IBaselineTransport
{
    Task<SyncResult<OpenBaselineResponse>> OpenSessionAsync(OpenBaselineRequest request, CancellationToken cancellationToken);

    Task<SyncResult<BaselineChunkAccepted>> PutChunkAsync(string sessionId, int chunk, byte[] ndjson, string sha256Hex, long rows, CancellationToken cancellationToken);

    Task<SyncResult<BaselineSessionState>> GetSessionAsync(string sessionId, CancellationToken cancellationToken);

    Task<SyncResult<CompleteBaselineResponse>> CompleteAsync(string sessionId, CompleteBaselineRequest request, CancellationToken cancellationToken);
}

/// <summary>Posts one heartbeat.</summary>
public interface IHeartbeatTransport
{
    Task<SyncResult<HeartbeatResponse>> BeatAsync(HeartbeatRequest request, CancellationToken cancellationToken = default);
}

/// <summary>The legs of a restore session.</summary>
public interface IRestoreTransport
{
    Task<SyncResult<OpenRestoreResponse>> OpenSessionAsync(OpenRestoreRequest request, CancellationToken cancellationToken);

    Task<SyncResult<RestoreChunkBody>> GetChunkAsync(string sessionId, int chunk, CancellationToken cancellationToken);
}

/// <summary>Keeps the stored licence lease fresh.</summary>
public interface ILicenceRefresher
{
    Task LoadAsync(CancellationToken cancellationToken);

    Task RefreshAsync(CancellationToken cancellationToken);
}

/// <summary>One turn of the sync loop.</summary>
public interface ISyncCycle
{
    Task StartupAsync(CancellationToken cancellationToken);

    Task<SyncCycleOutcome> RunAsync(CancellationToken cancellationToken);

    void Reset();
}

/// <summary>What the enrolment tells the cloud about this installation.</summary>
public interface IDeviceFacts
{
    string AppVersion { get; }

    string OsVersion { get; }

    string MachineFingerprint { get; }

    long MonotonicUptimeMs { get; }

    string BinaryInstallScope { get; }

    string DataScope { get; }

    string DataRoot { get; }

    Task<string> DataRootIdAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<string, long>> LocalRowCountsAsync(CancellationToken cancellationToken = default);
}

/// <summary>Where the device's cloud credentials are kept.</summary>
public interface ICloudCredentialStore
{
    CloudCredentials Current { get; }

    Task<CloudCredentials> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(CloudCredentials credentials, CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}

/// <summary>Ships the outbox: the in-flight recovery at start, one flush per turn, and the retention sweep.</summary>
public interface IOutboxFlusher
{
    Task<InFlightRecoveryOutcome> RecoverInFlightAsync(CancellationToken cancellationToken);

    Task<OutboxFlushOutcome> FlushOnceAsync(CancellationToken cancellationToken);

    Task<OutboxCleanupOutcome> CleanupAsync(bool force, CancellationToken cancellationToken);
}

/// <summary>The restore a device owes before it may write: decided at boot, run from the sync loop.</summary>
public interface IRecoveryPath
{
    Task<RecoveryBootDecision> DecideAtBootAsync(CancellationToken cancellationToken);

    Task<RecoveryResult> RunAsync(CancellationToken cancellationToken);
}

/// <summary>Uploads the local baseline when the server asks for one.</summary>
public interface IBaselineRunner
{
    /// <summary>Asks for a run; the runner does its own work in the background.</summary>
    void Signal();

    /// <summary>Whether the server has asked for a baseline this device has not yet delivered.</summary>
    bool IsRequested { get; }

    /// <summary>Marks a baseline as requested (enrolment answer or a <c>force_baseline</c> directive).</summary>
    void Request();

    Task<BaselineRunResult> RunOnceAsync(CancellationToken cancellationToken);

    /// <summary>Waits for a <see cref="Signal"/>, or the timeout; true when signalled.</summary>
    Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>One baseline upload session, from open to complete.</summary>
public interface IBaselineUploader
{
    Task<BaselineRunResult> UploadAsync(CancellationToken cancellationToken);

    /// <summary>The gate the last completed upload was answered with, if any.</summary>
    BaselineGate? LastGate { get; }
}

/// <summary>Renews the access token with the refresh token.</summary>
public interface ICloudTokenRefresher
{
    /// <summary>A usable access token, refreshed first when it has run out; empty when there is none.</summary>
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken);

    /// <summary>Refreshes now (after a 401); false when the server refused.</summary>
    Task<bool> RefreshAsync(CancellationToken cancellationToken);
}

/// <summary>Tells the server of a local money transaction it must flag.</summary>
public interface ILedgerFlagPublisher
{
    Task<SyncResult<LedgerFlagResponse>> PublishAsync(LedgerFlagRequest request, CancellationToken cancellationToken);
}

/// <summary>One baseline stream: its table, whether it is master data, and columns never sent.</summary>
public sealed record BaselineStreamSpec(string Name, bool IsMaster, string[] ForbiddenColumns);

/// <summary>Terminal state of a baseline run.</summary>
public enum BaselineOutcome
{
    NotRequested,
    Completed,
    Failed,
}

/// <summary>The server's answer to opening a restore session.</summary>
public sealed record OpenRestoreResponse(
    string RestoreSessionId,
    int TotalChunks,
    long AsOfServerSeq,
    long TotalEvents,
    string Cursor);

/// <summary>One restore chunk as it came off the wire, with the digest it is checked against.</summary>
public sealed record RestoreChunkBody(byte[] Bytes, string Sha256);

/// <summary>A mutation the server set aside as poison during a flush.</summary>
public sealed record QuarantineNotice(string EventId, string TxnId, string EntityType, string LedgerClass, string ReasonCode);

/// <summary>The outcome of one heartbeat.</summary>
public sealed record HeartbeatOutcome(bool Sent, string? GateState, SyncFailure? Failure);

/// <summary>How the cloud is reachable, as the status surfaces show it.</summary>
public enum ConnectivityState
{
    Online,
    Offline,
    Degraded,
    AuthFailed,
    Unauthenticated,
    NeedsSignIn,
    Reachable,
    Disconnected,
}

/// <summary>The outcome of a pairing attempt.</summary>
public enum EnrolmentStatus
{
    Enrolled,
    AlreadyEnrolled,
    Resumed,
    Rejected,
    Locked,
    Unreachable,
    ServerError,
}

/// <summary>What the owner's emergency bypass did.</summary>
public sealed record EmergencyBypassResult(EmergencyBypassOutcome Outcome, string MessageAr);

public enum EmergencyBypassOutcome
{
    Authorised,
    NotConfirmed,
    NothingToBypass,
    NotOwner,
    PinRejected,
}
