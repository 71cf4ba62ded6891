using System.Net;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Sync.Wire;
using AlsaNor.Core.Time;

namespace AlsaNor.Data.Sync;

/// <summary>
/// Reads every cloud answer the same way: a success body is parsed with <see cref="SyncClientJson.Options"/>,
/// an error status becomes a <see cref="SyncFailure"/> from the <see cref="ErrorEnvelope"/> (or from the status
/// alone when the body is not one), and the headers (server <c>Date</c>, <c>Retry-After</c>) are observed on
/// every answer.
/// </summary>
public sealed class SyncResponseGate
{
    private readonly IClock _clock;
    private long _serverOffsetMs;
    private int _braked;

    public SyncResponseGate(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        _clock = clock;
    }

    /// <summary>The server clock minus this clock, from the last answer's <c>Date</c> header.</summary>
    public long ServerOffsetMs => Interlocked.Read(ref _serverOffsetMs);

    /// <summary>Whether a server has answered 426 (this program is too old for it).</summary>
    public bool IsBraked => Volatile.Read(ref _braked) == 1;

    /// <summary>Reads an answer to the given attempt; a 426 engages the brake.</summary>
    public Task<SyncResult<T>> ReadAsync<T>(HttpResponseMessage response, int attempt, CancellationToken cancellationToken)
        where T : class => ReadAsync<T>(response, attempt, SyncBrake.Applies, cancellationToken);

    /// <summary>Reads an answer to a single attempt, engaging the brake on 426 only when <paramref name="brake"/> applies.</summary>
    public Task<SyncResult<T>> ReadAsync<T>(HttpResponseMessage response, SyncBrake brake, CancellationToken cancellationToken)
        where T : class => ReadAsync<T>(response, 1, brake, cancellationToken);

    private async Task<SyncResult<T>> ReadAsync<T>(
        HttpResponseMessage response, int attempt, SyncBrake brake, CancellationToken cancellationToken) where T : class
    {
        ArgumentNullException.ThrowIfNull(response);
        ObserveHeaders(response);
        int status = (int)response.StatusCode;

        if (response.IsSuccessStatusCode)
        {
            try
            {
                T? value = await response.Content.ReadFromJsonAsync<T>(SyncClientJson.Options, cancellationToken).ConfigureAwait(false);
                return value is null
                    ? SyncResult<T>.Failed(new SyncFailure("EMPTY_BODY", "The server answered without a body.", null, status, true, null, attempt))
                    : SyncResult<T>.Ok(value);
            }
            catch (JsonException ex)
            {
                return SyncResult<T>.Failed(new SyncFailure("MALFORMED_BODY", ex.Message, null, status, false, null, attempt));
            }
        }

        if (response.StatusCode == HttpStatusCode.UpgradeRequired && brake == SyncBrake.Applies)
        {
            Volatile.Write(ref _braked, 1);
        }

        int? retryAfter = RetryAfterHeader.Read(response.Headers, _clock.UnixMillisecondsUtc());
        ErrorEnvelope? envelope = null;
        try
        {
            envelope = await response.Content.ReadFromJsonAsync<ErrorEnvelope>(SyncJson.Options, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Not an envelope (a proxy's page, an empty body): the status alone speaks.
        }

        if (envelope is not null && !string.IsNullOrEmpty(envelope.Code))
        {
            return SyncResult<T>.Failed(new SyncFailure(
                envelope.Code, envelope.Message, envelope.MessageAr, status, envelope.Retriable,
                retryAfter ?? envelope.RetryAfterS, attempt, envelope.RequestId));
        }

        bool retriable = status >= 500 || status == 429 || status == 408;
        return SyncResult<T>.Failed(new SyncFailure(
            "HTTP_" + status.ToString(System.Globalization.CultureInfo.InvariantCulture),
            response.ReasonPhrase ?? string.Empty, null, status, retriable, retryAfter, attempt));
    }

    /// <summary>The failure of a call that got no answer.</summary>
    public SyncFailure FromException(Exception exception, int attempt)
    {
        ArgumentNullException.ThrowIfNull(exception);
        string code = exception switch
        {
            TaskCanceledException or TimeoutException => SyncErrorCodes.Timeout,
            HttpRequestException { InnerException: AuthenticationException } => SyncErrorCodes.TlsPinFailure,
            _ => SyncErrorCodes.Network,
        };
        return new SyncFailure(code, exception.Message, null, 0, code != SyncErrorCodes.TlsPinFailure, null, attempt);
    }

    /// <summary>Notes the server clock from the answer's <c>Date</c> header.</summary>
    public void ObserveHeaders(HttpResponseMessage response)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (response.Headers.Date is { } date)
        {
            Interlocked.Exchange(ref _serverOffsetMs, date.ToUnixTimeMilliseconds() - _clock.UnixMillisecondsUtc());
        }
    }
}
