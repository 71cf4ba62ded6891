using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Sync.Wire;
using AlsaNor.Core.Time;

namespace AlsaNor.Data.Sync;

/// <summary>
/// Keeps the device's access token usable: hands out the stored one while it has life left, and trades the
/// refresh token for a new pair (over the bare "alsanor-auth" client, at the stored credentials' address) when it
/// has not. The rotated refresh token is saved at once, the one it replaced kept as the previous one.
/// </summary>
public sealed class CloudTokenRefresher : ICloudTokenRefresher
{
    /// <summary>Where a refresh token is traded.</summary>
    public const string Route = "v1/clinic-sync/devices/refresh";

    /// <summary>A token with less life than this left is refreshed before use.</summary>
    public static readonly TimeSpan Margin = TimeSpan.FromSeconds(60);

    private readonly IHttpClientFactory _clients;
    private readonly ICloudCredentialStore _credentials;
    private readonly SyncClientOptions _options;
    private readonly IClock _clock;
    private readonly ILogger<CloudTokenRefresher> _log;
    private readonly SemaphoreSlim _one = new(1, 1);

    public CloudTokenRefresher(
        IHttpClientFactory clients, ICloudCredentialStore credentials, SyncClientOptions options, IClock clock,
        ILogger<CloudTokenRefresher> log)
    {
        ArgumentNullException.ThrowIfNull(clients);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        _clients = clients;
        _credentials = credentials;
        _options = options;
        _clock = clock;
        _log = log;
    }

    /// <inheritdoc />
    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        CloudCredentials current = _credentials.Current;
        if (current.AccessToken.Length > 0
            && current.AccessTokenExpiresAtUnixMs - (long)Margin.TotalMilliseconds > _clock.UnixMillisecondsUtc())
        {
            return current.AccessToken;
        }

        if (!current.IsEnrolled)
        {
            return current.AccessToken;
        }

        await RefreshAsync(cancellationToken).ConfigureAwait(false);
        return _credentials.Current.AccessToken;
    }

    /// <inheritdoc />
    public async Task<bool> RefreshAsync(CancellationToken cancellationToken)
    {
        string tokenBefore = _credentials.Current.AccessToken;
        await _one.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            CloudCredentials current = _credentials.Current;
            // Another caller refreshed while this one waited.
            if (!string.Equals(current.AccessToken, tokenBefore, StringComparison.Ordinal) && current.AccessToken.Length > 0)
            {
                return true;
            }

            if (!current.IsEnrolled)
            {
                return false;
            }

            Uri baseAddress = current.BaseAddress ?? _options.BaseAddress;
            using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(baseAddress, Route))
            {
                Content = JsonContent.Create(new RefreshRequest(current.RefreshToken, current.DeviceWireId), options: SyncJson.Options),
            };
            using HttpResponseMessage response = await _clients.CreateClient("alsanor-auth")
                .SendAsync(message, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _log.LogWarning("The cloud refused the token refresh ({Status}).", (int)response.StatusCode);
                return false;
            }

            RefreshResponse? refreshed = await response.Content
                .ReadFromJsonAsync<RefreshResponse>(SyncClientJson.Options, cancellationToken).ConfigureAwait(false);
            if (refreshed is null)
            {
                return false;
            }

            long now = _clock.UnixMillisecondsUtc();
            await _credentials.SaveAsync(current with
            {
                AccessToken = refreshed.AccessToken,
                AccessTokenExpiresAtUnixMs = now + refreshed.AccessTokenExpiresIn * 1000L,
                RefreshToken = refreshed.RefreshToken,
                PreviousRefreshToken = current.RefreshToken,
                LastCloudAuthAtUnixMs = now,
            }, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (SyncTransport.IsTransportFault(ex) && !cancellationToken.IsCancellationRequested)
        {
            _log.LogDebug(ex, "The token refresh could not reach the cloud.");
            return false;
        }
        finally
        {
            _one.Release();
        }
    }
}
