// Stand-in for the pharmacy cloud's store (sync server and licence server): the tenants and their branch logins, the
// enrolled devices with their tokens and gate, the event log every push appends to, the baseline rows a device
// uploaded, and the restore sessions built from those rows and events. Kept in memory, one lock for everything.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Sync.Wire;

namespace AlsaNor.Stubs.SyncServer;

internal sealed class Tenant(string id, string name, string username, string password)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string Username { get; } = username;
    public string Password { get; } = password;

    /// <summary>Baseline rows by stream and row id, in the order they arrived.</summary>
    public List<(string Stream, string RowId, string RowJson)> BaselineRows { get; } = [];

    public bool HasBaseline { get; set; }
}

internal sealed class Device(string id, string tenantId)
{
    public string Id { get; } = id;
    public string TenantId { get; } = tenantId;
    public string Name { get; set; } = string.Empty;
    public string MachineFingerprint { get; set; } = string.Empty;
    public string DataRootId { get; set; } = string.Empty;
    public string EnrolledAt { get; set; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
    public long AccessExpiresAtMs { get; set; }
    public string RefreshToken { get; set; } = string.Empty;
    public string GateState { get; set; } = "normal";
    public string LedgerState { get; set; } = LedgerFlagWire.Reliable;
    public Queue<string> Directives { get; } = new();
    public long LastHeartbeatAtMs { get; set; }
}

internal sealed record StoredEvent(long ServerSeq, string TenantId, string DeviceId, string TxnId, PushEvent Event);

internal sealed class BaselineSession(string id, Device device, BaselineManifest manifest)
{
    public string Id { get; } = id;
    public Device Device { get; } = device;
    public BaselineManifest Manifest { get; } = manifest;
    public SortedDictionary<int, List<(string Stream, string RowId, string RowJson)>> Chunks { get; } = [];
    public bool Completed { get; set; }
}

internal sealed class RestoreSession(string id, Device device, List<byte[]> chunks)
{
    public string Id { get; } = id;
    public Device Device { get; } = device;
    public List<byte[]> Chunks { get; } = chunks;
}

/// <summary>The outcome of a rule: a value, or the HTTP status and error code to refuse with.</summary>
internal sealed record Answer(object? Value, int Status = 200, string? Code = null, string? Message = null, string? DetailsJson = null)
{
    public static Answer Refuse(int status, string code, string message, string? detailsJson = null) =>
        new(null, status, code, message, detailsJson);
}

internal sealed class SyncServerState
{
    /// <summary>Lines per restore chunk.</summary>
    public const int RestoreLinesPerChunk = 500;

    private static readonly SyncPolicy Policy = new(500, 4 * 1024 * 1024, 4 * 1024 * 1024, 500, 60, 20, 120, 30, 90, false);
    private static readonly TimeSpan AccessLife = TimeSpan.FromHours(1);
    private static readonly TimeSpan RefreshLife = TimeSpan.FromDays(30);

    private readonly object _lock = new();
    private readonly Dictionary<string, Tenant> _tenantsByUser = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Tenant> _tenantsById = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (Tenant Tenant, long ExpiresAtMs)> _tickets = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Device> _devices = new(StringComparer.Ordinal);
    private readonly List<StoredEvent> _events = [];
    private readonly HashSet<string> _eventIds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (long LastSeq, string LastHash)> _chains = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PushResponse> _batches = new(StringComparer.Ordinal);
    private readonly Dictionary<string, BaselineSession> _baselines = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RestoreSession> _restores = new(StringComparer.Ordinal);
    private readonly List<LedgerFlagRequest> _flags = [];
    private int _licenceRefusals;

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    private static string Iso(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToString("O", System.Globalization.CultureInfo.InvariantCulture);

    public string AddTenant(string username, string password, string name)
    {
        lock (_lock)
        {
            var tenant = new Tenant("ten_" + Guid.NewGuid().ToString("N"), name, username, password);
            _tenantsByUser[username] = tenant;
            _tenantsById[tenant.Id] = tenant;
            return tenant.Id;
        }
    }

    /// <summary>What the operator console would do: set the gate a device is told at its next heartbeat.</summary>
    public void SetGate(string deviceId, string gateState)
    {
        lock (_lock)
        {
            _devices[deviceId].GateState = gateState;
        }
    }

    public void QueueDirective(string deviceId, string directive)
    {
        lock (_lock)
        {
            _devices[deviceId].Directives.Enqueue(directive);
        }
    }

    public IReadOnlyList<string> DeviceIds(string tenantId)
    {
        lock (_lock)
        {
            return _devices.Values.Where(d => d.TenantId == tenantId).Select(d => d.Id).ToArray();
        }
    }

    public int BaselineRowCount(string tenantId)
    {
        lock (_lock)
        {
            return _tenantsById[tenantId].BaselineRows.Count;
        }
    }

    /// <summary>How many licence requests were refused (all of them).</summary>
    public int LicenceRefusals => Volatile.Read(ref _licenceRefusals);

    /// <summary>The licence server's answer: no lease is ever issued here.</summary>
    public Answer RefuseLicence()
    {
        Interlocked.Increment(ref _licenceRefusals);
        return Answer.Refuse(403, "licence_refused", "This server issues no licence.");
    }

    // ---------------------------------------------------------------- auth

    public Answer Login(TenantLoginRequest request)
    {
        lock (_lock)
        {
            if (!_tenantsByUser.TryGetValue(request.TenantUsername, out Tenant? tenant)
                || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(tenant.Password), Encoding.UTF8.GetBytes(request.Password)))
            {
                return Answer.Refuse(401, "invalid_credentials", "The branch user name or password is wrong.");
            }

            if (request.Purpose is not (LoginPurposes.DeviceEnrolment or "DeviceProvisioning" or "Staff"))
            {
                return Answer.Refuse(422, "invalid_purpose", "Unknown login purpose.");
            }

            string ticket = "enr_" + NewToken();
            long expires = Now + (long)TimeSpan.FromMinutes(10).TotalMilliseconds;
            _tickets[ticket] = (tenant, expires);
            return new Answer(new TenantLoginResponse(tenant.Id, tenant.Name, ticket, Iso(expires), false, string.Empty, Now,
                new TenantPublicKey(string.Empty, string.Empty, string.Empty)));
        }
    }

    public Answer Enrol(EnrolRequest request)
    {
        lock (_lock)
        {
            if (!TakeTicket(request.EnrolmentTicket, out Tenant? tenant))
            {
                return Answer.Refuse(401, "ticket_invalid", "The enrolment ticket is unknown or expired.");
            }

            Device? existing = _devices.Values.FirstOrDefault(d => d.TenantId == tenant.Id
                && d.MachineFingerprint == request.Device.MachineFingerprint && d.DataRootId == request.Device.DataRootId);
            if (existing is not null && request.ReEnrolledFrom is null)
            {
                string details = JsonSerializer.Serialize(new
                {
                    ExistingDeviceId = existing.Id,
                    ExistingDeviceName = existing.Name,
                    existing.EnrolledAt,
                    MatchedOn = "machine_fingerprint+data_root_id",
                    ResumeSupported = true,
                });
                return Answer.Refuse(409, "device_already_enrolled", "This installation is already enrolled.", details);
            }

            string id = DeviceWireId.IsValid(request.Device.DeviceId) && !_devices.ContainsKey(request.Device.DeviceId)
                ? request.Device.DeviceId
                : MintDeviceId();
            bool firstDevice = !_devices.Values.Any(d => d.TenantId == tenant.Id);
            bool holdsData = tenant.HasBaseline || _events.Any(e => e.TenantId == tenant.Id);
            var device = new Device(id, tenant.Id)
            {
                Name = request.Device.DeviceName,
                MachineFingerprint = request.Device.MachineFingerprint,
                DataRootId = request.Device.DataRootId,
                EnrolledAt = Iso(Now),
                GateState = holdsData ? "awaiting_recovery_pull" : firstDevice ? "awaiting_baseline" : "normal",
            };
            _devices[id] = device;
            return new Answer(EnrolAnswer(device, request.ReEnrolledFrom, request.Device.DeviceId,
                baselineRequired: !holdsData && firstDevice, restoreRecommended: holdsData));
        }
    }

    public Answer Resume(ResumeRequest request)
    {
        lock (_lock)
        {
            if (!TakeTicket(request.EnrolmentTicket, out Tenant? tenant))
            {
                return Answer.Refuse(401, "ticket_invalid", "The enrolment ticket is unknown or expired.");
            }

            Device? device = _devices.Values.FirstOrDefault(d => d.TenantId == tenant.Id
                && d.MachineFingerprint == request.Device.MachineFingerprint && d.DataRootId == request.Device.DataRootId);
            return device is null
                ? Answer.Refuse(404, "device_not_found", "No device of this pharmacy matches this installation.")
                : new Answer(EnrolAnswer(device, null, device.Id, baselineRequired: false, restoreRecommended: false));
        }
    }

    public Answer Refresh(RefreshRequest request)
    {
        lock (_lock)
        {
            if (!_devices.TryGetValue(request.DeviceId, out Device? device) || device.RefreshToken.Length == 0
                || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(device.RefreshToken), Encoding.UTF8.GetBytes(request.RefreshToken)))
            {
                return Answer.Refuse(401, "refresh_invalid", "The refresh token is not this device's.");
            }

            Issue(device);
            return new Answer(new RefreshResponse(device.AccessToken, (int)AccessLife.TotalSeconds, device.RefreshToken,
                (int)RefreshLife.TotalSeconds, "active", new BaselineGate(device.GateState, device.LedgerState), false, Policy, Now));
        }
    }

    /// <summary>The device a bearer token belongs to, or the refusal.</summary>
    public Answer Authenticate(string? authorization, string? deviceHeader)
    {
        lock (_lock)
        {
            const string Bearer = "Bearer ";
            if (authorization is null || !authorization.StartsWith(Bearer, StringComparison.Ordinal))
            {
                return Answer.Refuse(401, "token_invalid", "No bearer token.");
            }

            string token = authorization[Bearer.Length..];
            Device? device = _devices.Values.FirstOrDefault(d => d.AccessToken == token);
            if (device is null)
            {
                return Answer.Refuse(401, "token_invalid", "The bearer token is unknown.");
            }

            if (device.AccessExpiresAtMs < Now)
            {
                return Answer.Refuse(401, "token_expired", "The bearer token has expired.");
            }

            if (!string.IsNullOrEmpty(deviceHeader) && deviceHeader != device.Id)
            {
                return Answer.Refuse(403, "device_mismatch", "The device header names another device.");
            }

            return new Answer(device);
        }
    }

    // ---------------------------------------------------------------- push and pull

    public Answer Push(Device device, PushRequest request)
    {
        lock (_lock)
        {
            if (request.DeviceId != device.Id)
            {
                return Answer.Refuse(403, "device_mismatch", "A device pushes only as itself.");
            }

            if (GateBlocksPush(device.GateState))
            {
                return Answer.Refuse(423, "gate_closed", "This device's gate is " + device.GateState + "; nothing is taken.");
            }

            if (_batches.TryGetValue(device.Id + "/" + request.BatchId, out PushResponse? again))
            {
                return new Answer(again);
            }

            var chains = new List<ChainResult>();
            foreach (ChainRange range in request.Chains)
            {
                (long lastSeq, string lastHash) = _chains.GetValueOrDefault(range.ChainDeviceId, (0, string.Empty));
                bool continues = range.FirstDeviceSeq <= lastSeq + 1 && (range.FirstDeviceSeq != lastSeq + 1 || range.PrevHash == lastHash);
                chains.Add(continues
                    ? new ChainResult(range.ChainDeviceId, "ok", Math.Max(lastSeq, range.LastDeviceSeq), null, null, null, null, true)
                    : new ChainResult(range.ChainDeviceId, "gap", lastSeq, lastHash, range.PrevHash, lastSeq + 1, range.FirstDeviceSeq - 1));
                if (range.LastDeviceSeq > lastSeq)
                {
                    _chains[range.ChainDeviceId] = (range.LastDeviceSeq, range.LastRowHash);
                }
            }

            var results = new List<GroupResult>();
            foreach (PushGroup group in request.Groups)
            {
                results.Add(Ingest(device, group));
            }

            long serverSeq = TenantSeq(device.TenantId);
            var response = new PushResponse(request.BatchId, serverSeq, serverSeq, serverSeq.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Now, Now - request.ClientUnixMs, chains, results,
                PullRecommended: _events.Any(e => e.TenantId == device.TenantId && e.DeviceId != device.Id));
            _batches[device.Id + "/" + request.BatchId] = response;
            return new Answer(response);
        }
    }

    /// <summary>
    /// One group: every event must have a UUID id, a known entity type and a JSON object payload, or the whole group
    /// is quarantined (sending it again would fail the same way); a group already held is a duplicate; otherwise
    /// each event is appended to the log with its own server sequence.
    /// </summary>
    private GroupResult Ingest(Device device, PushGroup group)
    {
        if (group.Events.All(e => _eventIds.Contains(e.EventId)))
        {
            return new GroupResult(group.TxnId, GroupStatus.Duplicate,
                group.Events.Select(e => new EventResult(e.EventId, GroupStatus.Duplicate, SeqOf(e.EventId), null, null, null)).ToArray(),
                null, null, null, null, null, null);
        }

        foreach (PushEvent e in group.Events)
        {
            string? refusal = !Guid.TryParse(e.EventId, out _) ? "event_id_not_uuid"
                : !KnownEntity(e.EntityType) ? "unknown_entity_type"
                : !IsJsonObject(e.PayloadJson) ? "payload_not_object"
                : null;
            if (refusal is not null)
            {
                return new GroupResult(group.TxnId, GroupStatus.Quarantined,
                    group.Events.Select(x => new EventResult(x.EventId, GroupStatus.Quarantined, 0, null, null, null,
                        x.EventId == e.EventId ? refusal + ": " + e.EntityType : null)).ToArray(),
                    refusal, null, null, null, null, null);
            }
        }

        long from = 0;
        long to = 0;
        var events = new List<EventResult>();
        foreach (PushEvent e in group.Events)
        {
            if (_eventIds.Contains(e.EventId))
            {
                events.Add(new EventResult(e.EventId, GroupStatus.Duplicate, SeqOf(e.EventId), null, null, null));
                continue;
            }

            long seq = _events.Count + 1;
            _events.Add(new StoredEvent(seq, device.TenantId, device.Id, group.TxnId, e));
            _eventIds.Add(e.EventId);
            from = from == 0 ? seq : from;
            to = seq;
            events.Add(new EventResult(e.EventId, GroupStatus.Accepted, seq, e.RowVersion, Now, null));
        }

        return new GroupResult(group.TxnId, GroupStatus.Accepted, events, null, null, null, null, from, to);
    }

    public PushResponse? Batch(Device device, string batchId)
    {
        lock (_lock)
        {
            return _batches.GetValueOrDefault(device.Id + "/" + batchId);
        }
    }

    public PullPage Pull(Device device, string cursor, int limit, bool includeOwn)
    {
        lock (_lock)
        {
            long after = long.TryParse(cursor, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long c) ? c : 0;
            var changes = new List<PulledChange>();
            long position = after;
            bool more = false;
            foreach (StoredEvent stored in _events.Where(e => e.TenantId == device.TenantId && e.ServerSeq > after))
            {
                if (changes.Count == Math.Clamp(limit, 1, 500))
                {
                    more = true;
                    break;
                }

                position = stored.ServerSeq;
                if (includeOwn || stored.DeviceId != device.Id)
                {
                    changes.Add(ToPulled(stored));
                }
            }

            long serverSeq = TenantSeq(device.TenantId);
            return new PullPage(changes, position.ToString(System.Globalization.CultureInfo.InvariantCulture),
                more ? position : serverSeq, more, serverSeq, Now);
        }
    }

    public LedgerFlagResponse Flag(Device device, LedgerFlagRequest request)
    {
        lock (_lock)
        {
            _flags.Add(request);
            if (request.Severity == LedgerFlagWire.Critical)
            {
                device.LedgerState = LedgerFlagWire.Unreliable;
            }

            return new LedgerFlagResponse(device.LedgerState, "flag_" + _flags.Count, true, LedgerFlagWire.OwnerReview);
        }
    }

    public HeartbeatResponse Heartbeat(Device device, HeartbeatRequest request)
    {
        lock (_lock)
        {
            device.LastHeartbeatAtMs = Now;
            var directives = new List<Directive>();
            while (device.Directives.TryDequeue(out string? type))
            {
                directives.Add(new Directive(type));
            }

            long seq = TenantSeq(device.TenantId);
            return new HeartbeatResponse(Now, Now - request.LocalUnixMs, seq, seq, "active", "active",
                new BaselineGate(device.GateState, device.LedgerState), directives);
        }
    }

    // ---------------------------------------------------------------- baseline and restore

    public Answer OpenBaseline(Device device, OpenBaselineRequest request)
    {
        lock (_lock)
        {
            BaselineSession? open = _baselines.Values.FirstOrDefault(s => s.Device == device && !s.Completed
                && s.Manifest.Sha256OfManifest == request.Manifest.Sha256OfManifest);
            if (open is null)
            {
                open = new BaselineSession("bls_" + NewToken(), device, request.Manifest);
                _baselines[open.Id] = open;
            }

            return new Answer(new OpenBaselineResponse(open.Id, Iso(Now + 86_400_000), 8 * 1024 * 1024, open.Chunks.Keys.ToArray(), false));
        }
    }

    public Answer PutChunk(Device device, string sessionId, int chunk, byte[] body, string? sha256, string? rowsHeader)
    {
        lock (_lock)
        {
            if (!_baselines.TryGetValue(sessionId, out BaselineSession? session) || session.Device != device || session.Completed)
            {
                return Answer.Refuse(404, "session_not_found", "No open baseline session of this device has that id.");
            }

            if (chunk < 1 || chunk > session.Manifest.TotalChunks)
            {
                return Answer.Refuse(422, "chunk_out_of_range", "The manifest has no such chunk.");
            }

            if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(body)), sha256, StringComparison.OrdinalIgnoreCase))
            {
                return Answer.Refuse(422, "chunk_digest_mismatch", "The chunk does not match its X-Chunk-Sha256.");
            }

            bool duplicate = session.Chunks.ContainsKey(chunk);
            var rows = new List<(string, string, string)>();
            foreach (string line in Encoding.UTF8.GetString(body).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                using var document = JsonDocument.Parse(line);
                string stream = document.RootElement.GetProperty("stream").GetString() ?? string.Empty;
                JsonElement row = document.RootElement.GetProperty("row");
                string rowId = row.TryGetProperty("id", out JsonElement id) ? id.ToString() : string.Empty;
                rows.Add((stream, rowId, row.GetRawText()));
            }

            if (!long.TryParse(rowsHeader, out long declared) || declared != rows.Count)
            {
                return Answer.Refuse(422, "chunk_row_count_mismatch", "X-Chunk-Rows does not match the lines sent.");
            }

            session.Chunks[chunk] = rows;
            int[] missing = Enumerable.Range(1, session.Manifest.TotalChunks).Where(n => !session.Chunks.ContainsKey(n)).ToArray();
            return new Answer(new BaselineChunkAccepted(chunk, rows.Count, true, session.Chunks.Count, missing, duplicate));
        }
    }

    public Answer BaselineState(Device device, string sessionId)
    {
        lock (_lock)
        {
            if (!_baselines.TryGetValue(sessionId, out BaselineSession? session) || session.Device != device)
            {
                return Answer.Refuse(404, "session_not_found", "No baseline session of this device has that id.");
            }

            int[] missing = Enumerable.Range(1, session.Manifest.TotalChunks).Where(n => !session.Chunks.ContainsKey(n)).ToArray();
            return new Answer(new BaselineSessionState(session.Id, session.Completed ? "completed" : "open",
                session.Chunks.Keys.ToArray(), missing, Iso(Now + 86_400_000)));
        }
    }

    public Answer CompleteBaseline(Device device, string sessionId, CompleteBaselineRequest request)
    {
        lock (_lock)
        {
            if (!_baselines.TryGetValue(sessionId, out BaselineSession? session) || session.Device != device)
            {
                return Answer.Refuse(404, "session_not_found", "No baseline session of this device has that id.");
            }

            if (session.Chunks.Count != session.Manifest.TotalChunks)
            {
                return Answer.Refuse(409, "chunks_missing", "Not every chunk of the manifest has arrived.");
            }

            long rows = session.Chunks.Values.Sum(c => (long)c.Count);
            if (rows != request.DeclaredTotalRows || rows != session.Manifest.TotalRows
                || request.Sha256OfManifest != session.Manifest.Sha256OfManifest)
            {
                return Answer.Refuse(422, "manifest_mismatch", "The rows received do not add up to the manifest.");
            }

            Tenant tenant = _tenantsById[device.TenantId];
            if (!session.Completed)
            {
                foreach ((string stream, string rowId, string json) in session.Chunks.Values.SelectMany(c => c))
                {
                    tenant.BaselineRows.RemoveAll(r => r.Stream == stream && r.RowId == rowId);
                    tenant.BaselineRows.Add((stream, rowId, json));
                }

                session.Completed = true;
                tenant.HasBaseline = true;
            }

            if (device.GateState == "awaiting_baseline")
            {
                device.GateState = "normal";
            }

            long seq = TenantSeq(device.TenantId);
            return new Answer(new CompleteBaselineResponse("completed", rows, seq, seq,
                seq.ToString(System.Globalization.CultureInfo.InvariantCulture), new BaselineGate(device.GateState, device.LedgerState)));
        }
    }

    /// <summary>
    /// A restore of everything the tenant holds: its baseline rows (as changes of origin <c>baseline</c>, named by
    /// their table) and then every event after <see cref="OpenRestoreRequest.IncludeEventsFromSeq"/>, as NDJSON
    /// chunks of <see cref="RestoreLinesPerChunk"/> lines.
    /// </summary>
    public Answer OpenRestore(Device device, OpenRestoreRequest request)
    {
        lock (_lock)
        {
            if (request.DeviceId != device.Id)
            {
                return Answer.Refuse(403, "device_mismatch", "A device restores only itself.");
            }

            Tenant tenant = _tenantsById[device.TenantId];
            long asOf = request.AsOfServerSeq ?? TenantSeq(device.TenantId);
            var lines = new List<PulledChange>();
            foreach ((string stream, string rowId, string json) in tenant.BaselineRows)
            {
                byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(tenant.Id + "|" + stream + "|" + rowId));
                lines.Add(new PulledChange(0, string.Empty, true, 1, 1, new ChangeOrigin("baseline", string.Empty, string.Empty),
                    new Guid(digest.AsSpan(0, 16)).ToString("D"), stream, stream + ".baseline",
                    RowSnapshots.IsSnapshotOf(stream) ? "master" : "money", Now, 1, json, string.Empty));
            }

            long events = 0;
            foreach (StoredEvent stored in _events.Where(e => e.TenantId == tenant.Id && e.ServerSeq > request.IncludeEventsFromSeq && e.ServerSeq <= asOf))
            {
                lines.Add(ToPulled(stored));
                events++;
            }

            var chunks = lines.Chunk(RestoreLinesPerChunk)
                .Select(chunk => Encoding.UTF8.GetBytes(string.Concat(chunk.Select(c => JsonSerializer.Serialize(c, SyncJson.Options) + "\n"))))
                .ToList();
            var session = new RestoreSession("rst_" + NewToken(), device, chunks);
            _restores[session.Id] = session;
            if (chunks.Count == 0 && device.GateState == "awaiting_recovery_pull")
            {
                device.GateState = "normal";
            }

            return new Answer(new OpenRestoreResponseBody(session.Id, chunks.Count, asOf, events,
                asOf.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
    }

    public Answer RestoreChunk(Device device, string sessionId, int chunk)
    {
        lock (_lock)
        {
            if (!_restores.TryGetValue(sessionId, out RestoreSession? session) || session.Device != device)
            {
                return Answer.Refuse(404, "session_not_found", "No restore session of this device has that id.");
            }

            if (chunk < 1 || chunk > session.Chunks.Count)
            {
                return Answer.Refuse(404, "chunk_not_found", "The restore has no such chunk.");
            }

            if (chunk == session.Chunks.Count && device.GateState == "awaiting_recovery_pull")
            {
                device.GateState = "normal";
            }

            return new Answer(session.Chunks[chunk - 1]);
        }
    }

    // ---------------------------------------------------------------- helpers

    private PulledChange ToPulled(StoredEvent stored) => new(
        stored.ServerSeq, stored.TxnId, true, 1, 1,
        new ChangeOrigin("device", stored.Event.Actor.AppUserId, stored.Event.Actor.EmployeeName, stored.Event.ChainDeviceId),
        stored.Event.EventId, stored.Event.EntityType, stored.Event.EventType, stored.Event.LedgerClass,
        stored.Event.OccurredAtUtc, stored.Event.SchemaVer, stored.Event.PayloadJson, stored.Event.Hlc);

    private static bool GateBlocksPush(string gate) =>
        gate is "awaiting_activation" or "awaiting_baseline" or "sync_revoked" or "hard_lock" or "tenant_suspended"
            or "halted_integrity" or "halted_security" or "sync_unauthenticated" or "awaiting_recovery_pull";

    private static bool KnownEntity(string entityType) =>
        SyncEntityNames.TableFor(entityType) is not null || RowSnapshots.IsSnapshotOf(entityType)
        || SyncEntityNames.TypesWithoutATable.Contains(entityType);

    private static bool IsJsonObject(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private long SeqOf(string eventId) => _events.FirstOrDefault(e => e.Event.EventId == eventId)?.ServerSeq ?? 0;

    private long TenantSeq(string tenantId) => _events.Where(e => e.TenantId == tenantId).Select(e => e.ServerSeq).DefaultIfEmpty(0).Max();

    private bool TakeTicket(string ticket, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Tenant? tenant)
    {
        tenant = null;
        if (!_tickets.Remove(ticket, out var held) || held.ExpiresAtMs < Now)
        {
            return false;
        }

        tenant = held.Tenant;
        return true;
    }

    private void Issue(Device device)
    {
        device.AccessToken = "acc_" + NewToken();
        device.AccessExpiresAtMs = Now + (long)AccessLife.TotalMilliseconds;
        device.RefreshToken = "ref_" + NewToken();
    }

    private EnrolResponse EnrolAnswer(Device device, string? reEnrolledFrom, string chainDeviceId, bool baselineRequired, bool restoreRecommended)
    {
        Issue(device);
        long seq = TenantSeq(device.TenantId);
        return new EnrolResponse(device.Id, device.TenantId, reEnrolledFrom,
            new ChainContinuation(chainDeviceId, _chains.GetValueOrDefault(chainDeviceId).LastSeq + 1,
                _chains.GetValueOrDefault(chainDeviceId).LastHash ?? string.Empty, []),
            [], device.AccessToken, (int)AccessLife.TotalSeconds, device.RefreshToken, (int)RefreshLife.TotalSeconds,
            baselineRequired, restoreRecommended, seq, seq, null, Now, string.Empty, Policy);
    }

    private static string MintDeviceId()
    {
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        // 26 Crockford digits carrying 128 bits: the first digit holds only the top 3 bits.
        byte[] bytes = RandomNumberGenerator.GetBytes(16);
        var digits = new char[26];
        System.Numerics.BigInteger value = new(bytes, isUnsigned: true, isBigEndian: true);
        for (int i = 25; i >= 0; i--)
        {
            digits[i] = Alphabet[(int)(value % 32)];
            value /= 32;
        }

        return "dev_" + new string(digits);
    }
}

/// <summary>The answer to opening a restore session, spelled as the client reads it.</summary>
internal sealed record OpenRestoreResponseBody(string RestoreSessionId, int TotalChunks, long AsOfServerSeq, long TotalEvents, string Cursor);
