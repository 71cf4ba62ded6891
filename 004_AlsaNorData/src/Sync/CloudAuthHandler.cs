using System.Net;
using System.Net.Http.Headers;

namespace AlsaNor.Data.Sync;

/// <summary>
/// The sync clients' authentication step: sends each request to the cloud the device enrolled with (the stored
/// credentials' <see cref="CloudCredentials.BaseAddress"/> takes the place of the configured one), names the
/// tenant and device, and carries the bearer token. A 401 is answered once by a refresh and a resend.
/// </summary>
public sealed class CloudAuthHandler : DelegatingHandler
{
    private readonly ICloudCredentialStore _credentials;
    private readonly ICloudTokenRefresher _tokens;
    private readonly SyncClientOptions _options;

    public CloudAuthHandler(ICloudCredentialStore credentials, ICloudTokenRefresher tokens, SyncClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(options);
        _credentials = credentials;
        _tokens = tokens;
        _options = options;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        CloudCredentials current = _credentials.Current;
        Rebase(request, current.BaseAddress);
        SetHeader(request, "X-AlsaNor-Tenant", current.TenantId);
        SetHeader(request, "X-AlsaNor-Device", current.DeviceWireId);

        string token = await _tokens.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (token.Length > 0)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        HttpResponseMessage response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Unauthorized || token.Length == 0
            || !await _tokens.RefreshAsync(cancellationToken).ConfigureAwait(false))
        {
            return response;
        }

        response.Dispose();
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _credentials.Current.AccessToken);
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Moves a request made against the configured address onto the enrolled one.</summary>
    private void Rebase(HttpRequestMessage request, Uri? enrolled)
    {
        if (enrolled is null || request.RequestUri is not { IsAbsoluteUri: true } uri)
        {
            return;
        }

        string configured = _options.BaseAddress.AbsoluteUri;
        string target = uri.AbsoluteUri;
        if (target.StartsWith(configured, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(configured, enrolled.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
        {
            string baseText = enrolled.AbsoluteUri.EndsWith('/') ? enrolled.AbsoluteUri : enrolled.AbsoluteUri + "/";
            request.RequestUri = new Uri(baseText + target[configured.Length..]);
        }
    }

    private static void SetHeader(HttpRequestMessage request, string name, string value)
    {
        if (value.Length > 0)
        {
            request.Headers.Remove(name);
            request.Headers.TryAddWithoutValidation(name, value);
        }
    }
}
