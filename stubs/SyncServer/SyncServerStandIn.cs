// Stand-in for the pharmacy cloud the till's sync client talks to: the sync server (branch login, device enrolment
// and resume, token refresh, push, batch status, pull, ledger flags, heartbeat with the gate, baseline upload
// sessions and restore sessions) and the licence server, whose refetch it always refuses. An ASP.NET Core
// minimal API on 127.0.0.1; bodies are the wire records of AlsaNor.Core.Sync.Wire in their own JSON spelling, and
// every refusal is an ErrorEnvelope.
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Sync.Wire;

namespace AlsaNor.Stubs.SyncServer;

public sealed class SyncServerStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly SyncServerState _state;

    private SyncServerStandIn(WebApplication app, SyncServerState state, Uri baseAddress)
    {
        _app = app;
        _state = state;
        BaseAddress = baseAddress;
    }

    /// <summary>Where the client reaches it, with the trailing slash its relative routes need.</summary>
    public Uri BaseAddress { get; }

    /// <summary>Listens on 127.0.0.1:<paramref name="port"/> (0 picks a free port).</summary>
    public static async Task<SyncServerStandIn> StartAsync(int port)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, port));
        WebApplication app = builder.Build();
        var state = new SyncServerState();
        Map(app, state);
        await app.StartAsync().ConfigureAwait(false);
        string address = app.Urls.First();
        return new SyncServerStandIn(app, state, new Uri(address.EndsWith('/') ? address : address + "/"));
    }

    /// <summary>Adds a pharmacy with its branch login; returns its tenant id.</summary>
    public string AddTenant(string username, string password, string name) => _state.AddTenant(username, password, name);

    /// <summary>Sets the gate a device is told at its next heartbeat (the operator console's job).</summary>
    public void SetGate(string deviceId, string gateState) => _state.SetGate(deviceId, gateState);

    /// <summary>Queues a directive (<c>pull_now</c>, <c>force_baseline</c>) for a device's next heartbeat.</summary>
    public void QueueDirective(string deviceId, string directive) => _state.QueueDirective(deviceId, directive);

    public IReadOnlyList<string> DeviceIds(string tenantId) => _state.DeviceIds(tenantId);

    public int BaselineRowCount(string tenantId) => _state.BaselineRowCount(tenantId);

    /// <summary>How many licence requests it refused.</summary>
    public int LicenceRefusals => _state.LicenceRefusals;

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }

    private static void Map(WebApplication app, SyncServerState state)
    {
        app.MapPost("/v1/clinic-sync/tenant/login", async (HttpRequest http) =>
            Reply(state.Login(await ReadAsync<TenantLoginRequest>(http).ConfigureAwait(false))));
        app.MapPost("/v1/clinic-sync/devices/enrol", async (HttpRequest http) =>
            Reply(state.Enrol(await ReadAsync<EnrolRequest>(http).ConfigureAwait(false))));
        app.MapPost("/v1/clinic-sync/devices/resume", async (HttpRequest http) =>
            Reply(state.Resume(await ReadAsync<ResumeRequest>(http).ConfigureAwait(false))));
        app.MapPost("/v1/clinic-sync/devices/refresh", async (HttpRequest http) =>
            Reply(state.Refresh(await ReadAsync<RefreshRequest>(http).ConfigureAwait(false))));

        app.MapGet("/v1/sync/ping", () => Results.Json(new { Ok = true }, SyncJson.Options));

        app.MapPost("/v1/sync/push", (HttpRequest http) => AsDevice(http, state, async device =>
            state.Push(device, await ReadAsync<PushRequest>(http).ConfigureAwait(false))));
        app.MapGet("/v1/sync/push/{batchId}", (HttpRequest http, string batchId) => AsDevice(http, state, device =>
            Task.FromResult(state.Batch(device, batchId) is { } found
                ? new Answer(found)
                : Answer.Refuse(404, "batch_not_found", "This device pushed no batch with that id."))));
        app.MapGet("/v1/sync/pull", (HttpRequest http, string? cursor, int? limit, bool? include_own) => AsDevice(http, state, device =>
            Task.FromResult(new Answer(state.Pull(device, cursor ?? string.Empty, limit ?? 500, include_own ?? false)))));
        app.MapPost("/v1/sync/ledger-flags", (HttpRequest http) => AsDevice(http, state, async device =>
            new Answer(state.Flag(device, await ReadAsync<LedgerFlagRequest>(http).ConfigureAwait(false)))));
        app.MapPost("/v1/devices/heartbeat", (HttpRequest http) => AsDevice(http, state, async device =>
            new Answer(state.Heartbeat(device, await ReadAsync<HeartbeatRequest>(http).ConfigureAwait(false)))));

        app.MapPost("/v1/sync/baseline/sessions", (HttpRequest http) => AsDevice(http, state, async device =>
            state.OpenBaseline(device, await ReadAsync<OpenBaselineRequest>(http).ConfigureAwait(false))));
        app.MapPut("/v1/sync/baseline/sessions/{id}/chunks/{chunk:int}", (HttpRequest http, string id, int chunk) => AsDevice(http, state, async device =>
        {
            using var body = new MemoryStream();
            await http.Body.CopyToAsync(body).ConfigureAwait(false);
            return state.PutChunk(device, id, chunk, body.ToArray(),
                http.Headers["X-Chunk-Sha256"].FirstOrDefault(), http.Headers["X-Chunk-Rows"].FirstOrDefault());
        }));
        app.MapGet("/v1/sync/baseline/sessions/{id}", (HttpRequest http, string id) => AsDevice(http, state, device =>
            Task.FromResult(state.BaselineState(device, id))));
        app.MapPost("/v1/sync/baseline/sessions/{id}/complete", (HttpRequest http, string id) => AsDevice(http, state, async device =>
            state.CompleteBaseline(device, id, await ReadAsync<CompleteBaselineRequest>(http).ConfigureAwait(false))));

        app.MapPost("/v1/sync/restore/sessions", (HttpRequest http) => AsDevice(http, state, async device =>
            state.OpenRestore(device, await ReadAsync<OpenRestoreRequest>(http).ConfigureAwait(false))));
        app.MapGet("/v1/sync/restore/sessions/{id}/chunks/{chunk:int}", (HttpRequest http, string id, int chunk) => AsDevice(http, state, device =>
            Task.FromResult(state.RestoreChunk(device, id, chunk))));

        // The licence server: a refetch or an activation is always refused, so no lease is ever issued here.
        app.MapGet("/v1/licence", (HttpRequest http) => AsDevice(http, state, _ => Task.FromResult(state.RefuseLicence())));
        app.MapPost("/licence/activate", () => Reply(state.RefuseLicence()));

        // The operator console's gate switch, for a run by hand.
        app.MapPost("/admin/devices/{id}/gate", (string id, string gate) =>
        {
            state.SetGate(id, gate);
            return Results.NoContent();
        });
        app.MapPost("/admin/devices/{id}/directives", (string id, string type) =>
        {
            state.QueueDirective(id, type);
            return Results.NoContent();
        });
    }

    private static async Task<T> ReadAsync<T>(HttpRequest http) =>
        await JsonSerializer.DeserializeAsync<T>(http.Body, SyncJson.Options).ConfigureAwait(false)
        ?? throw new JsonException("Empty body.");

    private static async Task<IResult> AsDevice(HttpRequest http, SyncServerState state, Func<Device, Task<Answer>> work)
    {
        Answer who = state.Authenticate(http.Headers.Authorization.FirstOrDefault(),
            http.Headers["X-AlsaNor-Device"].FirstOrDefault());
        if (who.Value is not Device device)
        {
            return Reply(who);
        }

        try
        {
            return Reply(await work(device).ConfigureAwait(false));
        }
        catch (JsonException ex)
        {
            return Reply(Answer.Refuse(400, "malformed_body", ex.Message));
        }
    }

    private static IResult Reply(Answer answer)
    {
        if (answer.Code is not null)
        {
            return Results.Json(
                new ErrorEnvelope(answer.Code, answer.Message ?? answer.Code, null, Guid.NewGuid().ToString("N"),
                    answer.Status >= 500 || answer.Status == 429, null, answer.DetailsJson),
                SyncJson.Options, statusCode: answer.Status);
        }

        if (answer.Value is byte[] bytes)
        {
            return new ChunkResult(bytes);
        }

        return Results.Json(answer.Value, SyncJson.Options);
    }

    /// <summary>A restore chunk: the raw NDJSON bytes with their digest header.</summary>
    private sealed class ChunkResult(byte[] bytes) : IResult
    {
        public Task ExecuteAsync(HttpContext httpContext)
        {
            httpContext.Response.ContentType = "application/x-ndjson";
            httpContext.Response.Headers["X-Chunk-Sha256"] = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
            return httpContext.Response.Body.WriteAsync(bytes).AsTask();
        }
    }
}
